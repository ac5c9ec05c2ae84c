/*
 * Scales golf cart handling for the local driver through Harmony patches on GolfCartMovement. Top
 * speed and wheel torque share one multiplier from CartMath: the turbo card, times the octane card
 * while coffee is active. Steering angles are scaled after the game sets them, and a successful
 * jump gets extra upward velocity. Two patches target local functions nested in OnBUpdate, found
 * by name through Fx.FindMethod, and reach the cart through the closure's captured-this field.
 * Each patch acts only when Local.IAmDriving confirms the local player drives that cart.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HoleBuffs
{
    [HarmonyPatch]
    internal static class CartTopSpeedPatch
    {
        /// <summary>
        /// Filled by TargetMethod only when the local function is found; while it is null, Prefix
        /// does nothing.
        /// </summary>
        private static FieldInfo thisField;
        private static FieldInfo factorField;

        private static MethodBase TargetMethod()
        {
            // The __instance that Prefix receives is the local function's closure object, not the
            // cart, so both field handles are taken from its declaring type.
            var method = Fx.FindMethod(typeof(GolfCartMovement), "<OnBUpdate>g__ApplyForwardInput");
            if (method != null)
            {
                thisField = AccessTools.Field(method.DeclaringType, "<>4__this");
                factorField = AccessTools.Field(method.DeclaringType, "maxSpeedFactor");
            }
            return method;
        }

        private static void Prefix(object __instance)
        {
            float mult = CartMath.SpeedMult();
            // A multiplier of exactly 1 changes nothing, so the reflection work is skipped.
            if (mult == 1f || thisField == null || factorField == null) return;
            var cart = thisField.GetValue(__instance) as GolfCartMovement;
            if (!Local.IAmDriving(cart)) return;
            // Scales the captured maxSpeedFactor before ApplyForwardInput reads it; e.g. a factor
            // of 0.8 with mult 1.25 becomes 1.0.
            factorField.SetValue(__instance, (float)factorField.GetValue(__instance) * mult);
        }
    }

    internal static class CartMath
    {
        /// <summary>
        /// Octane counts only while Fx.CoffeeActive; e.g. turbo 1.2 and octane 1.5 give 1.8 with
        /// coffee and 1.2 without.
        /// </summary>
        public static float SpeedMult() => Buffs.Mult("g_turbo") * (Fx.CoffeeActive ? Buffs.Mult("g_octane") : 1f);
    }

    [HarmonyPatch(typeof(GolfCartMovement), "SetAllWheelMotorTorque")]
    internal static class CartTorquePatch
    {
        private static void Prefix(GolfCartMovement __instance, ref float motorTorque)
        {
            float mult = CartMath.SpeedMult();
            // Zero torque stays zero under any multiplier, so the driver lookup is skipped for it.
            if (motorTorque != 0f && mult != 1f && Local.IAmDriving(__instance)) motorTorque *= mult;
        }
    }

    [HarmonyPatch]
    internal static class SteeringPatch
    {
        private static FieldInfo thisField;
        private static readonly FieldInfo left = AccessTools.Field(typeof(GolfCartMovement), "frontLeftWheelCollider");
        private static readonly FieldInfo right = AccessTools.Field(typeof(GolfCartMovement), "frontRightWheelCollider");

        private static MethodBase TargetMethod()
        {
            var method = Fx.FindMethod(typeof(GolfCartMovement), "<OnBUpdate>g__ApplySteering");
            if (method != null) thisField = AccessTools.Field(method.DeclaringType, "<>4__this");
            return method;
        }

        /// <summary>
        /// Runs after ApplySteering has written steerAngle, so the card multiplies the angle the
        /// game chose for this frame.
        /// </summary>
        private static void Postfix(object __instance)
        {
            if (!Buffs.Has("g_grip") || thisField == null) return;
            var cart = thisField.GetValue(__instance) as GolfCartMovement;
            if (!Local.IAmDriving(cart)) return;
            foreach (var field in new[] { left, right })
            {
                object wheel = field != null ? field.GetValue(cart) : null;
                // Read by reflection from the wheel's runtime type; a missing collider or property
                // skips only that wheel.
                PropertyInfo steer = wheel?.GetType().GetProperty("steerAngle");
                if (steer != null) steer.SetValue(wheel, (float)steer.GetValue(wheel) * Buffs.Mult("g_grip"));
            }
        }
    }

    [HarmonyPatch(typeof(GolfCartMovement), "TryTriggerJump")]
    internal static class CartJumpPatch
    {
        private static readonly FieldInfo settingsField = AccessTools.Field(typeof(GolfCartMovement), "settings");

        private static void Postfix(GolfCartMovement __instance, bool __result)
        {
            // A false __result means no jump started, so nothing is added.
            if (!__result || !Buffs.Has("g_stunt") || !Local.IAmDriving(__instance)) return;
            Rigidbody body = __instance.AsEntity != null ? __instance.AsEntity.Rigidbody : null;
            var settings = settingsField?.GetValue(__instance) as GolfCartMovementSettings;
            if (body == null || settings == null) return;
            // Adds JumpSpeed times (sqrt(mult) − 1); e.g. mult 4 adds one more JumpSpeed upward,
            // and the square root keeps the added height, which goes with speed squared, in line
            // with the multiplier.
            body.linearVelocity += Vector3.up * settings.JumpSpeed * (Mathf.Sqrt(Buffs.Mult("g_stunt")) - 1f);
        }
    }
}
