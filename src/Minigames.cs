/*
 * Runs the bonus minigame that can follow a tournament hole. SceneFor is given the course's next
 * scene. It either returns it unchanged or picks a game from a seeded bag and a hole for it, saves
 * course data, and publishes a "round|game|scene|afterHole" string under KeyGame. Each client's
 * Refresh polls that string and turns the round on only inside the named scene; NewRound resets
 * the local state once per new round key. The next SceneFor call restores the course, and
 * SetNextHoleIndex swallows one index increment so the course resumes in step. An F8 launcher lets
 * the host force a single game, either from the lobby or in the middle of a course.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace HoleBuffs
{
    // Bonus mini-hole after every N tournament holes.
    // The HOST alone decides and tells everyone else by lobby data.
    public static partial class Minigames
    {
        const string KeyGame = "hb_mg";      // "round|int game|scene|afterHole", set while a minigame runs
        /// <summary>
        /// Lobby keys the host writes. When a round begins, SceneFor blanks KeyWin through KeyCoins
        /// and KeyTarget before it sets KeyGame. On the way back it blanks only KeyGame through
        /// KeyAlive, and EndTestRun does the same.
        /// </summary>
        const string KeyWin = "hb_mgw";
        const string KeyCheckpoints = "hb_mgcp";
        const string KeyStart = "hb_mgs";
        const string KeyZone = "hb_mgz";
        const string KeyAlive = "hb_mga";
        const string KeySpawn = "hb_mgsp";
        const string KeyArena = "hb_mgar";
        const string KeyRing = "hb_mgring";
        const string KeyCoins = "hb_mgco";
        const string KeyTarget = "hb_mgtp";
        public const float RingHeight = 10f;
        public const float RingThickness = 1.5f;
        public const float RingInnerFraction = 0.5f;
        public const float LowerOuterScale = 0.85f;
        public const int RingSpawns = 16;

        const string MKeyResult = "hb_mgr";
        const string MKeyOut = "hb_mgo";
        const string MKeyDone = "hb_mgd";
        const string MKeyDrop = "hb_mgdrop";
        public const int CoinCount = 30;
        public const float CoinRadius = 3.5f;
        public const float DodgeRadius = 22f;
        public const float DodgeSeconds = 90f;
        // Target Practice: 3 quick rounds, one shot each.
        public const int TargetShots = 3;
        public const int HoleInOnePoints = 10;        // instant end
        public const float TargetRoundSeconds = 15f;
        public const float BumperKnockback = 3f;
        public const float SumoKnockback = 10f;

        public const string FroggerHole = "Rush Hour";
        public const string ShowdownHole = "Showdown";
        public const int CartCheckpoints = 5;
        public const float CheckpointRadius = 8f;
        public const float TrafficSpeedMult = 5f;
        public const int CartBoostPct = 30;
        public const float CartBoostSeconds = 4f;

        static ConfigEntry<string> froggerZone;  // "x1,z1;x2,z2;x3,z3...", the play area's corner points
        public static ConfigEntry<float> StartZoneSeconds, StartZoneRadius; // Frogger: how long the start area stays + its size
        static ConfigEntry<float> timeLimit;
        static ConfigEntry<float> sumoRadius;
        static ConfigEntry<bool> arenaTiers;     // the upper ring, 3 landings, ramps
        static ConfigEntry<float> arenaBrightness; // 1 = as copied, 0.8 dimmer, 1.2 brighter (visuals only)
        static ConfigEntry<string> arenaMaterial;  // force a level material by name part
        static ConfigEntry<string> arenaColor;     // "#RRGGBB" flat color instead of a material
        static ConfigEntry<string> sumoHole;
        static ConfigEntry<string> waterHoles;   // holes with water, never picked for the cart race
        static ConfigEntry<string> dryHoles;     // holes the host has checked and found no water on
        /// <summary>
        /// Client-side round state, copied from the parsed KeyGame string by NewRound; active alone
        /// gates Active, CardsOff, Game and the Local* properties.
        /// </summary>
        static MiniGame game;
        static int afterHole;
        static bool active;
        static float nextRefresh;
        /// <summary>
        /// Host-side flag, set when SceneFor hands out a minigame scene and cleared by the next
        /// SceneFor call, EndTestRun or the catch in SceneFor; while it is set, ResetCourse does
        /// nothing.
        /// </summary>
        static bool hostInMinigame;
        /// <summary>
        /// Set together with hostInMinigame and used up by exactly one SetNextHoleIndex call.
        /// </summary>
        static bool skipIncrement;
        static MiniGame hostGame;
        /// <summary>
        /// Course-wide state held across a bonus round; SceneFor calls SaveCourseData just before
        /// entering a round and RestoreCourseData when it returns to the course.
        /// </summary>
        static List<CourseManager.PlayerState> savedStates;
        static Dictionary<ulong, InventorySlot[]> savedInventories;
        static Dictionary<CourseManager.PlayerPair, CourseManager.KnockoutStreak> savedStreaks;
        static HashSet<CourseManager.PlayerPair> savedDominations;
        static Dictionary<Team, CourseManager.TeamState> savedTeams;

        public static bool InBoxGive = false;

        static float nextCartCheck;
        static float nextPistolCheck;
        /// <summary>
        /// Set by Launch and read once by the next SceneFor call, which resets it to None before
        /// using it.
        /// </summary>
        static MiniGame forcedGame;
        /// <summary>
        /// Counts launcher runs so each forced round key ends in a new "-testN"; a new key makes
        /// Refresh start a fresh round even when the game and scene repeat.
        /// </summary>
        static int testCount;
        public static bool LauncherOpen;
        static int launcherSel;
        /// <summary>
        /// When set, the next SceneFor call ends the whole match through EndTestRun instead of
        /// going back to the course.
        /// </summary>
        static bool testFromLobby;
        /// <summary>
        /// Reflection types cached after the first successful lookup; a null result is looked up
        /// again on the next call.
        /// </summary>
        static Type drivingRangeType;
        static Type matchSetupType;
        static float nextWaterScan;
        static float nextHostCheck;
        static bool hostItemsGiven;
        static bool hostEnding;
        static ulong hostWinner;
        static float nextCoinCheck;
        static float nextStrikeAt;
        static int tpHostRound;
        static double tpHostEnd;
        static bool tpFinished;

        static ulong lastOut;
        /// <summary>
        /// Per-round client flags; NewRound resets every one of these, lastOut excepted.
        /// </summary>
        static bool shotTaken;
        static bool reported;
        static bool isOut;
        static bool finished;
        static bool winnerHandled;
        static bool donePublished;
        static string outReason;
        static int checkpoint;
        static double lastCpTime;
        static bool spawnDone;

        const float BaseLandingSize = 36f;
        const float BaseRidgeHeight = 2f;
        const float RidgeGrade = 0.3f;
        const float BaseUpperRingHeight = 10f;
        const float BaseLandingHeight = 2f;
        const float BaseUpRampGap = 10f;
        const float UpRampAngle = 40f;
        const float DownRampAngle = 30f;
        const float ThinPlate = 0.3f;
        public const float BumperArenaScale = 0.5f;
        static Texture fairwayTex;
        static Material envBase;
        const float ArenaTileMeters = 4f;
        static float nextNoGolfToast;

        /// <summary>
        /// NewRound zeroes the shot, point, round and flag fields here but leaves tpLastPts,
        /// tpStart and tpEnd as they were.
        /// </summary>
        static int tpShots, tpPoints, tpCm, tpLastPts;
        static int tpRound, tpShotRound, tpScoredRound;
        static bool tpDone;
        static bool tpHoled;
        static double tpStart, tpEnd;

        static int lastCoinCount;
        static float nextCoinVisual;
        static bool wasInCart;
        static int dropSeq;
        const float CoinSize = 1.1f;
        const float CoinHeight = 1.3f;

        static string cpRaw, zoneRaw;
        static bool visualsBuilt, ringBuilt;

        /// <summary>
        /// Showdown and Bumper Carts are the two games played on the floating ring and its upper
        /// tiers.
        /// </summary>
        public static bool UsesRing(MiniGame g) { return g == MiniGame.Showdown || g == MiniGame.BumperCarts; }

        /// <summary>
        /// Showdown returns ShowdownHole, so its title matches the hole it is played on; None and
        /// any unlisted value fall to "Bonus round".
        /// </summary>
        public static string Title(MiniGame g)
        {
            switch (g)
            {
                case MiniGame.ClosestToPin: return "Closest to the Pin";
                case MiniGame.CartRace: return "Golf Cart Race";
                case MiniGame.Frogger: return "Frogger";
                case MiniGame.Showdown: return ShowdownHole;
                case MiniGame.BumperCarts: return "Bumper Carts";
                case MiniGame.Sumo: return "Sumo Dive";
                case MiniGame.CoinRush: return "Coin Rush";
                case MiniGame.LightningDodge: return "Lightning Dodge";
                case MiniGame.TargetPractice: return "Target Practice";
                default: return "Bonus round";
            }
        }
        /// <summary>
        /// Built from the constants, so numbers shown to players follow them; for example,
        /// CartBoostSeconds 4f prints as "4s". The Frogger text reads StartZoneSeconds.Value, so
        /// Init must have run first. The "3x" and "10x" figures are literal text and are not read
        /// from BumperKnockback or SumoKnockback.
        /// </summary>
        public static string RulesText(MiniGame g)
        {
            switch (g)
            {
                case MiniGame.ClosestToPin:
                    return "One shot each. Closest ball to the pin wins a free card.";
                case MiniGame.CartRace:
                    return "You always have a golf cart in your items. Drive through checkpoints 1 to " +
                           CartCheckpoints + " in order (the next one is red, later ones lighter; they zig-zag around the hole), then " +
                           "touch the green. Item boxes give a " + CartBoostPct + "% speed boost for " +
                           CartBoostSeconds.ToString("0") + "s (no items). First one there wins a free card.";
                case MiniGame.Frogger:
                    return "Traffic is " + TrafficSpeedMult.ToString("0") + "x faster and one hit takes you out. " +
                           "The start area closes " + StartZoneSeconds.Value.ToString("0") +
                           "s in. Last one standing wins a free card.";
                case MiniGame.BumperCarts:
                    return "Everyone starts on the arena's three landings with a golf cart (it's in your items). Cart hits are 3x harder. " +
                           "Fall off or get knocked out and you're out. Last one standing wins a free card.";
                case MiniGame.Showdown:
                    return "A ring floats above the hole. Unlimited pistol and one shield. Get knocked out or fall off the ring and you're out. " +
                           "Last one standing wins a free card.";
                case MiniGame.CoinRush:
                    return CoinCount + " coins are scattered over the hole and you always have a golf cart. Touch a coin to take it (first one there gets it). " +
                           "Get out of your cart and ALL your coins go flying. Most coins when time runs out (or they're all gone) wins a free card.";
                case MiniGame.LightningDodge:
                    return "A walled circle under the storm. Lightning comes down at random spots, fast and getting faster. " +
                           "Get knocked out or leave the circle and you're out. Last one standing wins a free card.";
                case MiniGame.TargetPractice:
                    return TargetShots + " quick rounds, one shot each, " + TargetRoundSeconds.ToString("0") +
                           "s to take it. The wind changes hard before every round. Rings around the pin: inner 5 points, middle 3, outer 1. " +
                           "A hole-in-one is " + HoleInOnePoints + " and ends your game. Most points wins a free card.";
                case MiniGame.Sumo:
                    return "Everything hits 10x harder. Dive into each other! Get knocked out or leave the red circle (at any height) and you're out. " +
                           "Last one standing wins a free card.";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Expression-bodied, so Tuner is asked again on every read and changes take effect at
        /// once.
        /// </summary>
        public static float BumperCartScale => Tuner.V("BumperScale2");
        public static float CartStability => Tuner.V("ComDrop");
        public static float CartGrip => Tuner.V("GripSide");

        /// <summary>
        /// Binds every Minigames config entry and fills the spawns map for Frogger, Showdown and
        /// Sumo; RulesText and the spawn lookups depend on this having run.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            froggerZone = config.Bind("Minigames", "FroggerZone", "",
                "Frogger's play area as x,z corner points (\"x,z;x,z;x,z...\"). Leaving it takes you out " +
                "after 3s. Empty = no extra limit. Press F9 in a hole to log your position as the next " +
                "corner (F10 clears the list).");
            StartZoneSeconds = config.Bind("Minigames", "StartZoneSeconds", 12f,
                "Frogger: seconds after tee-off before the start area closes.");
            StartZoneRadius = config.Bind("Minigames", "StartZoneRadius", 15f, "Frogger: size of the start area that closes (meters).");
            timeLimit = config.Bind("Minigames", "TimeLimit", 180f,
                "Longest a minigame can run (seconds) before the host picks a winner.");
            spawns[MiniGame.Frogger] = config.Bind("Minigames", "FroggerSpawn", "",
                "Where everyone starts Frogger, as x,y,z (press F9 there; the log prints a ready Spawn line). " +
                "Empty = the hole's normal tee.");
            spawns[MiniGame.Showdown] = config.Bind("Minigames", "ShowdownSpawn", "",
                "Where everyone starts Showdown, as x,y,z. Empty = the hole's normal tee.");
            spawns[MiniGame.Sumo] = config.Bind("Minigames", "SumoSpawn", "",
                "Sumo Dive ring center, as x,y,z (only used together with SumoHole). Empty = the tee.");
            sumoHole = config.Bind("Minigames", "SumoHole", "",
                "Sumo Dive hole name (like Showdown). Empty = a random par 3.");
            sumoRadius = config.Bind("Minigames", "SumoRadius", 36f,
                "Sumo Dive: radius of the ring (meters). Leave it and you're out.");
            waterHoles = config.Bind("Minigames", "WaterHoles", "",
                "Holes the Golf Cart Race avoids (scene names, comma separated). The host adds every hole " +
                "with water it plays; you can add or remove names.");
            dryHoles = config.Bind("Minigames", "DryHoles", "",
                "Holes the host has checked and found no water on (filled in automatically).");
            arenaBrightness = config.Bind("Minigames", "ArenaBrightness", 1f,
                "Showdown / Bumper Carts arena: brightness of the platforms (1 = as copied, 0.8 = darker, 1.2 = lighter). Everyone sets their own.");
            arenaMaterial = config.Bind("Minigames", "ArenaMaterial", "",
                "Showdown / Bumper Carts arena: copy this level material (part of its name). " +
                "Empty = a rock (or stone / cliff) material near the hole, else the biggest matte one. " +
                "The log lists the choices ('Arena material candidates'). The arena is painted one solid color taken from it.");
            arenaColor = config.Bind("Minigames", "ArenaColor", "",
                "Showdown / Bumper Carts arena: a flat matte color instead, like #6E7F5C (green) or #7A7A72 (grey). " +
                "Empty = copy the level's material.");
            arenaTiers = config.Bind("Minigames", "ArenaUpperTier", true,
                "Showdown and Bumper Carts: add the upper ring, the three landings and their ramps above the floating ring.");
            // Failure to hook the ball event is only logged, so the rest of the setup stays
            // usable.
            try { GolfBall.LocalPlayerBallIsStationaryChanged += OnBallStationaryChanged; } catch (Exception e) { Plugin.Log.LogWarning("[HoleBuffs] Minigames: couldn't watch your ball: " + e.Message); }
        }

        public static bool Active { get { return active; } }
        /// <summary>
        /// Same flag as Active: cards are off exactly while the minigame scene itself is live.
        /// </summary>
        public static bool CardsOff { get { return active; } }
        public static MiniGame Game { get { return active ? game : MiniGame.None; } }

        /// <summary>
        /// Polls KeyGame and switches the local round on or off. Example: raw "S-6|3|HoleA|6"
        /// splits into four parts. With the active scene named "HoleA", active becomes true, and if
        /// round is not "S-6", NewRound runs once. Later polls see the same key and skip it. An
        /// empty raw splits into one part, so active goes false. Going from active to inactive
        /// clears the visuals.
        /// </summary>
        public static void Refresh()
        {
            // The next poll time is set first, so a failing lobby read still waits the full 0.25
            // s.
            nextRefresh = Time.unscaledTime + 0.25f;
            bool was = active;
            string raw = "";
            try
            {
                Steamworks.Data.Lobby? l = Settings.CurrentLobby();
                if (l.HasValue) raw = l.Value.GetData(KeyGame) ?? "";
            }
            catch { }
            // If the lobby is missing or its data reads back empty, the host falls back to its own
            // copy of the string.
            if (Settings.IsHost && hostInMinigame && string.IsNullOrEmpty(raw)) raw = hostData;  // host always knows
            string[] p = raw.Split('|');
            int g, ah;
            if (p.Length >= 4 && int.TryParse(p[1], out g) && int.TryParse(p[3], out ah))
            {
                string cur = "";
                try { cur = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name; } catch { }
                // While the minigame scene is still loading, or after play has moved on, the key
                // can be set while active stays false.
                active = cur == p[2];   // only the minigame scene itself
                if (active && p[0] != round) NewRound(p[0], (MiniGame)g, p[2], ah);
            }
            else active = false;
            if (was && !active) { ClearVisuals(); }
        }

        /// <summary>
        /// Resets every per-round client field so nothing carries over from an earlier round;
        /// ClearVisuals drops objects built for the last one.
        /// </summary>
        static void NewRound(string r, MiniGame g, string sc, int ah)
        {
            round = r; game = g; scene = sc; afterHole = ah;
            shotTaken = false; reported = false; isOut = false; spawnDone = false; finished = false;
            outReason = null; outsideSince = -1f; inStartSince = -1f; checkpoint = 0; collected.Clear(); boostUntil = -1f; myCoinClaims.Clear(); lastCoinCount = 0; wasInCart = false;
            tpShots = 0; tpPoints = 0; tpCm = 0; tpScored = true; tpDone = false; tpHoled = false; tpRound = 0; tpShotRound = 0; tpScoredRound = 0;
            lastCpTime = 0;
            winnerHandled = false;
            donePublished = false;
            ongoingAt = -1f;
            ClearVisuals();
            Plugin.Log.LogInfo("[HoleBuffs] Bonus round " + r + ": " + Title(g) + " (after hole " + ah + ").");
        }

        // ---- host side ----

        public static bool HostInMinigame => Settings.IsHost && hostInMinigame;
        public static bool HostCartRace => HostInMinigame && hostGame == MiniGame.CartRace;
        public static bool LocalCartRace => active && game == MiniGame.CartRace;
        public static bool LocalBumperCarts => active && game == MiniGame.BumperCarts;
        public static float CartSpeedMult => 1f;
        /// <summary>
        /// True for the three modes that hand out golf carts: the race, Coin Rush and Bumper Carts.
        /// </summary>
        public static bool CartGame => active && (game == MiniGame.CartRace || game == MiniGame.CoinRush || game == MiniGame.BumperCarts);

        // Everyone gets a cart every 0.5 s.
        static void HostKeepCarts()
        {
            if (Time.unscaledTime < nextCartCheck) return;
            nextCartCheck = Time.unscaledTime + 0.5f;
            foreach (PlayerInfo pi in Fx.Players())
            {
                if (pi == null || pi.PlayerId == null || pi.Inventory == null) continue;
                bool have = false;
                try { foreach (InventorySlot s in pi.Inventory.slots) if (s.itemType == ItemType.GolfCart) { have = true; break; } }
                catch { }
                if (!have) try { pi.Inventory.ServerTryAddItem(ItemType.GolfCart, 1); }
                catch (Exception e) { Plugin.Log.LogWarning("[HoleBuffs] Cart race cart: " + e.Message); }
            }
        }
        // Showdown: everyone still in keeps a pistol. hostOut keeps the knocked-out from getting one back.
        static void HostKeepPistols()
        {
            if (Time.unscaledTime < nextPistolCheck) return;
            nextPistolCheck = Time.unscaledTime + 0.5f;
            foreach (PlayerInfo pi in Fx.Players())
            {
                if (pi == null || pi.PlayerId == null || pi.Inventory == null || hostOut.Contains(pi.PlayerId.Guid)) continue;
                bool have = false;
                try { foreach (InventorySlot s in pi.Inventory.slots) if (s.itemType == ItemType.Pistol) { have = true; break; } }
                catch { }
                if (!have) try { pi.Inventory.ServerTryAddItem(ItemType.Pistol, 1); }
                catch (Exception e) { Plugin.Log.LogWarning("[HoleBuffs] Showdown pistol: " + e.Message); }
            }
        }

        public static bool HostFrogger => HostInMinigame && hostGame == MiniGame.Frogger;

        /// <summary>
        /// Clears the rotation memory (played keys, lastGame, usedScenes) and the host's round
        /// data. Only the host blanks KeyGame; clients reset their local flags.
        /// </summary>
        public static void ResetCourse()
        {
            // A course reset that arrives while the host is inside a bonus round is ignored, so
            // hostData and the saved state survive until SceneFor ends the round.
            if (Settings.IsHost && hostInMinigame) return;
            played.Clear();
            lastGame = MiniGame.None;
            usedScenes.Clear();
            hostInMinigame = false;
            skipIncrement = false;
            hostData = "";
            hostAfterHole = -1;
            if (Settings.IsHost) SetLobby(KeyGame, "");
            active = false; round = "";
        }

        // The scene to load for the next hole: a bonus round's hole, or the course's own `next`.
        public static string SceneFor(string next)
        {
            try
            {
                if (hostInMinigame)
                {
                    if (testFromLobby) { EndTestRun(); return next; }   // the launcher's test run ends here
                    RestoreCourseData();
                    hostInMinigame = false; hostData = "";
                    SetLobby(KeyGame, ""); SetLobby(KeyWin, ""); SetLobby(KeyCheckpoints, ""); SetLobby(KeyStart, ""); SetLobby(KeyZone, ""); SetLobby(KeyAlive, "");
                    Plugin.Log.LogInfo("[HoleBuffs] Bonus round over. Back to the course.");
                    return next;
                }
                RuleSet s = Settings.Active;
                // holeIdx is the course index plus one, so an index of -1 gives 0, which the
                // schedule check below turns away.
                int holeIdx = CourseManager.CurrentHoleCourseIndex + 1;
                MiniGame forced = forcedGame;
                forcedGame = MiniGame.None;
                string key;
                MiniGame[] order;
                int startAt;
                System.Random rng;
                if (forced != MiniGame.None)
                {
                    // The launcher: one specific game, this very hole, not recorded for the rotation.
                    key = Settings.CourseSeed() + "-test" + (++testCount);
                    order = new[] { forced }; startAt = 0;
                    // Launcher picks use a time seed and vary between runs. Scheduled picks use
                    // CourseSeed ^ (holeIdx * 7919), so the same seed and hole always give the
                    // same hole choice.
                    rng = new System.Random(Environment.TickCount);
                    Plugin.Log.LogInfo("[HoleBuffs] Launcher: starting " + Title(forced) + ".");
                }
                else
                {
                    if (!s.Minigames || s.MinigameEvery <= 0) return next;
                    // Only every MinigameEvery-th hole qualifies; with 3, holes 3, 6, 9 and so on
                    // do.
                    if (holeIdx <= 0 || holeIdx % s.MinigameEvery != 0) return next;
                    if (PickWait.IsLastHole(holeIdx)) return next;   // nothing after this one, nothing to play for
                    key = Settings.CourseSeed() + "-" + holeIdx;
                    // The played key stops a second SceneFor call for the same hole from starting
                    // another round.
                    if (played.Contains(key)) return next;
                    played.Add(key);
                    rng = new System.Random(Settings.CourseSeed() ^ (holeIdx * 7919));
                    // A shuffled bag per cycle through the rotation (nothing repeats inside it).
                    int n = holeIdx / s.MinigameEvery - 1;   // 0-based count of bonus rounds before this one
                    order = BagOrder(Settings.CourseSeed(), n / Rotation.Length);
                    startAt = n % Rotation.Length;
                }
                // The first lap skips disabled games and the game played last time. The second lap
                // allows a repeat, which matters when it is the only enabled game. Example: order
                // [A, B], lastGame B, only B on: lap one skips both, and i = 3 picks B. A forced
                // run tries its single game once.
                for (int i = 0; i < order.Length * 2; i++)     // two laps: the second may repeat the last game
                {
                    MiniGame g = order[(startAt + i) % order.Length];
                    bool firstLap = i < order.Length;
                    if (forced == MiniGame.None && !s.MinigameOn(g)) continue;
                    if (forced == MiniGame.None && firstLap && g == lastGame && order.Length > 1) continue;   // back to back = boring; might be the only one on
                    if (forced != MiniGame.None && !firstLap) break;
                    HoleData hole = PickHole(g, rng, next, forced != MiniGame.None);
                    string dest = hole != null ? SceneName(hole) : null;
                    // If no hole fits, the loop moves on to the next game; if none fits, control
                    // falls through to return next.
                    if (string.IsNullOrEmpty(dest)) { Plugin.Log.LogWarning("[HoleBuffs] No hole found for " + Title(g) + ", trying the next minigame."); continue; }
                    SaveCourseData();   // before hostInMinigame flips
                    hostInMinigame = true; skipIncrement = true; hostGame = g;
                    // Forced runs leave lastGame and usedScenes alone, so the launcher does not
                    // disturb the rotation.
                    if (forced == MiniGame.None) { lastGame = g; usedScenes.Add(dest); }
                    hostAfterHole = holeIdx;
                    // Same four-field layout that Refresh parses: round key, game as int, scene,
                    // hole index.
                    hostData = key + "|" + (int)g + "|" + dest + "|" + holeIdx;
                    hostOngoingAt = -1f;
                    hostItemsGiven = false;
                    hostWinner = 0; hostWinnerAt = -1; hostEnding = false;
                    hostOut.Clear();
                    hostPlayers.Clear();
                    pendingOut.Clear();
                    // Results and positions from the last round are blanked before KeyGame is
                    // written, so a client starting the new round never sees old values.
                    SetLobby(KeyWin, ""); SetLobby(KeyCheckpoints, ""); SetLobby(KeyStart, ""); SetLobby(KeyZone, ""); SetLobby(KeyAlive, ""); SetLobby(KeySpawn, ""); SetLobby(KeyArena, ""); SetLobby(KeyRing, ""); SetLobby(KeyCoins, "");
                    coinOwner.Clear(); coinTime.Clear();
                    tpHostRound = 0; tpFinished = false;
                    SetLobby(KeyTarget, "");
                    SetLobby(KeyGame, hostData);
                    Plugin.Log.LogInfo("[HoleBuffs] Bonus round after hole " + holeIdx + ": " + Title(g) +
                        " on " + DisplayName(hole) + " (" + dest + ", par " + hole.Par + ").");
                    return dest;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[HoleBuffs] Minigame setup failed, playing the next hole instead: " + e);
                hostInMinigame = false; skipIncrement = false;
            }
            return next;
        }

        // ---- launcher (F8, host only) ----
        // Pick any minigame and play it right now: with the whole lobby, or in a course.
        public static void Launch(MiniGame g)
        {
            if (!Settings.IsHost) return;
            if (hostInMinigame) { Toast("Finish this bonus round first.", false); return; }
            forcedGame = g;
            if (InLobby())
            {
                // Everyone is sitting in the lobby: same route as the match setup's Start button.
                testFromLobby = true;
                Toast("Loading " + Title(g) + "...", true);
                if (!StartMatchFromLobby())
                {
                    // Both flags are undone so a later normal hole is not treated as a test run.
                    forcedGame = MiniGame.None; testFromLobby = false;
                    Toast("Couldn't start the match. Use the normal Start button once, then try again.", false);
                }
                return;
            }
            // If the match state cannot be read, Warmup is assumed, which still starts the next
            // hole.
            MatchState ms; try { ms = CourseManager.MatchState; } catch { ms = MatchState.Warmup; }
            Toast("Launching " + Title(g) + "...", true);
            if (ms != MatchState.EnteringLevel)
                StartNextHole();
        }

        /// <summary>
        /// F8 toggles the menu for the host once a course or the lobby exists. While it is open,
        /// Esc closes it, the arrows or pad move the selection clamped to the rotation, digits 1 to
        /// 9 launch those entries directly, and Enter launches the selection. The menu closes
        /// before each launch.
        /// </summary>
        static void HandleLauncherKeys()
        {
            Keyboard k = Keyboard.current;
            if (k == null) return;
            if (k.f8Key.wasPressedThisFrame)
            {
                if (!Settings.IsHost) { Toast("Only the host can launch bonus rounds.", false); return; }
                if (CourseManagerMissing()) { Toast("Start a course first, then press F8.", false); return; }
                LauncherOpen = !LauncherOpen; launcherSel = 0;
            }
            if (!LauncherOpen) return;
            if (k.escapeKey.wasPressedThisFrame || Pad.Back) { LauncherOpen = false; return; }
            if (k.downArrowKey.wasPressedThisFrame || Pad.Down) launcherSel = Mathf.Min(launcherSel + 1, Rotation.Length - 1);
            if (k.upArrowKey.wasPressedThisFrame || Pad.Up) launcherSel = Mathf.Max(launcherSel - 1, 0);
            KeyControl[] digits = { k.digit1Key, k.digit2Key, k.digit3Key, k.digit4Key, k.digit5Key, k.digit6Key, k.digit7Key, k.digit8Key, k.digit9Key };
            for (int i = 0; i < Rotation.Length && i < digits.Length; i++)
                if (digits[i].wasPressedThisFrame) { LauncherOpen = false; Launch(Rotation[i]); return; }
            if (k.enterKey.wasPressedThisFrame || Pad.Confirm) { LauncherOpen = false; Launch(Rotation[launcherSel]); }
        }

        // The driving range is where the lobby sits before a match starts.
        public static bool InLobby()
        {
            try
            {
                drivingRangeType = drivingRangeType ?? AccessTools.TypeByName("DrivingRangeManager");
                return drivingRangeType != null && UnityEngine.Object.FindObjectOfType(drivingRangeType) != null;
            }
            catch { return false; }
        }

        // Presses the match setup's Start button.
        static bool StartMatchFromLobby()
        {
            try
            {
                matchSetupType = matchSetupType ?? AccessTools.TypeByName("MatchSetupMenu");
                if (matchSetupType == null) return false;
                UnityEngine.Object menu = UnityEngine.Object.FindObjectOfType(matchSetupType);
                if (menu == null)
                    menu = Resources.FindObjectsOfTypeAll(matchSetupType)
                        .FirstOrDefault(o => o is Component c && c.gameObject.scene.IsValid());
                MethodInfo start = AccessTools.Method(matchSetupType, "StartOrCancelMatch");
                if (menu == null || start == null) return false;
                start.Invoke(menu, null);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[HoleBuffs] Launcher couldn't start the match: " + e);
                return false;
            }
        }

        /// <summary>
        /// Clears the host flags and the same lobby keys as a normal return, then ends the course
        /// instead of going on, so the next value that SceneFor still returns leads back to the
        /// lobby.
        /// </summary>
        static void EndTestRun()
        {
            testFromLobby = false;
            hostInMinigame = false;
            skipIncrement = false;
            hostData = "";
            hostAfterHole = -1;
            SetLobby(KeyGame, ""); SetLobby(KeyWin, ""); SetLobby(KeyCheckpoints, ""); SetLobby(KeyStart, ""); SetLobby(KeyZone, ""); SetLobby(KeyAlive, "");
            Plugin.Log.LogInfo("[HoleBuffs] Launcher test over. Back to the lobby.");
            try { CourseManager.EndCourse(); }
            catch (Exception e) { Plugin.Log.LogError("[HoleBuffs] Couldn't end the test match: " + e); }
        }

        /// <summary>
        /// The lobby counts as ready. Otherwise a Warmup state with an index below 0, or any
        /// exception while reading them, means no course is running.
        /// </summary>
        static bool CourseManagerMissing()
        {
            if (InLobby()) return false;
            try { return CourseManager.MatchState == MatchState.Warmup && CourseManager.CurrentHoleCourseIndex < 0; }
            catch { return true; }
        }

        /// <summary>
        /// Drawn every frame while open. The height is pad*2 + 90 + rows*(52 + 8) + 40 before Ui.Px
        /// scaling; for four rows that is 40 + 90 + 240 + 40 = 410. Ui.Text moves y down by ref. A
        /// clicked row launches at once and returns, so the rows after it are not drawn that frame.
        /// </summary>
        public static void DrawLauncher()
        {
            if (!LauncherOpen) return;
            Ui.Ensure();
            float w = Ui.Px(520f);
            float rowH = Ui.Px(52f);
            float pad = Ui.Px(20f);
            float h = pad * 2f + Ui.Px(90f) + Rotation.Length * (rowH + Ui.Px(8f)) + Ui.Px(40f);
            Rect box = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            Ui.Round(box, Ui.RoundSmall, new UnityEngine.Color(0.1f, 0.12f, 0.18f, 0.95f));
            float y = box.y + pad;
            UnityEngine.Color gold = new UnityEngine.Color(1f, 0.85f, 0.3f);
            Ui.Text(new Rect(box.x + pad, 0f, w - 2f * pad, 0f), ref y, "Bonus round launcher",
                Ui.Style(28, FontStyle.Bold, gold, TextAnchor.MiddleCenter, true));
            Ui.Text(new Rect(box.x + pad, 0f, w - 2f * pad, 0f), ref y,
                InLobby() ? "Loads straight into the minigame with everyone in the lobby. When it ends, you all come back here."
                          : "Starts the minigame now (this hole ends). Afterwards the course goes on to the next hole.",
                Ui.Style(15, FontStyle.Normal, UnityEngine.Color.white, TextAnchor.MiddleCenter, true));
            y += Ui.Px(10f);
            for (int i = 0; i < Rotation.Length; i++)
            {
                Rect row = new Rect(box.x + pad, y, w - 2f * pad, rowH);
                bool sel = i == launcherSel;
                if (Ui.Button(row, (i + 1) + ".  " + Title(Rotation[i]),
                        sel ? gold : new UnityEngine.Color(0.25f, 0.28f, 0.36f),
                        sel ? UnityEngine.Color.black : UnityEngine.Color.white, 20, true))
                {
                    LauncherOpen = false;
                    Launch(Rotation[i]);
                    return;
                }
                y += rowH + Ui.Px(8f);
            }
            Ui.Text(new Rect(box.x + pad, 0f, w - 2f * pad, 0f), ref y, "Number keys or Enter to start  ·  Esc to close",
                Ui.Style(14, FontStyle.Italic, new UnityEngine.Color(0.8f, 0.8f, 0.85f), TextAnchor.MiddleCenter, true));
        }

        // One shuffled pass through the rotation per cycle; a cycle never starts with the game the last one ended on.
        static MiniGame[] BagOrder(int seed, int cycle)
        {
            System.Random rng = new System.Random(seed * 31 + cycle * 977);
            MiniGame[] bag = Rotation.OrderBy(_ => rng.Next()).ToArray();
            if (cycle > 0)
            {
                MiniGame[] prev = BagOrder(seed, cycle - 1);
                if (bag[0] == prev[prev.Length - 1]) { MiniGame t = bag[0]; bag[0] = bag[1]; bag[1] = t; }
            }
            return bag;
        }

        // Entering a bonus round skips one course-index increment.
        public static void SetNextHoleIndex(int index)
        {
            if (skipIncrement) { skipIncrement = false; return; }
            ServerPersistentCourseData.SetNextHoleIndex(index);
        }
    }
}
