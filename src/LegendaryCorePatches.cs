/*
 * Hooks card effects onto game events: a Gale Force follow-up after a thunderstorm is made, a
 * notice on each dive, lower slide damping while diving, and a fairway stop for balls that land
 * after a real flight. Each hook checks its card's stacks first and catches its own exceptions.
 */
using System.Collections.Generic;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace HoleBuffs;

// ---- Gale Force ----

[HarmonyPatch(typeof(ThunderstormManager), nameof(ThunderstormManager.ServerCreateThunderstorm))]
static class GaleForcePatch
{
    static void Postfix(PlayerInventory owner, ItemUseId itemUseId)
    {
        try
        {
            var info = owner != null ? owner.PlayerInfo : null;
            if (info == null || Fx.IsBonus(itemUseId) || BuffSync.StacksFor(info, "s_gale") <= 0) return;
            Chaos.HostStartGale(info);
        }
        catch { }
    }
}

// ---- Banana Peel ----

[HarmonyPatch(typeof(PlayerMovement), "TryDive")]
static class BananaDivePatch
{
    static void Postfix(PlayerMovement __instance, bool __result)
    {
        // Only a dive the game accepted, made by the local player's own movement, reaches
        // Chaos.OnMyDive.
        if (!__result || !__instance.isLocalPlayer) return;
        try { Chaos.OnMyDive(__instance.PlayerInfo); }
        catch { }
    }
}

// ---- Belly Sled (extra glide after landing a dive) ----

[HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.UpdateRigidbodyDamping))]
static class BellySlidePatch
{
    // Run after the game sets its own damping, so ours wins while diving.
    static void Postfix(PlayerMovement __instance)
    {
        if (!__instance.isLocalPlayer || !Buffs.Has("g_bellyslide")) return;
        try
        {
            if (__instance.IsKnockedOut || __instance.DivingState != DivingState.Diving) return;
            var rb = __instance.PlayerInfo != null ? __instance.PlayerInfo.Rigidbody : null;
            // Each stack divides the game's diving damping further: one stack halves it, two leave
            // a third.
            if (rb != null)
                rb.linearDamping = GameManager.PlayerMovementSettings.DivingGroundLinearDamping
                    / (1f + Buffs.Stacks("g_bellyslide"));
        }
        catch { }
    }
}

// ---- Sticky Fairway (short rolls can't escape sand or the rough) ----

[HarmonyPatch(typeof(GolfBall), "OnFixedBUpdate")]
static class StickyFairwayPatch
{
    /// <summary>
    /// Seconds each ball has spent off the ground, reset to zero on every grounded step.
    /// </summary>
    static readonly Dictionary<GolfBall, float> airborne = new Dictionary<GolfBall, float>();

    static void Postfix(GolfBall __instance)
    {
        try
        {
            var info = __instance.Owner != null ? __instance.Owner.PlayerInfo : null;
            if (info == null || BuffSync.StacksFor(info, "z_sticky") <= 0) return;
            var rb = __instance.Rigidbody;
            if (rb == null || rb.isKinematic) return;

            // Only stop a roll at the end of a real landing, not mid-flight.
            if (!__instance.IsGrounded)
            {
                airborne.TryGetValue(__instance, out float a);
                // Adds one fixed step per airborne frame: at 0.02 s per step, 20 airborne steps
                // reach the 0.4 s threshold below.
                airborne[__instance] = a + Time.fixedDeltaTime;
                return;
            }
            airborne.TryGetValue(__instance, out float t);
            airborne[__instance] = 0f;
            // Hops shorter than 0.4 s don't count as a landing, so the ball keeps rolling.
            if (t < 0.4f) return;

            var layer = TerrainManager.GetDominantGlobalLayerAtPoint(__instance.transform.position);
            if (layer == TerrainLayer.Fairway || layer == TerrainLayer.FairwayYardage
                || layer == TerrainLayer.FairwayLush)
            {
                // Zeroing both velocities halts the ball on the spot; on any other layer it rolls
                // on.
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
        }
        catch { }
    }
}
