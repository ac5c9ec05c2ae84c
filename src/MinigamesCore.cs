/*
 * Holds the static state shared by a rotation of minigames and draws several client-side HUD
 * pieces from it. StatusLine reads the round's win data, then the current game, and builds a
 * single rich-text line for the player. DrawCheckpointPointer projects the remaining gates, or the
 * pin once every gate is done, to screen labels through Marker. Toasts are shown newest first and
 * fade out over three seconds. A key-driven recorder logs the local player's positions in a format
 * that can be pasted back as zone or spawn text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace HoleBuffs
{
    public static partial class Minigames
    {
        /// <summary>
        /// Nine games, listed in this fixed order.
        /// </summary>
        public static readonly MiniGame[] Rotation = { MiniGame.ClosestToPin, MiniGame.CartRace, MiniGame.Frogger, MiniGame.Showdown, MiniGame.Sumo, MiniGame.BumperCarts, MiniGame.CoinRush, MiniGame.LightningDodge,
            MiniGame.TargetPractice };
        public static readonly (float, int)[] TargetRings = { (4f, 5), (10f, 3), (18f, 1) };
        private static readonly Dictionary<MiniGame, ConfigEntry<string>> spawns = new Dictionary<MiniGame, ConfigEntry<string>>();

        private static string round = "";
        private static string scene = "";
        private static string hostData = "";
        private static int hostAfterHole = -1;

        private static readonly HashSet<string> played = new HashSet<string>();
        private static MiniGame lastGame = MiniGame.None;
        private static readonly HashSet<string> usedScenes = new HashSet<string>();
        private static string scannedScene = "";
        private static float hostOngoingAt = -1f;
        private static float hostWinnerAt = -1f;
        private static readonly HashSet<ulong> hostOut = new HashSet<ulong>();
        private static readonly List<ulong> hostPlayers = new List<ulong>();
        private static readonly Dictionary<int, ulong> coinOwner = new Dictionary<int, ulong>();
        private static readonly Dictionary<int, double> coinTime = new Dictionary<int, double>();
        private static readonly Dictionary<ulong, int> dropSeen = new Dictionary<ulong, int>();
        private static readonly System.Random dropRng = new System.Random();
        private static readonly System.Random strikeRng = new System.Random();
        /// <summary>
        /// AccessTools resolves this non-public method by name and yields null if the game has no
        /// method with that name.
        /// </summary>
        private static readonly System.Reflection.MethodInfo returnBall = HarmonyLib.AccessTools.Method(typeof(PlayerGolfer), "ServerReturnBallToPlayer");
        private static readonly System.Random windRng = new System.Random();
        private static float tpSecondReturnAt = -1f;
        /// <summary>
        /// Pairs of a player Guid and a float time.
        /// </summary>
        private static readonly List<(ulong, float)> pendingOut = new System.Collections.Generic.List<(ulong, float)>();

        private static int spotMask = 0;
        private static string spotScene = null;
        private static float waterY = float.NegativeInfinity;
        private static readonly List<Bounds> waterBoxes = new List<Bounds>();
        /// <summary>
        /// Negative means the current game has not started yet; StatusLine then shows "Get
        /// ready...".
        /// </summary>
        private static float ongoingAt = -1f;
        /// <summary>
        /// Positive while the player is outside the allowed area; StatusLine counts a 3 s warning
        /// from this time.
        /// </summary>
        private static float outsideSince = -1f;
        private static float inStartSince = -1f;
        private static readonly HashSet<int> collected = new HashSet<int>();
        private static float boostUntil = -1f;
        private static float lastBoostAt = -10f;
        private static float lastDistance = -1f;
        /// <summary>
        /// Setters of the PlayerMovement properties and field, resolved by reflection so they can
        /// be written from outside the class.
        /// </summary>
        private static readonly MethodInfo setVelocity = AccessTools.PropertySetter(typeof(PlayerMovement), "Velocity");
        private static readonly MethodInfo setYaw = AccessTools.PropertySetter(typeof(PlayerMovement), "Yaw");
        private static readonly FieldInfo targetYawField = AccessTools.Field(typeof(PlayerMovement), "targetYaw");
        private static float arenaK = 1f;
        private static int groundLayerCache = -1;
        private static string groundLayerScene = "";

        private static Vector2 fairwayTile = new Vector2(8f, 8f);
        private static string fairwayScene = null;
        private static Color fairwayTint = Color.white;
        private static string envScene = null;
        private static bool tpScored = true;
        private static readonly Dictionary<int, double> myCoinClaims = new Dictionary<int, double>();
        private static readonly List<Renderer> coinRenderers = new List<Renderer>();
        private static readonly List<(Transform, Vector3, float)> coinSpin = new List<(Transform, Vector3, float)>();
        private static List<Vector3> cpCache = new List<Vector3>();
        private static List<Vector2> zoneCache = new List<Vector2>();
        private static readonly List<GameObject> markers = new List<GameObject>();
        private static readonly List<Renderer> cpRenderers = new List<Renderer>();
        private static readonly Color CpNext = new Color(1f, 0.85f, 0.2f);
        private static readonly Color CpDone = new Color(0.3f, 0.85f, 0.4f);
        private static readonly Color CpLater = new Color(0.95f, 0.95f, 0.95f);
        private static readonly Color Danger = new Color(0.9f, 0.2f, 0.15f);
        private static readonly List<ToastMsg> toasts = new List<ToastMsg>();
        private static readonly List<Vector3> recorded = new List<Vector3>();
        private static string StatusLine()
        {
            // The win data carries its own round id, so a result left over from an earlier round
            // is ignored.
            var over = WinData();
            // A winner is shown only for the current round. winner is a player Guid, and 0 means no
            // winner.
            if (over.round == round && over.winner != 0) return Fx.Me != null && Fx.Me.PlayerId != null && Fx.Me.PlayerId.Guid == over.winner ? "You win a free card!" : over.winnerName + " wins a free card!";
            // A name with a zero winner marks a round that ended with no winner.
            if (over.round == round && over.winner == 0 && !string.IsNullOrEmpty(over.winnerName)) return "Nobody wins this one.";
            if (ongoingAt < 0f) return "Get ready...";
            switch (game)
            {
                case MiniGame.ClosestToPin:
                    if (!reported) return shotTaken ? "Watch it roll..." : "Take your shot.";
                    // A positive distance is printed to one decimal, so 3.456 shows as "3.5m";
                    // zero or less is read as holed.
                    return lastDistance > 0f ? $"{lastDistance:0.0}m from the pin. Waiting for the others..." : "In the hole! Waiting for the others...";
                case MiniGame.CartRace:
                    var cps = Checkpoints();
                    if (finished) return "Finished! Waiting for the result...";
                    if (cps.Count == 0) return "Waiting for checkpoints...";
                    // The checkpoint index passing the last gate means every gate is done and only
                    // the green remains.
                    if (checkpoint >= cps.Count) return "Now touch the green!";
                    // Straight-line distance to the next gate, or 0 when there is no local player.
                    var gap = Fx.Me != null ? Vector3.Distance(Fx.Pos(Fx.Me), cps[checkpoint]) : 0f;
                    // The speed note shows only while the boost window is open.
                    var boost = Time.time < boostUntil ? $"  ·  <color=#7CFF8A>+{CartBoostPct}% speed</color>" : "";
                    // checkpoint is zero-based, so index 0 with 5 gates reads "Go to 1 of 5".
                    return $"Go to <color=#FF5A5A>{checkpoint + 1}</color> of {cps.Count}  ·  {gap:0}m{boost}";
                case MiniGame.Frogger:
                    if (isOut) return "You're out (" + outReason + ").";
                    var left = Lobby(KeyAlive);
                    string fline = string.IsNullOrEmpty(left) ? "" : "Alive: " + left;
                    float fr;
                    Vector3 fc;
                    float fh;
                    if (TryStartZone(out fc, out fr, out fh))
                    {
                        // Seconds left before the start area shuts, counted from the game start;
                        // with fh 10 and 4 s gone this is 6, shown as "6s".
                        float closesIn = fh - (Time.time - ongoingAt);
                        if (closesIn > 0f) fline = $"<color=#FF7A5A>Start area closes in {Mathf.CeilToInt(closesIn)}s!</color>" + (fline.Length > 0 ? "  ·  " + fline : "");
                    }
                    // The out-of-area warning replaces the whole line; 1.2 s after leaving it
                    // reads "1.8s" and stops at 0.
                    if (outsideSince > 0f) fline = $"<color=#FF7A5A>Get back in the play area! {Mathf.Max(0f, 3f - (Time.time - outsideSince)):0.0}s</color>";
                    return fline;
                case MiniGame.Showdown:
                case MiniGame.BumperCarts:
                    if (isOut) return "You're out (" + outReason + ").";
                    var alive = Lobby(KeyAlive);
                    if (!string.IsNullOrEmpty(alive)) return "Alive: " + alive;
                    // Reached when no alive list has been published yet.
                    return game == MiniGame.BumperCarts ? "Get in your cart!" : "Fight!";
                case MiniGame.Sumo:
                    if (isOut) return "You're out (" + outReason + ").";
                    var inRing = Lobby(KeyAlive);
                    string sline = string.IsNullOrEmpty(inRing) ? "Dive!" : "Alive: " + inRing;
                    if (outsideSince > 0f) sline = "<color=#FF7A5A>Get back in the ring!</color>";
                    return sline;
                case MiniGame.CoinRush:
                    var allCps = Checkpoints();
                    var owners = CoinOwners();
                    // The clock is capped at 75 s: a 60 s limit gives 60, a 90 s limit still gives
                    // 75.
                    float timeLeft = Mathf.Min(75f, timeLimit.Value) - (Time.time - ongoingAt);
                    // Coins left is all coin spots minus the ones that already have an owner.
                    return $"Your coins: <color=#FFD23F>{lastCoinCount}</color>  ·  {allCps.Count - owners.Count} left  ·  {Mathf.Max(0, Mathf.CeilToInt(timeLeft))}s";
                case MiniGame.LightningDodge:
                    if (isOut) return "You're out (" + outReason + ").";
                    var survivors = Lobby(KeyAlive);
                    var secondsLeft = Mathf.Min(DodgeSeconds, timeLimit.Value) - (Time.time - ongoingAt);
                    string line = (string.IsNullOrEmpty(survivors) ? "Dodge!" : "Alive: " + survivors) + $"  ·  {Mathf.Max(0, Mathf.CeilToInt(secondsLeft))}s";
                    if (outsideSince > 0f) line = "<color=#FF7A5A>Get back in the circle!</color>";
                    return line;
                case MiniGame.TargetPractice:
                    if (tpDone) return $"Done: {tpPoints} points. Waiting for the others...";
                    if (tpRound == 0) return "Get ready...";
                    // Any exception while reading the wind leaves it at 0, so the line is still
                    // drawn.
                    int wind = 0; try { wind = WindManager.CurrentWindSpeed; } catch { }
                    // Round start and end are compared on Mirror's network clock, so every client
                    // counts toward the same moments.
                    double now = Mirror.NetworkTime.time;
                    string head = $"Round {tpRound}/{TargetShots}  ·  wind {wind} km/h  ·  {tpPoints} pts";
                    // The checks run in order: a ball still rolling, a shot already taken this
                    // round, the countdown, the open shooting window, then the closed window.
                    if (!tpScored) return head + "\nWatch it roll...";
                    if (tpShotRound >= tpRound) return head + "\nWaiting for the next round...";
                    if (now < tpStart) return head + $"\nGet ready... {Math.Max(0, (int)Math.Ceiling(tpStart - now))}";
                    if (now < tpEnd) return head + $"\n<color=#FFD23F>Shoot! {Math.Max(0, (int)Math.Ceiling(tpEnd - now))}s</color>";
                    return head + "\nTime's up for this round.";
            }
            // No line for a game that matches no case.
            return null;
        }

        /// <summary>
        /// Returns the index of the closest checkpoint not in collected, or -1 with no local player
        /// or when all are collected; on equal distances the lower index is kept, because the
        /// comparison is strict.
        /// </summary>
        private static int NearestUncollected(List<Vector3> cps)
        {
            int best = -1; float bd = float.MaxValue;
            PlayerInfo me = Fx.Me;
            if (me == null) return -1;
            for (int i = 0; i < cps.Count; i++)
                if (!collected.Contains(i))
                {
                    float d = Vector3.Distance(Fx.Pos(me), cps[i]);
                    if (d < bd) { bd = d; best = i; }
                }
            return best;
        }

        private static void DrawCheckpointPointer()
        {
            var cps = Checkpoints();
            Camera cam = Camera.main;
            // Nothing is drawn after finishing or before any checkpoints exist.
            if (cam == null || cps.Count == 0 || finished) return;
            if (checkpoint >= cps.Count)
            {
                var pinspot = PinPosition();
                // Once all gates are passed the only marker is a large "GREEN" label 3 m above the
                // pin, if a pin position is known.
                if (pinspot.HasValue) Marker(cam, pinspot.Value + Vector3.up * 3f, "GREEN", true);
                return;
            }
            // Runs from the last gate down to the next one, so the next gate is drawn last and
            // sits on top of the labels behind it.
            for (int i = cps.Count - 1; i >= checkpoint; i--)
                Marker(cam, cps[i] + Vector3.up * 3f, (i + 1).ToString(), i == checkpoint, CheckpointColor(i - checkpoint));
        }

        // Red for the next gate, fading toward white for the gates behind it.
        private static Color CheckpointColor(int rank)
        {
            // Each rank ahead adds 0.18: rank 0 gives (0.95, 0.12, 0.12), rank 3 gives about 0.48
            // for green and blue, and rank 6 or more clamps to 0.78.
            float t = Mathf.Clamp01(rank * 0.18f);
            return new Color(0.95f, Mathf.Lerp(0.12f, 0.78f, t), Mathf.Lerp(0.12f, 0.78f, t));
        }

        private static void Marker(Camera cam, Vector3 target, string label, bool big, Color? color = null)
        {
            // A negative z from WorldToScreenPoint means the target is behind the camera.
            Vector3 sp = cam.WorldToScreenPoint(target);
            bool behind = sp.z < 0f;
            // Small markers behind the camera are hidden; big ones still show so the player can
            // turn toward them.
            if (behind && !big) return;
            // Behind the camera x is mirrored and the label is pinned near the bottom edge, since
            // the projected position is reversed there.
            float x = behind ? Screen.width - sp.x : sp.x;
            // Screen points count y from the bottom while GUI rects count it from the top, hence
            // the flip.
            float y = behind ? Screen.height - Ui.Px(60) : Screen.height - sp.y;
            x = Mathf.Clamp(x, Ui.Px(60), Screen.width - Ui.Px(60));
            // The label keeps a scaled margin from every edge, with a larger one at the top.
            y = Mathf.Clamp(y, Ui.Px(140), Screen.height - Ui.Px(60));
            float d = Fx.Me != null ? Vector3.Distance(Fx.Pos(Fx.Me), target) : 0f;
            GUIStyle st = Ui.Style(big ? 18 : 14, FontStyle.Bold, Color.black, TextAnchor.MiddleCenter, true);
            float w = Ui.Px(big ? 140 : 100), h = Ui.Px(big ? 52 : 40);
            Rect r = new Rect(x - w / 2f, y - h / 2f, w, h);
            Color c = color ?? CpNext;
            // Big markers are nearly opaque at 0.95 alpha, small ones use 0.75.
            Ui.Round(r, Ui.RoundSmall, new Color(c.r, c.g, c.b, big ? 0.95f : 0.75f));
            GUI.Label(r, $"{label}\n{d:0}m", st);
        }

        /// <summary>
        /// Toasts start at 62% of the screen height.
        /// </summary>
        private static void DrawToastsOnly() { DrawToasts(Screen.height * 0.62f); }

        private static void DrawToasts(float y)
        {
            // Only toasts younger than 3 s count, newest first, at most three, stacked downward
            // from y.
            foreach (var t in toasts.Where(t => Time.unscaledTime - t.Time < 3f).Reverse().Take(3))
            {
                // Full opacity for the first 2 s, then linear to zero at 3 s; a toast 2.5 s old
                // draws at 0.5.
                float fade = Mathf.Clamp01(1f - (Time.unscaledTime - t.Time - 2f));
                GUIStyle st = Ui.Style(t.Big ? 22 : 17, FontStyle.Bold, new Color(1f, 1f, 1f, fade), TextAnchor.MiddleCenter, false);
                Vector2 sz = st.CalcSize(new GUIContent(t.Text));
                Rect r = new Rect(Ui.Px(16), y, sz.x + Ui.Px(24), sz.y + Ui.Px(8));
                Ui.Round(r, Ui.RoundSmall, new Color(0.15f, 0.15f, 0.2f, 0.85f * fade));
                GUI.Label(r, t.Text, st);
                y += r.height + Ui.Px(4);
            }
        }

        /// <summary>
        /// F9 adds the local player's position and logs it; F10 clears the list.
        /// </summary>
        private static void HandlePositionTool()
        {
            var kb = Keyboard.current;
            if (kb == null) return;
            if (Fx.Me == null) return;
            if (kb.f9Key.wasPressedThisFrame)
            {
                Vector3 p = Fx.Pos(Fx.Me);
                recorded.Add(p);
                // Any failure reading the scene name leaves it empty.
                string scn = ""; try { scn = SceneManager.GetActiveScene().name; } catch { }
                // Only x and z are kept, one decimal each, joined by ";"; InvariantCulture keeps
                // "." as the decimal mark, so points (1.23, _, 4.56) and (7, _, 8) give
                // "1.2,4.6;7.0,8.0".
                string all = string.Join(";", recorded.Select(v => v.x.ToString("0.0", CultureInfo.InvariantCulture) + "," + v.z.ToString("0.0", CultureInfo.InvariantCulture)));
                Plugin.Log.LogInfo($"[HoleBuffs] Position {recorded.Count} in {scn}: x={p.x:0.0} y={p.y:0.0} z={p.z:0.0}");
                Plugin.Log.LogInfo($"[HoleBuffs] FroggerZone = {all}");
                // The full x,y,z of the latest point, in the same invariant comma format.
                Plugin.Log.LogInfo($"[HoleBuffs] Spawn = {p.x.ToString("0.0", CultureInfo.InvariantCulture)},{p.y.ToString("0.0", CultureInfo.InvariantCulture)},{p.z.ToString("0.0", CultureInfo.InvariantCulture)}");
                Toast($"Point {recorded.Count} saved to the log ({p.x:0}, {p.z:0})", false);
            }
            if (kb.f10Key.wasPressedThisFrame) { recorded.Clear(); Toast("Recorded points cleared", false); }
        }

        private static readonly string[] TexProps = { "_BaseMap", "_MainTex", "_Albedo", "_AlbedoMap", "_Diffuse", "_BaseColorMap" };
        private static readonly string[] ColorProps = { "_BaseColor", "_Color", "_Tint", "_TintColor" };
        /// <summary>
        /// Colors stored per Material instance.
        /// </summary>
        private static readonly Dictionary<Material, Color> solidCache = new Dictionary<Material, Color>();
    }
}
