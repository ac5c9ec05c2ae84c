/*
 * Cuts drag on balls whose owner holds the ice ball card: one patch scales the result of the
 * ball's damping helper, the other bleeds off spin while the ball is grounded. Both do nothing for
 * owners without stacks.
 */
using HarmonyLib;
using UnityEngine;

namespace HoleBuffs;

[HarmonyPatch]
static class IceBallDampingPatch
{
    static System.Reflection.MethodBase TargetMethod()
        => Fx.FindMethod(typeof(GolfBall), "<ApplyLinearDamping>g__GetDamping");

    /// <summary>
    /// Stacks beyond the first add nothing: any count above zero multiplies the damping by the same
    /// 0.12, so a damping of 1.0 becomes 0.12.
    /// </summary>
    static void Postfix(GolfBall __instance, ref float __result)
    {
        try
        {
            var info = __instance.Owner != null ? __instance.Owner.PlayerInfo : null;
            if (info != null && BuffSync.StacksFor(info, Chaos.IceBallKey) > 0)
                __result *= 0.12f;
        }
        catch { }
    }
}

// Extra spin damping while the owner's ball is on the ground.
[HarmonyPatch(typeof(GolfBall), "OnFixedBUpdate")]
static class IceBallSkidPatch
{
    static void Postfix(GolfBall __instance)
    {
        try
        {
            var info = __instance.Owner != null ? __instance.Owner.PlayerInfo : null;
            if (info == null || BuffSync.StacksFor(info, Chaos.IceBallKey) <= 0) return;
            if (!__instance.IsGrounded) return;
            var rb = __instance.Rigidbody;
            if (rb != null && !rb.isKinematic)
                rb.angularVelocity *= 0.6f;
        }
        catch { }
    }
}
