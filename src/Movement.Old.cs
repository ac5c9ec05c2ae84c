/*
 * Applies the local player's movement and swing buffs through Harmony patches on PlayerMovement
 * and Hittable. Ground and air target speeds share SpeedMath's multiplier. Spring-boots jumps can
 * trigger a vanish and get stronger velocity. Knockouts can be shortened, and recovering from one
 * can trigger a vanish. A giant-form dive gets a horizontal boost. Local also provides the driver
 * check the cart patches use, and every patch here acts only for the local player.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HoleBuffs
{
    internal static class Local
    {
        public static bool IsMe(PlayerInfo p) => Fx.IsMe(p);

        public static bool IAmDriving(GolfCartMovement cart)
        {
            if (cart == null) return false;
            var info = cart.GolfCartInfo;
            // True only when the cart reports a driver and that driver is the local player.
            return info != null && info.TryGetDriver(out var driver) && IsMe(driver);
        }

        public static bool InCart(PlayerInfo p)
        {
            try
            {
                // An exception while reading the seat counts as not being in a cart.
                return p != null && p.ActiveGolfCartSeat.IsValid();
            }
            catch
            {
                return false;
            }
        }
    }

    [HarmonyPatch]
    internal static class GroundSpeedPatch
    {
        /// <summary>
        /// Targets a local function of UpdateMovementSpeed found by name; the postfix scales the
        /// target speed it returns.
        /// </summary>
        private static MethodBase TargetMethod()
            => Fx.FindMethod(typeof(PlayerMovement), "<UpdateMovementSpeed>g__GetTargetSpeedOnGround");

        private static void Postfix(PlayerMovement __instance, ref float __result)
        {
            if (__instance.isLocalPlayer) __result *= SpeedMath.Mult(__instance);
        }
    }

    [HarmonyPatch]
    internal static class AirSpeedPatch
    {
        private static MethodBase TargetMethod()
            => Fx.FindMethod(typeof(PlayerMovement), "<UpdateMovementSpeed>g__GetTargetSpeedInAir");

        private static void Postfix(PlayerMovement __instance, ref float __result)
        {
            if (__instance.isLocalPlayer) __result *= SpeedMath.Mult(__instance);
        }
    }

    internal static class SpeedMath
    {
        // Run speed, plus a stronger smoke-bomb boost while invisible.
        public static float Mult(PlayerMovement m)
        {
            float mult = Buffs.Mult("p_feet");
            if (Buffs.Has("p_slip") && m.PlayerInfo != null && m.PlayerInfo.IsSmokeBombInvisibilityActive)
            {
                float boost = GameManager.ItemSettings.SmokeBombSpeedBoostFactor;
                // E.g. boost 1.5 and slip 2 multiply by (1 + 1) / 1.5 ≈ 1.333, so a speed already
                // carrying ×1.5 ends at ×2.0, doubling the bonus part.
                if (boost > 1f) mult *= (1f + (boost - 1f) * Buffs.Mult("p_slip")) / boost;
            }
            return mult;
        }
    }

    [HarmonyPatch(typeof(Hittable), "HitWithGolfSwing")]
    internal static class SwingPowerPatch
    {
        private static void Prefix(PlayerGolfer hitter, SwingType swingType, ref float power)
        {
            if (hitter == null || !hitter.isLocalPlayer) return;
            // Wind-up scales every local swing; afterburner scales only rocket-driver swings.
            power *= Buffs.Mult("a_windup");
            if (swingType == SwingType.RocketDriver) power *= Buffs.Mult("g_afterburner");
        }
    }

    [HarmonyPatch(typeof(PlayerMovement), "TriggerJumpInternal")]
    internal static class JumpPatch
    {
        private static readonly MethodInfo setVelocity = AccessTools.PropertySetter(typeof(PlayerMovement), "Velocity");

        private static void Postfix(PlayerMovement __instance)
        {
            if (!__instance.isLocalPlayer || !__instance.IsInSpringBootsJump) return;
            int shadow = Buffs.Stacks("p_shadowstep");
            // The vanish lasts 1 + stacks, so two shadowstep stacks give 3.
            if (shadow > 0) Fx.Vanish(1f + shadow);
            if (!Buffs.Has("g_coils") && !Buffs.Has("d_blastoff")) return;

            Vector3 velocity = __instance.Velocity;
            // Velocity that is not rising is left alone.
            if (velocity.y <= 0f) return;
            // Vertical speed grows by sqrt(mult), so rise height, which goes with speed squared,
            // grows by the multiplier: mult 2 gives ×1.414 speed.
            velocity.y *= Mathf.Sqrt(Buffs.Mult("g_coils"));
            float push = Buffs.Mult("d_blastoff");
            velocity.x *= push;
            velocity.z *= push;
            // Writes the velocity back through the Velocity property's setter, taken by
            // reflection.
            setVelocity.Invoke(__instance, new object[] { velocity });
        }
    }

    [HarmonyPatch(typeof(PlayerMovement), "SetKnockOutState")]
    internal static class KnockoutDurationPatch
    {
        private static readonly FieldInfo timer = AccessTools.Field(typeof(PlayerMovement), "timeUntilKnockoutRecovery");

        private static void Prefix(PlayerMovement __instance, out bool __state)
        {
            // Records the knockout state before the call so Postfix can tell entering a knockout
            // from leaving one.
            __state = __instance.IsKnockedOutOrRecovering;
        }

        private static void Postfix(PlayerMovement __instance, bool __state)
        {
            if (!__instance.isLocalPlayer) return;
            // A change from knocked out to not knocked out means recovery, which triggers the
            // vanish card.
            if (__state && !__instance.IsKnockedOutOrRecovering && Buffs.Has("p_vanish")) Fx.Vanish(2f);

            bool knockedOut = !__state && __instance.IsKnockedOutOrRecovering;
            float cut = Buffs.Mult("a_stomach");
            if (!knockedOut || cut <= 0f || timer == null) return;
            float left = (float)timer.GetValue(__instance);
            // Subtracts the a_stomach value from the remaining time, floored at 0.2: 3 left with a
            // cut of 1.5 gives 1.5, and a cut of 5 gives 0.2.
            timer.SetValue(__instance, Mathf.Max(0.2f, left - cut));
        }
    }

    [HarmonyPatch]
    internal static class DivePatch
    {
        private static MethodBase TargetMethod()
            => Fx.FindMethod(typeof(PlayerMovement), "<TryDiveInternal>g__ApplyRegularDive");

        private static void Postfix(PlayerMovement __instance)
        {
            if (!__instance.isLocalPlayer || !Buffs.Has("a_buffet")) return;
            var player = __instance.PlayerInfo;
            if (player == null || !player.IsInJumboBurgerGiantForm || player.Rigidbody == null) return;
            Vector3 velocity = player.Rigidbody.linearVelocity;
            // Multiplies x and z by sqrt(1.3) ≈ 1.14 and leaves vertical speed unchanged.
            float boost = Mathf.Sqrt(1.3f);
            player.Rigidbody.linearVelocity = new Vector3(velocity.x * boost, velocity.y, velocity.z * boost);
        }
    }
}
