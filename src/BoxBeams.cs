using HarmonyLib;
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HoleBuffs
{
    /// <summary>After an item box successfully gives its item to a player, runs the
    /// extra-item effects for that player's inventory.</summary>
    [HarmonyPatch]
    internal static class BoxExtrasPatch
    {
        /// <summary>
        /// The target is a nested function found by name. If it is not found, Prepare returns false
        /// and the patch is skipped.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod()
            => Fx.FindMethod(typeof(ItemSpawner), "<OnBUpdate>g__TryGiveItemToPlayer");
        private static bool Prepare() => TargetMethod() != null;
        private static void Postfix(PlayerInventory playerInventory, bool __result)
        {
            // A false result means the box gave nothing, so no extras are run.
            if (!__result) return;
            try { ItemLegends.AfterBoxGive(playerInventory); }
            catch (Exception e) { Plugin.Log.LogWarning("[HoleBuffs] Extra items: " + e.Message); }
        }
    }

    /// <summary>Zoom Lens extends the flash camera's range: every read of
    /// ItemSettings.FlashCameraMaxRange in the camera use routine and in the local target
    /// indicator update is scaled by the local player's Zoom Lens multiplier.</summary>
    [HarmonyPatch]
    internal static class ZoomLensRangePatch
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var cam = Fx.FindMethod(typeof(PlayerInventory), "<UseFlashCameraRoutine>g__UseCamera");
            var local = Fx.FindMethod(typeof(PlayerInventory), "<OnBUpdate>g__LocalPlayerUpdateFlashCameraTargetIndicators");
            if (cam != null) yield return cam;
            if (local != null) yield return local;
        }
        /// <summary>
        /// Example: a range of 20 with a multiplier of 1.5 becomes 30.
        /// </summary>
        private static float Scale(float v) => v * Buffs.Mult("a_zoom");
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            => Fx.AfterGetter(code, typeof(ItemSettings), "FlashCameraMaxRange",
                AccessTools.Method(typeof(ZoomLensRangePatch), nameof(Scale)));
    }

    /// <summary>Zoom Lens on the server: when a player reports a flash camera hit, the
    /// reported distance is divided by that player's Zoom Lens multiplier, so the longer
    /// range is accepted.</summary>
    [HarmonyPatch(typeof(PlayerInfo), nameof(PlayerInfo.ServerInformPlayerOfFlashCameraHit))]
    internal static class ZoomLensHostPatch
    {
        private static void Prefix(NetworkConnectionToClient sender, ref float distance)
        {
            try
            {
                if (sender == null) return;
                // The sender is matched to a player by connection. With no match, the distance is
                // left as reported.
                var who = Fx.Players().FirstOrDefault(p => p != null && p.connectionToClient == sender);
                if (who == null) return;
                // Example: a reported 30 with zoom 1.5 is checked as 20 against the stock range.
                float zoom = BuffSync.MultFor(who, "a_zoom");
                // Only a boost shortens the reported distance.
                if (zoom > 1f) distance /= zoom;
            }
            catch { }
        }
    }
}
