/*
 * Harmony patches that hook the game's item, movement and knockout methods to apply buff cards
 * identified by string keys such as "d_trigger" or "s_chain". Many patches use a three-part
 * pattern. A Prefix stores the acting player in the shared Fx.Owner. A Transpiler passes an
 * ItemSettings property name and a Scale method to Fx.AfterGetter so the value read goes through
 * that method. A Finalizer clears Fx.Owner afterwards. Local-only effects check isLocalPlayer and
 * read the local player's stacks through Buffs, while host-side knockout, hit and dive effects
 * read any player's stacks through BuffSync. Stormrider's pending/flying flags, the ThreadStatic
 * Shooting flag and the pickpocket counter (cleared by ResetHole) are the other state shared
 * between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Mirror;
using Steamworks;
using UnityEngine;

namespace HoleBuffs
{
    // Arming a mine takes longer, scaled by the owner's "d_trigger" stacks.
    [HarmonyPatch(typeof(Landmine), "ServerInitialize")]
    internal static class LandmineArmPatch
    {
        /// <summary>
        /// Scale only receives the float, so the owner is parked in Fx.Owner for it to find; a null
        /// inventory leaves Fx.Owner null.
        /// </summary>
        private static void Prefix(PlayerInventory owner)
        {
            Fx.Owner = owner != null ? owner.PlayerInfo : null;
        }

        /// <summary>
        /// Harmony runs a Finalizer even when the original throws, so Fx.Owner cannot stay set and
        /// scale some later, unrelated call.
        /// </summary>
        private static void Finalizer()
        {
            Fx.Owner = null;
        }

        private static float Scale(float v)
        {
            // For example, a multiplier of 1.5 turns a 2-second arm delay into 3 seconds.
            return v * Fx.OwnerMult("d_trigger");
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            // each site multiplies the game's own arm-time setting by the owner's multiplier
            MethodInfo scale = AccessTools.Method(typeof(LandmineArmPatch), nameof(Scale));
            // Each call takes the instruction stream returned by the previous one, so all three
            // getters are rewritten in the same pass.
            code = Fx.AfterGetter(code, typeof(ItemSettings), "LandminePlantingArmDelay", scale);
            code = Fx.AfterGetter(code, typeof(ItemSettings), "LandmineTossingMinArmDelay", scale);
            return Fx.AfterGetter(code, typeof(ItemSettings), "LandmineTossingMaxArmDelay", scale);
        }
    }

    // Bonus-spawned mines don't go off on their owner.
    [HarmonyPatch(typeof(Landmine), "CanExplodeOnCollisionWith")]
    internal static class BonusMineOwnerPatch
    {
        /// <summary>
        /// The field is looked up by name; if it is not found this is null and the prefix always
        /// defers to the game's own check.
        /// </summary>
        private static readonly FieldInfo useIdField = AccessTools.Field(typeof(Landmine), "itemUseId");

        /// <summary>
        /// Returning true runs the game's check unchanged; returning false with __result set to
        /// false skips it and reports that the mine does not explode.
        /// </summary>
        private static bool Prefix(Landmine __instance, Entity hitEntity, ref bool __result)
        {
            if (useIdField == null || hitEntity == null || !hitEntity.IsPlayer)
            {
                return true;
            }
            // The use id is what Fx.IsBonus inspects; HostKnockoutPatch spawns its revenge mines
            // with ids from Fx.BonusId, which is how they reach this branch.
            var id = (ItemUseId)useIdField.GetValue(__instance);
            PlayerInfo owner = __instance.Owner != null ? __instance.Owner.PlayerInfo : null;
            // Only the owner of a bonus mine is exempt: normal mines, and bonus mines touched by
            // anyone else, fall through to the game's check.
            if (!Fx.IsBonus(id) || owner == null || hitEntity.PlayerInfo != owner)
            {
                return true;
            }
            __result = false;
            return false;
        }
    }

    // The airhorn's range grows per stack, both for the blast and for the
    // local target indicators.
    [HarmonyPatch]
    internal static class AirhornRangePatch
    {
        /// <summary>
        /// Each name is looked up separately, and any method Fx.FindMethod cannot find is skipped,
        /// so the other target is still patched.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "<BlowAirhornRoutine>g__BlowAirhorn", "<OnBUpdate>g__LocalPlayerUpdateAirhornTargetIndicators" })
            {
                MethodBase m = Fx.FindMethod(typeof(PlayerInventory), name);
                if (m != null)
                {
                    yield return m;
                }
            }
        }

        private static void Prefix(PlayerInventory __instance)
        {
            // Both targets run on the airhorn user's own inventory, so its PlayerInfo is the owner
            // whose "z_gong" stacks scale AirhornRange.
            Fx.Owner = __instance.PlayerInfo;
        }

        private static void Finalizer()
        {
            Fx.Owner = null;
        }

        private static float Scale(float v)
        {
            return v * Fx.OwnerMult("z_gong");
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            return Fx.AfterGetter(code, typeof(ItemSettings), "AirhornRange",
                AccessTools.Method(typeof(AirhornRangePatch), nameof(Scale)));
        }
    }

    // Firing the rifle makes the local player vanish for 2s per stack.
    [HarmonyPatch]
    internal static class GhostRiflePatch
    {
        private static MethodBase TargetMethod()
        {
            return Fx.FindMethod(typeof(PlayerInventory), "<ShootElephantGunRoutine>g__Shoot");
        }

        private static void Postfix(PlayerInventory __instance)
        {
            // Buffs.Stacks takes no player, so it reads the local player's stacks; the
            // isLocalPlayer check keeps a rival's shot from making the local player vanish. Three
            // stacks give a 6-second vanish.
            int n = Buffs.Stacks("p_lens");
            if (n > 0 && __instance.isLocalPlayer)
            {
                Fx.Vanish(2f * n);
            }
        }
    }

    // Stormrider: after a spring jump peaks, gravity is held back until you
    // land. Local player only.
    internal static class Stormrider
    {
        /// <summary>
        /// If the setter is not found this is null, and flight still skips gravity but no longer
        /// zeroes vertical speed.
        /// </summary>
        private static readonly MethodInfo setVelocity = AccessTools.PropertySetter(typeof(PlayerMovement), "Velocity");
        /// <summary>
        /// pending means a spring jump has started and its peak is awaited; flying means the peak
        /// was reached and gravity is being suppressed.
        /// </summary>
        private static bool pending;
        private static bool flying;
        public static bool Flying { get { return flying; } }

        /// <summary>
        /// Starting a new jump clears flying so the hover only begins again once this jump's upward
        /// speed runs out.
        /// </summary>
        public static void OnSpringJump()
        {
            if (!Buffs.Has("s_stormrider")) return;
            pending = true;
            flying = false;
        }

        public static void End(string why)
        {
            // Returns early when neither flag is set, so repeated calls do nothing and log
            // nothing.
            if (!pending && !flying) return;
            bool wasFlying = flying;
            pending = flying = false;
            // Only an actual hover is logged; ending while still pending is silent.
            if (wasFlying) Plugin.Log.LogInfo("[HoleBuffs] Stormrider: landing (" + why + ").");
        }

        [HarmonyPatch(typeof(PlayerMovement), "ApplyGravity")]
        private static class GravityPatch
        {
            /// <summary>
            /// Returning false skips ApplyGravity for that call. While pending, gravity runs
            /// normally until vertical velocity drops to zero or below, which marks the peak; from
            /// then on each call flattens vertical speed to zero. Losing the buff or being knocked
            /// out ends the state and lets gravity apply again.
            /// </summary>
            private static bool Prefix(PlayerMovement __instance)
            {
                if (!__instance.isLocalPlayer || (!pending && !flying)) return true;
                if (!Buffs.Has("s_stormrider") || __instance.IsKnockedOutOrRecovering) { End("knocked out"); return true; }
                Vector3 v = __instance.Velocity;
                if (pending && v.y <= 0f) { pending = false; flying = true; }
                if (!flying) return true;
                // The reflective write happens only when there is vertical speed to remove, so a
                // steady hover does not call the setter every frame.
                if (v.y != 0f && setVelocity != null) setVelocity.Invoke(__instance, new object[] { new Vector3(v.x, 0f, v.z) });
                return false;
            }
        }

        [HarmonyPatch(typeof(PlayerMovement), "TryTriggerJump")]
        private static class JumpToLandPatch
        {
            private static bool Prefix(PlayerMovement __instance, ref bool __result)
            {
                // Outside a hover, jumps go through the game unchanged.
                if (!__instance.isLocalPlayer || !flying) return true;
                End("jumped");
                // Returning false with __result false skips the game's jump, so the press only
                // ends the hover.
                __result = false; // jumping early still counts as landing
                return false;
            }
        }
    }

    // Silencer: while a shot is being fired, smoke-bomb invisibility is not
    // cancelled.
    [HarmonyPatch]
    internal static class SilencerShootPatch
    {
        /// <summary>
        /// ThreadStatic gives each thread its own flag, so it reflects only shots running on the
        /// thread that checks it.
        /// </summary>
        [ThreadStatic] internal static bool Shooting;

        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string n in new[]
            {
                "<ShootDuelingPistolRoutine>g__Shoot", "<ShootElephantGunRoutine>g__Shoot",
                "<ShootRocketLauncherRoutine>g__Shoot", "<ChargeAndShootRailgunRoutine>g__Shoot"
            })
            {
                MethodBase m = Fx.FindMethod(typeof(PlayerInventory), n);
                if (m != null) yield return m;
            }
        }

        /// <summary>
        /// The flag is set before any of the four shooting methods runs; the Finalizer clears it
        /// even if the shot throws.
        /// </summary>
        private static void Prefix() { Shooting = true; }
        private static void Finalizer() { Shooting = false; }
    }

    [HarmonyPatch(typeof(PlayerInfo), "LocalPlayerCancelSmokeBombInvisibility")]
    internal static class SilencerCancelPatch
    {
        private static bool Prefix()
        {
            // The cancel is skipped only when both are true: a shot is in progress and the local
            // player has "p_silencer".
            return !SilencerShootPatch.Shooting || !Buffs.Has("p_silencer");
        }
    }

    // Nitro: honking from the driver's seat gives a speed boost (10s cooldown).
    [HarmonyPatch(typeof(PlayerInfo), "HonkGolfCart")]
    internal static class NitroPatch
    {
        private static void Postfix(PlayerInfo __instance)
        {
            // Passengers and remote players get nothing, and so does a player without a movement
            // component.
            if (!__instance.isLocalPlayer || !Buffs.Has("g_nitro") || __instance.Movement == null) return;
            // Only seat index 0 qualifies; if reading the seat throws, no boost is given.
            try { if (__instance.ActiveGolfCartSeat.seat != 0) return; } catch { return; }
            // Fx.Ready gates the effect per player under the "nitro" key with a 10-second
            // cooldown; the boost value passed is 2.
            if (Fx.Ready("nitro", __instance, null, 10f)) SpeedBoost.GiveDirect(__instance.Movement, 2f);
        }
    }

    // Getaway: stepping out of the cart grants brief knockout immunity.
    [HarmonyPatch(typeof(PlayerMovement), "InformExitedGolfCart")]
    internal static class ExitCartPatch
    {
        private static void Postfix(PlayerMovement __instance)
        {
            if (!__instance.isLocalPlayer) return;
            // The knockout block lasts 4 seconds after each exit.
            if (Buffs.Has("g_getaway")) KnockoutBlockPatch.BlockFor(4f);
        }
    }

    // Recoil: firing the pistol pushes you backward and up. Local only.
    [HarmonyPatch]
    internal static class RecoilPatch
    {
        /// <summary>
        /// If the setter is not found this is null and the recoil silently does nothing.
        /// </summary>
        private static readonly MethodInfo setVelocity = AccessTools.PropertySetter(typeof(PlayerMovement), "Velocity");

        private static MethodBase TargetMethod()
        {
            return Fx.FindMethod(typeof(PlayerInventory), "<ShootDuelingPistolRoutine>g__Shoot");
        }

        private static void Postfix(PlayerInventory __instance)
        {
            int n = Buffs.Stacks("g_recoil");
            PlayerInfo me = __instance.PlayerInfo;
            if (n <= 0 || !__instance.isLocalPlayer || me == null || me.Movement == null) return;
            // No recoil is applied while the shooter is in a cart.
            if (Local.InCart(me)) return;
            try
            {
                // The facing direction is flattened before normalizing, so looking up or down does
                // not change the push strength; a zero vector stays zero after Normalize.
                Vector3 back = -me.transform.forward;
                back.y = 0f;
                back.Normalize();
                // The push is added to the current velocity. One stack adds 7 backward and 4
                // upward; three stacks add 7+4*2=15 backward and 4+2*2=8 upward.
                Vector3 v = me.Movement.Velocity + back * (7f + 4f * (n - 1)) + Vector3.up * (4f + 2f * (n - 1));
                if (setVelocity != null) setVelocity.Invoke(me.Movement, new object[] { v });
            }
            catch (Exception e) { Plugin.Log.LogError("[HoleBuffs] Recoil failed: " + e); }
        }
    }

    // Sugar Rush: hitting a rival with the pistol gives you a speed boost.
    [HarmonyPatch(typeof(Hittable), "HitWithItem")]
    internal static class SugarRushPatch
    {
        private static void Prefix(Hittable __instance, ItemType itemType,
            ItemUseId itemUseId, PlayerInventory itemUser)
        {
            // Hits from bonus item uses are ignored, and so are hits made by anyone but the local
            // player.
            int n = Buffs.Stacks("a_sugar");
            if (n <= 0 || itemType != ItemType.Pistol || Fx.IsBonus(itemUseId)
                || itemUser == null || !itemUser.isLocalPlayer) return;
            Entity e = __instance.AsEntity;
            // Hits on non-players and on the local player themself give nothing.
            if (e == null || !e.IsPlayer || Fx.IsMe(e.PlayerInfo)) return;
            PlayerInfo p = itemUser.PlayerInfo;
            // A 1-second "sugar" cooldown limits how often a boost is given; the boost value is 1
            // + stacks, so 2 stacks give 3.
            if (p != null && p.Movement != null && Fx.Ready("sugar", p, null, 1f))
            {
                SpeedBoost.GiveDirect(p.Movement, 1f + n);
            }
        }
    }

    // Big Game: scales ElephantGunMaxInaccuracyAngle by 0.65 per stack.
    [HarmonyPatch]
    internal static class DeadeyePatch
    {
        private static MethodBase TargetMethod()
        {
            return Fx.FindMethod(typeof(PlayerInventory), "<ShootElephantGunRoutine>g__Shoot");
        }

        private static float Scale(float v)
        {
            // With 0 stacks the factor is 1, so the angle is unchanged; 2 stacks give 0.65² =
            // 0.4225.
            return v * Mathf.Pow(0.65f, Buffs.Stacks("a_biggame"));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            return Fx.AfterGetter(code, typeof(ItemSettings), "ElephantGunMaxInaccuracyAngle",
                AccessTools.Method(typeof(DeadeyePatch), nameof(Scale)));
        }
    }

    // Updraft: softer, longer linger at a spring-boots jump peak.
    [HarmonyPatch(typeof(PlayerMovement), "ApplyGravity")]
    internal static class UpdraftPatch
    {
        // Only the local player's own movement counts.
        private static void Prefix(PlayerMovement __instance)
        {
            // Remote players' movement leaves Fx.Owner null, which makes Gravity and Window return
            // their input unchanged.
            Fx.Owner = __instance.isLocalPlayer ? __instance.PlayerInfo : null;
        }

        private static void Finalizer()
        {
            Fx.Owner = null;
        }

        private static float Gravity(float v)
        {
            // The linger gravity factor is multiplied by the local player's "s_updraft"
            // multiplier.
            return Fx.Owner == null ? v : v * Buffs.Mult("s_updraft");
        }

        private static float Window(float v)
        {
            // The linger start speed grows by half per stack: 2 stacks turn it into twice its base
            // value.
            return Fx.Owner == null || !Buffs.Has("s_updraft") ? v : v * (1f + 0.5f * Buffs.Stacks("s_updraft"));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            // When Stormrider's prefix skips ApplyGravity, these scaled values are not read for
            // that call.
            code = Fx.AfterGetter(code, typeof(ItemSettings), "SpringBootsJumpPeakLingerGravityFactor",
                AccessTools.Method(typeof(UpdraftPatch), nameof(Gravity)));
            return Fx.AfterGetter(code, typeof(ItemSettings), "SpringBootsJumpPeakLingerStartSpeed",
                AccessTools.Method(typeof(UpdraftPatch), nameof(Window)));
        }
    }

    // Landing from a spring-boots jump: ground pound blast, and a speed bonus
    // when landing on the fairway.
    [HarmonyPatch(typeof(PlayerMovement), "SetIsInSpringBootsJump")]
    internal static class SpringLandingPatch
    {
        private static void Prefix(PlayerMovement __instance, bool isInJump, bool fromLanding)
        {
            // The prefix runs before the state changes, so IsInSpringBootsJump still shows the
            // jump that is ending; only a landing-driven exit of the local player passes.
            if (isInJump || !fromLanding || !__instance.isLocalPlayer || !__instance.IsInSpringBootsJump) return;
            // A failure here is logged as a warning so the pound and feather effects below still
            // run.
            try { ItemLegends.OnSpringLanding(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("[HoleBuffs] Pogo Boots: " + e.Message); }
            int n = Buffs.Stacks("a_pound");
            // A "pound" cooldown of 1.5 seconds applies; the value passed to LocalBlast grows by
            // one per stack, 4 with one stack.
            if (n > 0 && Fx.Ready("pound", Fx.Me, null, 1.5f))
            {
                Fx.LocalBlast(__instance.transform.position, 3f + n, true, "pound", 8f);
            }
            int f = Buffs.Stacks("z_feather");
            // The fairway bonus is a speed boost of 1 + stacks, e.g. 3 with two stacks.
            if (f > 0 && Focus.StandingOnFairway(__instance.PlayerInfo, true))
            {
                SpeedBoost.GiveDirect(__instance, 1f + f);
            }
        }
    }

    // Extended Freeze: the freeze duration is scaled by the thrower's stacks.
    [HarmonyPatch]
    internal static class DeepFreezePatch
    {
        /// <summary>
        /// Both fields are filled by TargetMethod, which Harmony calls before the Transpiler; if
        /// either stays null the transpiler leaves the code untouched.
        /// </summary>
        private static FieldInfo closureField;
        private static FieldInfo userField;

        private static MethodBase TargetMethod()
        {
            // closureField is the "<>4__this" field on the type that declares the found MoveNext,
            // and userField is the "itemUser" field on that field's type.
            MethodBase state = Fx.FindMoveNext(typeof(Hittable), "g__ServerFreeze");
            if (state != null)
            {
                closureField = AccessTools.Field(state.DeclaringType, "<>4__this");
                if (closureField != null)
                {
                    userField = AccessTools.Field(closureField.FieldType, "itemUser");
                }
            }
            return state;
        }

        private static float Scale(float v, object closure)
        {
            // The thrower is read from the closure object at run time; any failure, or a missing
            // thrower, returns the duration unscaled.
            try
            {
                var inv = userField != null ? userField.GetValue(closure) as PlayerInventory : null;
                PlayerInfo owner = inv != null ? inv.PlayerInfo : null;
                return owner == null ? v : v * BuffSync.MultFor(owner, "z_deepfreeze");
            }
            catch { return v; }
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            MethodInfo getter = AccessTools.PropertyGetter(typeof(ItemSettings), nameof(ItemSettings.FreezeBombFreezeDuration));
            MethodInfo scale = AccessTools.Method(typeof(DeepFreezePatch), nameof(Scale));
            int found = 0;
            foreach (CodeInstruction ci in code)
            {
                // The original instruction is yielded first, so the getter's result is already on
                // the stack when the extra instructions run.
                yield return ci;
                if (getter != null && closureField != null
                    && (ci.opcode == OpCodes.Call || ci.opcode == OpCodes.Callvirt)
                    && ci.operand is MethodInfo callee && callee == getter)
                {
                    found++;
                    // Loading this and then the closure field pushes the closure after the
                    // duration, matching Scale(float, object), whose return value replaces the
                    // duration.
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldfld, closureField);
                    yield return new CodeInstruction(OpCodes.Call, scale);
                }
            }
            // found counts rewritten call sites; zero means the getter was never matched and the
            // freeze keeps its normal length.
            if (found == 0)
            {
                Plugin.Log.LogWarning("[HoleBuffs] Deep Freeze: couldn't find the freeze duration. That card may not work after a game update.");
            }
        }
    }

    // Knockout effects, host-authoritative: chain lightning, thunderclap
    // strikes around the victim, and revenge mines beside a knocked-out owner.
    [HarmonyPatch(typeof(CourseManager), "InformPlayerKnockedOutInternal")]
    internal static class HostKnockoutPatch
    {
        private static bool IsLightningKnockout(KnockoutType t)
        {
            // Matching is by enum name prefix, so every KnockoutType whose name starts with
            // "Thunderstorm" or "Railgun" counts as lightning.
            string n = t.ToString();
            return n.StartsWith("Thunderstorm") || n.StartsWith("Railgun");
        }

        private static void Postfix(PlayerMovement knockedOutPlayer, PlayerInfo responsiblePlayer, KnockoutType knockoutType)
        {
            try
            {
                PlayerInfo victim = knockedOutPlayer != null ? knockedOutPlayer.PlayerInfo : null;
                if (victim == null) return;
                // The minigame hook runs for every knockout with a known victim, including
                // self-knockouts.
                Minigames.OnHostKnockout(victim);

                // Null and self-inflicted knockouts are not rival knockouts, so only the minigame
                // and revenge-mine effects can apply to them.
                bool byRival = responsiblePlayer != null && responsiblePlayer != victim;
                if (byRival) { try { ItemLegends.OnHostKnockout(responsiblePlayer); } catch { } }
                if (byRival)
                {
                    try { Chaos.OnHostKnockout(victim, responsiblePlayer); }
                    catch { }
                }

                // The chain cooldown of 2 seconds is keyed to the responsible player.
                if (byRival && IsLightningKnockout(knockoutType)
                    && BuffSync.StacksFor(responsiblePlayer, "s_chain") > 0
                    && Fx.Ready("chain", responsiblePlayer, null, 2f))
                {
                    PlayerInfo from = victim;
                    var used = new List<PlayerInfo> { responsiblePlayer, victim };
                    // Up to two hops: each strikes the nearest player within 12 units of the
                    // previous target who is not already in used, and stops early if there is
                    // none.
                    for (int i = 0; i < 2; i++)
                    {
                        PlayerInfo next = Fx.Nearest(Fx.Pos(from), 12f, used.ToArray());
                        if (next == null) break;
                        Fx.StrikePlayer(next, responsiblePlayer);
                        used.Add(next);
                        from = next;
                    }
                }

                if (byRival && IsLightningKnockout(knockoutType))
                {
                    int charged = BuffSync.StacksFor(responsiblePlayer, Focus.ChargeKey);
                    if (charged > 0 && Fx.Ready("thunderclap", responsiblePlayer, null, 3f))
                    {
                        Vector3 c = Fx.Pos(victim);
                        // Strikes are spread evenly on a 3-unit circle around the victim; with 4
                        // charges the angles are 45°, 135°, 225° and 315°.
                        for (int i = 0; i < charged; i++)
                        {
                            float ang = (i + 0.5f) * Mathf.PI * 2f / charged;
                            Fx.Strike(c + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 3f, responsiblePlayer);
                        }
                    }
                }

                // This uses the victim's own stacks and does not require a rival, with a 20-second
                // cooldown per victim.
                if (BuffSync.StacksFor(victim, "d_deadman") > 0 && victim.Inventory != null
                    && Fx.Ready("deadman", victim, null, 20f))
                {
                    Vector3 right = victim.transform.right;
                    right.y = 0f;
                    // If the flattened right vector is nearly zero, world right is used so the two
                    // mines still land apart.
                    right = right.sqrMagnitude > 0.01f ? right.normalized : Vector3.right;
                    foreach (float side in new[] { -1f, 1f })
                    {
                        // One mine is placed 4 units to each side of the victim.
                        Vector3 at = Fx.Pos(victim) + right * (4f * side);
                        RaycastHit hit;
                        // The ray starts 4 units above and reaches 12 down, ignoring triggers; it
                        // snaps to the hit point unless it hit a player, in which case the
                        // unsnapped position is kept.
                        if (Physics.Raycast(at + Vector3.up * 4f, Vector3.down, out hit, 12f, ~0, QueryTriggerInteraction.Ignore)
                            && hit.collider.GetComponentInParent<PlayerInfo>() == null)
                        {
                            at = hit.point;
                        }
                        // The victim's inventory owns the mines and their ids come from
                        // Fx.BonusId, so BonusMineOwnerPatch keeps them from going off on the
                        // victim.
                        CourseManager.ServerSpawnLandmine(at + Vector3.up * 0.3f, Quaternion.identity,
                            Vector3.zero, Vector3.zero, LandmineArmType.WhenDestroyed,
                            Fx.BonusId(victim, ItemType.Landmine, false), victim.Inventory);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[HoleBuffs] Knockout effects failed: " + e);
            }
        }
    }

    // Item-hit effects, host-authoritative: a golferang hit arcs lightning to
    // a nearby player; a pistol shot may become a lightning strike instead.
    [HarmonyPatch(typeof(Hittable), "UserCode_CmdHitWithItem__ItemType__ItemUseId__Vector3__Vector3__Vector3__Single__PlayerInventory__Boolean__Boolean__Boolean__Double__UInt64__NetworkConnectionToClient")]
    internal static class HostItemHitPatch
    {
        /// <summary>
        /// Returning false drops the hit command entirely; returning true lets the game process it.
        /// </summary>
        private static bool Prefix(Hittable __instance, ItemType itemType,
            PlayerInventory itemUser, bool isReflected)
        {
            try
            {
                Entity e = __instance.AsEntity;
                if (e == null || !e.IsPlayer || itemUser == null) return true;
                PlayerInfo target = e.PlayerInfo;
                PlayerInfo shooter = itemUser.PlayerInfo;
                if (target == null || shooter == null || target == shooter) return true;

                // Reflected shots trigger neither effect.
                if (!isReflected && itemType == ItemType.Railgun)
                {
                    int arc = BuffSync.StacksFor(shooter, "s_arc");
                    if (arc > 0 && Fx.Ready("arc", shooter, target, 1f))
                    {
                        // The arc radius is 4 + 4 per stack, so 2 stacks reach 12 units; the
                        // cooldown key includes both shooter and target.
                        PlayerInfo next = Fx.Nearest(Fx.Pos(target), 4f + 4f * arc, new[] { shooter, target });
                        if (next != null) Fx.StrikePlayer(next, shooter);
                    }
                }

                if (!isReflected && itemType == ItemType.Pistol)
                {
                    int caller = BuffSync.StacksFor(shooter, "s_caller");
                    // The chance is 0.35 per stack, capped at 0.7: 35% at one stack, 70% from two
                    // on. Fx.Ready is only checked after a successful roll.
                    if (caller > 0 && Fx.Roll(Mathf.Min(0.7f, 0.35f * caller)) && Fx.Ready("caller", shooter, target, 1f))
                    {
                        Fx.StrikePlayer(target, shooter);
                        return false; // the shot becomes a strike, not a hit
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[HoleBuffs] Item hit effects failed: " + e);
            }
            // Any exception is logged and the hit goes through as normal.
            return true;
        }
    }

    // Pickpocket: a dive hit on a rival steals a random carried item from
    // them, at most twice per rival per hole.
    [HarmonyPatch(typeof(Hittable), "UserCode_CmdHitWithDive__Vector3__PlayerMovement__NetworkConnectionToClient")]
    internal static class HostDivePatch
    {
        /// <summary>
        /// RemoveItemAt is found by name and by (int, bool, bool) signature; if it is not found the
        /// pickpocket never acts.
        /// </summary>
        private static readonly MethodInfo removeItemAt =
            AccessTools.Method(typeof(PlayerInventory), "RemoveItemAt", new Type[] { typeof(int), typeof(bool), typeof(bool) });
        /// <summary>
        /// Keys are "robberNetId&gt;loserNetId", so each direction counts separately; ResetHole
        /// clears all counts.
        /// </summary>
        private static readonly Dictionary<string, int> robbedThisHole = new Dictionary<string, int>();
        private static readonly System.Random rng = new System.Random();
        private const int StealsPerPlayerPerHole = 2;
        public static void ResetHole() { robbedThisHole.Clear(); }

        private static void Postfix(Hittable __instance, PlayerMovement hitter)
        {
            try
            {
                Entity e = __instance.AsEntity;
                PlayerInfo robber = hitter != null ? hitter.PlayerInfo : null;
                if (e == null || !e.IsPlayer || robber == null || removeItemAt == null) return;
                PlayerInfo loser = e.PlayerInfo;
                if (loser == null || loser == robber || loser.Inventory == null || robber.Inventory == null) return;
                if (BuffSync.StacksFor(robber, "a_pickpocket") <= 0) return;
                string key = robber.netId + ">" + loser.netId;
                int stolenSoFar;
                // A missing key leaves stolenSoFar at 0.
                robbedThisHole.TryGetValue(key, out stolenSoFar);
                if (stolenSoFar >= StealsPerPlayerPerHole) return;
                SyncList<InventorySlot> slots = loser.Inventory.slots;
                // Only slots whose item type is not None can be stolen.
                var filled = Enumerable.Range(0, slots.Count)
                    .Where(i => slots[i].itemType != ItemType.None).ToList();
                if (filled.Count == 0) return;
                int slot = filled[rng.Next(filled.Count)];
                InventorySlot stolen = slots[slot];
                // The item is added to the robber first; if that is refused, the loser keeps it
                // and the count does not rise.
                if (!robber.Inventory.ServerTryAddItem(stolen.itemType, stolen.remainingUses)) return;
                // Both flags passed to RemoveItemAt are false.
                removeItemAt.Invoke(loser.Inventory, new object[] { slot, false, false });
                robbedThisHole[key] = stolenSoFar + 1;
                Plugin.Log.LogInfo("[HoleBuffs] Pickpocket: " + robber.PlayerId?.PlayerName
                    + " stole " + stolen.itemType + " from " + loser.PlayerId?.PlayerName);
            }
            catch (Exception err)
            {
                Plugin.Log.LogError("[HoleBuffs] Pickpocket failed: " + err);
            }
        }
    }
}
