using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HoleBuffs
{
    // Effects from being hit. Reset at the start of every hole (ResetHole).
    public static class Statuses
    {
        // Shaky — the next swing's power is capped.
        private static float shakyCap = 1f, shakyUntil = -1f;
        /// <summary>
        /// Once shakyUntil has passed, this reads 1 (no cap) even though shakyCap keeps its old
        /// value. Shake starts again from 1 in that case.
        /// </summary>
        public static float ShakyCap => Time.time < shakyUntil ? shakyCap : 1f;

        // Jitter — next swing meter goes that much extra FASTER.
        private static float jitter = 1f, jitterUntil = -1f;
        public static float JitterMult => Time.time < jitterUntil ? jitter : 1f;
        private const float Lasts = 30f;

        public const string CubeKey = "fx_cube";
        public static bool CubeNext;
        public static bool CubeShot;
        private static float cubeShotAt;

        public static void ResetHole()
        {
            shakyCap = 1f; shakyUntil = -1f;
            jitter = 1f; jitterUntil = -1f;
            // The flags are published only when one of them was actually set, so a normal hole
            // start sends nothing.
            if (CubeNext || CubeShot)
            {
                CubeNext = false; CubeShot = false;
                BuffSync.PublishLocal();
            }
            // Pending slows are dropped too, so a hit late on one hole does not slow you on the
            // next.
            slowMult = 1f; slowUntil = -1f; slowPending = 0f;
            sandMult = 1f;
        }

        public static void FromHit(PlayerInfo attacker, ItemType item, bool ballOrItem, bool lightning, bool ambush)
        {
            // A null attacker or cards being off means the hit causes no effects at all.
            if (attacker == null || Minigames.CardsOff) return;
            // Per-instance chance procs, per hit (ambush = a close-quarters hit)
            try { Chaos.FromHit(attacker, item, ballOrItem, lightning); } catch { }
            if (ambush && item == ItemType.Pistol && BuffSync.StacksFor(attacker, "p_hiddenhand") > 0)
                Chaos.Flashbang(3f);
            // Shock Therapy — on a lightning zap
            int sh = lightning ? BuffSync.StacksFor(attacker, "s_shock") : 0;
            // One stack caps the swing at 80% and two at 70%. From four stacks on it stays at the
            // 50% floor.
            if (sh > 0) Shake(ShockCap(sh));
            // Spook — on a close-quarters hit
            int sp = ambush ? BuffSync.StacksFor(attacker, "p_spook") : 0;
            // One stack gives 1.4 (40% faster) and two give 1.6. There is no upper bound.
            if (sp > 0) Jitter(SpookMult(sp));
            // Sticky — when they're ON their ball
            int st = ballOrItem && item != ItemType.None ? BuffSync.StacksFor(attacker, "a_sticky") : 0;
            // The duration is 1 + stacks seconds, e.g. one stack gives 0.7 speed for 2s.
            if (st > 0) SlowAfterGettingUp(StickyMult, 1f + st);
            // Cube Ball — a charge banked for the next shot
            if (ballOrItem && item != ItemType.None && !CubeNext
                && BuffSync.StacksFor(attacker, "a_cube") > 0)
            { CubeNext = true; Minigames.Notice("Cube Ball! Your next shot is a cube"); }
        }

        // Per-stack scaling.
        public static float ShockCap(float n) { return Mathf.Clamp(0.9f - 0.1f * n, 0.5f, 1f); }
        public static float SpookMult(float n) { return 1.2f + 0.2f * n; }

        private static void Shake(float cap)
        {
            // An expired cap is reset first. While a cap is active, hits keep the lowest one, and
            // each hit restarts the 30s window.
            if (Time.time >= shakyUntil) shakyCap = 1f;
            shakyCap = Mathf.Min(shakyCap, cap);
            shakyUntil = Time.time + Lasts;
            Minigames.Notice("Shaky! Your next swing maxes out at " + Mathf.RoundToInt(shakyCap * 100f) + "%");
        }
        private static void Jitter(float mult)
        {
            // Like Shake, except that overlapping hits keep the highest multiplier.
            if (Time.time >= jitterUntil) jitter = 1f;
            jitter = Mathf.Max(jitter, mult);
            jitterUntil = Time.time + Lasts;
            Minigames.Notice("Jittery! Your next swing meter is " + Mathf.RoundToInt((jitter - 1f) * 100f) + "% faster");
        }

        // Sticky Grip — a hit while on the ball slows you once you get up; stacks lengthen it.
        public const float StickyMult = 0.7f;
        private static float slowMult = 1f, slowUntil = -1f, slowPendingMult = 1f;
        private static float slowPending, slowHitAt = -100f;  // wait until they've moved to apply it

        private static void SlowAfterGettingUp(float mult, float seconds)
        {
            // stacks refresh from the longest incoming duration
            slowPending = Mathf.Max(slowPending, seconds);
            // The lowest multiplier is the strongest slow. Duration and strength are merged
            // independently.
            slowPendingMult = Mathf.Min(slowPendingMult, mult);
            // This restarts the 0.4s wait in Tick, so repeated hits keep deferring the slow.
            slowHitAt = Time.time;
        }

        // Called on each of our own swings — chance procs, then a banked Cube Ball fires,
        // then Shaky/Jitter are used up.
        public static void OnOwnSwing(bool putt)
        {
            Chaos.OnOwnSwing();
            if (CubeNext)
            {
                // cubeShotAt drives Tick's 1.5s grace and 15s limit.
                CubeNext = false; CubeShot = true; cubeShotAt = Time.time;
                BuffSync.PublishLocal();
            }
            // A putt leaves Shaky in place for the next full swing.
            if (!putt) shakyUntil = -1f;   // hitting the ball consumes it
            jitterUntil = -1f;             // any swing consumes it
        }
        // Called when a swing starts charging.
        public static void OnSwingStart()
        {
            if (ShakyCap < 1f) Minigames.Notice("Shaky: this swing maxes out at " + Mathf.RoundToInt(ShakyCap * 100f) + "%");
        }

        /// <summary>
        /// The timed slow and sand multiply, e.g. 0.7 * 0.8 = 0.56.
        /// </summary>
        public static float SpeedMult => (Time.time < slowUntil ? slowMult : 1f) * sandMult;

        // Sand in Their Shoes — while one of their balls SITS within SandRange, you're slower.
        // The strongest slow in range wins.
        public const float SandRange = 10f;
        private static float sandMult = 1f, nextSand, nextBallScan;
        private static GolfBall[] balls = new GolfBall[0];
        /// <summary>
        /// One stack gives 0.2, i.e. 80% speed. Two give 0.3.
        /// </summary>
        public static float SandSlow(float n) { return 0.10f + 0.10f * n; }

        // Applies held slows once the target has moved again.
        public static void Tick()
        {
            PlayerInfo me = Fx.Me; if (me == null) return;
            // The slow waits 0.4s after the last hit and until the player is up and not diving.
            // Until then it stays pending.
            if (slowPending > 0f && Time.time - slowHitAt > 0.4f)
            {
                PlayerMovement mv = me.Movement;
                if (mv != null && !mv.IsKnockedOutOrRecovering && mv.DivingState == DivingState.None)
                {
                    // A slow still running keeps the stronger multiplier. Its end time only ever
                    // moves later.
                    slowMult = Time.time < slowUntil ? Mathf.Min(slowMult, slowPendingMult) : slowPendingMult;
                    slowUntil = Mathf.Max(slowUntil, Time.time + slowPending);
                    Minigames.Notice("Slowed! " + Mathf.RoundToInt((1f - slowMult) * 100f) + "% slower for " + slowPending.ToString("0") + "s");
                    slowPending = 0f; slowPendingMult = 1f;
                }
            }
            // sand and the cube visuals, every 0.25s
            if (Time.time >= nextSand)
            {
                nextSand = Time.time + 0.25f;
                UpdateSand(me);
                CubeBall.UpdateVisuals(balls);
            }
            // Cube Ball — the shot is over once the ball stops, or after 15s
            if (CubeShot && Time.time - cubeShotAt > 1.5f)
            {
                // The first 1.5s are skipped so the ball is not seen as stationary before it
                // starts moving.
                GolfBall b = Focus.MyBall();
                // A missing ball also ends the shot, so CubeShot cannot stay set.
                if (b == null || b.IsStationary || Time.time - cubeShotAt > 15f)
                {
                    CubeShot = false;
                    BuffSync.PublishLocal();
                }
            }
        }
        private static void UpdateSand(PlayerInfo me)
        {
            // The multiplier is rebuilt from scratch each pass, so leaving range lifts the slow
            // within 0.25s.
            sandMult = 1f;
            // FindObjectsOfType is costly, so the list is refreshed only every 2s. It is refreshed
            // even when cards are off, because the cube visuals use it.
            if (Time.time >= nextBallScan) { nextBallScan = Time.time + 2f; balls = UnityEngine.Object.FindObjectsOfType<GolfBall>(); }
            if (Minigames.CardsOff) return;
            Vector3 mine = Fx.Pos(me);
            foreach (GolfBall b in balls)
            {
                if (b == null) continue;
                PlayerInfo owner = b.Owner != null ? b.Owner.PlayerInfo : null;
                // Your own balls never slow you.
                if (owner == null || owner == me) continue;
                int n = BuffSync.StacksFor(owner, "z_sand");
                if (n == 0) continue;
                // Only horizontal distance counts, so height differences are ignored.
                Vector3 d = b.transform.position - mine; d.y = 0f;
                if (d.magnitude <= SandRange) sandMult = Mathf.Min(sandMult, 1f - SandSlow(n));
            }
            // One notice each time you enter range. It is re-armed once you are out of range.
            if (sandMult < 1f && !sandWarned) { sandWarned = true; Minigames.Notice("Sand in your shoes! You're slower near their ball"); }
            if (sandMult >= 1f) sandWarned = false;
        }
        private static bool sandWarned;

        // Hot Streak — each finished hole that lowers your score against par grows the
        // streak (up to RollMax); any other finished hole resets it.
        public const int RollMax = 3;

        /// <summary>
        /// The range is 0..RollMax.
        /// </summary>
        public static int RollStreak { get; private set; }   // charge (0 = cold)
        private static int lastDiff;                         // relative to par, for THIS player
        public static float RollPerHole(float n) { return 0.05f + 0.05f * n; }

        public static void OnHoleStart(int hole)
        {
            ResetHole();
            try
            {
                CourseManager.PlayerState s = CourseManager.GetLocalPlayerState();
                int par = s.courseParOnFinishedHoles;
                // Cumulative over finished holes, e.g. 14 strokes on par 12 gives +2.
                int diff = s.courseStrokesOnFinishedHoles - s.courseParOnFinishedHoles;   // + = over par
                // If cumulative par is unchanged, no hole finished since the last call and the
                // streak is kept. Otherwise it grows only if diff fell (e.g. +2 to +1). A par or
                // worse resets it.
                if (hole == 0 || lastFinishedPar < 0) RollStreak = 0;
                else if (par != lastFinishedPar)
                    RollStreak = diff - lastDiff < 0 ? Math.Min(RollMax, RollStreak + 1) : 0;
                lastFinishedPar = par;
                lastDiff = diff;
            }
            catch { }
            if (RollStreak > 0 && Buffs.Has("z_onaroll"))
                Minigames.Notice("Hot Streak x" + RollStreak + ": your tee shot is " + Mathf.RoundToInt((TeePowerFor(RollStreak) - 1f) * 100f) + "% stronger");
        }
        // The tee bonus applies only while matchStrokes is 0.
        private static int lastFinishedPar = -1;
        /// <summary>
        /// One z_onaroll stack adds 0.10 per streak level, so a streak of 3 gives 1.30.
        /// </summary>
        private static float TeePowerFor(int streak) { return 1f + streak * RollPerHole(Buffs.Stacks("z_onaroll")); }
        public static float TeePower
        {
            get
            {
                if (RollStreak <= 0 || !Buffs.Has("z_onaroll")) return 1f;
                // Any failure reading the state falls back to no bonus.
                try { if (CourseManager.GetLocalPlayerState().matchStrokes != 0) return 1f; }
                catch { return 1f; }
                return TeePowerFor(RollStreak);
            }
        }
    }

    // Rough Rider — scales the ball's damping on certain terrain.
    // Cached per ball because GetDamping gets called every physics frame.
    [HarmonyPatch]
    internal static class RoughRiderPatch
    {
        static MethodBase TargetMethod() { return Fx.FindMethod(typeof(GolfBall), "<ApplyLinearDamping>g__GetDamping"); }
        private static readonly System.Collections.Generic.Dictionary<GolfBall, (float, bool)> cache = new System.Collections.Generic.Dictionary<GolfBall, (float, bool)>();
        static void Postfix(GolfBall __instance, ref float __result)
        {
            try
            {
                PlayerInfo p = __instance.Owner != null ? __instance.Owner.PlayerInfo : null;
                if (p == null || BuffSync.StacksFor(p, "g_roughrider") <= 0) return;
                // The terrain lookup runs at most once per 0.2s per ball. Between lookups the
                // cached layer result is reused.
                if (!cache.TryGetValue(__instance, out (float, bool) hit) || Time.time - hit.Item1 > 0.2f)
                {
                    TerrainLayer layer = TerrainManager.GetDominantGlobalLayerAtPoint(__instance.transform.position);
                    // Only the rough (Rough, RoughLush, RoughOld) gets the multiplier.
                    hit = (Time.time, layer == TerrainLayer.Rough || layer == TerrainLayer.RoughLush || layer == TerrainLayer.RoughOld);
                    cache[__instance] = hit;
                }
                if (hit.Item2) __result *= BuffSync.MultFor(p, "g_roughrider");
            }
            catch { }
        }
    }
    // Cube Ball — the ball is shown as a cube and hops erratically while it rolls.
    public static class CubeBall
    {
        private static bool IsCube(GolfBall b)
        {
            PlayerInfo p = b != null && b.Owner != null ? b.Owner.PlayerInfo : null;
            return p != null && BuffSync.StacksFor(p, Statuses.CubeKey) > 0;
        }

        public static void UpdateVisuals(GolfBall[] balls)
        {
            foreach (GolfBall b in balls)
            {
                if (b == null) continue;
                bool want = IsCube(b);
                cubes.TryGetValue(b, out GameObject go);
                // Make returns null on failure. The null entry makes the next pass try again.
                if (want && go == null) cubes[b] = go = Make(b);
                else if (!want && go != null)
                {
                    // When the cube ends, the ball's own renderers are turned back on.
                    UnityEngine.Object.Destroy(go);
                    cubes.Remove(b);
                    Show(b, true);
                }
                if (want && cubes.TryGetValue(b, out go) && go != null)
                {
                    // only show the cube while the ball itself would be visible
                    bool visible = !b.IsHidden && b.GetComponentsInChildren<MeshRenderer>().Any(r => r.enabled && r.gameObject != go);
                    // Show uses forceRenderingOff, which leaves enabled untouched, so the hidden
                    // ball's renderers still count as visible here.
                    go.SetActive(visible);
                }
            }
            // Destroyed balls compare equal to null in Unity. Their cubes were children and went
            // with them.
            foreach (GolfBall dead in cubes.Keys.Where(k => k == null).ToList()) cubes.Remove(dead);
        }

        private static readonly System.Collections.Generic.Dictionary<GolfBall, GameObject> cubes
            = new System.Collections.Generic.Dictionary<GolfBall, GameObject>();

        private static void Show(GolfBall b, bool on)
        {
            foreach (MeshRenderer r in b.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Our cube is a child of this same ball — leave it alone here.
                if (r.name.StartsWith("HoleBuffs")) continue;
                // forceRenderingOff hides the ball without changing enabled, which the visibility
                // check relies on.
                r.forceRenderingOff = !on;
            }
        }

        private static GameObject Make(GolfBall b)
        {
            try
            {
                GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The "HoleBuffs" prefix is what Show uses to skip this object.
                go.name = "HoleBuffs cube ball";
                Collider col = go.GetComponent<Collider>();
                // The collider is removed so the cube never touches the ball's physics.
                if (col != null) UnityEngine.Object.Destroy(col);

                // the ball's diameter in world units
                float size = 0.1f;
                SphereCollider sc = b.Collider;
                // World diameter from the collider's x scale, e.g. radius 0.05 at scale 1 gives
                // 0.1.
                if (sc != null) size = sc.radius * 2f * Mathf.Max(sc.transform.lossyScale.x, 0.0001f);
                go.transform.SetParent(b.transform, false);
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
                Vector3 ballScale = b.transform.lossyScale;
                float grow = 1.15f;   // slightly larger than the ball so it covers it
                // Dividing by the ball's scale keeps the world size at size * grow. At ball scale
                // 2 and size 0.1, local 0.0575 becomes world 0.115.
                go.transform.localScale = new Vector3(
                    size * grow / Mathf.Max(ballScale.x, 0.0001f),
                    size * grow / Mathf.Max(ballScale.y, 0.0001f),
                    size * grow / Mathf.Max(ballScale.z, 0.0001f));
                // borrow the ball's own material
                MeshRenderer ballMesh = b.GetComponentsInChildren<MeshRenderer>().FirstOrDefault(r => r.gameObject != go);
                Renderer cubeRenderer = go.GetComponent<Renderer>();
                // The material is shared, not copied.
                if (ballMesh != null && cubeRenderer != null) cubeRenderer.sharedMaterial = ballMesh.sharedMaterial;
                Show(b, false);   // the cube stands in for the ball
                return go;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[HoleBuffs] Cube Ball visual: " + ex.Message); return null; }
        }

        // While grounded the roll is damped, and every ~1.6 ball diameters of ground travel
        // the cube hops with a random sideways kick.
        private static readonly System.Collections.Generic.Dictionary<GolfBall, float> travelled
            = new System.Collections.Generic.Dictionary<GolfBall, float>();
        private static readonly System.Random rng = new System.Random();

        public static void Step(GolfBall b)
        {
            // Non-cube balls drop their travel count, so a new cube shot starts from zero.
            if (!IsCube(b)) { travelled.Remove(b); return; }
            Rigidbody rb = b.Rigidbody;
            // Airborne or kinematic balls are left to normal physics.
            if (rb == null || rb.isKinematic || !b.IsGrounded) return;
            float dt = Time.fixedDeltaTime;
            Vector3 v = rb.linearVelocity;
            Vector3 xz = new Vector3(v.x, 0f, v.z);
            float speed = xz.magnitude;
            if (speed < 0.05f) return;   // nearly stopped

            travelled.TryGetValue(b, out float path);
            path += speed * dt;
            float diam = 0.12f;
            SphereCollider col = b.Collider;
            // A 0.05 floor keeps hops from firing on every step for a tiny collider.
            if (col != null) diam = Mathf.Max(0.05f, col.radius * 2f * col.transform.lossyScale.x);

            // At a 0.02 fixed step this keeps 93% of the horizontal speed per step. The clamp
            // stops a large step from reversing direction.
            xz *= Mathf.Max(0f, 1f - 3.5f * dt);
            float up = v.y;
            // With diameter 0.12, a hop comes every 0.192 units of ground travel. Below 0.6 speed
            // there are no hops.
            if (path >= diam * 1.6f && speed > 0.6f)
            {
                // hop and restart the count
                path = 0f;
                // Speed 4 gives 1.5 upward, capped at 2.2. An existing upward speed is never
                // reduced.
                up = Mathf.Max(up, Mathf.Min(2.2f, 0.5f + speed * 0.25f));
                // a random sideways kick
                Vector3 side = new Vector3(-xz.z, 0f, xz.x).normalized;
                // The sideways kick is a random amount up to ±25% of the ground speed.
                xz += side * ((float)rng.NextDouble() * 2f - 1f) * speed * 0.25f;
                // tumble so it reads as a cube bouncing
                rb.angularVelocity = side * speed * 8f;
            }
            travelled[b] = path;
            rb.linearVelocity = new Vector3(xz.x, up, xz.z);
        }
    }
    // Drives Cube Ball physics every fixed update.
    [HarmonyPatch(typeof(GolfBall), "OnFixedBUpdate")]
    internal static class CubeBallPhysicsPatch
    {
        /// <summary>
        /// Errors are swallowed so the game's own fixed update carries on.
        /// </summary>
        static void Postfix(GolfBall __instance) { try { CubeBall.Step(__instance); } catch { } }
    }
}
