/*
 * Runs card effects in the world and shares them through Steam lobby data. The host writes
 * lobby-wide keys for notes, confetti and gale, and each player writes member keys for an armed
 * grenade, a blast and banana peels. Quarter- and half-second polls compare each value with the
 * last one seen so every change is acted on once. Statuses from being hit are kept as end times
 * and flags, handed to BuffSync through SyncEntries and TryLocal, and republished when they
 * change. A Harmony prefix replaces gravity while floating, and ResetHole clears the per-hole
 * state.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mirror;
using Steamworks.Data;
using HarmonyLib;

namespace HoleBuffs
{
    // Card effects that play out in the world: statuses from hits, grenades, banana peels, confetti, gale force.
    public static partial class Chaos
    {
        /// <summary>
        /// The invariant culture keeps a dot as the decimal mark, because these strings are read on
        /// other players' machines.
        /// </summary>
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// The last hb_note value seen. noteSeq makes each note string unique, so repeating the
        /// same text to the same player still counts as a change.
        /// </summary>
        static string lastNote = "";
        static int noteSeq;

        /// <summary>
        /// These status keys are the ones SyncEntries emits and TryLocal answers. StatusSeconds is
        /// both the noodle window and the longest an iced shot lasts.
        /// </summary>
        public const string WobblyKey = "fx_wobbly";
        public const string BigHeadKey = "fx_bighead";
        public const string HeliumKey = "fx_helium";
        public const float StatusSeconds = 20f;
        public const string WildKey = "fx_wild";
        public const string IceNextKey = "fx_icenext";
        public const string IceBallKey = "fx_iceball";

        /// <summary>
        /// With no current lobby, or on any exception, writes are dropped and reads return "". A
        /// null value is written as "".
        /// </summary>
        internal static void SetLobby(string key, string value) { try { var l = Settings.CurrentLobby(); if (l.HasValue) l.Value.SetData(key, value ?? ""); } catch { } }
        internal static string Lobby(string key) { try { var l = Settings.CurrentLobby(); return l.HasValue ? (l.Value.GetData(key) ?? "") : ""; } catch { return ""; } }
        internal static void SetMine(string key, string value) { try { var l = Settings.CurrentLobby(); if (l.HasValue) l.Value.SetMemberData(key, value ?? ""); } catch { } }
        internal static string Member(ulong guid, string key)
        {
            try { var l = Settings.CurrentLobby(); return l.HasValue ? (l.Value.GetMemberData(new Steamworks.Friend(guid), key) ?? "") : ""; } catch { return ""; }
        }

        /// <summary>
        /// Example: (1.234, 0, -2.5) becomes "1.23,0.00,-2.50", so shared positions round to 0.01
        /// units.
        /// </summary>
        static string V(Vector3 v) => string.Format(Inv, "{0:0.00},{1:0.00},{2:0.00}", v.x, v.y, v.z);
        /// <summary>
        /// Parses the first three comma-separated fields and ignores any extra ones. Null, fewer
        /// fields or a bad number return false with v at zero.
        /// </summary>
        static bool TryV(string s, out Vector3 v)
        {
            v = Vector3.zero;
            var p = (s ?? "").Split(',');
            if (p.Length < 3) return false;
            float x, y, z;
            if (!float.TryParse(p[0], System.Globalization.NumberStyles.Float, Inv, out x) ||
                !float.TryParse(p[1], System.Globalization.NumberStyles.Float, Inv, out y) ||
                !float.TryParse(p[2], System.Globalization.NumberStyles.Float, Inv, out z)) return false;
            v = new Vector3(x, y, z);
            return true;
        }

        /// <summary>
        /// The host's own note is shown directly. Others get it through one lobby key in the form
        /// "seq|guid|text", so a second note written before readers poll (every quarter second)
        /// replaces the first.
        /// </summary>
        public static void HostNote(PlayerInfo to, string text)
        {
            if (!Settings.IsHost || to == null || to.PlayerId == null) return;
            if (Fx.IsMe(to)) { Minigames.Notice(text); return; }
            SetLobby("hb_note", (++noteSeq) + "|" + to.PlayerId.Guid + "|" + text);
        }

        static void ReadNotes(PlayerInfo me)
        {
            var n = Lobby("hb_note");
            if (n == lastNote) return;
            lastNote = n;
            // The split is limited to three parts so the note text may itself contain '|'.
            var p = n.Split(new[] { '|' }, 3);
            ulong g;
            if (p.Length == 3 && me.PlayerId != null && ulong.TryParse(p[1], out g) && g == me.PlayerId.Guid) Minigames.Notice(p[2]);
        }

        /// <summary>
        /// Clears everything that lasts only for a hole: safety-net use, the grenade, own peels
        /// (published empty), slipped peels, statuses, slipstream, blindness and trampoline. The
        /// wild and ice flags are republished only if one was set.
        /// </summary>
        public static void ResetHole()
        {
            safetyUsed.Clear();
            Disarm(); myPeels.Clear(); PublishPeels(); slipped.Clear();
            wobblyUntil = bigHeadUntil = floatUntil = fallAt = -1f;
            build = 0f;
            blindUntil = -1f;
            bouncesLeft = 0;
            if (wildNext || iceNext || iceShot) { iceShot = iceNext = wildNext = false; BuffSync.PublishLocal(); }
            PublishStatus();
        }

        // ---------------------------------------------------- statuses from being hit
        static float wobblyUntil = -1f, bigHeadUntil = -1f;
        /// <summary>
        /// fallAt is the time of a pending fall; -1 means none.
        /// </summary>
        static float floatUntil = -1f, fallAt = -1f;
        static float bigHeadMult = 1f; // knockback multiplier while the big head lasts
        /// <summary>
        /// Each status holds while Time.time is below its end, so it expires with no tick needed.
        /// </summary>
        public static bool Wobbly { get { return Time.time < wobblyUntil; } }
        public static bool BigHead { get { return Time.time < bigHeadUntil; } }
        /// <summary>
        /// Read by knockback code as a multiplier: 1 normally, and bigHeadMult while Big Head
        /// lasts.
        /// </summary>
        public static float KnockbackTaken { get { return BigHead ? bigHeadMult : 1f; } }

        /// <summary>
        /// wildNext and iceNext mark the next shot. iceShot marks the current shot as iced,
        /// starting at iceShotAt.
        /// </summary>
        static bool wildNext, iceNext, iceShot;
        static float iceShotAt;

        // What other players cannot see about me yet: a wobble, a big head, a float. Published only
        // when it changes.
        static bool pubWobbly, pubBigHead, pubHelium;
        /// <summary>
        /// Comparing against the last published values means BuffSync.PublishLocal runs only when
        /// one of the three flags flips.
        /// </summary>
        static void PublishStatus()
        {
            bool w = Wobbly, b = BigHead, h = Floating;
            if (w == pubWobbly && b == pubBigHead && h == pubHelium) return;
            pubWobbly = w; pubBigHead = b; pubHelium = h;
            BuffSync.PublishLocal();
        }

        // Called when you are hit. lightning = struck by lightning, which floats you if the attacker has Helium.
        public static void FromHit(PlayerInfo attacker, ItemType item, bool ballOrItem, bool lightning)
        {
            // Noodle arms come from an explosion (rocket, mine or shield) by a player with the card. Each hit
            // restarts the 20s, and the notice shows only when it is newly applied.
            if ((item == ItemType.Rocket || item == ItemType.Landmine || item == ItemType.Shield) &&
                BuffSync.StacksFor(attacker, "d_shellshock") > 0)
            {
                if (!Wobbly) Minigames.Notice("Noodle Arms! You'll flop over after your next swing");
                wobblyUntil = Time.time + StatusSeconds;
            }
            // Ego counts only for a hit flagged as ball or item whose item type is None.
            int egos = ballOrItem && item == ItemType.None ? BuffSync.StacksFor(attacker, "z_ego") : 0;
            if (egos > 0)
            {
                if (!BigHead) Minigames.Notice("Big Head! You take more knockback for 8s");
                bigHeadUntil = Time.time + 8f;
                // One stack gives 1.5 and each extra stack adds 0.25, so 3 stacks give 2.0. Every
                // hit restarts the 8 s window.
                bigHeadMult = 1.5f + 0.25f * (egos - 1);
            }
            // The ball's next shot looks different depending on what hit you.
            if (ballOrItem && item == ItemType.None && !wildNext && BuffSync.StacksFor(attacker, "s_crosswind") > 0)
            {
                // Granted only while none is pending, so repeated hits do not pile up wild shots.
                wildNext = true;
                Minigames.Notice("Wild Shot! Your next shot hooks hard left or right");
                BuffSync.PublishLocal();
            }
            if (item == ItemType.FreezeBomb && !iceNext && BuffSync.StacksFor(attacker, "z_coldsnap") > 0)
            {
                // Likewise, a freeze bomb grants at most one pending ice ball.
                iceNext = true;
                Minigames.Notice("Ice Ball! Your next shot is iced over");
                BuffSync.PublishLocal();
            }
            // Helium comes only from lightning strikes.
            int helium = lightning ? BuffSync.StacksFor(attacker, "s_helium") : 0;
            if (helium > 0)
            {
                // The float lasts 2 s plus 1 s per stack. For 2 stacks it runs from 0.4 s to 4.4 s
                // after the hit.
                floatUntil = Time.time + 0.4f + 2f + helium;
                floatFrom = Time.time + 0.4f; // the float begins after a short delay
                Minigames.Notice("Helium! Up you go");
            }
            // Publishes any status flips caused by this hit at once.
            PublishStatus();
        }

        public static bool WildNext { get { return wildNext; } }

        // Spends the wild shot; true when there was one to spend.
        public static bool TakeWild()
        {
            // Callers get false when no wild shot is pending, and nothing changes.
            if (!wildNext) return false;
            wildNext = false;
            BuffSync.PublishLocal();
            Minigames.Notice("Wild Shot!");
            return true;
        }

        // The iced shot ends once the ball has come to rest (or is gone, or the status ran out).
        static void TickIceShot()
        {
            // The first 1.5 s after the swing are skipped, so a ball still at rest at the moment
            // of the swing does not end the iced shot at once.
            if (!iceShot || Time.time - iceShotAt < 1.5f) return;
            var ball = Focus.MyBall();
            if (ball == null || ball.IsStationary || Time.time - iceShotAt > StatusSeconds)
            {
                iceShot = false;
                BuffSync.PublishLocal();
            }
        }

        /// <summary>
        /// Yields "key:1" for each active local status. Inactive statuses are left out.
        /// </summary>
        public static IEnumerable<string> SyncEntries()
        {
            if (wildNext) yield return WildKey + ":1";
            if (iceNext) yield return IceNextKey + ":1";
            if (iceShot) yield return IceBallKey + ":1";
            if (Wobbly) yield return WobblyKey + ":1";
            if (BigHead) yield return BigHeadKey + ":1";
            if (Floating) yield return HeliumKey + ":1";
        }

        /// <summary>
        /// Returns true with 0 or 1 for the six status keys, and false for any other key so the
        /// caller can look elsewhere.
        /// </summary>
        public static bool TryLocal(string key, out int value)
        {
            value = 0;
            if (key == WobblyKey) { value = Wobbly ? 1 : 0; return true; }
            if (key == BigHeadKey) { value = BigHead ? 1 : 0; return true; }
            if (key == HeliumKey) { value = Floating ? 1 : 0; return true; }
            if (key == WildKey) { value = wildNext ? 1 : 0; return true; }
            if (key == IceNextKey) { value = iceNext ? 1 : 0; return true; }
            if (key == IceBallKey) { value = iceShot ? 1 : 0; return true; }
            return false;
        }

        // Your swing turns a pending ice ball into an iced shot, and a wobble into a fall shortly after.
        public static void OnOwnSwing()
        {
            if (iceNext)
            {
                iceNext = false;
                // The pending ice ball becomes the current shot's status, which TickIceShot later
                // ends.
                iceShot = true;
                iceShotAt = Time.time;
                BuffSync.PublishLocal();
            }
            if (!Wobbly) return;
            // The wobble is spent by the swing, and Tick makes the player fall 0.45 s later.
            wobblyUntil = -1f;
            fallAt = Time.time + 0.45f;
            PublishStatus();
        }

        static float floatFrom; // while time is in [floatFrom, floatUntil) you are a balloon
        /// <summary>
        /// floatFrom is 0.4 s after the helium hit, so the rise starts after a short pause.
        /// </summary>
        internal static bool Floating { get { return Time.time >= floatFrom && Time.time < floatUntil; } }

        // While floating, the local player's gravity is replaced by a slow rise.
        [HarmonyPatch(typeof(PlayerMovement), "ApplyGravity")]
        static class HeliumPatch
        {
            /// <summary>
            /// Returning false skips the game's ApplyGravity, and only for the local player while
            /// floating. Vertical speed moves toward +1.6 at 12 units per second squared, and
            /// horizontal speed loses 2% per physics step. For example, falling at -5 turns into
            /// the full rise after about 0.55 s.
            /// </summary>
            static bool Prefix(PlayerMovement __instance)
            {
                if (!__instance.isLocalPlayer || !Floating || setVelocity == null) return true;
                var v = __instance.Velocity;
                float up = Mathf.MoveTowards(v.y, 1.6f, 12f * Time.fixedDeltaTime);
                setVelocity.Invoke(__instance, new object[] { new Vector3(v.x * 0.98f, up, v.z * 0.98f) });
                return false;
            }
        }

        // ------------------------------------------- body and icons
        static bool bonesLogged;
        /// <summary>
        /// Built lazily by Icon on first draw and then reused.
        /// </summary>
        static Texture2D swirl, flake;
        /// <summary>
        /// Next Time.time at which UpdateIceShells rescans for balls.
        /// </summary>
        static float nextBallScan;

        /// <summary>
        /// Must not exceed the length of bounceSpeeds, which TickTrampoline indexes with it.
        /// </summary>
        public const int TrampolineBounces = 3;
        static int bouncesLeft;
        static float airTime;
        static float trampolineSince;

        // ------------------------------------------- slipstream, clutch and grenade
        static float nextSlow;
        /// <summary>
        /// Next Time.time at which Tick calls ReadPeels.
        /// </summary>
        static float nextPeelRead;
        /// <summary>
        /// Slipstream fill from 0 to 1. It scales SlipstreamMult and is reset by ResetHole.
        /// </summary>
        static float build;
        /// <summary>
        /// Last frame's Fx.Pos, used to measure this frame's horizontal speed.
        /// </summary>
        static Vector3 lastPos;
        /// <summary>
        /// Found once by TickClutch. A destroyed countdown compares equal to null in Unity, so it
        /// is searched for again.
        /// </summary>
        static MatchEndCountdown countdown;
        static float nextClutch;
        static bool clutch;

        /// <summary>
        /// At full build, one stack gives 1.25 and two give 1.35.
        /// </summary>
        public static float SlipstreamMult { get { return 1f + build * (0.15f + 0.1f * Buffs.Stacks("p_slipstream")); } }

        // Running close behind a player who faces the same way builds up the slipstream over 2s.
        static void TickSlipstream(PlayerInfo me)
        {
            var pos = Fx.Pos(me);
            var step = pos - lastPos;
            // Only horizontal movement counts toward drafting speed.
            step.y = 0f;
            lastPos = pos;
            // lastPos is already updated before this exit, so the speed is measured correctly on
            // the first frame after the card is gained.
            if (!Buffs.Has("p_slipstream") || Time.deltaTime <= 0f) { build = 0f; return; }
            bool drafting = false;
            // Drafting needs a horizontal speed above 2 units per second.
            if (step.magnitude / Time.deltaTime > 2f)
            {
                var dir = step.normalized;
                foreach (var p in Fx.Players())
                {
                    if (p == me) continue;
                    var to = Fx.Pos(p) - pos;
                    to.y = 0f;
                    float dist = to.magnitude;
                    // The other player must be 0.8 to 6 units away horizontally and within 2 units
                    // vertically.
                    if (dist < 0.8f || dist > 6f || Mathf.Abs(Fx.Pos(p).y - pos.y) > 2f) continue;
                    var facing = p.transform.forward;
                    facing.y = 0f;
                    // The other player must be within about 37 degrees of the movement direction
                    // (cos 0.8), and face within about 66 degrees of it (cos 0.4).
                    if (Vector3.Dot(dir, to / dist) > 0.8f && Vector3.Dot(dir, facing.normalized) > 0.4f) { drafting = true; break; }
                }
            }
            float was = build;
            // Build fills over 2 s of drafting and drains at 1 per second otherwise.
            build = drafting ? Mathf.Min(1f, build + Time.deltaTime / 2f) : Mathf.Max(0f, build - Time.deltaTime);
            // The notice shows only on the frame the build first reaches full.
            if (was < 1f && build >= 1f) Minigames.Notice("Slipstream!");
        }

        /// <summary>
        /// One stack gives 1.15 and two give 1.25.
        /// </summary>
        public static float ClutchMult { get { return clutch ? 1.05f + 0.1f * Buffs.Stacks("s_clutch") : 1f; } }

        // Clutch is on in overtime or in the last 30 seconds of the match countdown.
        static void TickClutch()
        {
            if (Time.time < nextClutch) return;
            // Checked twice a second.
            nextClutch = Time.time + 0.5f;
            bool was = clutch;
            // Cleared first so that losing the card, or any failure below, turns clutch off.
            clutch = false;
            if (!Buffs.Has("s_clutch")) return;
            try
            {
                if (countdown == null) countdown = UnityEngine.Object.FindObjectOfType<MatchEndCountdown>();
                if (countdown != null && countdown.NetworkisVisible)
                    clutch = countdown.NetworkisInOvertime || MatchEndCountdown.DisplayedTime <= 30;
            }
            catch { }
            if (clutch && !was) Minigames.Notice(string.Format("Clutch time! +{0}% power and speed", Mathf.RoundToInt((ClutchMult - 1f) * 100f)));
        }

        /// <summary>
        /// A grenade triggers when another player comes within 3 units and blasts with radius 5.
        /// </summary>
        public const float GrenadeTrigger = 3f;
        public const float GrenadeBlast = 5f;

        /// <summary>
        /// ballWasMoving catches the moments when the ball starts and stops moving. armed and
        /// armedAt describe the local grenade, and boomSeq keeps each blast string unique.
        /// </summary>
        static bool ballWasMoving, armed;
        static Vector3 ballStart, armedAt;
        static int boomSeq;
        /// <summary>
        /// Marker lights per player guid, and the last value seen per burst slot for Check.
        /// </summary>
        static readonly Dictionary<ulong, GameObject> armedLights = new Dictionary<ulong, GameObject>();
        static readonly Dictionary<string, string> seenBurst = new Dictionary<string, string>();
        static readonly Color[] party = { new Color(1f, 0.3f, 0.4f), new Color(1f, 0.85f, 0.2f), new Color(0.3f, 0.8f, 1f), new Color(0.5f, 1f, 0.4f), new Color(0.9f, 0.45f, 1f) };

        // A shot that travels 2m or more arms a grenade where the ball stops; it goes off when
        // another player comes near it.
        static void TickGrenade(PlayerInfo me)
        {
            var ball = Focus.MyBall();
            // Losing the ball resets the motion tracking and disarms.
            if (ball == null) { ballWasMoving = false; Disarm(); return; }
            if (!ball.IsStationary)
            {
                // When a new movement starts, the start point is recorded and any old grenade is
                // disarmed.
                if (!ballWasMoving) { ballWasMoving = true; ballStart = ball.transform.position; Disarm(); }
                return;
            }
            if (ballWasMoving)
            {
                ballWasMoving = false;
                // The 2 units are measured in a straight line from the start point to the resting
                // point.
                if (Buffs.Has("d_grenade") && !Minigames.CardsOff && Vector3.Distance(ball.transform.position, ballStart) >= 2f)
                {
                    bool resolved = false;
                    // If the match is resolved, no grenade is armed. A failure to read that state
                    // counts as not resolved.
                    try { resolved = me.AsGolfer != null && me.AsGolfer.IsMatchResolved; } catch { }
                    if (!resolved)
                    {
                        armed = true;
                        armedAt = ball.transform.position;
                        // The position is published so other players can show the marker light.
                        SetMine("hb_armed", V(armedAt));
                        Minigames.Notice("Grenade armed");
                    }
                }
            }
            if (!armed) return;
            if (!Buffs.Has("d_grenade") || Minigames.CardsOff) { Disarm(); return; }
            foreach (var p in Fx.Players())
            {
                // The first other player within range sets it off. The blast plays locally and is
                // sent through hb_boom so others play the burst.
                if (p == me || Vector3.Distance(Fx.Pos(p), armedAt) > GrenadeTrigger) continue;
                Fx.LocalBlast(armedAt, GrenadeBlast, false, "grenade", 2f);
                Burst(armedAt, true);
                SetMine("hb_boom", (++boomSeq) + "|" + V(armedAt));
                Minigames.Notice("BOOM! Your grenade went off");
                Disarm();
                return;
            }
        }

        static void Disarm()
        {
            // The member key is cleared only when a grenade was armed, which avoids writing it
            // again every frame with no ball.
            if (!armed) return;
            armed = false;
            SetMine("hb_armed", "");
        }

        // A blinking red light over every armed grenade.
        static void ReadArmed()
        {
            foreach (var p in Fx.Players())
            {
                if (p.PlayerId == null) continue;
                ulong guid = p.PlayerId.Guid;
                // The local grenade is read from local state rather than from member data, which
                // can lag behind it.
                string s = Fx.IsMe(p) ? (armed ? V(armedAt) : "") : Member(guid, "hb_armed");
                Vector3 at;
                // An empty or unparsable value, or cards switched off, removes that player's
                // light.
                bool show = !Minigames.CardsOff && TryV(s, out at);
                GameObject light;
                armedLights.TryGetValue(guid, out light);
                if (!show)
                {
                    if (light != null) UnityEngine.Object.Destroy(light);
                    armedLights.Remove(guid);
                    continue;
                }
                if (light == null)
                {
                    light = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    light.name = "HoleBuffs grenade light";
                    UnityEngine.Object.Destroy(light.GetComponent<Collider>());
                    light.transform.localScale = Vector3.one * 0.22f;
                    Looks.Apply(light.GetComponent<Renderer>(), new Color(0.85f, 0.08f, 0.05f));
                    armedLights[guid] = light;
                }
                TryV(s, out at);
                // The light floats 0.35 units above the grenade.
                light.transform.position = at + Vector3.up * 0.35f;
            }
        }

        static void BlinkArmed()
        {
            if (armedLights.Count == 0) return;
            // Blinks 2.5 times a second, on for half of each cycle. SetActive runs only when the
            // state changes.
            bool on = Time.time * 2.5f % 1f < 0.5f;
            foreach (var light in armedLights.Values)
                if (light != null && light.activeSelf != on) light.SetActive(on);
        }

        static void ReadBursts()
        {
            // Reads the host's confetti slot and each other player's blast slot. Own blasts are
            // skipped because TickGrenade already played them.
            Check("lobby", Lobby("hb_confetti"), false);
            foreach (var p in Fx.Players())
            {
                if (p.PlayerId == null || Fx.IsMe(p)) continue;
                Check("boom" + p.PlayerId.Guid, Member(p.PlayerId.Guid, "hb_boom"), true);
            }
        }

        // The first value seen in a slot, empty or not, is only remembered, so an old burst is
        // not replayed.
        static void Check(string slot, string v, bool boom)
        {
            string seen;
            if (!seenBurst.TryGetValue(slot, out seen)) { seenBurst[slot] = v; return; }
            if (seen == v) return;
            seenBurst[slot] = v;
            // A cleared value is remembered but plays nothing.
            if (string.IsNullOrEmpty(v)) return;
            var p = v.Split('|');
            Vector3 at;
            // Expects "seq|x,y,z". Anything else is ignored.
            if (p.Length == 2 && TryV(p[1], out at)) Burst(at, boom);
        }

        // An explosion (boom) or a shower of confetti at a spot.
        public static void Burst(Vector3 at, bool boom)
        {
            try
            {
                // A blast is 14 orange spheres lasting 0.6 s. Confetti is 36 flat cubes in party
                // colours lasting 2.2 s.
                int count = boom ? 14 : 36;
                for (int i = 0; i < count; i++)
                {
                    var bit = GameObject.CreatePrimitive(boom ? PrimitiveType.Sphere : PrimitiveType.Cube);
                    bit.name = "HoleBuffs burst";
                    var col = bit.GetComponent<Collider>();
                    if (col != null) UnityEngine.Object.Destroy(col);
                    float size = boom ? UnityEngine.Random.Range(0.5f, 1.1f) : UnityEngine.Random.Range(0.12f, 0.25f);
                    bit.transform.position = at + Vector3.up * 0.8f;
                    bit.transform.localScale = boom ? Vector3.one * size : new Vector3(size, 0.03f, size * 0.6f);
                    bit.transform.rotation = UnityEngine.Random.rotation;
                    var color = boom ? (i % 2 == 0 ? new Color(1f, 0.55f, 0.1f) : new Color(1f, 0.85f, 0.35f)) : party[i % party.Length];
                    Looks.Apply(bit.GetComponent<Renderer>(), color);
                    var body = bit.AddComponent<Rigidbody>();
                    body.useGravity = true;
                    body.linearDamping = boom ? 3f : 1.5f;
                    // The random direction is biased upward by 1.2, so pieces fly up and outward
                    // before gravity brings them down.
                    body.linearVelocity = (UnityEngine.Random.onUnitSphere + Vector3.up * 1.2f) * (boom ? 7f : 6f);
                    body.angularVelocity = UnityEngine.Random.insideUnitSphere * 12f;
                    UnityEngine.Object.Destroy(bit, boom ? 0.6f : 2.2f);
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[HoleBuffs] Burst: " + e.Message); }
        }

        // ------------------------------------------- pinata confetti and banana peels
        static int confettiSeq;

        // Knocking someone out with the pinata card showers confetti and hands you an item.
        public static void OnHostKnockout(PlayerInfo victim, PlayerInfo responsible)
        {
            // Self-knockouts and responsible players without an inventory give nothing.
            if (victim == null || responsible == null || responsible == victim || responsible.Inventory == null) return;
            if (BuffSync.StacksFor(responsible, "a_pinata") <= 0 || !Fx.Ready("pinata", responsible, null, 20f)) return;
            var at = Fx.Pos(victim);
            Burst(at, false);
            // Seen here already, so the host's own lobby read does not play it a second time.
            seenBurst["lobby"] = (++confettiSeq) + "|" + V(at);
            SetLobby("hb_confetti", seenBurst["lobby"]);
            try
            {
                // The item is added on the server with its uses, and the note is sent only if
                // adding succeeded.
                var item = ItemOdds.Pick(ItemOdds.TableFor(responsible));
                if (item != ItemType.None && responsible.Inventory.ServerTryAddItem(item, ItemLegends.UsesOf(item)))
                    HostNote(responsible, "Piñata! You got " + ItemOdds.Pretty(item));
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[HoleBuffs] Piñata: " + e.Message); }
        }

        /// <summary>
        /// Peels last 40 s of network time and trip anyone within 0.9 units horizontally.
        /// </summary>
        public const float PeelSeconds = 40f;
        public const float PeelRadius = 0.9f;
        static int peelSeq;
        /// <summary>
        /// Own peels as (id, position, expiry in NetworkTime). peels holds every live peel keyed
        /// "guid:id", peelObjs their visuals, and slipped the keys already tripped over this hole.
        /// </summary>
        static readonly List<System.ValueTuple<int, Vector3, double>> myPeels = new List<System.ValueTuple<int, Vector3, double>>();
        static readonly Dictionary<string, System.ValueTuple<Vector3, double>> peels = new Dictionary<string, System.ValueTuple<Vector3, double>>();
        static readonly Dictionary<string, GameObject> peelObjs = new Dictionary<string, GameObject>();
        static readonly HashSet<string> slipped = new HashSet<string>();

        // Diving drops a banana peel behind you; at most two of yours lie around at once.
        public static void OnMyDive(PlayerInfo me)
        {
            if (!Buffs.Has("p_banana") || me == null) return;
            var back = me.transform.forward;
            back.y = 0f;
            // The peel lands 0.6 units behind Fx.Pos(me), opposite the horizontal facing.
            var at = Fx.Pos(me) - back.normalized * 0.6f;
            // The expiry is in NetworkTime so every client compares it on the same clock.
            myPeels.Add(new System.ValueTuple<int, Vector3, double>(++peelSeq, at, NetworkTime.time + PeelSeconds));
            while (myPeels.Count > 2) myPeels.RemoveAt(0);
            PublishPeels();
        }

        static void PublishPeels()
        {
            // Format "id@x,y,z@expiry" joined with ';'. An empty list writes "", which clears the
            // peels for others.
            SetMine("hb_peels", string.Join(";", myPeels.Select(p => string.Format(Inv, "{0}@{1}@{2:0.0}", p.Item1, V(p.Item2), p.Item3))));
        }

        /// <summary>
        /// Rebuilds the set of live peels from all players. Entries that have expired, fail to
        /// parse, or exist while cards are off are left out, and any known key not seen again is
        /// removed along with its visual.
        /// </summary>
        static void ReadPeels()
        {
            double now = NetworkTime.time;
            var live = new HashSet<string>();
            foreach (var p in Fx.Players())
            {
                if (p.PlayerId == null) continue;
                // Own peels come from the local list rather than member data, which can lag behind
                // it.
                string s = Fx.IsMe(p)
                    ? string.Join(";", myPeels.Select(x => string.Format(Inv, "{0}@{1}@{2:0.0}", x.Item1, V(x.Item2), x.Item3)))
                    : Member(p.PlayerId.Guid, "hb_peels");
                if (string.IsNullOrEmpty(s) || Minigames.CardsOff) continue;
                foreach (var entry in s.Split(';'))
                {
                    var f = entry.Split('@');
                    Vector3 at;
                    double until;
                    if (f.Length != 3 || !TryV(f[1], out at) ||
                        !double.TryParse(f[2], System.Globalization.NumberStyles.Float, Inv, out until) || until < now) continue;
                    string key = p.PlayerId.Guid + ":" + f[0];
                    live.Add(key);
                    peels[key] = new System.ValueTuple<Vector3, double>(at, until);
                    // A visual is made once per key, so its placement is fixed at creation.
                    if (!peelObjs.ContainsKey(key)) peelObjs[key] = MakePeel(at);
                }
            }
            // ToList copies the keys so the dictionary can be changed while looping.
            foreach (var key in peels.Keys.Where(k => !live.Contains(k)).ToList())
            {
                peels.Remove(key);
                GameObject obj;
                if (peelObjs.TryGetValue(key, out obj) && obj != null) UnityEngine.Object.Destroy(obj);
                peelObjs.Remove(key);
            }
        }

        /// <summary>
        /// Three yellow capsules 120 degrees apart around a brown sphere, at a random yaw. Returns
        /// null on failure; removal checks for null.
        /// </summary>
        static GameObject MakePeel(Vector3 at)
        {
            try
            {
                var root = new GameObject("HoleBuffs banana peel");
                root.transform.position = at + Vector3.up * 0.04f;
                root.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                var shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
                for (int i = 0; i < 3; i++)
                {
                    var petal = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                    UnityEngine.Object.Destroy(petal.GetComponent<Collider>());
                    petal.transform.SetParent(root.transform, false);
                    petal.transform.localRotation = Quaternion.Euler(90f, i * 120f, 0f);
                    // Each petal is pushed 0.17 units outward along its own rotated axis.
                    petal.transform.localPosition = petal.transform.localRotation * new Vector3(0f, 0.17f, 0f);
                    petal.transform.localScale = new Vector3(0.14f, 0.18f, 0.05f);
                    Paint(petal, new Color(1f, 0.86f, 0.18f), shader);
                }
                var stem = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                UnityEngine.Object.Destroy(stem.GetComponent<Collider>());
                stem.transform.SetParent(root.transform, false);
                stem.transform.localScale = Vector3.one * 0.09f;
                Paint(stem, new Color(0.35f, 0.22f, 0.08f), shader);
                return root;
            }
            catch { return null; }
        }

        static void Paint(GameObject go, Color c, Shader sh)
        {
            Looks.Apply(go.GetComponent<Renderer>(), c);
        }

        // Stepping on someone else's peel trips you, once per peel.
        static void CheckSlip(PlayerInfo me)
        {
            if (peels.Count == 0 || me.PlayerId == null) return;
            var m = me.Movement;
            // No slipping while knocked out, recovering or in any diving state.
            if (m == null || m.IsKnockedOutOrRecovering || m.DivingState != DivingState.None) return;
            var pos = Fx.Pos(me);
            // Keys from this player's own peels start with this prefix, so players never slip on
            // their own.
            string mine = me.PlayerId.Guid + ":";
            foreach (var kv in peels)
            {
                if (kv.Key.StartsWith(mine) || slipped.Contains(kv.Key)) continue;
                var d = kv.Value.Item1 - pos;
                // Peels more than 1.2 units above or below are ignored.
                if (Mathf.Abs(d.y) > 1.2f) continue;
                d.y = 0f;
                if (d.magnitude > PeelRadius) continue;
                slipped.Add(kv.Key);
                var fwd = me.transform.forward;
                fwd.y = 0f;
                // Only one peel trips per frame; each peel trips a player once per hole.
                Fall(me, fwd.normalized * 7f + Vector3.up * 4f);
                Minigames.Notice("Banana peel!");
                return;
            }
        }

        // ------------------------------------------- Gale force
        public const float GaleSeconds = 10f;

        /// <summary>
        /// galeCaster and galeEnd come from the lobby. The remaining fields are host state for
        /// restoring the wind.
        /// </summary>
        static ulong galeCaster;
        static double galeEnd;
        static bool galeOn;
        static int savedSpeed, savedAngle;
        static float galeOffAt;
        static string lastGale = "";

        public static bool IgnoresWind(PlayerInfo owner)
        {
            // True only for the caster's ball, and only until galeEnd in NetworkTime.
            return owner != null && owner.PlayerId != null && owner.PlayerId.Guid == galeCaster && NetworkTime.time < galeEnd;
        }

        static void ReadGale()
        {
            var s = Lobby("hb_gale");
            if (s == lastGale) return;
            lastGale = s;
            var p = s.Split('|');
            if (p.Length < 2 || !ulong.TryParse(p[0], out galeCaster) ||
                !double.TryParse(p[1], System.Globalization.NumberStyles.Float, Inv, out galeEnd)) { galeCaster = 0; return; }
            if (NetworkTime.time < galeEnd)
                Minigames.Notice(Fx.Me != null && Fx.Me.PlayerId != null && Fx.Me.PlayerId.Guid == galeCaster
                    ? "Gale Force! Your ball ignores the wind" : "Gale Force! Hold on to your hats");
        }

        // Host: blows the strongest wind in a random direction for a while; the caster's ball ignores it.
        public static void HostStartGale(PlayerInfo caster)
        {
            if (!Settings.IsHost || caster == null || caster.PlayerId == null) return;
            try
            {
                var wind = UnityEngine.Object.FindObjectOfType<WindManager>();
                if (wind == null) return;
                // The wind is saved only when no gale is on, so an overlapping gale never saves
                // gale wind as the original.
                if (!galeOn)
                {
                    savedSpeed = wind.NetworkcurrentWindSpeed;
                    savedAngle = wind.NetworkcurrentWindAngle;
                }
                galeOn = true;
                // A new cast restarts the 10 s timer.
                galeOffAt = Time.time + GaleSeconds;
                // Speed is at least 30 and otherwise the game's maximum possible, with a random
                // whole-degree angle.
                wind.NetworkcurrentWindSpeed = Mathf.Max(30, WindManager.MaxPossibleWindSpeed);
                wind.NetworkcurrentWindAngle = UnityEngine.Random.Range(0, 360);
                SetLobby("hb_gale", string.Format(Inv, "{0}|{1:0.000}", caster.PlayerId.Guid, NetworkTime.time + GaleSeconds));
                Plugin.Log.LogInfo("[HoleBuffs] Gale Force from " + caster.PlayerId.PlayerNameNoRichText + ".");
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[HoleBuffs] Gale Force: " + e.Message); }
        }

        static void HostTickGale()
        {
            // The host restores the saved wind 10 s after the last cast and then clears the lobby
            // key.
            if (!galeOn || Time.time < galeOffAt) return;
            galeOn = false;
            try
            {
                var wind = UnityEngine.Object.FindObjectOfType<WindManager>();
                if (wind != null)
                {
                    wind.NetworkcurrentWindSpeed = savedSpeed;
                    wind.NetworkcurrentWindAngle = savedAngle;
                }
            }
            catch { }
            SetLobby("hb_gale", "");
        }

        // ---------------------------------------------------- safety net
        internal static GolfBall Returning;
        /// <summary>
        /// Player guids that have used their safety net this hole. ResetHole clears it.
        /// </summary>
        static readonly HashSet<ulong> safetyUsed = new HashSet<ulong>();

        // Once per hole, a ball being returned costs its owner no penalty stroke.
        internal static bool SafetyNet(PlayerGolfer golfer)
        {
            // Applies only while Returning is set.
            if (Returning == null || golfer == null) return false;
            var p = golfer.PlayerInfo;
            if (p == null || p.PlayerId == null || BuffSync.StacksFor(p, "a_safetynet") <= 0) return false;
            // HashSet.Add returns false when the guid is already present, so each player gets the
            // net once per hole.
            if (!safetyUsed.Add(p.PlayerId.Guid)) return false;
            HostNote(p, "Safety Net! No penalty stroke");
            Plugin.Log.LogInfo("[HoleBuffs] Safety Net for " + p.PlayerId.PlayerNameNoRichText + ".");
            return true;
        }
    }
}
