/*
 * Scales the local player's target ground and air speed by each active buff, status and
 * bonus-round effect, with small helpers that ask whether a player is the local one or is in a
 * cart. The two postfixes keep an order: a frozen bonus round forces zero, ground speed takes the
 * water factor first and records that as the base run speed, then both multiply by SpeedMath.Mult,
 * which checks each source in turn.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HoleBuffs
{
    internal static class Local
    {
        public static bool IsMe(PlayerInfo p)
        {
            return Fx.IsMe(p);
        }

        /// <summary>
        /// False for a null cart, missing cart info, no driver, or a driver who isn't the local
        /// player.
        /// </summary>
        public static bool IAmDriving(GolfCartMovement cart)
        {
            if (cart == null) return false;
            var info = cart.GolfCartInfo;
            PlayerInfo driver;
            return info != null && info.TryGetDriver(out driver) && IsMe(driver);
        }

        public static bool InCart(PlayerInfo p)
        {
            // Any exception while reading the seat counts as not in a cart.
            try { return p != null && p.ActiveGolfCartSeat.IsValid(); }
            catch { return false; }
        }
    }

    [HarmonyPatch]
    internal static class GroundSpeedPatch
    {
        static MethodBase TargetMethod()
        {
            return Fx.FindMethod(typeof(PlayerMovement), "<UpdateMovementSpeed>g__GetTargetSpeedOnGround");
        }

        /// <summary>
        /// Example: a target of 6 with a water factor of 0.5 stores 3 as BaseRunSpeed, and a buff
        /// multiplier of 1.2 then returns 3.6.
        /// </summary>
        static void Postfix(PlayerMovement __instance, ref float __result)
        {
            if (!__instance.isLocalPlayer) return;
            if (Minigames.FreezeMovement) { __result = 0f; return; }
            __result *= AllTerrain.WaterSpeedMult(__instance);
            // Run speed before the buffs, for anything that scales off it.
            Focus.BaseRunSpeed = __result;
            __result *= SpeedMath.Mult(__instance);
        }
    }

    [HarmonyPatch]
    internal static class AirSpeedPatch
    {
        static MethodBase TargetMethod()
        {
            return Fx.FindMethod(typeof(PlayerMovement), "<UpdateMovementSpeed>g__GetTargetSpeedInAir");
        }

        static void Postfix(PlayerMovement __instance, ref float __result)
        {
            if (!__instance.isLocalPlayer) return;
            if (Minigames.FreezeMovement) { __result = 0f; return; }
            // Air speed takes no water factor and leaves BaseRunSpeed at the last ground value.
            __result *= SpeedMath.Mult(__instance);
        }
    }

    /// <summary>Everything that scales the local player's movement speed, multiplied together.</summary>
    internal static class SpeedMath
    {
        public static float Mult(PlayerMovement m)
        {
            float mult = Buffs.Mult("p_feet") * Buffs.Mult("g_sprinter");
            if (Focus.BallLiesWell) mult *= Buffs.Mult("z_stroll");
            if (Buffs.Has("g_offroad") && AllTerrain.OnRoughGround(m)) mult *= Buffs.Mult("g_offroad");
            // Each Belly point takes 5% off, so a Belly of 4 gives a factor of 0.8.
            if (Focus.Belly > 0) mult *= 1f - 0.05f * Focus.Belly;
            if (Time.time < Focus.ConcussedUntil) mult *= Focus.ConcussedMult;
            mult *= Statuses.SpeedMult;
            mult *= Chaos.SlipstreamMult * Chaos.ClutchMult;
            if (Stormrider.Flying) mult *= 1.2f;
            mult *= Minigames.CartBoostMult;
            if (Buffs.Has("a_fullbelly") && Focus.MeHoldingItem) mult *= Buffs.Mult("a_fullbelly");
            // The stride factor applies only while this golfer is aiming or charging a swing.
            var golfer = m.PlayerInfo != null ? m.PlayerInfo.AsGolfer : null;
            if (golfer != null && (golfer.IsAimingSwing || golfer.IsChargingSwing)) mult *= Buffs.Mult("z_stride");
            return mult;
        }
    }
}
