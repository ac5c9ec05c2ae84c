/*
 * Drives the visible body effects of card statuses. Tick runs the holder's timed effects each
 * frame (a scheduled fall, slipstream, clutch, grenade, iced shot and trampoline) and polls lobby
 * data on quarter- and half-second timers. LateTick reshapes every player's head, arms and legs.
 * Bones are found once per cosmetics switcher by their names and cached as a Rig, while Stretch
 * and Scale remember each transform's base pose so that repeated frames do not compound.
 * DrawHeadIcons and DrawFlashbang are immediate-mode GUI draws that paint only on Repaint, and the
 * icon textures are built procedurally on first use. Velocity and diving state are written through
 * reflected PlayerMovement members that are looked up once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Mirror;
using Steamworks;
using Steamworks.Data;
using HarmonyLib;

namespace HoleBuffs
{
    public static partial class Chaos
    {
        /// <summary>
        /// Reflected setter for PlayerMovement.Velocity. AccessTools gives null if it is not found,
        /// and every caller here checks for null before invoking it.
        /// </summary>
        static readonly MethodInfo setVelocity = AccessTools.PropertySetter(typeof(PlayerMovement), "Velocity");
        /// <summary>
        /// Reflected SetDivingState method. Fall uses it only when TryDive refuses.
        /// </summary>
        static readonly MethodInfo setDivingState = AccessTools.Method(typeof(PlayerMovement), "SetDivingState");

        /// <summary>
        /// Sends the player into a dive, first replacing their velocity with push unless push is
        /// zero. Tick calls it with forward 3 plus up 2 for a wobble fall, and CheckSlip calls it
        /// with forward 7 plus up 4 for a banana peel. Any failure is logged as a warning and never
        /// thrown.
        /// </summary>
        public static void Fall(PlayerInfo me, Vector3 push)
        {
            var m = me != null ? me.Movement : null;
            // A player who is knocked out or still recovering is left alone.
            if (m == null || m.IsKnockedOutOrRecovering) return;
            try
            {
                if (push != Vector3.zero && setVelocity != null) setVelocity.Invoke(m, new object[] { push });
                // Dive; if the game won't allow one, force the diving state.
                bool dived = false;
                // An exception from TryDive counts as a refused dive, so the forced diving state
                // is still applied.
                try { dived = m.TryDive(); } catch { }
                if (!dived && setDivingState != null) setDivingState.Invoke(m, new object[] { DivingState.Diving });
            }
            catch (Exception e) { Plugin.Log.LogWarning("[HoleBuffs] Fall: " + e.Message); }
        }

        /// <summary>
        /// Bones found for one body. Arms and legs hold parent and child pairs from Chain, so each
        /// holds at most four transforms. legLen is the leg's vertical length measured when the rig
        /// was built; at zero, Legs skips the hip lift.
        /// </summary>
        class Rig
        {
            public Transform head;
            public Transform hips;
            public float legLen;
            public Transform[] arms = new Transform[0];
            public Transform[] legs = new Transform[0];
        }

        /// <summary>
        /// One Rig per cosmetics switcher. RigOf builds it once and never rebuilds it.
        /// </summary>
        static readonly Dictionary<PlayerCosmeticsSwitcher, Rig> rigs = new Dictionary<PlayerCosmeticsSwitcher, Rig>();
        /// <summary>
        /// The earliest Time.time at which RigOf may look again at a body whose renderer had no
        /// bones.
        /// </summary>
        static readonly Dictionary<PlayerCosmeticsSwitcher, float> rigRetry = new Dictionary<PlayerCosmeticsSwitcher, float>();
        /// <summary>
        /// Helium head progress per player, from 0 to 1. An entry is removed once it decays back to
        /// 0.
        /// </summary>
        static readonly Dictionary<PlayerInfo, float> heliumHead = new Dictionary<PlayerInfo, float>();

        /// <summary>
        /// The stacks of all four cards are added together, so two different jump cards count the
        /// same as two stacks of one card.
        /// </summary>
        public static readonly string[] JumpCards = { "p_highjump", "d_blastoff", "s_updraft", "g_pogo" };

        // Jump cards lengthen your legs; the hip lift eases in and out instead of snapping.
        static readonly Dictionary<Rig, float> smoothLift = new Dictionary<Rig, float>();
        /// <summary>
        /// Per rig: whether a lift was applied, the hips' localPosition right after lifting, and
        /// the world offset that was added. The next frame uses these to undo exactly that lift.
        /// </summary>
        static readonly Dictionary<Rig, ValueTuple<bool, Vector3, Vector3>> hipState = new Dictionary<Rig, ValueTuple<bool, Vector3, Vector3>>();
        /// <summary>
        /// The scale factor for leg bones, at least 1. For example, 2 jump stacks with LegsPerLevel
        /// 0.1 and LegsMax 0.5 give 1 + min(0.5, 0.2) = 1.2. For the player equal to Fx.Me,
        /// PreviewLegs acts as a floor.
        /// </summary>
        public static float LegScaleFor(PlayerInfo p)
        {
            int jump = 0;
            foreach (var c in JumpCards) jump += BuffSync.StacksFor(p, c);
            var s = 1f + Mathf.Min(Tuner.V("LegsMax"), Tuner.V("LegsPerLevel") * jump);
            if (p == Fx.Me) s = Mathf.Max(s, Tuner.V("PreviewLegs")); // what the Tuner shows you
            return s;
        }

        /// <summary>
        /// Stretches every leg bone by LegScaleFor, then raises the hips by part of the added leg
        /// length. LateTick calls it once per player per frame.
        /// </summary>
        static void Legs(PlayerInfo p, Rig rig)
        {
            // A rig with no leg bones gets neither the stretch nor the lift.
            if (rig.legs.Length == 0) return;
            float t = LegScaleFor(p);
            foreach (var b in rig.legs) Stretch(b, t);

            var hips = rig.hips;
            // Without hips or a measured leg length, only the bone stretch applies.
            if (hips == null || rig.legLen <= 0f) return;
            // Undo last frame's lift if the hips are still exactly where we left them.
            ValueTuple<bool, Vector3, Vector3> prev;
            hipState.TryGetValue(rig, out prev);
            // If the hips moved since the last write, their pose already lacks the old lift, and
            // subtracting it again would lower them twice.
            if (prev.Item1 && hips.localPosition == prev.Item2) hips.position -= prev.Item3;
            // Lift the hips by the added leg length, scaled by how upright the leg stands.
            float up = 1f;
            // The measured direction runs from the parent of legs[0] to legs[1]. With a single leg
            // entry, up stays 1.
            var farLeg = rig.legs.Length > 1 ? rig.legs[1] : null;
            var pelvis = rig.legs[0] != null ? rig.legs[0].parent : null;
            if (farLeg != null && pelvis != null)
            {
                float drop = Vector3.Dot((farLeg.position - pelvis.position).normalized, Vector3.down);
                // drop is the cosine between that direction and straight down. Above 0.6 the leg
                // counts as fully upright. Below that it scales linearly: drop 0.3 gives up 0.5,
                // and a leg pointing sideways or upward gives 0.
                up = drop > 0.6f ? 1f : Mathf.Clamp01(drop / 0.6f);
            }
            // For example, legLen 0.8, scale 1.25, up 1 and HipLift 1 give a target lift of 0.2.
            // At scale 1 the target is 0, so the lift eases back out instead of snapping off.
            float wanted = rig.legLen * (t - 1f) * up * Tuner.V("HipLift");
            float have; smoothLift.TryGetValue(rig, out have);
            // An exponential ease toward the target.
            have = Mathf.Lerp(have, wanted, 1f - Mathf.Exp(-Time.deltaTime * Mathf.Max(0.5f, Tuner.V("LegSmoothing"))));
            // The easing does not depend on frame rate. With LegSmoothing 5 at 60 fps, each frame
            // closes 1 - e^(-5/60), about 8%, of the remaining gap. The floor of 0.5 keeps the
            // ease from stalling.
            smoothLift[rig] = have;
            var off = Vector3.up * have;
            hips.position += off;
            // Stores the post-lift localPosition so the next frame can tell whether the animator
            // has rewritten the hips.
            hipState[rig] = new ValueTuple<bool, Vector3, Vector3>(true, hips.localPosition, off);
        }

        /// <summary>
        /// The head, hips, arms and legs found among the body's skinned bones, cached per player.
        /// A body with no bones yet is tried again a second later.
        /// </summary>
        static Rig RigOf(PlayerCosmeticsSwitcher cos)
        {
            if (rigs.TryGetValue(cos, out var rig)) return rig;
            // Inside the retry window it returns null without reading bones, and LateTick skips
            // that player.
            if (rigRetry.TryGetValue(cos, out float retryAt) && Time.time < retryAt) return null;
            var bones = cos.bodyRenderer != null ? cos.bodyRenderer.bones : null;
            // A renderer with no bones is tried again one second later.
            if (bones == null || bones.Length == 0) { rigRetry[cos] = Time.time + 1f; return null; }
            // Logs bone names only for the first body ever built, since LogBones guards itself
            // with bonesLogged.
            LogBones(cos);
            // Returns the first bone, in renderer order, whose lowercase name contains any of the
            // words. The order of the bones therefore decides between "hips" and "pelvis" matches.
            Transform Named(params string[] words) => bones.FirstOrDefault(b => b != null && words.Any(w => b.name.ToLowerInvariant().Contains(w)));
            // head or hips may be null. LateTick then falls back to cos.headRoot for the head, and
            // Legs skips the lift.
            rig = new Rig { head = Named("head"), hips = Named("hips", "pelvis"), arms = Chain(bones, "arm"), legs = Chain(bones, "leg", "thigh") };
            // The leg's length: from its top bone down to the lowest bone below it.
            if (rig.legs.Length > 1 && rig.legs[1] != null)
                rig.legLen = rig.legs[1].position.y - rig.legs[1].GetComponentsInChildren<Transform>().Min(t => t.position.y);
            Plugin.Log.LogInfo("[HoleBuffs] Body rig: arms " + Names(rig.arms) + ", legs " + Names(rig.legs) + ".");
            // The rig is cached even when its chains are empty or its head and hips are null, and
            // those parts are simply skipped later.
            rigs[cos] = rig;
            return rig;
        }

        /// <summary>
        /// Builds the text for the rig log line: "none" for an empty array, otherwise the names
        /// joined with slashes.
        /// </summary>
        static string Names(Transform[] ts) { return ts.Length == 0 ? "none" : string.Join("/", ts.Select(t => t.name)); }

        /// <summary>
        /// Scans bones in renderer order for names containing one of the words. It skips finger,
        /// toe, thumb, index and ik bones, and any bone whose parent also matches, so only the top
        /// bone of each limb is taken. For each match it adds the parent and then the bone, and it
        /// stops at four entries, which is two limbs.
        /// </summary>
        static Transform[] Chain(Transform[] bones, params string[] words)
        {
            var found = new List<Transform>();
            foreach (var b in bones)
            {
                // The pair needs a parent, so root bones are skipped.
                if (b == null || b.parent == null) continue;
                string n = b.name.ToLowerInvariant();
                if (!words.Any(w => n.Contains(w))) continue;
                if (n.Contains("finger") || n.Contains("toe") || n.Contains("thumb") || n.Contains("index") || n.Contains("ik")) continue;
                // A matching parent means this bone is a lower segment of a limb already covered,
                // such as a lower leg under an upper leg.
                if (words.Any(w => b.parent.name.ToLowerInvariant().Contains(w))) continue;
                found.Add(b.parent); found.Add(b); // the whole limb: its socket moves, not just the wrist
                if (found.Count == 4) break;
            }
            return found.ToArray();
        }

        /// <summary>
        /// Searches the switcher's children (including inactive ones), then its parents, then the
        /// whole PlayerInfo's children. Returns null when none has an Animator. LogBones is its
        /// only caller.
        /// </summary>
        static Animator AnimatorOf(PlayerCosmeticsSwitcher cos)
        {
            var anim = cos.GetComponentInChildren<Animator>(true);
            if (anim == null) anim = cos.GetComponentInParent<Animator>();
            if (anim == null) { var pi = cos.GetComponentInParent<PlayerInfo>(); if (pi != null) anim = pi.GetComponentInChildren<Animator>(true); }
            return anim;
        }

        /// <summary>
        /// Logs once, for the first body given, the animator kind and every bone name. It is
        /// diagnostic only, so any exception is swallowed.
        /// </summary>
        static void LogBones(PlayerCosmeticsSwitcher cos)
        {
            if (bonesLogged) return;
            bonesLogged = true;
            try
            {
                var anim = AnimatorOf(cos);
                var all = cos.bodyRenderer != null ? cos.bodyRenderer.bones : null;
                Plugin.Log.LogInfo("[HoleBuffs] Body: animator " + (anim != null ? (anim.isHuman ? "humanoid" : "generic") : "none") + ", bones: " + (all != null ? string.Join(", ", all.Where(x => x != null).Select(x => x.name)) : "none"));
            }
            catch { }
        }

        // Spinning icons over the heads of players whose next shot is wild or iced.
        public static void DrawHeadIcons()
        {
            // IMGUI calls run for layout and input events too. Drawing only during Repaint avoids
            // painting extra times per frame.
            if (Event.current.type != EventType.Repaint) return;
            var cam = Camera.main;
            if (cam == null) return;
            foreach (var p in Fx.Players())
            {
                // The statuses are read through BuffSync, so icons appear over remote players as
                // well as the local one.
                bool wild = BuffSync.StacksFor(p, WildKey) > 0, ice = BuffSync.StacksFor(p, IceNextKey) > 0;
                if (!wild && !ice) continue;
                // The default anchor is 2.4 units above Fx.Pos(p). It is replaced by a point above
                // the head root when cosmetics are found.
                var w = Fx.Pos(p) + Vector3.up * 2.4f;
                try
                {
                    var cos = p.GetComponentInChildren<PlayerCosmeticsSwitcher>(true);
                    // The offset grows with the head's world scale, so an enlarged head still gets
                    // its icon above it.
                    if (cos != null && cos.headRoot != null) w = cos.headRoot.position + Vector3.up * (0.75f * cos.headRoot.lossyScale.y + 0.35f);
                }
                catch { }
                var s = cam.WorldToScreenPoint(w);
                // s.z is the depth in front of the camera. Points behind the camera, too close, or
                // farther than 80 units are skipped.
                if (s.z <= 0.5f || s.z > 80f) continue;

                // The icon shrinks with distance: 90 px at depth 10 and 45 px at depth 20, clamped
                // to 28–96 before the UI scale is applied.
                float size = Mathf.Clamp(900f / s.z, 28f, 96f) * Ui.S;
                // GUI y runs down from the top, while screen-point y runs up from the bottom.
                var c = new Vector2(s.x, Screen.height - s.y);
                int n = (wild ? 1 : 0) + (ice ? 1 : 0);
                int k = 0;
                // Centres the icons side by side. With two icons the offsets are -0.5 and +0.5
                // times size * 1.1, and with one icon the offset is 0. The swirl turns at -180
                // degrees a second and the flake at 30.
                if (wild) Icon(ref swirl, MakeSwirl, c + new Vector2((k++ - (n - 1) / 2f) * size * 1.1f, 0f), size, Time.time * -180f);
                if (ice) Icon(ref flake, MakeFlake, c + new Vector2((k++ - (n - 1) / 2f) * size * 1.1f, 0f), size, Time.time * 30f);
            }
        }

        /// <summary>
        /// The ref parameter lets the static texture field be filled by make on first use only. The
        /// GUI matrix is restored after drawing so later GUI is not rotated.
        /// </summary>
        static void Icon(ref Texture2D tex, Func<Texture2D> make, Vector2 c, float size, float angle)
        {
            if (tex == null) tex = make();
            if (tex == null) return;
            var old = GUI.matrix;
            GUIUtility.RotateAroundPivot(angle, c);
            GUI.DrawTexture(new Rect(c.x - size / 2f, c.y - size / 2f, size, size), tex);
            GUI.matrix = old;
        }

        /// <summary>
        /// Builds a 128 px disc with two purple spiral arms on translucent white. Pixels outside
        /// radius 64 are fully transparent.
        /// </summary>
        static Texture2D MakeSwirl()
        {
            var t = new Texture2D(128, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float dx = (x - 64f) / 64f, dy = (y - 64f) / 64f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    if (r > 1f) { px[y * 128 + x] = new Color32(0, 0, 0, 0); continue; }
                    // Doubling the angle fraction gives two arms, and the r * 2.6 term twists
                    // them. A pixel is an arm when the wrapped value is below 0.42.
                    bool arm = Mathf.Repeat(Mathf.Atan2(dy, dx) / (2f * Mathf.PI) * 2f + r * 2.6f, 1f) < 0.42f;
                    // Alpha stays 1 out to r = 11/12 and falls to 0 at the rim, which softens the
                    // edge.
                    float a = Mathf.Clamp01((1f - r) * 12f);
                    var col = arm ? new Color(0.55f, 0.2f, 0.85f) : new Color(1f, 1f, 1f, 0.92f);
                    // The innermost tenth of the radius is solid purple, whatever the arm test
                    // gave.
                    if (r < 0.1f) col = new Color(0.55f, 0.2f, 0.85f);
                    col.a *= a;
                    px[y * 128 + x] = col;
                }
            t.SetPixels32(px);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Builds a 128 px snowflake disc: bright arms and side tips on translucent dark blue, with
        /// a transparent outside and a soft rim.
        /// </summary>
        static Texture2D MakeFlake()
        {
            var t = new Texture2D(128, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float dx = (x - 64f) / 64f, dy = (y - 64f) / 64f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    if (r > 1f) { px[y * 128 + x] = new Color32(0, 0, 0, 0); continue; }
                    // six arms 60 degrees apart, each with a pair of side tips
                    float ang = Mathf.Repeat(Mathf.Atan2(dy, dx), Mathf.PI / 3f) - Mathf.PI / 6f;
                    // Folding the angle into one 60-degree sector makes sin(ang) * r the distance
                    // from the nearest arm's centre line.
                    float arm = Mathf.Abs(Mathf.Sin(ang) * r);
                    // Tips are pixels between r 0.35 and 0.6 lying near a line that leaves the arm
                    // at slope 0.8. The absolute value puts them on both sides.
                    bool tip = r > 0.35f && r < 0.6f && Mathf.Abs(arm - (r - 0.35f) * 0.8f) < 0.05f;
                    // The && binds before ||: a pixel is bright if it is within 0.06 of an arm and
                    // inside r 0.82, or if it lies on a tip.
                    var col = arm < 0.06f && r < 0.82f || tip ? new Color(0.85f, 0.95f, 1f) : new Color(0.12f, 0.25f, 0.45f, 0.75f);
                    col.a *= Mathf.Clamp01((1f - r) * 12f);
                    px[y * 128 + x] = col;
                }
            t.SetPixels32(px);
            t.Apply();
            return t;
        }

        // ---------------------------------------------------- ice ball
        // A pale shell around every ball whose owner's shot is iced.
        static readonly Dictionary<GolfBall, GameObject> iceShells = new Dictionary<GolfBall, GameObject>();
        /// <summary>
        /// The balls found by the last scan, refreshed at most every two seconds so
        /// FindObjectsOfType does not run every call.
        /// </summary>
        static GolfBall[] allBalls = new GolfBall[0];

        /// <summary>
        /// Runs every quarter second from Tick. It gives a shell to each ball whose owner has the
        /// iced-shot status and removes the shell once the status is gone. A ball that appears can
        /// wait up to two seconds before the rescan picks it up.
        /// </summary>
        static void UpdateIceShells()
        {
            if (Time.time >= nextBallScan) { nextBallScan = Time.time + 2f; allBalls = UnityEngine.Object.FindObjectsOfType<GolfBall>(); }
            foreach (var ball in allBalls)
            {
                if (ball == null) continue;
                var owner = ball.Owner != null ? ball.Owner.PlayerInfo : null;
                bool frosted = owner != null && BuffSync.StacksFor(owner, IceBallKey) > 0;
                GameObject shell;
                iceShells.TryGetValue(ball, out shell);
                if (frosted && shell == null)
                {
                    shell = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    shell.name = "HoleBuffs ice shell";
                    // The collider is destroyed so the shell cannot collide with anything.
                    UnityEngine.Object.Destroy(shell.GetComponent<Collider>());
                    shell.transform.SetParent(ball.transform, false);
                    float d = 0.1f;
                    // The ball's world diameter is the collider radius times 2 times its world x
                    // scale. It falls back to 0.1 when the ball has no collider.
                    if (ball.Collider != null) d = ball.Collider.radius * 2f * Mathf.Max(ball.Collider.transform.lossyScale.x, 0.0001f);
                    var ballScale = ball.transform.lossyScale;
                    // The shell is a child of the ball, so its world size is divided by the ball's
                    // scale. For example, d 0.1 and a ball scale of 2 give a local scale of 0.07,
                    // which is 0.14 in the world: 1.4 times the ball.
                    shell.transform.localScale = new Vector3(d * 1.4f / Mathf.Max(ballScale.x, 0.0001f), d * 1.4f / Mathf.Max(ballScale.y, 0.0001f), d * 1.4f / Mathf.Max(ballScale.z, 0.0001f));
                    Looks.Apply(shell.GetComponent<Renderer>(), new Color(0.7f, 0.88f, 1f));
                    iceShells[ball] = shell;
                }
                else if (!frosted && shell != null) { UnityEngine.Object.Destroy(shell); iceShells.Remove(ball); }
            }
            // Destroyed balls compare equal to null in Unity. Their shells, being children, went
            // with them, so only the dictionary entries are left to drop.
            foreach (var gone in iceShells.Keys.Where(b => b == null).ToList()) iceShells.Remove(gone);
        }

        // Flash the screen purple, then let it fade back off.
        static float blindFrom = -1f, blindUntil = -1f;
        static readonly Color BlindColor = new Color(0.16f, 0.03f, 0.24f);
        /// <summary>
        /// Restarts the bright flash. blindUntil keeps the later end, so a shorter flashbang never
        /// cuts a longer one short. ResetHole clears it.
        /// </summary>
        public static void Flashbang(float seconds)
        {
            blindFrom = Time.time;
            blindUntil = Mathf.Max(blindUntil, Time.time + seconds);
            Minigames.Notice("Blinded!");
        }
        /// <summary>
        /// The overlay holds 0.97 opacity until its last second, then fades linearly; with 0.5 s
        /// left it is 0.485. For the first 0.25 s after a flashbang, the colour is pulled up to 60%
        /// toward light purple.
        /// </summary>
        public static void DrawFlashbang()
        {
            if (Time.time >= blindUntil || Event.current.type != EventType.Repaint) return;
            float a = Mathf.Clamp01((blindUntil - Time.time) / 1f) * 0.97f;
            float flash = Mathf.Clamp01(1f - (Time.time - blindFrom) / 0.25f);
            var c = Color.Lerp(BlindColor, new Color(0.75f, 0.45f, 1f), flash * 0.6f);
            var was = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, a);
            // Texture2D.whiteTexture is tinted by GUI.color, so this fills the screen with that
            // colour and alpha.
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = was;
        }

        // Your next three landings bounce you back up.
        public static void StartTrampoline()
        {
            // trampolineSince starts the 12-second window after which TickTrampoline drops any
            // unused bounces.
            bouncesLeft = TrampolineBounces;
            airTime = 0f;
            trampolineSince = Time.time;
            Minigames.Notice("Boing!");
        }

        static readonly float[] bounceSpeeds = { 9f, 7f, 5f }; // each landing bounces a little less

        /// <summary>
        /// Counts air time. On each landing after at least 0.2 s in the air, it sets the vertical
        /// speed from bounceSpeeds and keeps 85% of the horizontal speed. It ends when the bounces
        /// run out, after 12 s, or when movement or the velocity setter is missing.
        /// </summary>
        static void TickTrampoline(PlayerInfo me)
        {
            if (bouncesLeft <= 0) return;
            var m = me.Movement;
            if (m == null || setVelocity == null || Time.time - trampolineSince > 12f) { bouncesLeft = 0; return; }
            if (!m.IsGrounded) { airTime += Time.deltaTime; return; }
            // Ground contact after less than 0.2 s in the air is not counted as a landing, and the
            // timer starts over.
            if (airTime < 0.2f) { airTime = 0f; return; } // still on the ground from the last bounce
            airTime = 0f;
            var v = m.Velocity;
            // The first bounce uses index 0 (speed 9), then 7, then 5. This relies on bouncesLeft
            // never exceeding TrampolineBounces and on bounceSpeeds holding that many values.
            float up = bounceSpeeds[TrampolineBounces - bouncesLeft];
            bouncesLeft--;
            try { setVelocity.Invoke(m, new object[] { new Vector3(v.x * 0.85f, up, v.z * 0.85f) }); } catch { }
        }

        public static void Tick()
        {
            var me = Fx.Me;
            if (me == null) return;

            // fallAt is set by OnOwnSwing to 0.45 s after a wobbly swing. A value of -1 means no
            // fall is pending.
            if (fallAt > 0f && Time.time >= fallAt)
            {
                fallAt = -1f;
                Fall(me, me.transform.forward * 3f + Vector3.up * 2f);
                Minigames.Notice("Whoops!");
            }
            // Runs every frame, so statuses that expire by time reach other players without delay.
            PublishStatus();
            TickSlipstream(me);
            TickClutch();
            TickGrenade(me);
            TickIceShot();
            TickTrampoline(me);

            // Lobby notes, gale, bursts, armed grenades and ice shells are polled four times a
            // second.
            if (Time.time >= nextSlow) { nextSlow = Time.time + 0.25f; ReadNotes(me); ReadGale(); ReadBursts(); ReadArmed(); UpdateIceShells(); }
            // Blinking runs every frame so its timing stays even between polls.
            BlinkArmed();

            // Peels are read twice a second, while CheckSlip tests every frame against the last
            // read.
            if (Time.time >= nextPeelRead) { nextPeelRead = Time.time + 0.5f; ReadPeels(); }
            CheckSlip(me);

            // Only the host restores the wind when a gale ends.
            if (Settings.IsHost) HostTickGale();
        }

        /// <summary>
        /// For each player, scales the head for big head and helium, stretches the arms for noodle
        /// and the legs for jump cards. Each part has its own try so that one failure does not stop
        /// the others, and the outer try skips a player on any error.
        /// </summary>
        public static void LateTick()
        {
            foreach (var p in Fx.Players())
            {
                try
                {
                    var cos = p.GetComponentInChildren<PlayerCosmeticsSwitcher>(true);
                    if (cos == null) continue;
                    var rig = RigOf(cos);
                    if (rig == null) continue;
                    bool bigHead = BuffSync.StacksFor(p, BigHeadKey) > 0, noodle = BuffSync.StacksFor(p, WobblyKey) > 0;
                    // For the player equal to Fx.Me, Tuner toggles can preview the head and noodle
                    // effects.
                    if (p == Fx.Me) { bigHead |= Tuner.On("PreviewHead"); noodle |= Tuner.On("PreviewNoodle"); }
                    bool lifted = BuffSync.StacksFor(p, HeliumKey) > 0;
                    float h; heliumHead.TryGetValue(p, out h);
                    // While lifted, h grows over HeliumGrowSeconds (at least 0.5). Otherwise it
                    // shrinks at 2 per second, so a full helium head is gone in half a second.
                    h = lifted ? Mathf.Min(1f, h + Time.deltaTime / Mathf.Max(0.5f, Tuner.V("HeliumGrowSeconds"))) : Mathf.Max(0f, h - Time.deltaTime * 2f);
                    if (h > 0f) heliumHead[p] = h; else heliumHead.Remove(p);
                    // a big head and a helium head multiply
                    float head = (bigHead ? Tuner.V("HeadScale") : 1f) * (1f + (Tuner.V("HeliumHead") - 1f) * Mathf.SmoothStep(0f, 1f, h));
                    var rigHead = rig.head != null ? rig.head : cos.headRoot;
                    // Scale multiplies the head's first recorded localScale. For example,
                    // HeadScale 2 and HeliumHead 1.5 give 3 at h 1; at h 0.5 SmoothStep gives 0.5,
                    // so 2 × 1.25 = 2.5.
                    try { if (rigHead != null) Scale(rigHead, Vector3.one * head); } catch { }
                    try
                    {
                        float armsLen = 1f;
                        // Noodle arms swing around ArmLength by ArmWobble at ArmWobbleSpeed.
                        // Without noodle the factor is 1, which writes the base pose back.
                        if (noodle) armsLen = Tuner.V("ArmLength") * (1f + Tuner.V("ArmWobble") * Mathf.Sin(Time.time * Tuner.V("ArmWobbleSpeed")));
                        foreach (var a in rig.arms) Stretch(a, armsLen);
                    }
                    catch { }
                    try { Legs(p, rig); } catch { }
                }
                catch { }
            }
        }

        // Limbs stretch by scaling each bone's offset from its parent. If the animator has moved
        // the bone since our last write, that position becomes the new base.
        static readonly Dictionary<Transform, ValueTuple<Vector3, Vector3>> stretched = new Dictionary<Transform, ValueTuple<Vector3, Vector3>>();
        /// <summary>
        /// Item1 is the base localPosition and Item2 is the value last written. The NaN in the
        /// first Item2 makes the first comparison unequal, so the base is read from the current
        /// pose.
        /// </summary>
        static void Stretch(Transform t, float k)
        {
            if (t == null) return;
            ValueTuple<Vector3, Vector3> state;
            if (!stretched.TryGetValue(t, out state))
            {
                if (Mathf.Abs(k - 1f) < 0.0001f) return; // already the animator's own local pose
                state = new ValueTuple<Vector3, Vector3>(t.localPosition, new Vector3(float.NaN, 0f, 0f));
            }
            var now = t.localPosition;
            if (now != state.Item2) state.Item1 = now; // the animator moved it: that is the new base
            // For example, a base of (0, 0.4, 0) with k 1.25 gives (0, 0.5, 0). The base stays
            // fixed until the animator writes a new pose, so repeated frames do not compound.
            var target = state.Item1 * k;
            t.localPosition = target;
            // Entries are never removed. A later k of 1 restores the base.
            stretched[t] = new ValueTuple<Vector3, Vector3>(state.Item1, target);
        }

        /// <summary>
        /// The first localScale seen for each transform that Scale has changed.
        /// </summary>
        static readonly Dictionary<Transform, Vector3> baseScale = new Dictionary<Transform, Vector3>();
        /// <summary>
        /// Sets the scale to the remembered base times by. A transform is left untouched while by
        /// is exactly one and it has never been scaled. After that, changes made elsewhere to its
        /// scale are overwritten from the stored base.
        /// </summary>
        static void Scale(Transform t, Vector3 by)
        {
            Vector3 first;
            if (!baseScale.TryGetValue(t, out first)) { if (by == Vector3.one) return; first = t.localScale; baseScale[t] = first; }
            t.localScale = Vector3.Scale(first, by);
        }
    }
}
