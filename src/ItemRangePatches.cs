/*
 * Widens landmine blasts and sharpens rocket homing by scaling settings values read inside the
 * game's methods. Each Prefix stores the owner in the shared Fx.Owner, the Transpiler hands the
 * named ItemSettings value and Scale to Fx.AfterGetter, Scale reads that owner's stacks, and the
 * Finalizer clears Fx.Owner afterwards.
 */
using HarmonyLib;

namespace HoleBuffs;

// Landmine Burst: a wider blast. Mines read the range inside their explode paths.
[HarmonyPatch]
static class LandmineRangePatch
{
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Landmine), nameof(Landmine.ServerExplode));
        yield return AccessTools.Method(typeof(Landmine), nameof(Landmine.OnExploded));
    }

    static void Prefix(Landmine __instance)
        => Fx.Owner = __instance.Owner != null ? __instance.Owner.PlayerInfo : null;

    /// <summary>
    /// Clearing here stops this owner from carrying over into the next patched call that reads
    /// Fx.Owner.
    /// </summary>
    static void Finalizer() => Fx.Owner = null;

    /// <summary>
    /// Adds 15% per stack: with two stacks a range of 10 becomes 10 × 1.3 = 13, and with none it
    /// stays 10.
    /// </summary>
    static float Scale(float v) => v * (1f + 0.15f * Fx.OwnerStacks("d_trigger"));

    static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> code)
        => Fx.AfterGetter(code, typeof(ItemSettings), "LandmineExplosionRange",
            AccessTools.Method(typeof(LandmineRangePatch), nameof(Scale)));
}

// Smart Seeker: the rocket turns harder toward its target.
[HarmonyPatch]
static class RocketHomingPatch
{
    static System.Reflection.MethodBase TargetMethod()
        => Fx.FindMethod(typeof(Rocket), "<OnFixedBUpdate>g__ApplyHoming");

    static void Prefix(Rocket __instance)
        => Fx.Owner = __instance.Networklauncher;

    static void Finalizer() => Fx.Owner = null;

    static float Scale(float v) => v * Fx.OwnerMult("d_smart");

    static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> code)
        => Fx.AfterGetter(code, typeof(ItemSettings), "RocketMaxVelocityRotationPerSecond",
            AccessTools.Method(typeof(RocketHomingPatch), nameof(Scale)));
}
