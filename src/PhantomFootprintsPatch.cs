/*
 * Forces footprints on for players with Phantom stacks, finding the player through the private
 * playerVfx field. A result that is already true returns early.
 */
using HarmonyLib;
using UnityEngine;

namespace HoleBuffs;

// Phantom Drive: always show footprints.
[HarmonyPatch(typeof(PlayerMovementVfx), nameof(PlayerMovementVfx.ShouldShowFootprint))]
static class PhantomFootprintsPatch
{
    /// <summary>
    /// Built once, this reads the private playerVfx field on every call.
    /// </summary>
    static readonly AccessTools.FieldRef<PlayerMovementVfx, PlayerVfx> vfx
        = AccessTools.FieldRefAccess<PlayerMovementVfx, PlayerVfx>("playerVfx");

    static void Postfix(PlayerMovementVfx __instance, ref bool __result)
    {
        if (__result) return;
        try
        {
            var p = vfx(__instance) != null ? vfx(__instance).PlayerInfo : null;
            if (p != null && BuffSync.StacksFor(p, "cls_phantom") > 0)
                __result = true;
        }
        catch { }
    }
}
