/*
 * Harmony patches that change how hard hits push players and when the local player can be knocked
 * out. Attack entry points record the attacker and item in HitContext (and collision handlers
 * record VehicleContext) in a prefix, and a finalizer clears them again. The knockback postfixes
 * read that context while the game computes the hit, then scale the returned vector by the
 * target's defense buffs and the attacker's damage buffs. KnockoutBlockPatch can cancel a local
 * knockout outright, and RocketJump turns the player's own back-blast into a launch.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;

namespace HoleBuffs
{
    // =========================================================================
    // Explicit hit context
    //
    // Each attack entry point records the attacker and the item once at the
    // start of the attack; the finalizer clears it again.
    // =========================================================================
    
    [HarmonyPatch(typeof(Hittable), "HitWithRocketLauncherBackBlastInternal")]
    internal static class Ctx_BackBlast
    {
        /// <summary>
        /// A finalizer runs even when the prefix skips the original or an exception is thrown, so
        /// the context never carries over into an unrelated later hit.
        /// </summary>
        private static void Finalizer() => HitContext.Clear();
        /// <summary>
        /// Returning false skips the game's back-blast hit entirely; returning true lets it run
        /// with the context set.
        /// </summary>
        private static bool Prefix(Hittable __instance, Vector3 direction, PlayerInventory rocketLauncherUser)
        {
            PlayerInfo user = rocketLauncherUser != null ? rocketLauncherUser.PlayerInfo : null;

            // Rocket Jump intercepts the back-blast: when my own blast hits me,
            // it launches me into the sky instead of hitting me.
            if (Buffs.Has("d_rocketjump") && HitContext.IsMyPlayer(__instance) && Fx.IsMe(user))
            {
                RocketJump.Launch(user, direction);
                // Skipping the original here means no knockback or knockout from that blast.
                return false;
            }

            // When MirrorBlocks says so, the hit is dropped before any context is recorded, so the
            // finalizer only clears what is already empty.
            if (HitContext.MirrorBlocks(__instance)) return false;
            // Recording ItemType.Rocket makes KnockbackPatch treat this hit as an explosion.
            HitContext.Set(user, ItemType.Rocket, false, true, false, false);
            return true;
        }
    }

    [HarmonyPatch(typeof(Hittable), "HitWithRocketDriverSwingPostHitSpinInternal")]
    internal static class Ctx_RocketSpin
    {
        private static void Finalizer() => HitContext.Clear();
        /// <summary>
        /// With ItemType.None, the item-specific multipliers in KnockbackPatch never match, but the
        /// attacker-wide checks (dive, bonus) still read this hitter.
        /// </summary>
        private static void Prefix(PlayerGolfer hitter) =>
            HitContext.Set(hitter != null ? hitter.PlayerInfo : null, ItemType.None);
    }

    internal static class RocketJump
    {
        /// <summary>
        /// May be null if the property cannot be found; Launch then falls back to setting the
        /// rigidbody velocity.
        /// </summary>
        private static readonly MethodInfo setVelocity =
            AccessTools.PropertySetter(typeof(PlayerMovement), "Velocity");

        public static void Launch(PlayerInfo me, Vector3 blastDirection)
        {
            try
            {
                // The blast is flattened to its horizontal part. If that is shorter than 0.1
                // (sqrMagnitude 0.01), for example a blast straight up, the player is pushed
                // backwards from where they face instead.
                Vector3 p = new Vector3(blastDirection.x, 0f, blastDirection.z);
                p = (p.sqrMagnitude > 0.01f ? p.normalized : -me.transform.forward);
                // 9 sideways plus 13 up gives a launch speed of about 15.8.
                Vector3 vel = p * 9f + Vector3.up * 13f;
                if (me.Movement != null && setVelocity != null)
                    setVelocity.Invoke(me.Movement, new object[] { vel });
                else if (me.Rigidbody != null)
                    me.Rigidbody.linearVelocity = vel;
                Plugin.Log.LogInfo("[HoleBuffs] Rocket Jump!");
            }
            catch (Exception e) { Plugin.Log.LogError("[HoleBuffs] Rocket Jump failed: " + e); }
        }
    }

    // =========================================================================
    // Our defense factor is floored at 40%; the game's own reduction stays untouched.
    // =========================================================================
    [HarmonyPatch(typeof(Hittable), "ApplyDefaultKnockbackReduction")]
    internal static class KnockbackPatch
    {
        /// <summary>
        /// Applies to the target's resistance only. Two 0.5 multipliers give 0.25, which is raised
        /// to 0.4; the attacker's multipliers are applied after the floor.
        /// </summary>
        public const float DefenseFloor = 0.4f;
        private static bool IsExplosion(ItemType t) => t == ItemType.Rocket || t == ItemType.RocketDriver;
        private static bool IsLightning(ItemType t) =>
            t == ItemType.Thunderstorm || t == ItemType.Railgun || t == ItemType.OrbitalLaser;

        private static void Postfix(Hittable __instance, ref Vector3 __result)
        {
            Entity targetEntity = __instance.AsEntity;
            if (targetEntity == null || !targetEntity.IsPlayer) return;
            PlayerInfo target = targetEntity.PlayerInfo;
            if (target == null) return;

            // resist collects the target's own reductions and dealt the attacker's boosts; both
            // start at 1 so absent buffs change nothing.
            float resist = 1f;
            float dealt = 1f;
            ItemType item = HitContext.Item;

            // Defense buffs are only read for the local player, since Buffs holds local stacks;
            // attackers are read through BuffSync so remote players' buffs count.
            if (Fx.IsMe(target))
            {
                resist *= Buffs.Mult("a_skin");
                if (IsLightning(item)) resist *= Buffs.Mult("s_rubber");
                if (IsExplosion(item) || HitContext.IsBackBlast)
                {
                    resist *= Buffs.Mult("d_pads");
                    if (Fx.CoffeeActive) resist *= Buffs.Mult("d_blastbrew");
                    if (Buffs.Has("c_crashtest") && Local.InCart(target))
                    {
                        resist *= Buffs.Mult("c_crashtest");
                        if (Fx.Ready("crashtest", target, null, 3f) && target.Movement != null)
                            SpeedBoost.GiveDirect(target.Movement, 2f);
                    }
                }
            }

            PlayerInfo hitter = HitContext.Attacker;
            // Hitting yourself never gets the attacker bonuses.
            if (hitter != null && hitter != target)
            {
                if (IsExplosion(item) && !HitContext.Bonus) dealt *= BuffSync.MultFor(hitter, "d_shrapnel");
                if (HitContext.IsDive) dealt *= BuffSync.MultFor(hitter, "a_heavy");
                if (!HitContext.Bonus)
                {
                    if (item == ItemType.DefibRaygun) dealt *= BuffSync.MultFor(hitter, "d_rounds");
                    if (item == ItemType.Shotgun) dealt *= BuffSync.MultFor(hitter, "a_biggame");
                    if (item == ItemType.Thunderstorm || item == ItemType.Railgun) dealt *= BuffSync.MultFor(hitter, "s_voltage");
                }
                // soft bonus hits deal half the knockback
                if (HitContext.SoftBonus) dealt *= 0.5f;
                if (HitContext.Bonus && item == ItemType.RocketDriver)
                {
                    int bf = BuffSync.StacksFor(hitter, "c_bellyflop");
                    // +25% per Bellyflop stack beyond the first (×1.5 at 3)
                    if (bf > 1) dealt *= 1f + 0.25f * (bf - 1);
                }
            }

            // Example: resist 0.3 and dealt 1.5 give max(0.4, 0.3) × 1.5 = 0.6.
            float factor = Mathf.Max(DefenseFloor, resist) * dealt;
            // The vector is left untouched when no buff changed anything.
            if (factor != 1f) __result *= factor;
        }
    }

    // Records the responsible driver of the cart involved in a knockout collision.
    [HarmonyPatch]
    internal static class Ctx_CartCollision
    {
        /// <summary>
        /// Resolves the nested collision handler by its name through Fx.FindMethod.
        /// </summary>
        static MethodBase TargetMethod() => Fx.FindMethod(typeof(PlayerMovement), "<OnCollisionEnter>g__HandlePotentiallyKnockingOutCollision");
        private static void Prefix(object[] __args)
        {
            // Cleared first so a failed lookup cannot leave a driver from an earlier collision.
            VehicleContext.Driver = null;
            try
            {
                // Reads the hitEntity field from the handler's first argument; only golf carts set
                // a driver.
                Entity hit = __args != null && __args.Length > 0 ? Fx.Field(__args[0], "hitEntity") as Entity : null;
                if (hit != null && hit.IsGolfCart && hit.AsGolfCart != null)
                    VehicleContext.Driver = hit.AsGolfCart.ResponsiblePlayer;
            }
            catch { }
        }
        private static void Finalizer() => VehicleContext.Driver = null;
    }

    // Marks vehicle hits that come from a traffic collision.
    [HarmonyPatch]
    internal static class Ctx_TrafficCollision
    {
        static MethodBase TargetMethod() => Fx.FindMethod(typeof(PlayerMovement), "<OnCollisionStay>g__HandleTrafficCollision");
        /// <summary>
        /// The flag is true only while the traffic handler runs, so VehicleKnockbackPatch sees it
        /// only for hits raised inside it.
        /// </summary>
        private static void Prefix() => VehicleContext.Traffic = true;
        private static void Finalizer() => VehicleContext.Traffic = false;
    }

    // Vehicle hits: my defense, Road Rage against traffic, and the driver's cart buffs.
    [HarmonyPatch(typeof(Hittable), "ApplyVehicleHitKnockbackReduction")]
    internal static class VehicleKnockbackPatch
    {
        private static void Postfix(Hittable __instance, ref Vector3 __result)
        {
            Entity targetEntity = __instance.AsEntity;
            if (targetEntity == null || !targetEntity.IsPlayer) return;
            PlayerInfo target = targetEntity.PlayerInfo;
            float factor = 1f;

            if (Fx.IsMe(target))
            {
                // The same 0.4 floor as KnockbackPatch: 0.5 × 0.6 = 0.3 is raised to 0.4. Road
                // Rage multiplies after the floor, so a traffic hit can drop to 0.4 × 0.15 = 0.06.
                float defense = Buffs.Mult("a_skin") * Buffs.Mult("g_crumple");
                factor *= Mathf.Max(KnockbackPatch.DefenseFloor, defense);
                // Road Rage: traffic collisions deal 15%
                if (VehicleContext.Traffic && Buffs.Has("g_roadrage")) factor *= 0.15f;
            }

            // The driver's Bumper scales the hit; Ram adds +50% while the
            // driver's shield is active.
            PlayerInfo driver = VehicleContext.Driver;
            // A driver hitting themselves gets no cart bonuses.
            if (driver != null && driver != target)
            {
                factor *= BuffSync.MultFor(driver, "g_bumper");
                // Ram needs at least one stack and an active shield at the moment of the hit; it
                // adds a flat ×1.5 regardless of stack count.
                if (BuffSync.StacksFor(driver, "g_ram") > 0 && driver.IsElectromagnetShieldActive)
                    factor *= 1.5f;
            }

            if (factor != 1f) __result *= factor;
        }
    }

    [HarmonyPatch(typeof(PlayerMovement), "TryKnockOut")]
    internal static class KnockoutBlockPatch
    {
        // Blocks every knockout of the local player until the given time.
        private static float blockUntil = -1f;
        /// <summary>
        /// May be null if the method is not found; the block still happens, only without the
        /// effect.
        /// </summary>
        private static readonly MethodInfo blockedFx =
            AccessTools.Method(typeof(PlayerMovement), "PlayKnockoutBlockedEffectForAllClients");
        /// <summary>
        /// Max keeps a longer active block from being shortened by a later, shorter one. Uses
        /// Time.time, matching the check in Prefix.
        /// </summary>
        internal static void BlockFor(float seconds) =>
            blockUntil = Mathf.Max(blockUntil, Time.time + seconds);

        private static bool IsLightning(KnockoutType t)
        {
            // Matches by the enum's name text, so any knockout type whose name contains one of
            // these words counts.
            string s = t.ToString();
            return s.Contains("Thunderstorm") || s.Contains("Railgun") || s.Contains("OrbitalLaser");
        }

        private static bool Prefix(PlayerMovement __instance, KnockoutType knockoutType, ref bool __result)
        {
            // Local player only: other players are left to their own clients.
            if (!__instance.isLocalPlayer) return true;

            PlayerInfo p = __instance.PlayerInfo;

            bool block =
                Time.time < blockUntil
                // Road Rage: cart knockouts
                || (Buffs.Has("g_roadrage") && knockoutType == KnockoutType.Gokart)
                || (Buffs.Has("c_rod") && p != null && p.IsInJumboBurgerGiantForm && IsLightning(knockoutType));
            if (!block) return true;

            // Reports that no knockout happened, and returning false skips the game's knockout.
            __result = false;
            try
            {
                if (blockedFx != null)
                {
                    // The effect's parameter type is read at runtime and its zero value passed;
                    // any failure is swallowed so the block still stands.
                    Type pt = blockedFx.GetParameters()[0].ParameterType;
                    blockedFx.Invoke(__instance, new object[] { Enum.ToObject(pt, 0) });
                }
            }
            catch { }
            return false;
        }
    }
}
