using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Mirror;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.InputSystem;
using Random = UnityEngine.Random;

namespace HoleBuffs
{
    /// <summary>
    /// Remembers who was driving the cart that hits a player while the collision is handled.
    /// </summary>
    [HarmonyPatch]
    internal static class Ctx_CartCollision
    {
        static MethodBase TargetMethod()
        {
            return Fx.FindMethod(typeof(PlayerMovement), "<OnCollisionEnter>g__HandlePotentiallyKnockingOutCollision");
        }

        /// <summary>
        /// Clears the driver first so a failed lookup below cannot leave a driver from an earlier
        /// hit in place.
        /// </summary>
        static void Prefix(PlayerMovement __instance, object[] __args)
        {
            VehicleContext.Driver = null;
            try
            {
                // The first argument holds the local function's captured state, and the hit entity
                // is read from its "hitEntity" field by name.
                Entity hit = Fx.Field(__args != null && __args.Length > 0 ? __args[0] : null, "hitEntity") as Entity;

                if (hit != null && hit.IsGolfCart && hit.AsGolfCart != null)
                {
                    VehicleContext.Driver = hit.AsGolfCart.ResponsiblePlayer;
                }

                if (VehicleContext.Driver != null && __instance != null && __instance.isLocalPlayer)
                {
                    Focus.RecordGearHitOnMe(VehicleContext.Driver);
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs even when the original method throws, so Driver never carries over into knockbacks
        /// that are not cart hits.
        /// </summary>
        static void Finalizer()
        {
            VehicleContext.Driver = null;
        }
    }

    /// <summary>
    /// Marks the knockback as coming from traffic while the traffic collision is handled.
    /// </summary>
    [HarmonyPatch]
    internal static class Ctx_TrafficCollision
    {
        static MethodBase TargetMethod()
        {
            return Fx.FindMethod(typeof(PlayerMovement), "<OnCollisionStay>g__HandleTrafficCollision");
        }

        static void Prefix(PlayerMovement __instance)
        {
            VehicleContext.Traffic = true;
            if (__instance != null && __instance.isLocalPlayer)
            {
                Minigames.OnTrafficHit();
            }
        }

        /// <summary>
        /// Runs even when the original throws, so Traffic is never left true after this collision.
        /// </summary>
        static void Finalizer()
        {
            VehicleContext.Traffic = false;
        }
    }

    /// <summary>
    /// Changes how much a hit knocks a player back: cart buffs, skin and the minigames' own tuning.
    /// </summary>
    [HarmonyPatch(typeof(Hittable), "ApplyVehicleHitKnockbackReduction")]
    internal static class VehicleKnockbackPatch
    {
        static void Postfix(Hittable __instance, ref Vector3 __result)
        {
            Entity ent = __instance.AsEntity;
            if (ent == null || !ent.IsPlayer)
            {
                return;
            }

            PlayerInfo victim = ent.PlayerInfo;
            // Factors multiply. For example, a_skin at 0.5 and a driver with g_bumper give 1 × 0.5
            // × 3 = 1.5, before the minigame factors.
            float mult = 1f;

            if (Fx.IsMe(victim))
            {
                // Floored at 0.4, so the skin never cuts the knockback below 40 percent.
                mult *= Mathf.Max(0.4f, Buffs.Mult("a_skin"));
            }

            PlayerInfo driver = VehicleContext.Driver;
            // A player hit by a cart he drives himself gets none of the driver's buffs.
            if (driver != null && driver != victim)
            {
                if (BuffSync.StacksFor(driver, "g_bumper") > 0)
                {
                    mult *= 3f;
                }

                // g_ram only counts while the driver's electromagnet shield is active.
                if (BuffSync.StacksFor(driver, "g_ram") > 0 && driver.IsElectromagnetShieldActive)
                {
                    mult *= 1.5f;
                }
            }

            mult *= Minigames.KnockbackMult;
            mult *= Minigames.VehicleKnockbackMult;

            // Leaves the result untouched when the factors come to exactly 1.
            if (mult != 1f)
            {
                __result = __result * mult;
            }
        }
    }

    /// <summary>
    /// Stops knockouts of the local player: during a block window, sand traps with all-terrain,
    /// item knockouts while the ball lies well with untouchable. With the lightning rod, lightning
    /// knockouts give a speed boost instead.
    /// </summary>
    [HarmonyPatch(typeof(PlayerMovement), "TryKnockOut")]
    internal static class KnockoutBlockPatch
    {
        private static float blockUntil = -1f;
        private static readonly MethodInfo blockedFx = AccessTools.Method(typeof(PlayerMovement),
                                                       "PlayKnockoutBlockedEffectForAllClients");

        internal static void BlockFor(float seconds)
        {
            // Max keeps a longer window that is already running. With 5 s left, BlockFor(2) still
            // leaves 5 s.
            blockUntil = Mathf.Max(blockUntil, Time.time + seconds);
        }

        /// <summary>
        /// Listed types return false. Every other type, including any not named here, counts as an
        /// item knockout.
        /// </summary>
        private static bool FromItem(KnockoutType t)
        {
            switch (t)
            {
                case KnockoutType.SlowZone:
                case KnockoutType.Backfire:
                case KnockoutType.FogOfWar:
                case KnockoutType.LightningBoltStrike:
                case KnockoutType.Bumblebuzzed:
                case KnockoutType.SandTrap:
                case KnockoutType.PowershotHit:
                case KnockoutType.UmbrellaStand:
                case KnockoutType.Dizziness:
                    return false;
                default:
                    return true;
            }
        }

        static bool Prefix(PlayerMovement __instance, KnockoutType knockoutType, ref bool __result)
        {
            // Only knockouts of the local player are changed. Everyone else goes through the
            // original.
            if (!__instance.isLocalPlayer)
            {
                return true;
            }

            if (knockoutType == KnockoutType.Thunderstorm ||
                knockoutType == KnockoutType.Railgun)
            {
                if (Buffs.Has("s_rod"))
                {
                    // The 0.5 s readiness check only limits the boost. The knockout is blocked
                    // even while it is not ready.
                    if (Fx.Ready("rod", Fx.Me, null, 0.5f))
                    {
                        SpeedBoost.GiveDirect(__instance, 3f);
                        Focus.Say("Lightning Rod: charged up!", false, false);
                    }

                    __result = false;
                    return false;
                }
            }

            // Short-circuit order means Fx.Ready for untouchable is only reached when the buff is
            // held, the ball lies well and the knockout comes from an item.
            if (!(Time.time < blockUntil ||
                  (Buffs.Has("g_allterrain") && knockoutType == KnockoutType.SandTrap) ||
                  (Buffs.Has("z_untouchable") && Focus.BallLiesWell && FromItem(knockoutType) &&
                   Fx.Ready("untouchable", Fx.Me, null, 20f))))
            {
                return true;
            }

            // Reports that no knockout happened, and the original is skipped below.
            __result = false;
            try
            {
                if (blockedFx != null)
                {
                    // The enum type is taken from the method's own parameter, and its 0 value is
                    // passed.
                    Type t = blockedFx.GetParameters()[0].ParameterType;
                    blockedFx.Invoke(__instance, new object[] { Enum.ToObject(t, 0) });
                }
            }
            catch { }

            return false;
        }
    }

    /// <summary>
    /// Stretches the wait between holes until every player has told the lobby that he is done
    /// picking, and holds the tee-off of the first class hole until everybody has picked.
    /// </summary>
    internal static class PickWait
    {
        private const string Key = "holebuffs_pick";

        /// <summary>Extra pick seconds on a class hole, for buying the class.</summary>
        public const float ClassPickExtra = 15f;

        /// <summary>When the lobby was last checked, so we only look again every half second.</summary>
        private static float lastCheck;

        /// <summary>Everybody had picked, the leaving can be started.</summary>
        private static bool allDone;

        /// <summary>Least wait after the course has been finished.</summary>
        public const float FinishSeconds = 30f;

        /// <summary>We are in the final sequence, nobody is waiting for a pick any more.
        /// Step just lets the time run then.</summary>
        private static bool finishing;

        // --- tee-hold: first class hole, we wait for everybody's first pick ------------

        /// <summary>Course seed of the first class hole whose tee-off we are holding.</summary>
        private static int holdSeed;
        /// <summary>When that hold started.</summary>
        private static float holdStart;
        /// <summary>Everybody had picked, the hold can go. Stays true until the course seed changes.</summary>
        private static bool introDone;

        /// <summary>When the last hole ended.</summary>
        public static float HoleEndedAt = -1f;

        /// <summary>The game's own delay for the current wait.</summary>
        private static float origDelay = 10f;

        /// <summary>Member value for a hole. It carries the course seed, so a value left over from
        /// an earlier round is never counted as a pick of this round.</summary>
        private static string Tag(int holeNumber)
        {
            // Seed 1234 and hole 3 give "1234:3".
            return Settings.CourseSeed() + ":" + holeNumber;
        }

        /// <summary>We tell the lobby that we are done picking, with the hole number and the
        /// course seed, because an old value from an earlier round has to be ignored.</summary>
        public static void PublishDone(int holeNumber)
        {
            Lobby? lobby = Settings.CurrentLobby();

            if (lobby.HasValue)
            {
                lobby.Value.SetMemberData(Key, Tag(holeNumber));
            }
        }

        /// <summary>How many players are still picking.</summary>
        public static int StillPicking(int holeNumber)
        {
            Lobby? lobby = Settings.CurrentLobby();
            if (!lobby.HasValue)
            {
                // Without a lobby nobody is counted, so the waits end as soon as they are checked.
                return 0;
            }

            string wanted = Tag(holeNumber);
            int left = 0;
            foreach (PlayerInfo p in Fx.Players())
            {
                try
                {
                    Friend friend = new Friend(p.PlayerId.Guid);

                    // Players without the mod are not waited for.
                    if (string.IsNullOrEmpty(lobby.Value.GetMemberData(friend, "holebuffs")))
                    {
                        continue;
                    }

                    // Any other value, including an empty one or a tag from another seed or hole,
                    // counts as still picking.
                    if (lobby.Value.GetMemberData(friend, Key) != wanted)
                    {
                        left++;
                    }
                }
                catch { }
            }

            return left;
        }

        /// <summary>Number of the current hole: its index within the course plus one.</summary>
        private static int CurrentHole
        {
            get
            {
                // Index 0 is hole 1.
                return CourseManager.CurrentHoleCourseIndex + 1;
            }
        }

        /// <summary>Longest the tee-off of the first class hole is held (plus a few seconds).</summary>
        public static float IntroSeconds
        {
            get
            {
                // With PickTime 30 this is 30 + 30 = 60 s, and TeeStep allows 5 s more.
                return Settings.Active.PickTime + 30f;
            }
        }

        /// <summary>True on the last hole of the course.</summary>
        public static bool IsLastHole(int holeNumber)
        {
            try
            {
                if (CourseManager.IsLastMatchOfCourse())
                {
                    return true;
                }
            }
            catch { }

            // Otherwise compare with the number of holes of the course, if known.
            int holes = Offers.CourseHoles();

            return holes > 0 && holeNumber >= holes;
        }

        /// <summary>Pick window for the hole ahead. On a class hole it is PickTime plus
        /// ClassPickExtra, so the next hole does not cut in while the class is still being bought.</summary>
        public static float PickSecondsFor(int holeNumber)
        {
            RuleSet rules = Settings.Active;
            // Holes numbered below ClassCount get the extra time. PickTime 30 on hole 1 with
            // ClassCount 3 gives 45 s.
            bool classRound = rules.Mode == GameMode.Classes && holeNumber < rules.ClassCount;
            return rules.PickTime + (classRound ? ClassPickExtra : 0f);
        }

        /// <summary>
        /// Delay before the next hole starts: stretched so there is time to pick.
        /// </summary>
        public static float Delay(float v)
        {
            origDelay = v;
            HoleEndedAt = Time.time;
            // Each new wait starts unlatched, so the previous hole's result is never reused.
            allDone = false;
            finishing = false;

            // In a minigame the leaving gets at least the pick time plus ten seconds.
            if (Minigames.HostInMinigame)
            {
                // On the last hole the game's own delay is kept. Otherwise the delay is at least
                // the pick window plus 3 s.
                return Mathf.Max(v, Settings.Active.PickTime + 10f);
            }

            // On the last hole there is no next pick, so it just waits normally.
            return IsLastHole(CurrentHole) ? v : Mathf.Max(v, PickSecondsFor(CurrentHole) + 3f);
        }

        /// <summary>Delay after the course is finished: nothing is picked any more, it lasts at
        /// least FinishSeconds.</summary>
        public static float FinishDelay(float v)
        {
            finishing = true;
            allDone = false;
            HoleEndedAt = Time.time;

            // A delay of 10 s becomes 30 s.
            origDelay = Mathf.Max(v, FinishSeconds);

            return origDelay;
        }

        /// <summary>
        /// Seconds for the wait. While not everybody has picked it does not go forward
        /// at all, so nobody can be left out.
        /// </summary>
        public static float Step(float dt)
        {
            // Final sequence: the time just runs.
            if (finishing)
            {
                return dt;
            }

            if (Minigames.HostInMinigame)
            {
                // Everybody plays, the leaving waits until the minigame is ready and the
                // original delay has passed.
                if (Minigames.ReadyToLeave && Time.time - HoleEndedAt >= origDelay)
                {
                    // A step this large ends whatever remains of the countdown within the same
                    // frame.
                    return 9999f;
                }

                return dt;
            }

            // The original delay runs first.
            if (Time.time - HoleEndedAt < origDelay)
            {
                // Until the game's own delay has passed, nobody is asked.
                return dt;
            }

            // Looking up the lobby does not have to happen every frame.
            if (!allDone && Time.time - lastCheck > 0.5f)
            {
                // lastCheck is shared with TeeStep, and both only look every half second.
                lastCheck = Time.time;
                // Once true, this stays latched until the next Delay or FinishDelay call resets
                // it.
                allDone = StillPicking(CurrentHole) == 0;

                if (allDone)
                {
                    Plugin.Log.LogInfo("[HoleBuffs] Everyone has picked. Starting the next hole.");
                }
            }

            if (!allDone)
            {
                return dt;
            }

            return 9999f;
        }

        /// <summary>
        /// Holds the tee-off countdown of the first class hole by zeroing its deltaTime until
        /// everybody has picked his first class, at most IntroSeconds plus five seconds.
        /// </summary>
        public static float TeeStep(float dt)
        {
            try
            {
                // Only the first hole of the course in class mode is held.
                if (Settings.Active.Mode != GameMode.Classes || CourseManager.CurrentHoleCourseIndex != 0)
                {
                    return dt;
                }

                int seed = Settings.CourseSeed();
                // A new course seed starts a new hold. Setting lastCheck to 0 forces a lobby check
                // on the first call.
                if (seed != holdSeed)
                {
                    holdSeed = seed;
                    holdStart = Time.time;
                    introDone = false;
                    lastCheck = 0f;
                }

                // The hold gives up after IntroSeconds + 5 s, so a missing pick cannot stop the
                // tee-off forever.
                if (introDone || Time.time - holdStart > IntroSeconds + 5f)
                {
                    return dt;
                }

                // Looking up the lobby does not have to happen every frame.
                if (Time.time - lastCheck > 0.5f)
                {
                    lastCheck = Time.time;
                    // Hole 0 is the tag that a first-class pick has to be published under with
                    // PublishDone(0).
                    introDone = StillPicking(0) == 0;
                    if (introDone)
                    {
                        Plugin.Log.LogInfo("[HoleBuffs] Everyone has picked their first class. Tee off!");
                    }
                }

                // A deltaTime of 0 freezes the countdown for this frame.
                return introDone ? dt : 0f;
            }
            catch
            {
                // On any error the real deltaTime is passed through, so the countdown keeps
                // running.
                return dt;
            }
        }

        /// <summary>Feeds the tee-off countdown's deltaTime through TeeStep.</summary>
        [HarmonyPatch]
        private static class TeeOffHoldPatch
        {
            static MethodBase TargetMethod()
            {
                return Fx.FindMoveNext(typeof(CourseManager), "HoleOverviewAndTeeOffCountdownRoutine");
            }

            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                // Each Time.deltaTime read in the countdown routine is passed through TeeStep.
                return Fx.AfterGetter(code, typeof(Time), nameof(Time.deltaTime),
                                      AccessTools.Method(typeof(PickWait), nameof(TeeStep)));
            }
        }

        [HarmonyPatch]
        private static class CountdownPatch
        {
            // Feeds the delays before the next hole and after the course, and the elapsed time
            // of the wait, through PickWait.
            static MethodBase TargetMethod()
            {
                return Fx.FindMoveNext(typeof(CourseManager), "ServerFinishMatchDelayed");
            }

            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                // Delay and FinishDelay set the state that Step reads, so the wait's elapsed time
                // goes through Step only after one of them has run.
                code = Fx.AfterGetter(code, typeof(MatchSettings), nameof(MatchSettings.StartNextMatchDelay),
                                      AccessTools.Method(typeof(PickWait), nameof(Delay)));

                code = Fx.AfterGetter(code, typeof(MatchSettings), nameof(MatchSettings.FinishCourseDelay),
                                      AccessTools.Method(typeof(PickWait), nameof(FinishDelay)));

                return Fx.AfterGetter(code, typeof(Time), nameof(Time.deltaTime),
                                      AccessTools.Method(typeof(PickWait), nameof(Step)));
            }
        }
    }
}
