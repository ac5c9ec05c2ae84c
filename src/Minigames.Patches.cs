/*
 * Harmony patches that change the base game's next-hole flow, traffic, swings, jumps, dives and
 * item boxes while a bonus round runs, each gated by flags read from Minigames. The next-hole
 * coroutine is rewritten so that its scene name and its next hole index pass through Minigames,
 * and a prefix on the same start method drops repeat starts. Item boxes span three patches: one
 * sets InBoxGive around the give-to-player helper, and the cart race patch acts only while that
 * flag is set, turning the inventory add into a successful no-op.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace HoleBuffs
{
    public static partial class Minigames
    {
        struct TierLayout
        {
            public float upperOuter;
            public float upperInner;
            public float upperY;
            public float rampEnd;
            public float padEnd;
            public float landingInner;
            public float downEnd;
        }

        struct ToastMsg
        {
            public string Text;
            public float Time;
            public bool Big;
        }
    }

    /// <summary>Routes the next-hole loader through Minigames: the scene name and the next hole
    /// index both pass through our own methods, so a bonus round can run in between.</summary>
    [HarmonyPatch]
    internal static class MinigameStartNextMatchPatch
    {
        static MethodBase TargetMethod()
        {
            return Fx.FindMoveNext(typeof(CourseManager), "ServerStartNextMatch");
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var sceneRef = AccessTools.TypeByName("Eflatun.SceneReference.SceneReference");
            var nameGetter = sceneRef != null ? AccessTools.PropertyGetter(sceneRef, "Name") : null;
            var setNext = AccessTools.Method(typeof(ServerPersistentCourseData), "SetNextHoleIndex");
            var sceneFor = AccessTools.Method(typeof(Minigames), "SceneFor");
            var mySetNext = AccessTools.Method(typeof(Minigames), "SetNextHoleIndex");
            // Each flag limits rewriting to the first matching call; later matches pass through
            // unchanged.
            bool sawName = false, sawSet = false;
            foreach (var ci in code)
            {
                // Only the call target changes and the stack arguments stay, so
                // Minigames.SetNextHoleIndex must accept exactly what the game's own method took.
                if (setNext != null && !sawSet && ci.opcode == OpCodes.Call && ci.operand is MethodInfo called && called == setNext)
                {
                    sawSet = true;
                    ci.operand = mySetNext;
                    yield return ci;
                    continue;
                }
                // The getter is yielded first, so its string result is on the stack when the
                // SceneFor call is inserted right after it.
                yield return ci;
                if (nameGetter != null && !sawName && (ci.opcode == OpCodes.Call || ci.opcode == OpCodes.Callvirt)
                    && ci.operand is MethodInfo getter && getter == nameGetter)
                {
                    sawName = true;
                    // The scene name is on the stack: swap it for the bonus round's when one is due.
                    yield return new CodeInstruction(OpCodes.Call, sceneFor);
                }
            }
            // This runs only after the whole body has been enumerated, so if one hook is missed,
            // the one that was found has already been applied.
            if (!sawName || !sawSet)
                Plugin.Log.LogWarning($"[HoleBuffs] Minigames: couldn't hook the next-hole loader (scene {sawName}, index {sawSet}). Bonus rounds are off.");
        }
    }

    /// <summary>Drops a second next-hole start that arrives within 5 seconds of the first.</summary>
    [HarmonyPatch(typeof(CourseManager), "ServerStartNextMatch")]
    internal static class MinigameStartGuardPatch
    {
        /// <summary>
        /// Starts at -100 so the first start always passes, since realtimeSinceStartup minus -100
        /// is at least 100 seconds.
        /// </summary>
        static float last = -100f;

        static bool Prefix()
        {
            // Example: a start accepted at 30.0 s sets last. A second start at 33.0 s gives 3.0 <
            // 5 and is skipped without moving last, so a third at 35.1 s goes through.
            if (Time.realtimeSinceStartup - last < 5f)
            {
                Plugin.Log.LogInfo("[HoleBuffs] Next hole already starting; skipped a second start.");
                return false;
            }
            last = Time.realtimeSinceStartup;
            return true;
        }
    }

    /// <summary>Frogger: traffic runs at five times its normal speed.</summary>
    [HarmonyPatch]
    internal static class MinigameTrafficSpeedPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            var t = typeof(TrafficSpawner);
            var start = AccessTools.Method(t, "OnStartServer");
            var update = AccessTools.Method(t, "OnBUpdate");
            if (start != null) yield return start;
            if (update != null) yield return update;
            // Every nested type that has a MoveNext is patched too, so speed reads inside iterator
            // bodies are covered. Nested types without one are skipped.
            foreach (var nested in t.GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public))
            {
                var moveNext = AccessTools.Method(nested, "MoveNext");
                if (moveNext != null) yield return moveNext;
            }
        }

        /// <summary>
        /// Receives the speed just read from VehicleSpeed and returns the value used in its place,
        /// unchanged unless HostFrogger is set. Example: 7 with a multiplier of 5 becomes 35,
        /// rounded to the nearest int.
        /// </summary>
        public static int Speed(int v)
        {
            if (!Minigames.HostFrogger) return v;
            return Mathf.RoundToInt(v * Minigames.TrafficSpeedMult);
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            return Fx.AfterGetter(code, typeof(TrafficSettings), "VehicleSpeed", AccessTools.Method(typeof(MinigameTrafficSpeedPatch), "Speed"));
        }
    }

    /// <summary>During a minigame your own ball can only be swung when the round allows it,
    /// and in Closest to the Pin nobody else's ball can be hit at all.</summary>
    [HarmonyPatch(typeof(Hittable), "HitWithGolfSwing")]
    internal static class MinigameSwingPatch
    {
        /// <summary>
        /// Returning false cancels the hit. Non-local hitters, and any swing outside a minigame,
        /// fall through to the game.
        /// </summary>
        static bool Prefix(Hittable __instance, PlayerGolfer hitter)
        {
            if (!Minigames.Active || hitter == null || !hitter.isLocalPlayer) return true;
            var ball = Focus.MyBall();
            bool own = ball != null && ball.AsEntity != null && ball.AsEntity.AsHittable == __instance;
            // Only other golf balls are blocked here; other hittable objects behave as normal.
            if (!own && Minigames.Game == MiniGame.ClosestToPin && __instance.AsEntity != null && __instance.AsEntity.IsGolfBall)
                return false;
            return !own || Minigames.AllowOwnBallSwing();
        }
    }

    /// <summary>
    /// Under FreezeMovement the local player's jump attempt reports failure and the original never
    /// runs; other players are untouched.
    /// </summary>
    [HarmonyPatch(typeof(PlayerMovement), "TryTriggerJump")]
    internal static class MinigameNoJumpPatch
    {
        static bool Prefix(PlayerMovement __instance, ref bool __result)
        {
            if (!Minigames.FreezeMovement || !__instance.isLocalPlayer) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Same rule as the jump patch, applied to dives.
    /// </summary>
    [HarmonyPatch(typeof(PlayerMovement), "TryDive")]
    internal static class MinigameNoDivePatch
    {
        static bool Prefix(PlayerMovement __instance, ref bool __result)
        {
            if (!Minigames.FreezeMovement || !__instance.isLocalPlayer) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>Every bonus round but Closest to the Pin, the cart race and Frogger: item boxes hand nothing out, to players or carts.</summary>
    [HarmonyPatch]
    internal static class MinigameNoPickupPatch
    {
        /// <summary>
        /// Both give helpers are local functions inside OnBUpdate. A helper that can't be found is
        /// left out instead of failing the patch.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            var toPlayer = Fx.FindMethod(typeof(ItemSpawner), "<OnBUpdate>g__TryGiveItemToPlayer");
            var toCart = Fx.FindMethod(typeof(ItemSpawner), "<OnBUpdate>g__TryGiveItemToGolfCart");
            if (toPlayer != null) yield return toPlayer;
            if (toCart != null) yield return toCart;
        }

        /// <summary>
        /// While HostNoItemBoxes is set, skipping the original and returning false means nothing is
        /// handed out.
        /// </summary>
        static bool Prefix(ref bool __result)
        {
            if (!Minigames.HostNoItemBoxes) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>Marks the span in which an item box is giving a player its item.</summary>
    [HarmonyPatch]
    internal static class MinigameBoxGiveFlagPatch
    {
        static MethodBase TargetMethod()
        {
            return Fx.FindMethod(typeof(ItemSpawner), "<OnBUpdate>g__TryGiveItemToPlayer");
        }

        /// <summary>
        /// Harmony skips this class when Prepare returns false, so a missing helper doesn't break
        /// loading.
        /// </summary>
        static bool Prepare()
        {
            return TargetMethod() != null;
        }

        static void Prefix()
        {
            Minigames.InBoxGive = true;
        }

        /// <summary>
        /// A finalizer runs even when the original throws, so InBoxGive can't stay set and leak
        /// into unrelated inventory adds.
        /// </summary>
        static void Finalizer()
        {
            Minigames.InBoxGive = false;
        }
    }

    /// <summary>Cart race: a box pickup counts as taken but adds no item.</summary>
    [HarmonyPatch(typeof(PlayerInventory), "ServerTryAddItem")]
    internal static class MinigameCartRaceNoItemPatch
    {
        /// <summary>
        /// Only adds made during a box give are touched, so items gained any other way still land.
        /// Returning true with the original skipped makes the box treat the pickup as taken while
        /// the inventory stays unchanged.
        /// </summary>
        static bool Prefix(ref bool __result)
        {
            if (!Minigames.InBoxGive || !Minigames.HostCartRace) return true;
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(ItemSpawner), "UserCode_RpcPlayPickUpSound__NetworkConnectionToClient")]
    internal static class MinigamePickupBoostPatch
    {
        /// <summary>
        /// Runs after the pick-up sound RPC's handler, once for each call received.
        /// </summary>
        static void Postfix()
        {
            Minigames.OnItemBoxPickup();
        }
    }
}
