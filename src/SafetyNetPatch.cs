/*
 * Sets Chaos.Returning while a ball is moved back in bounds, and lets Chaos.SafetyNet cancel a
 * penalty stroke.
 */
using HarmonyLib;
using UnityEngine;

namespace HoleBuffs;

[HarmonyPatch(typeof(GolfBall), nameof(GolfBall.ServerReturnToBounds))]
static class SafetyNetContextPatch
{
    static void Prefix(GolfBall __instance)
        => Chaos.Returning = __instance;

    static void Finalizer()
        => Chaos.Returning = null;
}

[HarmonyPatch(typeof(CourseManager), nameof(CourseManager.AddPenaltyStroke))]
static class SafetyNetPatch
{
    static bool Prefix(PlayerGolfer penalizedPlayer)
    {
        // Returning false skips the game's penalty. An exception lets the penalty apply.
        try { return !Chaos.SafetyNet(penalizedPlayer); }
        catch { return true; }
    }
}
