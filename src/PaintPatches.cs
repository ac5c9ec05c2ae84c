/*
 * Harmony postfixes on three TerrainManager lookups replace their answers with GroundPaint's
 * override whenever the queried point lies inside a painted circle, so painted ground reads as ice
 * or fairway to anything using those lookups. A Freeze Bomb server explosion adds host ice at its
 * position. A ball whose owner holds the groundskeeper buff paints fairway where it lands and
 * where it stops.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HoleBuffs;

// The patches that make painted ground answer as its painted layer, and the two cards that paint it.
[HarmonyPatch(typeof(TerrainManager), "GetDominantGlobalLayerAtPoint")]
static class PaintGlobalLayerPatch
{
    static void Postfix(Vector3 worldPoint, ref TerrainLayer __result)
    {
        if (GroundPaint.Find(worldPoint, out bool ice))
            __result = GroundPaint.Override(__result, ice);
    }
}

[HarmonyPatch(typeof(TerrainManager), "GetDominantLevelLayerIndexAtPoint")]
static class PaintLevelLayerPatch
{
    static void Postfix(Vector3 worldPoint, ref int __result)
    {
        if (GroundPaint.Find(worldPoint, out bool ice))
            __result = GroundPaint.OverrideLevelIndex(__result, ice);
    }
}

[HarmonyPatch(typeof(TerrainManager), "GetDominantLayerSettingsAtPoint")]
static class PaintLayerSettingsPatch
{
    static void Postfix(Vector3 worldPoint, ref TerrainLayerSettings __result)
    {
        // The settings are swapped only when the override changes the layer and the settings table
        // has an entry for it; any exception keeps the original settings.
        if (__result == null || !GroundPaint.Find(worldPoint, out bool ice))
            return;
        try
        {
            var layer = GroundPaint.Override(__result.Layer, ice);
            if (layer != __result.Layer &&
                TerrainManager.Settings.LayerSettings.TryGetValue(layer, out var settings) &&
                settings != null)
                __result = settings;
        }
        catch
        {
        }
    }
}

[HarmonyPatch(typeof(FreezeBomb), "ServerExplode")]
static class FreezeBombIcePatch
{
    static void Postfix(Vector3 worldPosition)
    {
        if (Minigames.CardsOff)
            return;
        try
        {
            // HostIce itself does nothing on a player who is not the host.
            GroundPaint.HostIce(worldPosition);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[HoleBuffs] Ice patch: {e.Message}");
        }
    }
}

[HarmonyPatch(typeof(GolfBall), "OnFixedBUpdate")]
static class GroundskeeperPatch
{
    // Per ball: time spent in the air, and whether it was resting on the previous step.
    static readonly Dictionary<GolfBall, (float air, bool resting)> state = new();

    static void Postfix(GolfBall __instance)
    {
        try
        {
            var info = __instance.Owner != null ? __instance.Owner.PlayerInfo : null;
            // Any positive stack count turns painting on; the count does not change the radius.
            if (info == null || BuffSync.StacksFor(info, "z_groundskeeper") <= 0)
                return;
            var body = __instance.Rigidbody;
            if (body == null || body.isKinematic)
                return;
            // A ball with no entry starts with zero air time and not resting.
            state.TryGetValue(__instance, out var s);
            if (!__instance.IsGrounded)
            {
                // Air time grows by fixedDeltaTime on each physics step off the ground and goes
                // back to zero on the first grounded step.
                state[__instance] = (s.air + Time.fixedDeltaTime, false);
                return;
            }
            var at = __instance.transform.position;
            // Twenty-five steps of 0.02 s in the air give 0.5 s, so landing paints a LandRadius
            // disc; hops shorter than 0.4 s paint nothing.
            if (s.air >= 0.4f)
                GroundPaint.AddFairway(at, GroundPaint.LandRadius);
            bool resting = body.linearVelocity.sqrMagnitude < 0.05f;
            // A speed under about 0.22 counts as resting. The flag makes each stop paint one
            // StopRadius disc rather than one on every still step.
            if (resting && !s.resting)
                GroundPaint.AddFairway(at, GroundPaint.StopRadius);
            state[__instance] = (0f, resting);
        }
        catch
        {
        }
    }
}
