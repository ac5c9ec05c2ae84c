/*
 * Harmony patches that change the local player's swings, jumps, dives, knockouts, get-up timing
 * and golf cart handling according to buff stacks and multipliers from Buffs, Statuses, Chaos,
 * Focus and Minigames. The hit patches (Ctx_*) can cancel a hit through HitContext.MirrorBlocks,
 * and otherwise store the attacker and kind of hit in HitContext's thread-static fields in a
 * prefix and clear them in a finalizer. KnockbackPatch reads those fields, so attacker-based
 * scaling only applies when ApplyDefaultKnockbackReduction runs inside one of the patched hit
 * methods. SwingMath gives the swing-meter distance estimate the ball power factors that
 * SwingPowerPatch applies to every own-ball hit. Patches that reach private members by reflection
 * do nothing when the lookup returned null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HoleBuffs
{
    /// <summary>
    /// Prefix on Hittable.HitWithGolfSwing that rescales power and side spin before the original
    /// method uses them; most factors apply only when the local player hits their own ball.
    /// </summary>
    [HarmonyPatch(typeof(Hittable), "HitWithGolfSwing")]
    internal static class SwingPowerPatch
    {
        private static void Prefix(Hittable __instance, PlayerGolfer hitter, SwingType swingType, ref float power, ref float sideSpin)
        {
            // Swings by other players pass through unchanged.
            if (hitter == null || !hitter.isLocalPlayer) return;

            float charge = hitter.SwingNormalizedCharge;
            GolfBall ball = Focus.MyBall();
            // ownBall is true only when the struck hittable is the local player's own ball; the
            // perfect-swing, afterburner and PowerMult factors below also apply to hits on
            // anything else.
            bool ownBall = ball != null && ball.AsEntity != null && ball.AsEntity.AsHittable == __instance;
            // A swing pitch at or below 0.01 is treated as a putt, and fullSwing below uses the
            // opposite test.
            bool putt = hitter.SwingPitch <= 0.01f;

            if (ownBall && !putt)
            {
                float cap = Statuses.ShakyCap;
                // Lowers power in proportion to the lost charge and lowers charge itself. Example:
                // cap 0.8, charge 1.0 gives power × 0.8 and charge 0.8, so the perfect test below
                // fails.
                if (cap < 1f && charge > cap)
                {
                    power *= cap / charge;
                    charge = cap;
                }
            }
            if (ownBall)
            {
                power *= Statuses.TeePower * Chaos.ClutchMult;
                // Runs after TeePower and ClutchMult have been read for this swing.
                Statuses.OnOwnSwing(putt);
            }

            // Uses the charge after the shaky cap, so a capped swing never counts as perfect.
            bool perfect = Mathf.Abs(charge - 1f) < 0.001f;
            power *= SwingMath.PowerMult;
            if (ownBall) power *= Focus.StreakPower;
            if (ownBall) sideSpin *= Buffs.Mult("z_straight");

            // Short-circuiting means Chaos.TakeWild is only called for full swings on the own
            // ball, so putts never consume it.
            if (ownBall && !putt && Chaos.TakeWild())
            {
                float maxFumble = 1f;
                try { maxFumble = GameManager.GolfSettings.MaxSwingFumbleSideSpin; }
                catch { }
                // Random sign with a magnitude of at least the game's maximum fumble side spin, or
                // 1 if reading the settings throws. Example: fumble 2 and side spin 0.5 give ±2.
                sideSpin = (UnityEngine.Random.value < 0.5f ? -1f : 1f) * Mathf.Max(maxFumble, Mathf.Abs(sideSpin));
            }

            if (perfect) power *= Buffs.Mult("s_perfect");
            // Example: MiddlePath 3 gives power × 1.18.
            if (ownBall) power *= 1f + 0.06f * Focus.MiddlePath;

            bool fullSwing = hitter.SwingPitch > 0.01f;
            if (ownBall && fullSwing)
            {
                if (Focus.BallOnFairway && Focus.Alone)
                    power *= 1f + 0.15f * Buffs.Stacks("c_hiddenpath");
                // The belly charge is spent by the next full swing on the own ball; putts leave it
                // set.
                if (Focus.BellyCharged)
                {
                    // Example: 2 stacks give power × 1.7.
                    power *= 1f + 0.35f * Buffs.Stacks("c_thunderbelly");
                    Focus.BellyCharged = false;
                }
            }

            // Applies to any hittable struck with the rocket driver, not only the own ball.
            if (swingType == SwingType.RocketDriver) power *= Buffs.Mult("g_afterburner");

            // Receives the charge after any shaky cap was applied.
            if (ownBall) Focus.OnOwnBallHit(ball, charge, putt);

            if (ownBall && perfect && !putt && Buffs.Has("s_static") && hitter.PlayerInfo != null && hitter.PlayerInfo.Movement != null)
                SpeedBoost.GiveDirect(hitter.PlayerInfo.Movement, Buffs.Mult("s_static"));
        }
    }

    /// <summary>
    /// Multipliers the swing-meter transpiler multiplies into the hit-speed settings, so the
    /// estimate includes PowerMult, LieMult, StreakPower and TeePower; the swing-time factors such
    /// as ShakyCap, ClutchMult or the perfect bonus are not included.
    /// </summary>
    internal static class SwingMath
    {
        public static float PowerMult => 1f;
        public static float LieMult => 1f;
        public static float BallMult => PowerMult * LieMult * Focus.StreakPower * Statuses.TeePower;
        public static float RocketDriverMult => BallMult * Buffs.Mult("g_afterburner");
    }

    /// <summary>
    /// Transpiler on the hole distance estimation function inside PlayerGolfer's OnBUpdate, found
    /// by name through Fx.FindMethod.
    /// </summary>
    [HarmonyPatch]
    internal static class SwingMeterFlagPatch
    {
        private static MethodBase TargetMethod()
        {
            return Fx.FindMethod(typeof(PlayerGolfer), "<OnBUpdate>g__UpdateHoleDistanceEstimationForOwnBall");
        }

        private static float Regular(float v) { return v * SwingMath.BallMult; }

        private static float Rocket(float v) { return v * SwingMath.RocketDriverMult; }

        /// <summary>
        /// Each listed SwingHittableSettings field is passed to Fx.AfterGetter with the helper that
        /// scales its value: regular and jumbo burger speeds use Regular, rocket driver speeds use
        /// Rocket, which adds the afterburner factor the swing prefix applies to RocketDriver
        /// swings.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            MethodInfo regular = AccessTools.Method(typeof(SwingMeterFlagPatch), "Regular");
            MethodInfo rocket = AccessTools.Method(typeof(SwingMeterFlagPatch), "Rocket");
            Type settings = typeof(SwingHittableSettings);
            foreach (string field in new[] { "MaxPowerSwingHitSpeed", "MaxPowerPuttHitSpeed", "MinPowerJumboBurgerGiantSwingHitSpeed",
                                             "MaxPowerJumboBurgerGiantSwingHitSpeed", "MinPowerJumboBurgerGiantPuttHitSpeed", "MaxPowerJumboBurgerGiantPuttHitSpeed" })
                code = Fx.AfterGetter(code, settings, field, regular);
            foreach (string field in new[] { "MinPowerRocketDriverSwingHitSpeed", "MaxPowerRocketDriverSwingHitSpeed",
                                             "MinPowerRocketDriverPuttHitSpeed", "MaxPowerRocketDriverPuttHitSpeed" })
                code = Fx.AfterGetter(code, settings, field, rocket);
            return code;
        }
    }

    /// <summary>
    /// Postfix on jump triggering that changes the local player's velocity afterwards through the
    /// reflected Velocity setter.
    /// </summary>
    [HarmonyPatch(typeof(PlayerMovement), "TriggerJumpInternal")]
    internal static class JumpPatch
    {
        private static readonly MethodInfo setVelocity = AccessTools.PropertySetter(typeof(PlayerMovement), "Velocity");

        private static void Postfix(PlayerMovement __instance)
        {
            // Without the setter none of the velocity changes can be written back.
            if (!__instance.isLocalPlayer || setVelocity == null) return;
            Vector3 velocity = __instance.Velocity;

            if (!__instance.IsInSpringBootsJump)
            {
                PlayerInfo player = __instance.PlayerInfo;
                // High jump only affects upward, non-spring-boots jumps outside jumbo burger giant
                // form.
                if (!Buffs.Has("p_highjump") || velocity.y <= 0f || player == null || player.IsInJumboBurgerGiantForm) return;
                // Under constant gravity jump height grows with the square of vertical speed, so
                // multiplying speed by √m multiplies height by m; m = 2 scales speed by about
                // 1.41.
                velocity.y *= Mathf.Sqrt(Buffs.Mult("p_highjump"));
                setVelocity.Invoke(__instance, new object[] { velocity });
                return;
            }

            // Spring boots path: each shadow step stack adds 2 seconds of vanish.
            int shadow = Buffs.Stacks("p_shadowstep");
            if (shadow > 0) Fx.Vanish(2f * shadow);
            if (velocity.y > 0f) Stormrider.OnSpringJump();
            if (velocity.y > 0f) ItemLegends.OnSpringTakeOff();

            int coils = Buffs.Stacks("g_coils");
            // Example: 2 coil stacks give a speed boost of 3.
            if (coils > 0 && velocity.y > 0f) SpeedBoost.GiveDirect(__instance, 1f + coils);

            float blast = Buffs.Mult("d_blastoff");
            // Blast off scales only horizontal speed and is skipped when its multiplier is exactly
            // 1 or the jump is not upward.
            if (blast == 1f || velocity.y <= 0f) return;
            velocity.x *= blast;
            velocity.z *= blast;
            setVelocity.Invoke(__instance, new object[] { velocity });
        }
    }

    /// <summary>
    /// Prefix and postfix around SetKnockOutState; the prefix stores in __state whether the player
    /// was already knocked out or recovering.
    /// </summary>
    [HarmonyPatch(typeof(PlayerMovement), "SetKnockOutState")]
    internal static class KnockoutDurationPatch
    {
        private static readonly FieldInfo timer = AccessTools.Field(typeof(PlayerMovement), "timeUntilKnockoutRecovery");

        private static void Prefix(PlayerMovement __instance, out bool __state)
        {
            __state = __instance.IsKnockedOutOrRecovering;
        }

        private static void Postfix(PlayerMovement __instance, bool __state)
        {
            if (!__instance.isLocalPlayer) return;
            // Acts only on the transition into knockout, so repeated calls during one knockout
            // neither report it again nor shorten it twice.
            if (__state || !__instance.IsKnockedOutOrRecovering) return;

            Focus.OnKnockedOut();
            float reduction = Buffs.Mult("a_stomach");
            // A non-positive reduction or a missing field leaves the timer untouched.
            if (reduction <= 0f || timer == null) return;
            float left = (float)timer.GetValue(__instance);
            // Subtracts seconds with a floor of 0.2. Example: 3 seconds left and reduction 1.5
            // leave 1.5; reduction 5 leaves 0.2.
            timer.SetValue(__instance, Mathf.Max(0.2f, left - reduction));
        }
    }

    /// <summary>
    /// Postfix on the regular dive function inside TryDiveInternal, found by name.
    /// </summary>
    [HarmonyPatch]
    internal static class DivePatch
    {
        private static MethodBase TargetMethod()
        {
            return Fx.FindMethod(typeof(PlayerMovement), "<TryDiveInternal>g__ApplyRegularDive");
        }

        private static void Postfix(PlayerMovement __instance)
        {
            if (!__instance.isLocalPlayer) return;
            ItemLegends.StopBouncing();
            // A successful phantom step ends the patch, so long dive is not applied on that dive.
            if (ItemLegends.TryPhantomStep(__instance)) return;

            PlayerInfo player = __instance.PlayerInfo;
            if (player == null || player.Rigidbody == null) return;

            float mult = 1f;
            // Example: 1 stack doubles horizontal speed, 2 stacks triple it; vertical speed is
            // kept.
            if (Buffs.Has("p_longdive")) mult *= 1f + Buffs.Stacks("p_longdive");
            if (mult == 1f) return;

            Vector3 v = player.Rigidbody.linearVelocity;
            player.Rigidbody.linearVelocity = new Vector3(v.x * mult, v.y, v.z * mult);
        }
    }

    /// <summary>
    /// Prefix on UpdateSwingNormalizedPower that changes charge speed by moving the private
    /// swingPowerTimestamp, the time the meter measures elapsed charge from.
    /// </summary>
    [HarmonyPatch(typeof(PlayerGolfer), "UpdateSwingNormalizedPower")]
    internal static class SwingMeterPatch
    {
        /// <summary>
        /// Seconds the meter has been held at full charge in the current swing; SwingStartPatch
        /// resets it to 0.
        /// </summary>
        internal static float sweetHeld;
        private static readonly FieldInfo timestamp = AccessTools.Field(typeof(PlayerGolfer), "swingPowerTimestamp");

        private static void Prefix(PlayerGolfer __instance, bool forSwingRelease)
        {
            // Only adjusts while charging; the call made for swing release reads the timestamp
            // unchanged.
            if (forSwingRelease || !__instance.isLocalPlayer || !__instance.IsChargingSwing || timestamp == null) return;

            float speed = Buffs.Mult("s_quickdraw") * Statuses.JitterMult;
            PlayerMovement movement = __instance.PlayerInfo != null ? __instance.PlayerInfo.Movement : null;
            if (Buffs.Has("c_overclock") && movement != null && movement.SpeedBoostRemainingTime > 0f)
                speed *= 1f + 0.15f * Buffs.Stacks("c_overclock");

            float sweet = Buffs.Mult("s_sweet");
            // Nothing to do when speed is normal and there is no sweet spot hold.
            if (speed == 1f && sweet <= 0f) return;

            double started = (double)timestamp.GetValue(__instance);
            double elapsed = Time.timeAsDouble - started;
            float fullCharge = GameManager.GolfSettings.ChargeTimeForRegularFullCharge;
            float dt = Time.deltaTime;
            // Moving the start earlier by dt × (speed − 1) each frame makes elapsed grow at speed
            // × real time. Example: speed 1.5 and dt 0.02 move it 0.01 earlier, so elapsed grows
            // 0.03 that frame; speeds below 1 move it later instead.
            if (elapsed < fullCharge && speed > 1f)
                started -= dt * (speed - 1f);
            else if (elapsed < fullCharge && speed < 1f)
                started += dt * (1f - speed);
            else if (elapsed >= fullCharge && sweetHeld < sweet)
            {
                started = Time.timeAsDouble - fullCharge;   // the meter stays at exactly 100%
                // The hold lasts until sweetHeld reaches the s_sweet value, after which elapsed
                // grows past full charge again.
                sweetHeld += dt;
            }
            // Written back in every case, even when no branch changed it.
            timestamp.SetValue(__instance, started);
        }
    }

    /// <summary>
    /// Postfix on TryStartChargingSwing; on a successful local start it resets the sweet spot hold
    /// and notifies Statuses.
    /// </summary>
    [HarmonyPatch(typeof(PlayerGolfer), "TryStartChargingSwing")]
    internal static class SwingStartPatch
    {
        private static void Postfix(PlayerGolfer __instance, bool __result)
        {
            if (__result && __instance.isLocalPlayer)
            {
                SwingMeterPatch.sweetHeld = 0f;
                Statuses.OnSwingStart();
            }
        }
    }

    /// <summary>
    /// Postfix on the get-up check inside UpdateDivingState, found by name, that lets kip-up
    /// players get up earlier.
    /// </summary>
    [HarmonyPatch]
    internal static class GetUpStartPatch
    {
        private static MethodBase TargetMethod()
        {
            return Fx.FindMethod(typeof(PlayerMovement), "<UpdateDivingState>g__ShouldStartGettingUp");
        }

        private static void Postfix(PlayerMovement __instance, ref bool __result)
        {
            // Only turns a false result into true, and only for the local grounded player with the
            // buff.
            if (__result || !__instance.isLocalPlayer || !Buffs.Has("p_kipup")) return;
            if (__instance.DivingState != DivingState.Grounded) return;

            // Example: a minimum ground time of 1 second with a kip-up multiplier of 0.5 allows
            // getting up after 0.5 seconds.
            float minGroundTime = GameManager.PlayerMovementSettings.DiveMinGroundTimeToGetUp * Buffs.Mult("p_kipup");
            if (Time.timeAsDouble - __instance.DivingStateTimestamp < minGroundTime) return;

            PlayerInfo player = __instance.PlayerInfo;
            // The player still has to give movement input above 0.1 or want to emote, as the
            // result depends only on these.
            __result = __instance.RawMoveVectorMagnitude > 0.1f || (player != null && player.WantsToPlayEmote);
        }
    }

    /// <summary>
    /// Postfix on UpdateDivingState that ends the getting-up state once the kip-up shortened
    /// duration has passed.
    /// </summary>
    [HarmonyPatch(typeof(PlayerMovement), "UpdateDivingState")]
    internal static class GetUpFinishPatch
    {
        private static readonly MethodInfo setDivingState = AccessTools.Method(typeof(PlayerMovement), "SetDivingState");

        private static void Postfix(PlayerMovement __instance)
        {
            if (!__instance.isLocalPlayer || !Buffs.Has("p_kipup") || setDivingState == null) return;
            if (__instance.DivingState != DivingState.GettingUp) return;

            // Example: a get-up duration of 1 second and multiplier 0.5 reset the state to None
            // after 0.5 seconds.
            float duration = GameManager.PlayerMovementSettings.DiveGetUpDuration * Buffs.Mult("p_kipup");
            if (Time.timeAsDouble - __instance.DivingStateTimestamp >= duration)
                setDivingState.Invoke(__instance, new object[] { DivingState.None });
        }
    }

    /// <summary>
    /// Prefix on the forward input function inside GolfCartMovement's OnBUpdate; it raises the
    /// cart's top speed by scaling the maxSpeedFactor field of the object the function runs on.
    /// </summary>
    [HarmonyPatch]
    internal static class CartTopSpeedPatch
    {
        private static FieldInfo thisField;
        private static FieldInfo factorField;

        private static MethodBase TargetMethod()
        {
            MethodBase method = Fx.FindMethod(typeof(GolfCartMovement), "<OnBUpdate>g__ApplyForwardInput");
            if (method != null)
            {
                // Cached here because the fields belong to the target method's declaring type,
                // known only once it is found; "<>4__this" holds the cart.
                thisField = AccessTools.Field(method.DeclaringType, "<>4__this");
                factorField = AccessTools.Field(method.DeclaringType, "maxSpeedFactor");
            }
            return method;
        }

        private static void Prefix(object __instance)
        {
            float mult = CartMath.SpeedMult();
            if (mult == 1f || thisField == null || factorField == null) return;
            if (!Local.IAmDriving(thisField.GetValue(__instance) as GolfCartMovement)) return;
            // Only carts the local player drives are changed.
            factorField.SetValue(__instance, (float)factorField.GetValue(__instance) * mult);
        }
    }

    internal static class CartMath
    {
        /// <summary>
        /// Product of minigame, turbo, octane (while coffee is active) and cart path (on short
        /// grass) factors. Example: turbo 1.2 and 1 cart path stack give 1.2 × 1.35 = 1.62.
        /// </summary>
        public static float SpeedMult()
        {
            return Minigames.CartBoostMult * Minigames.CartSpeedMult * Buffs.Mult("g_turbo")
                * (Fx.CoffeeActive ? Buffs.Mult("g_octane") : 1f)
                * (Buffs.Has("c_cartpath") && Focus.MeOnShortGrass ? 1f + 0.35f * Buffs.Stacks("c_cartpath") : 1f);
        }
    }

    /// <summary>
    /// Prefix on SetAllWheelMotorTorque that scales torque for the local driver with the same speed
    /// multiplier.
    /// </summary>
    [HarmonyPatch(typeof(GolfCartMovement), "SetAllWheelMotorTorque")]
    internal static class CartTorquePatch
    {
        private static void Prefix(GolfCartMovement __instance, ref float motorTorque)
        {
            float mult = CartMath.SpeedMult();
            if (motorTorque != 0f && mult != 1f && Local.IAmDriving(__instance))
                motorTorque *= Mathf.Pow(mult, Tuner.V("TorqueExponent"));
        }
    }

    /// <summary>
    /// Postfix on the steering function inside GolfCartMovement's OnBUpdate that scales the front
    /// wheels' steer angle for the local driver with grip.
    /// </summary>
    [HarmonyPatch]
    internal static class SteeringPatch
    {
        private static FieldInfo thisField;
        private static readonly FieldInfo left = AccessTools.Field(typeof(GolfCartMovement), "frontLeftWheelCollider");
        private static readonly FieldInfo right = AccessTools.Field(typeof(GolfCartMovement), "frontRightWheelCollider");

        private static MethodBase TargetMethod()
        {
            MethodBase method = Fx.FindMethod(typeof(GolfCartMovement), "<OnBUpdate>g__ApplySteering");
            if (method != null)
                thisField = AccessTools.Field(method.DeclaringType, "<>4__this");
            return method;
        }

        private static void Postfix(object __instance)
        {
            if (!Buffs.Has("g_grip") || thisField == null) return;
            GolfCartMovement cart = thisField.GetValue(__instance) as GolfCartMovement;
            if (!Local.IAmDriving(cart)) return;

            // Runs after the game set the steer angle this frame, so it scales that fresh value;
            // the steerAngle property is looked up by reflection on each wheel's runtime type.
            foreach (FieldInfo wheelField in new[] { left, right })
            {
                object wheel = wheelField?.GetValue(cart);
                PropertyInfo steer = wheel?.GetType().GetProperty("steerAngle");
                if (steer != null)
                    steer.SetValue(wheel, (float)steer.GetValue(wheel) * Buffs.Mult("g_grip"));
            }
        }
    }

    /// <summary>
    /// Postfix on TryTriggerJump that adds extra upward speed after a successful cart jump for the
    /// local driver with nitro.
    /// </summary>
    [HarmonyPatch(typeof(GolfCartMovement), "TryTriggerJump")]
    internal static class CartJumpPatch
    {
        private static readonly FieldInfo settingsField = AccessTools.Field(typeof(GolfCartMovement), "settings");

        private static void Postfix(GolfCartMovement __instance, bool __result)
        {
            if (!__result || !Buffs.Has("g_nitro") || !Local.IAmDriving(__instance)) return;

            Rigidbody body = __instance.AsEntity != null ? __instance.AsEntity.Rigidbody : null;
            GolfCartMovementSettings settings = settingsField?.GetValue(__instance) as GolfCartMovementSettings;
            if (body == null || settings == null) return;

            // If the jump gave JumpSpeed upward, adding JumpSpeed × (√m − 1) brings it to
            // JumpSpeed × √m, scaling jump height by m; m = 4 adds one more JumpSpeed.
            body.linearVelocity += Vector3.up * settings.JumpSpeed * (Mathf.Sqrt(Buffs.Mult("g_nitro")) - 1f);
        }
    }

    /// <summary>
    /// Holds who is hitting and how, for the hit currently being processed, and decides whether the
    /// local player dodges a hit.
    /// </summary>
    internal static class HitContext
    {
        /// <summary>
        /// Thread-static: set by the Ctx_* prefixes and cleared by their finalizers on the same
        /// thread.
        /// </summary>
        [ThreadStatic] internal static PlayerInfo Attacker;
        [ThreadStatic] internal static bool IsDive;
        [ThreadStatic] internal static bool IsBackBlast;
        [ThreadStatic] internal static bool IsProjectile;
        [ThreadStatic] internal static ItemType Item;
        [ThreadStatic] internal static bool Bonus;
        [ThreadStatic] internal static bool SoftBonus;

        /// <summary>
        /// Evasion result is reused for 0.2 seconds, so several hit calls from one event share a
        /// single roll.
        /// </summary>
        private static float lastEvasionRoll = -10f;
        private static bool lastEvasionResult;
        /// <summary>
        /// Once set, Smoke &amp; Mirrors blocks no more hits; nothing here resets it.
        /// </summary>
        internal static bool MirrorUsed;
        /// <summary>
        /// Time the local player was last invisible; mirrors only block within 0.3 seconds of it.
        /// </summary>
        internal static float LastInvisibleTime = -100f;

        internal static void Set(PlayerInfo p, ItemType item = ItemType.None, bool dive = false, bool backBlast = false, bool bonus = false, bool soft = false)
        {
            Attacker = p;
            Item = item;
            IsDive = dive;
            IsBackBlast = backBlast;
            Bonus = bonus;
            SoftBonus = soft;
            // Always reset; Ctx_Projectile sets it to true after calling Set.
            IsProjectile = false;
        }

        internal static void Clear()
        {
            Set(null);
        }

        internal static bool IsMyPlayer(Hittable h)
        {
            Entity entity = h != null ? h.AsEntity : null;
            return entity != null && entity.IsPlayer && Fx.IsMe(entity.PlayerInfo);
        }

        private static bool EvasionDodges(Hittable h)
        {
            if (!Buffs.Has("p_evasion") || !IsMyPlayer(h)) return false;
            // Within the 0.2 second window the earlier result is returned without rolling or
            // announcing again.
            if (Time.time - lastEvasionRoll < 0.2f) return lastEvasionResult;

            lastEvasionRoll = Time.time;
            // Chance is the multiplier minus 1, clamped to 0–1. Example: 1.25 gives a 25% dodge.
            float chance = Mathf.Clamp01(Buffs.Mult("p_evasion") - 1f);
            lastEvasionResult = UnityEngine.Random.value < chance;
            if (lastEvasionResult) Focus.Say("Evaded!", false, false);
            return lastEvasionResult;
        }

        internal static bool MirrorBlocks(Hittable h)
        {
            // Evasion is tried first, and a dodge does not use up the mirror.
            if (EvasionDodges(h)) return true;
            if (!Buffs.Has("p_mirrors") || MirrorUsed || !IsMyPlayer(h)) return false;
            if (Time.time - LastInvisibleTime > 0.3f) return false;

            MirrorUsed = true;
            Plugin.Log.LogInfo("[HoleBuffs] Smoke & Mirrors: the hit missed!");
            return true;
        }
    }

    /// <summary>
    /// Prefix and finalizer on the golf swing hit; returning false from the prefix skips the
    /// original hit.
    /// </summary>
    [HarmonyPatch(typeof(Hittable), "HitWithGolfSwingInternal")]
    internal static class Ctx_Swing
    {
        private static bool Prefix(Hittable __instance, PlayerGolfer hitter, SwingType swingType)
        {
            if (HitContext.MirrorBlocks(__instance)) return false;

            PlayerInfo attacker = hitter != null ? hitter.PlayerInfo : null;
            if (HitContext.IsMyPlayer(__instance))
            {
                Focus.RecordHitOnMe(attacker, ItemType.None, false);
                if (swingType == SwingType.RocketDriver) Focus.RecordGearHitOnMe(attacker);
            }
            HitContext.Set(attacker);
            return true;
        }

        /// <summary>
        /// Finalizers run even if the original method throws, so the context never leaks into a
        /// later hit.
        /// </summary>
        private static void Finalizer() { HitContext.Clear(); }
    }

    [HarmonyPatch(typeof(Hittable), "HitWithSwingProjectileInternal")]
    internal static class Ctx_Projectile
    {
        private static bool Prefix(Hittable __instance, PlayerGolfer responsiblePlayer)
        {
            // A blocked projectile hit is skipped before anything is recorded.
            if (HitContext.MirrorBlocks(__instance)) return false;

            PlayerInfo attacker = responsiblePlayer != null ? responsiblePlayer.PlayerInfo : null;
            if (HitContext.IsMyPlayer(__instance))
            {
                Focus.RecordHitOnMe(attacker, ItemType.None, true);
                Focus.RecordBallHitOnMe(attacker);
            }
            HitContext.Set(attacker);
            // Set after HitContext.Set, which resets IsProjectile.
            HitContext.IsProjectile = true;
            return true;
        }

        private static void Finalizer() { HitContext.Clear(); }
    }

    [HarmonyPatch(typeof(Hittable), "HitWithDiveInternal")]
    internal static class Ctx_Dive
    {
        private static bool Prefix(Hittable __instance, PlayerMovement hitter)
        {
            if (HitContext.MirrorBlocks(__instance)) return false;

            PlayerInfo attacker = hitter != null ? hitter.PlayerInfo : null;
            if (HitContext.IsMyPlayer(__instance))
                Focus.RecordHitOnMe(attacker, ItemType.None, false);
            HitContext.Set(attacker, ItemType.None, dive: true);
            return true;
        }

        private static void Finalizer() { HitContext.Clear(); }
    }

    [HarmonyPatch(typeof(Hittable), "HitWithItemInternal")]
    internal static class Ctx_Item
    {
        /// <summary>
        /// Item hits return false, skipping the hit, for the local player's own bonus items on
        /// themselves, for bonus thunderstorms during Showdown, and for mirror or evasion blocks.
        /// </summary>
        private static bool Prefix(Hittable __instance, ItemType itemType, ItemUseId itemUseId, PlayerInventory itemUser)
        {
            PlayerInfo attacker = itemUser != null ? itemUser.PlayerInfo : null;
            bool bonus = Fx.IsBonus(itemUseId);
            if (bonus && attacker != null && HitContext.IsMyPlayer(__instance) && Fx.IsMe(attacker)) return false;
            if (bonus && itemType == ItemType.Thunderstorm && Minigames.Game == MiniGame.Showdown) return false;
            if (HitContext.MirrorBlocks(__instance)) return false;

            if (HitContext.IsMyPlayer(__instance))
                Focus.RecordHitOnMe(attacker, itemType, true);
            HitContext.Set(attacker, itemType, bonus: bonus, soft: Fx.IsSoftBonus(itemUseId));
            return true;
        }

        private static void Finalizer() { HitContext.Clear(); }
    }

    [HarmonyPatch(typeof(Hittable), "HitWithRocketLauncherBackBlastInternal")]
    internal static class Ctx_BackBlast
    {
        private static bool Prefix(Hittable __instance, Vector3 direction, PlayerInventory rocketLauncherUser)
        {
            PlayerInfo attacker = rocketLauncherUser != null ? rocketLauncherUser.PlayerInfo : null;
            // With rocket jump, the local player's own back blast launches them instead of hitting
            // them, before any mirror check.
            if (Buffs.Has("d_rocketjump") && HitContext.IsMyPlayer(__instance) && Fx.IsMe(attacker))
            {
                RocketJump.Launch(attacker, direction);
                return false;
            }
            if (HitContext.MirrorBlocks(__instance)) return false;

            if (HitContext.IsMyPlayer(__instance))
                Focus.RecordHitOnMe(attacker, ItemType.Rocket, true);
            HitContext.Set(attacker, ItemType.Rocket, backBlast: true);
            return true;
        }

        private static void Finalizer() { HitContext.Clear(); }
    }

    [HarmonyPatch(typeof(Hittable), "HitWithRocketDriverSwingPostHitSpinInternal")]
    internal static class Ctx_RocketSpin
    {
        /// <summary>
        /// Unlike the other hit patches this prefix returns nothing, so the spin hit is never
        /// blocked.
        /// </summary>
        private static void Prefix(Hittable __instance, PlayerGolfer hitter)
        {
            PlayerInfo attacker = hitter != null ? hitter.PlayerInfo : null;
            if (HitContext.IsMyPlayer(__instance))
                Focus.RecordGearHitOnMe(attacker);
            HitContext.Set(attacker);
        }

        private static void Finalizer() { HitContext.Clear(); }
    }

    /// <summary>
    /// Sets a fixed launch velocity of 9 horizontal and 13 upward.
    /// </summary>
    internal static class RocketJump
    {
        private static readonly MethodInfo setVelocity = AccessTools.PropertySetter(typeof(PlayerMovement), "Velocity");

        public static void Launch(PlayerInfo me, Vector3 blastDirection)
        {
            try
            {
                Vector3 flat = new Vector3(blastDirection.x, 0f, blastDirection.z);
                // A blast direction with almost no horizontal part falls back to the player's
                // backward direction.
                flat = flat.sqrMagnitude > 0.01f ? flat.normalized : -me.transform.forward;
                Vector3 velocity = flat * 9f + Vector3.up * 13f;
                // Uses the movement Velocity setter when available, otherwise the rigidbody; any
                // exception is logged rather than thrown.
                if (me.Movement != null && setVelocity != null)
                    setVelocity.Invoke(me.Movement, new object[] { velocity });
                else if (me.Rigidbody != null)
                    me.Rigidbody.linearVelocity = velocity;
                Plugin.Log.LogInfo("[HoleBuffs] Rocket Jump!");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[HoleBuffs] Rocket Jump failed: " + ex);
            }
        }
    }

    /// <summary>
    /// Postfix that scales the knockback vector a player receives by the victim's defense, the
    /// attacker's offensive buffs read through BuffSync, and the minigame multiplier.
    /// </summary>
    [HarmonyPatch(typeof(Hittable), "ApplyDefaultKnockbackReduction")]
    internal static class KnockbackPatch
    {
        /// <summary>
        /// Lowest defense factor allowed, so defensive buffs can cut knockback by at most 60%.
        /// </summary>
        public const float DefenseFloor = 0.4f;

        private static bool IsExplosion(ItemType t)
        {
            return t == ItemType.Rocket || t == ItemType.Landmine;
        }

        private static void Postfix(Hittable __instance, ref Vector3 __result)
        {
            Entity entity = __instance.AsEntity;
            if (entity == null || !entity.IsPlayer) return;
            PlayerInfo victim = entity.PlayerInfo;
            if (victim == null) return;

            float defense = 1f;
            float offense = 1f;
            // Comes from HitContext, so it is ItemType.None outside a patched hit or after Clear.
            ItemType item = HitContext.Item;

            if (Fx.IsMe(victim))
            {
                defense *= Buffs.Mult("a_skin");
                if (victim.IsSmokeBombInvisibilityActive) defense *= Buffs.Mult("p_hardtarget");
                if (Buffs.Has("a_buffet") && victim.IsInJumboBurgerGiantForm) defense *= 0.5f;
                offense *= Chaos.KnockbackTaken;
            }

            int yeet = 0;
            bool trampoline = false;
            PlayerInfo attacker = HitContext.Attacker;
            // Offense buffs need a known attacker who is not the victim.
            if (attacker != null && attacker != victim)
            {
                if (HitContext.IsDive) offense *= BuffSync.MultFor(attacker, "d_ram");

                // A plain swing is one with no dive, projectile, back blast or item.
                bool plainSwing = !HitContext.IsDive && !HitContext.IsProjectile && !HitContext.IsBackBlast && item == ItemType.None;
                if (plainSwing) offense *= BuffSync.MultFor(attacker, "d_slugger");
                if (plainSwing) yeet = BuffSync.StacksFor(attacker, "d_yeet");
                if (plainSwing && Fx.IsMe(victim) && BuffSync.StacksFor(attacker, "g_trampoline") > 0) trampoline = true;

                if (BuffSync.StacksFor(attacker, "d_crowd") > 0)
                {
                    int nearby = Fx.Players().Count(p => p != victim && p != attacker && Vector3.Distance(Fx.Pos(p), Fx.Pos(victim)) <= 6f);
                    // Each nearby third player adds the crowd bonus once. Example: multiplier 1.2
                    // with 3 players within 6 units gives 1 + 0.2 × 3 = 1.6.
                    if (nearby > 0) offense *= 1f + (BuffSync.MultFor(attacker, "d_crowd") - 1f) * nearby;
                }

                // Blast brew needs the attacker to hold the key named by Focus.BrewKey and applies
                // to item, projectile or back blast hits but not dives.
                if (!plainSwing && !HitContext.IsDive && BuffSync.StacksFor(attacker, Focus.BrewKey) > 0)
                    offense *= BuffSync.MultFor(attacker, "d_blastbrew");
                if (HitContext.IsProjectile) offense *= BuffSync.MultFor(attacker, "d_wreckingball");
                if (attacker.IsSmokeBombInvisibilityActive) offense *= 1f + 0.3f * BuffSync.StacksFor(attacker, "c_ambush");
                if (item != ItemType.None && !HitContext.Bonus) offense *= 1f + 0.3f * BuffSync.StacksFor(attacker, "c_foodfight");

                // Bonus item hits skip the item-specific buffs.
                if (!HitContext.Bonus)
                {
                    if (item == ItemType.Rocket && !HitContext.IsBackBlast) offense *= 1f + 0.2f * BuffSync.StacksFor(attacker, "d_smart");
                    if (item == ItemType.Pistol) offense *= BuffSync.MultFor(attacker, "d_rounds");
                    if (item == ItemType.ElephantGun) offense *= BuffSync.MultFor(attacker, "a_biggame");
                }

                if (item == ItemType.Thunderstorm && Focus.IsMarkedBy(attacker, victim))
                    offense *= 2f;

                // Soft bonus hits halve the final offense.
                if (HitContext.SoftBonus) offense *= 0.5f;
            }

            // Example: defense 0.3 is raised to 0.4, so with offense 1.5 the total is 0.6 before
            // the minigame factor.
            float total = Mathf.Max(DefenseFloor, defense) * offense;
            total *= Minigames.KnockbackMult;
            if (total != 1f) __result *= total;

            if (trampoline)
            {
                // Trampoline guarantees at least 6 upward on the local victim.
                if (__result.y < 6f) __result.y = 6f;
                Chaos.StartTrampoline();
            }

            if (yeet > 0)
            {
                float magnitude = __result.magnitude;
                Vector3 flat = new Vector3(__result.x, 0f, __result.z) * 0.35f;
                // Keeps 35% of the horizontal push and sends the full magnitude upward, scaled by
                // 0.4 per stack beyond the first. Example: magnitude 10 and 2 stacks give 14
                // upward.
                __result = flat + Vector3.up * magnitude * (1f + 0.4f * (yeet - 1));
            }
        }
    }
}
