using Mirror;
using Steamworks;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HoleBuffs
{
    /// <summary>
    /// The live loop of the class mechanics: Focus points and levels, Storm marks, per-hole hit
    /// tallies that are synced to the other players, and the cards that react to hits, landings
    /// and item use.
    /// </summary>
    public static class Focus
    {
        // Sync keys shared with the other players.
        public const string SyncKey = "fx_focus";       // Focus level
        public const string StreakKey = "fx_streak";    // Hot Streak
        public const string PerfectKey = "fx_pf";       // in flight after a perfect swing
        public const string HitPrefix = "hb";           // + PlayerId guid: ball hits taken this hole
        public const string BoltPrefix = "hl";          // + guid: Lightning hits taken
        public const string BellyKey = "fx_belly";      // Thunder Belly charges
        public const string ChargeKey = "fx_charge";    // Thunderclap charges
        public const string MarkPrefix = "mk";          // + guid: 1 while a Storm player has marked this person
        public const string AmbushPrefix = "ha";        // + guid: hits taken from behind or from an invisible player
        public const string GearPrefix = "hc";          // + guid: car/kart hits taken
        public static bool BrewArmed;                   // Loaded Brew: next hit is loaded (local)
        public const string BrewKey = "fx_brew";
        public const string BallPrefix = "hk";          // + guid: ball strikes taken from this person this hole
        public const string NoWindKey = "fx_nw";         // Tour Pro: your next flight ignores the wind

        public const float MarkSeconds = 15f;
        public const float TempoGrace = 15f;
        /// <summary>
        /// While this is false, Is() and Active are always false: Add grants nothing, Level stays
        /// 0, and every Focus gain in this file is skipped.
        /// </summary>
        public const bool Enabled = false;              // Focus and the class minigoals are switched off

        // Concussion (Common): a hit from a carrier queues a window that starts once you are
        // back on your feet (see UpdateConcussion).
        public static float ConcussedUntil = -1f;
        public static float ConcussedMult = 1.0f;
        private static float concussPending;
        private static float concussHitAt = -100f;
        public static int Belly { get; private set; }        // Thunder Belly charges
        public static bool BellyCharged;                     // Thunder Belly: next swing charged
        public static int Charges { get; private set; }      // Thunderclap: charges, built by strong non-putt hits
        /// <summary>
        /// Example: one Thunderclap stack gives a cap of 3.
        /// </summary>
        public static int ChargeCap => 2 + Buffs.Stacks("s_thunderclap");
        public static int Points { get; private set; }

        public const int MaxBelly = 3;

        public struct Popup
        {
            public string Text;
            public float Time;
            public bool Big;
            public bool Bad;   // shown in red
        }
        private static readonly List<Popup> popups = new List<Popup>();
        private static int publishedLevel = -1;
        private static int publishedStreak = -1, publishedBelly = -1, publishedCharges = -1; private static bool publishedPerfect = false;

        // Storm marks: guid -> time the mark runs out.
        private static readonly Dictionary<ulong, float> marks = new Dictionary<ulong, float>();
        public static int MarkCount => System.Linq.Enumerable.Count(marks, kv => kv.Value >= Time.time);
        private static bool strokeInFlight;             // a hit of mine travelling toward its (new) lie
        private static bool strokeFromGreen;            // the ball was on the green when I hit it
        private static bool strokeWasPutt;              // a putt, or any stroke played from the green
        private static Vector3 strokeStart;             // ball position from before that hit
        private static double strokeRespawnStamp;        // ball respawns don't count as a landing

        // Per-hole tallies.
        private static readonly Dictionary<ulong, int> taken = new Dictionary<ulong, int>();  // ball hits taken
        private static readonly Dictionary<ulong, int> bolts = new Dictionary<ulong, int>();  // Lightning hits taken
        private static readonly Dictionary<ulong, int> ambushed = new Dictionary<ulong, int>();
        private static readonly Dictionary<ulong, int> gearHits = new Dictionary<ulong, int>();
        private static readonly Dictionary<ulong, int> ballHits = new Dictionary<ulong, int>();

        // ---- per-tick logic state ----
        private static float lastItemUse = -10f;
        private static float appetiteCheckAt = -1f;     // >=0: After Dark knockdown check pending

        public static Lie BallLie { get; private set; } = Lie.Unknown;   // where my ball last lay

        private static readonly Dictionary<ulong, int> lastSeenHits = new Dictionary<ulong, int>();
        private static readonly Dictionary<ulong, int> lastSeenBolts = new Dictionary<ulong, int>();
        private static readonly Dictionary<ulong, int> lastSeenAmbush = new Dictionary<ulong, int>();
        private static readonly Dictionary<ulong, int> lastSeenGear = new Dictionary<ulong, int>();
        private static float stormIdle;
        private static float nextTb;

        private static int beltUses;
        private static bool tempoArmed;
        private static float tempoDeadline;

        public static float BaseRunSpeed;
        private static int lastItemCount = -1;
        private static float lastPickup = -100f;
        private static float aloneTime, phantomAcc, gearAcc, zenStandAcc;
        private static float demoIdle;                  // no hits by me, reset by hits
        private static float stillTime;
        private static int lastKnockouts = -1;
        private static float holdTime;
        private static Vector3 lastPos; private static bool haveLastPos;
        private static float nearest = 999f;
        private static float nextCountCheck, nextGreenCheck, nextStandCheck, nextSlow, nextHits;
        private static bool greenCached, standCached;
        private static float nextHoldCheck; private static bool holdCached;

        /// <summary>
        /// FocusPct is a percentage, so 10 becomes 0.1.
        /// </summary>
        public static float Pct => Settings.Active.FocusPct / 100f;

        private static bool Is(string cls)
        {
            // Is needs the Enabled switch as well as the class. HasClass does not, so Storm
            // marking (which uses HasClass) still runs while Focus is off.
            return Enabled && HasClass(cls);
        }
        private static bool HasClass(string cls)
        {
            return Offers.ClassesMode && Buffs.MyClasses.Contains(cls);
        }

        private static void UpdateConcussion(PlayerInfo me)
        {
            if (concussPending <= 0f || Time.time - concussHitAt < 0.4f) return;
            PlayerMovement mv = me != null ? me.Movement : null;
            if (mv != null && (mv.IsKnockedOutOrRecovering || mv.DivingState != DivingState.None)) return;
            ConcussedUntil = Time.time + concussPending;
            concussPending = 0f;
        }

        /// <summary>Entries from the last `seconds` of events (pop-ups rise and fade, newest last).</summary>
        public static IEnumerable<Popup> RecentPopups(float seconds)
        {
            // Unscaled time keeps the fade running while game time is paused or slowed.
            return popups.Where(p => Time.unscaledTime - p.Time < seconds);
        }

        /// <summary>Show a player line (floating, fades out).</summary>
        public static void Say(string text, bool big = false, bool bad = false)
        {
            popups.Add(new Popup { Text = text, Time = Time.unscaledTime, Big = big, Bad = bad });
            // At most 8 popups are kept, and the oldest is dropped first.
            if (popups.Count > 8) popups.RemoveAt(0);
        }

        // ---- Focus ----

        public static int Level => (!Active) ? 0 : Math.Min(MaxLevel, Points / PointsPerLevel);
        public static bool HoleLive()
        {
            try
            {
                MatchState m = CourseManager.MatchState;
                if (m != MatchState.Preround && m != MatchState.Ongoing) return false;

                // Not after I hole out.
                PlayerGolfer g = Fx.Me != null ? Fx.Me.AsGolfer : null;
                return g == null || !g.IsMatchResolved;
            }
            catch { return false; }
        }
        public const int MaxLevels = 5;   // Focus levels

        /// <summary>The most Focus one hole can give, for a hole: ramps from 2 (hole 1) to 5
        /// (last hole) when "Focus grows during the round" is on; 5 every hole when off.</summary>
        public static int MaxLevelFor(int holeNumber, int holes, RuleSet r = null)
        {
            r = r ?? Settings.Active;
            if (!r.FocusGrowth || holes <= 1) return MaxLevels;
            // Example over 9 holes: hole 1 gives 2 + floor(0) = 2, hole 5 gives 2 + floor(1.5) =
            // 3, hole 9 gives 2 + floor(3) = 5. A course of one hole returns the full cap, which
            // also keeps (holes - 1) from being zero.
            return Mathf.Clamp(2 + Mathf.FloorToInt((holeNumber - 1) * 3f / (holes - 1)), 2, MaxLevels);
        }
        public static int MaxLevel { get; private set; } = MaxLevels;   // the active rule-set's cap
        public const int PointsPerLevel = 1;
        public static bool Active => Enabled && (Is("zen") || Is("storm"));

        // ---- live subscription: reacting when my ball comes to rest ----

        public static void Init()
        {
            // Each call adds another handler, so calling this twice would handle every ball change
            // twice. A failure only stops landing-based Focus.
            try { GolfBall.LocalPlayerBallIsStationaryChanged += OnBallStationaryChanged; }
            catch (Exception e) { Plugin.Log.LogWarning("[HoleBuffs] Couldn't watch your ball (Zen/Storm Focus won't fill): " + e.Message); }
        }

        public static void ResetCourse()
        {
            Points = 0;
            MiddlePath = 0;
            NoWindFlight = false;
            taken.Clear();
            bolts.Clear();
            ambushed.Clear();
            gearHits.Clear();
            ballHits.Clear();
            tbSeen.Clear();
            lastSeenHits.Clear(); lastSeenBolts.Clear(); lastSeenAmbush.Clear(); lastSeenGear.Clear();
            marks.Clear();
            Charges = Belly = 0;
            BrewArmed = false;
            popups.Clear();
        }

        public static void ResetHole(int holeIndex)
        {
            int before = Points;
            // Next hole: Focus is halved.
            Points = Points / 2;
            Stormrider.End("new hole");
            Streak = 0; FlightStreak = 0; PerfectFlight = false;
            BellyCharged = false;
            stormIdle = holdTime = stillTime = demoIdle = phantomAcc = aloneTime = gearAcc = zenStandAcc = 0f;
            Charges = Belly = 0;
            marks.Clear();
            taken.Clear(); bolts.Clear(); ambushed.Clear(); gearHits.Clear(); ballHits.Clear();   // per-hole tallies
            tempoArmed = false;
            lastItemCount = -1; lastPickup = -100f;
            strokeInFlight = false;
            haveLastPos = false;
            lastKnockouts = -1; appetiteCheckAt = -1f;
            BallLie = Lie.Unknown;
            MaxLevel = MaxLevelFor(holeIndex + 1, Offers.CourseHoles());
            Points = Math.Min(Points, MaxLevel);
            if (before > 0 && Active)
                Say("New hole: Focus halved (" + before + " to " + Points + ")");
            // Forced so the reset state is sent even when the compared values happen to match what
            // was last published.
            Publish(true);
        }

        /// <summary>Hot Streak (Storm): the flight a perfect shot makes is this streak deep -
        /// +10% power, -20% wind each.</summary>
        public static int Streak;
        public static int FlightStreak;   // in-flight copy; hits that land reset Streak, not this
        public static bool PerfectFlight;
        public static bool NoWindFlight;
        public static int MiddlePath;     // The Middle Path: +6% swing power a step, reset by a bad lie

        /// <summary>Gain Focus when the player deserves it.</summary>
        public static void Add(int pts, string why)
        {
            if (!Active || !HoleLive()) return;
            int cap = MaxLevel;
            // Once at the cap, gains are dropped without a popup. Otherwise the sum is clamped to
            // the cap.
            if (Points >= cap) return;
            int before = Level;
            Points = Math.Min(cap, Points + pts);
            Say("+" + pts + " Focus  ·  " + why);
            // "Focus full" shows only on the step that reaches the cap, not on later gains.
            if (Level >= MaxLevel && before < MaxLevel)
                Say("Focus full! Common cards +" + (Level * Settings.Active.FocusPct) + "%", big: true);
            Publish();
        }

        /// <summary>A way to lose Focus. Focus is never lost today, so this does nothing.</summary>
        public static void Lose(int pts, string why)
        {
        }

        /// <summary>Push counters to other clients whenever they change. force: re-send even if
        /// the displayed values match.</summary>
        private static void Publish(bool force = false)
        {
            // Only these five values are compared. NoWindFlight, BrewArmed, marks and the hit
            // tallies reach other players only through their own BuffSync.PublishLocal calls.
            if (!force && Level == publishedLevel && FlightStreak == publishedStreak && PerfectFlight == publishedPerfect
                && Belly == publishedBelly && Charges == publishedCharges) return;
            publishedLevel = Level;
            publishedStreak = FlightStreak;
            publishedPerfect = PerfectFlight;
            publishedBelly = Belly;
            publishedCharges = Charges;
            BuffSync.PublishLocal();
        }

        public static IEnumerable<string> SyncEntries()
        {
            int level = Level;
            if (level > 0) yield return SyncKey + ":" + level;
            if (FlightStreak > 0) yield return StreakKey + ":" + FlightStreak;
            if (PerfectFlight) yield return PerfectKey + ":1";
            if (NoWindFlight) yield return NoWindKey + ":1";
            if (Belly > 0)    yield return BellyKey + ":" + Belly;
            if (Charges > 0)  yield return ChargeKey + ":" + Charges;
            if (BrewArmed)    yield return BrewKey + ":1";
            if (Statuses.CubeShot) yield return Statuses.CubeKey + ":1";
            foreach (var e in Chaos.SyncEntries()) yield return e;
            // Per-hole tallies: the remote is asking about THIS hole.
            foreach (var kv in taken)   yield return HitPrefix + kv.Key + ":" + kv.Value;
            foreach (var kv in bolts)   yield return BoltPrefix + kv.Key + ":" + kv.Value;
            foreach (var kv in ambushed) yield return AmbushPrefix + kv.Key + ":" + kv.Value;
            foreach (var kv in gearHits) yield return GearPrefix + kv.Key + ":" + kv.Value;
            foreach (var kv in ballHits) yield return BallPrefix + kv.Key + ":" + kv.Value;
            if (ItemLegends.FreeShots > 0) yield return ItemLegends.FreeKey + ":" + ItemLegends.FreeShots;
            if (ItemLegends.Lunches > 0)   yield return ItemLegends.LunchKey + ":" + ItemLegends.Lunches;
            if (ItemLegends.PlatesEarned > 0) yield return ItemLegends.PlateKey + ":" + ItemLegends.PlatesEarned;
            if (ItemLegends.Trials > 0) yield return ItemLegends.TrialKey + ":" + ItemLegends.Trials;
            if (ItemLegends.BeltItems > 0) yield return ItemLegends.BeltKey + ":" + ItemLegends.BeltItems;
            foreach (var kv in marks)
                if (kv.Value >= Time.time) yield return MarkPrefix + kv.Key + ":1";
        }

        public static bool TryLocal(string key, out int value)
        {
            value = 0;
            if (key == SyncKey)   { value = Level; return true; }
            if (key == StreakKey) { value = FlightStreak; return true; }
            if (key == PerfectKey) { value = PerfectFlight ? 1 : 0; return true; }
            if (key == NoWindKey) { value = NoWindFlight ? 1 : 0; return true; }
            if (key == BellyKey)  { value = Belly; return true; }
            if (key == ChargeKey) { value = Charges; return true; }
            if (key == BrewKey)   { value = BrewArmed ? 1 : 0; return true; }
            if (key == Statuses.CubeKey) { value = Statuses.CubeShot ? 1 : 0; return true; }
            if (Chaos.TryLocal(key, out value)) return true;
            if (key == ItemLegends.FreeKey)   { value = ItemLegends.FreeShots; return true; }
            if (key == ItemLegends.LunchKey)  { value = ItemLegends.Lunches; return true; }
            if (key == ItemLegends.PlateKey)  { value = ItemLegends.PlatesEarned; return true; }
            if (key == ItemLegends.TrialKey)  { value = ItemLegends.Trials; return true; }
            if (key == ItemLegends.BeltKey)   { value = ItemLegends.BeltItems; return true; }
            ulong g;
            // Every per-player key is a two-character prefix followed by the decimal guid, so all
            // prefixes must stay exactly two characters. The "fx_" keys never parse as a number
            // here because Substring(2) starts with "_".
            if (key != null && key.Length > 2 && ulong.TryParse(key.Substring(2), out g))
            {
                string pre = key.Substring(0, 2);
                // Reports 1 only while the mark is unexpired.
                if (pre == MarkPrefix) { value = Marked(g) ? 1 : 0; return true; }
                var dict = pre == HitPrefix   ? taken
                         : pre == BoltPrefix  ? bolts
                         : pre == AmbushPrefix ? ambushed
                         : pre == GearPrefix  ? gearHits
                         : pre == BallPrefix  ? ballHits
                         : null;
                // A known prefix with an unseen guid still succeeds, with 0.
                if (dict != null) { dict.TryGetValue(g, out value); return true; }
            }
            return false;
        }

        public static bool BallLiesWell => BallLie == Lie.Fairway || BallLie == Lie.Green || BallLie == Lie.NearFairway;
        /// <summary>On the course fairway, or the wider rough band with Second Cut.</summary>
        public static bool BallOnFairway => BallLie == Lie.Fairway || BallLie == Lie.NearFairway;

        /// <summary>My own ball, or null.</summary>
        public static GolfBall MyBall()
        {
            PlayerInfo me = Fx.Me;
            PlayerGolfer g = me != null ? me.AsGolfer : null;
            return g != null ? g.OwnBall : null;
        }

        public static bool BallOnGreen(GolfBall ball)
        {
            try
            {
                // A ball resting against a boundary wall never counts as on the green, whatever
                // layer is below it.
                return ball != null && ball.IsGrounded && ball.GroundData.groundTerrainType != TerrainType.BoundaryWall
                    && IsGreen(ball.GroundData.terrainDominantGlobalLayer);
            }
            catch { return false; }
        }

        /// <summary>Where a ball lies: fairway, a green, or something else, read from its
        /// grounding state (terrainDominantGlobalLayer / groundTerrainType).</summary>
        static bool IsFairway(TerrainLayer l)
        {
            return l == TerrainLayer.Fairway || l == TerrainLayer.FairwayYardage || l == TerrainLayer.FairwayLush;
        }
        static bool IsGreen(TerrainLayer l)
        {
            return l == TerrainLayer.Green || l == TerrainLayer.GreenOld || l == TerrainLayer.GreenLush;
        }
        static bool IsRough(TerrainLayer l)
        {
            return l == TerrainLayer.Rough || l == TerrainLayer.RoughLush || l == TerrainLayer.RoughOld;
        }

        public static Lie LieOf(GolfBall ball)
        {
            try
            {
                if (ball == null || !ball.IsGrounded) return Lie.Unknown;
                BallGroundData gd = ball.GroundData;
                if (gd.groundTerrainType == TerrainType.BoundaryWall) return Lie.Other;
                TerrainLayer l = gd.terrainDominantGlobalLayer;
                if (IsFairway(l)) return Lie.Fairway;
                if (IsGreen(l)) return Lie.Green;
                // Second Cut: a lie in the roughs close to a real fairway still counts as
                // fairway-ish.
                if (IsRough(l) && Buffs.Has("z_secondcut") && NearFairway(ball.transform.position, Buffs.Mult("z_secondcut")))
                    return Lie.NearFairway;
                return Lie.Other;
            }
            catch { return Lie.Unknown; }
        }

        /// <summary>True when the ground within `radius` metres is actual fairway: sampled at eight
        /// points on each of two rings (half radius and full radius) around the position.</summary>
        private static bool NearFairway(UnityEngine.Vector3 pos, float radius)
        {
            if (radius <= 0f) return false;
            // Sixteen samples, eight 45 degrees apart on each ring. Example: radius 4 checks rings
            // at 2 m and 4 m. A zero or negative radius never matches.
            foreach (float k in new float[] { 0.5f, 1f })
                for (int i = 0; i < 8; i++)   // eight points round, two rings
                {
                    float a = i * Mathf.PI / 4f;
                    if (IsFairway(TerrainManager.GetDominantGlobalLayerAtPoint(
                        pos + new UnityEngine.Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (radius * k))))
                        return true;
                }
            return false;
        }

        /// <summary>True when a player is standing on actual fairway (sampled at their feet).</summary>
        public static bool StandingOnFairway(PlayerInfo p, bool greenToo = false)
        {
            // greenToo: count a green as well.
            try
            {
                if (p == null) return false;
                TerrainLayer l = TerrainManager.GetDominantGlobalLayerAtPoint(Fx.Pos(p));
                return IsFairway(l) || (greenToo && IsGreen(l));
            }
            catch { return false; }
        }

        /// <summary>At the tee (before the hole starts or with no strokes yet), or standing on a green.</summary>
        private static bool AtTeeOrGreen(PlayerInfo me)
        {
            try
            {
                if (CourseManager.MatchState == MatchState.Preround) return true;
                // No strokes yet counts as the tee. If the state can't be read, the green check
                // decides.
                if (CourseManager.GetLocalPlayerState().matchStrokes == 0) return true;
            }
            catch { }
            return OnGreenCached(me);
        }

        private static bool OnGreenCached(PlayerInfo me)
        {
            // The terrain lookup runs at most twice a second of unscaled time, and the cached
            // answer is returned in between.
            if (Time.unscaledTime >= nextGreenCheck)
            {
                nextGreenCheck = Time.unscaledTime + 0.5f;
                try { greenCached = me != null && IsGreen(TerrainManager.GetDominantGlobalLayerAtPoint(Fx.Pos(me))); }
                catch { greenCached = false; }
            }
            return greenCached;
        }

        private static bool StandingOnFairwayCached(PlayerInfo me)
        {
            if (Time.unscaledTime >= nextStandCheck)
            {
                nextStandCheck = Time.unscaledTime + 0.5f;
                standCached = StandingOnFairway(me, true);
            }
            return standCached;
        }

        /// <summary>My own ball was hit: records the stroke and applies the on-hit cards.</summary>
        public static void OnOwnBallHit(GolfBall ball, float charge, bool putt)
        {
            if (ball == null) return;
            // A perfect swing is a charge within 0.001 of full.
            bool perfect = Mathf.Abs(charge - 1f) < 0.001f;

            strokeInFlight = true;
            strokeStart = ball.transform.position;
            strokeFromGreen = LieOf(ball) == Lie.Green;
            // Any stroke from the green counts as a putt, whatever club was used.
            strokeWasPutt = putt || strokeFromGreen;   // on the green is a putt
            // A landing only counts if the respawn stamp is unchanged when the ball stops. A
            // differing stamp means the ball was reset, not played.
            strokeRespawnStamp = ball.LastRespawnTimestamp;   // lets landing code tell a respawn from a land

            // Hot Streak: each flight holds what it walked in with.
            if (Buffs.Has("s_hotstreak"))
            {
                // FlightStreak takes the streak from before this shot, and Streak then grows (max
                // 5) on a perfect shot or drops to 0. Example: after two perfect shots the third
                // flies at x2, +20% power and -40% wind. A putt zeroes only the flight copy.
                if (strokeWasPutt) FlightStreak = 0;
                else { FlightStreak = Streak; Streak = perfect ? Math.Min(5, Streak + 1) : 0;
                       if (FlightStreak > 0) Say("Hot Streak x" + FlightStreak + ": +" + (10 * FlightStreak) + "% power, -" + (20 * FlightStreak) + "% wind"); }
                Publish();
            }

            if (Is("storm") && !strokeWasPutt && perfect) Add(1, "perfect shot");

            // Lap Time tempo window: a shot taken in time earns a speed boost, once.
            if (tempoArmed) { tempoArmed = false;
                PlayerInfo meTempo = Fx.Me;
                if (Time.time <= tempoDeadline && Buffs.Has("g_laptime") && meTempo != null && meTempo.Movement != null)
                { SpeedBoost.GiveDirect(meTempo.Movement, 3.0f); Say("Lap Time: on tempo!"); } }

            // Thunderclap: a strong hit that is not a putt builds a charge.
            if (Buffs.Has("s_thunderclap") && !strokeWasPutt && charge >= 0.9f && Charges < ChargeCap)
            {
                Charges = Charges + 1;
                Say("Thunderclap: charge " + Charges + "/" + ChargeCap);
                Publish();
            }

            PerfectFlight = perfect && !strokeWasPutt;
            // BallLie still holds the lie the ball was struck from, because it only updates when a
            // ball comes to rest.
            NoWindFlight = PerfectFlight && Buffs.Has("c_tourpro") && BallOnFairway;
            if (NoWindFlight) Say("Tour Pro: no wind on this one");

            // Trial of Thunder (Item): a perfect flight sometimes earns a trial.
            if (PerfectFlight && Buffs.Has("s_trial") && UnityEngine.Random.value < 0.25f)
            { ItemLegends.Trials++; Say("Trial of Thunder!"); }
            Publish();
            BuffSync.PublishLocal();
            // Uses the distance from the last slow readout, up to 0.25 s old. It is 999 when
            // nobody else is present.
            if (Buffs.Has("p_lonewolf") && nearest >= 20f) { Fx.Vanish(8f); Say("Lone Wolf: you vanish"); }
        }

        public static float StreakPower => Buffs.Has("s_hotstreak") ? 1f + 0.1f * Streak : 1f;

        private static void OnBallStationaryChanged()
        {
            try
            {
                GolfBall ball = MyBall();
                // The event fires on both transitions. Only coming to rest counts, and the lie is
                // refreshed even when no stroke of mine is in flight.
                if (ball == null || !ball.IsStationary) return;
                Lie lie = LieOf(ball);
                // Unknown (airborne or unreadable) keeps the last confirmed lie.
                if (lie != Lie.Unknown) BallLie = lie;
                if (!strokeInFlight) return;
                // Cleared before any other check, so one stroke produces at most one landing.
                strokeInFlight = false;
                // The flag is cleared before this check, so a respawn uses up the stroke: no
                // landing cards fire for it, but tempo is still armed from the new spot.
                if (ball.LastRespawnTimestamp != strokeRespawnStamp) { ArmTempo(ball); return; }   // a respawn, not a landing

                // Only horizontal travel counts, so a drop or climb adds nothing to the 8 m
                // checks.
                Vector3 travel = ball.transform.position - strokeStart; travel.y = 0f;
                Vector3 landed = ball.transform.position;
                ArmTempo(ball);

                if (Is("phantom") && !strokeWasPutt && travel.magnitude >= 8f && NearestTo(landed, Fx.Me) >= 15f)
                    Add(1, "quiet landing");

                // Storm: players near where my ball lands are marked.
                if (HasClass("storm"))
                    foreach (var p in Fx.Players())
                        if (p != Fx.Me && Vector3.Distance(Fx.Pos(p), landed) <= 5f) Mark(p);

                // The Middle Path: each good lie is a step up, anything else resets it.
                if (Buffs.Has("z_middlepath") && !strokeWasPutt)
                {
                    bool good = lie == Lie.Fairway || lie == Lie.NearFairway || lie == Lie.Green;
                    int was = MiddlePath;
                    // The step caps at 3, which is +18% swing power. Putts neither build nor reset
                    // it.
                    MiddlePath = good ? Math.Min(3, MiddlePath + 1) : 0;
                    if (MiddlePath != was)
                        Say(good ? "The Middle Path: +" + (6 * MiddlePath) + "% swing power" : "The Middle Path: reset", bad: !good);
                }

                int pin = Buffs.Stacks("c_pinseeker");
                // Fires only when the stroke reaches the green from off it. The radius is 9 m plus
                // the stack count, so two stacks give 11 m.
                if (pin > 0 && lie == Lie.Green && !strokeFromGreen)
                    Fx.LocalBlast(ball.transform.position, 9f + pin, true, "pinseeker", 8f);

                if (!Is("zen")) return;
                if ((lie == Lie.Fairway || lie == Lie.NearFairway) && travel.magnitude >= 8f)
                    Add(1, lie == Lie.NearFairway ? "close enough to the fairway" : "on the fairway");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[HoleBuffs] Ball check: " + e.Message); }
        }

        public static void OnItemUsed(ItemType item, bool freeItem = false)
        {
            // The same use can arrive twice, so uses closer than 0.4 s apart are ignored. That
            // covers every card below as well.
            if (Time.time - lastItemUse < 0.4f) return; // same use reported more than once
            lastItemUse = Time.time;
            holdTime = 0f;

            if (item != ItemType.GolfCart) Stormrider.End("used an item");

            if (item == ItemType.Coffee && Buffs.Has("d_blastbrew") && BrewArmed == false)
            {
                BrewArmed = true;
                Say("Loaded Brew: your next hit is loaded");
                BuffSync.PublishLocal();
            }

            // Needs an item used within 5 s of a pickup. Clearing lastPickup makes one pickup earn
            // at most one plate.
            if (freeItem == false && Buffs.Has("a_cleanplate") && Time.time - lastPickup <= 5f)
            {
                lastPickup = -100f;
                ItemLegends.PlatesEarned += 1;
                BuffSync.PublishLocal();
                Say("Clean Plate Club: your next item box gives 2 items");
            }

            PlayerInfo me = Fx.Me;
            PlayerMovement mv = me != null ? me.Movement : null;
            // A null Movement is allowed and only skips the speed cards below.
            if (me == null) return;

            int picnic = Buffs.Stacks("c_picnic");
            if (picnic > 0 && mv != null && MeOnShortGrass) SpeedBoost.GiveDirect(mv, 2f + picnic);

            int midnight = Buffs.Stacks("c_midnight");
            if (midnight > 0 && Alone && item != ItemType.Smoke)
                Fx.Vanish(2f + midnight);

            int photoFinish = Buffs.Stacks("a_photofinish");
            if (photoFinish > 0 && item == ItemType.FlashCamera && mv != null)
                SpeedBoost.GiveDirect(mv, 1f + photoFinish);

            // Gadget Belt: every third non-free use earns a gadget.
            if (Buffs.Has("a_belt") && !freeItem && HoleLive()) { beltUses++;
                if (beltUses >= 3) { beltUses = 0; ItemLegends.BeltItems++; BuffSync.PublishLocal();
                    Say("Gadget Belt: a new gadget!"); } }

            // Thunder Belly: your next swing is charged
            if (Buffs.Has("c_thunderbelly") && BellyCharged == false)
            { BellyCharged = true; Say("Thunder Belly: next swing charged"); }
        }

        public static void OnSpeedBoost()
        {
        }

        public static void OnKnockedOut()
        {
            appetiteCheckAt = -1f;   // a knockdown cancels a pending After Dark check
        }

        private static void KeepWolf(PlayerInfo me)
        {
            // At most one activation attempt per second, and none while already invisible.
            if (me.IsSmokeBombInvisibilityActive || Time.time < nextWolfTry) return;
            nextWolfTry = Time.time + 1f;
            try
            {
                // Cleared in finally so an exception from the activation can't leave the flag set.
                Fx.ActivatingBonusSmoke = true;
                me.LocalPlayerActivateSmokeBomb(Fx.BonusId(me, ItemType.Smoke));
                if (wolfOn == false) { wolfOn = true; wolfStarted = Time.time; Say("Lone Wolf: you vanish"); }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[HoleBuffs] Lone Wolf: " + e.Message); }
            finally { Fx.ActivatingBonusSmoke = false; }
        }

        private static void EndWolf(PlayerInfo me)
        {
            wolfOn = false;
            try
            {
                // Only end a vanish the wolf started itself (the last real Smokebomb is older than
                // the wolf), never a real Smokebomb you've used yourself.
                if (me != null && me.IsSmokeBombInvisibilityActive && Fx.LastRealSmoke < wolfStarted)
                    me.LocalPlayerCancelSmokeBombInvisibility();
            }
            catch { }
        }

        private static float nextWolfTry;
        private static bool wolfOn;
        private static float wolfStarted;

        private static void ArmTempo(GolfBall ball)
        {
            tempoArmed = false;
            PlayerInfo me = Fx.Me;
            if (Buffs.Has("g_laptime") == false || me == null || ball == null || HoleLive() == false) return;
            Vector3 d = ball.transform.position - Fx.Pos(me); d.y = 0f;
            float spd = 6.0f;
            try { spd = Mathf.Max(3.0f, GameManager.PlayerMovementSettings.DefaultMoveSpeed); } catch { }
            // Deadline is 6 s plus the walk time to the ball at run speed, which is at least 3 m/s
            // and 6 m/s if the setting can't be read. Example: 30 m at 6 m/s gives 6 + 5 = 11 s.
            float travel = 6.0f + d.magnitude / spd;
            tempoDeadline = Time.time + travel;
            tempoArmed = true;
            Say("Tempo: shoot within " + Mathf.CeilToInt(travel) + "s");
        }

        private static bool Marked(ulong g)
        {
            float until;
            return marks.TryGetValue(g, out until) && until >= Time.time;
        }

        private static void Mark(PlayerInfo p)
        {
            if (!HasClass("storm") || !HoleLive() || p == null || p.PlayerId == null) return;
            ulong g = p.PlayerId.Guid;
            bool fresh = Marked(g) == false;
            // A mark lasts 15 s (the MarkSeconds value), and re-marking refreshes it. The popup
            // and the publish fire only when the player was not already marked.
            marks[g] = Time.time + MarkSeconds;
            stormIdle = 0f;
            if (fresh) { Say("Marked: your lightning hits them twice as hard"); BuffSync.PublishLocal(); }
        }

        /// <summary>Has `storm` marked `victim`? The local marks for me, the synced counter for
        /// remotes.</summary>
        public static bool IsMarkedBy(PlayerInfo storm, PlayerInfo victim)
        {
            if (storm == null || victim == null || storm.PlayerId == null || victim.PlayerId == null) return false;
            return Fx.IsMe(storm) ? Marked(victim.PlayerId.Guid)
                                  : BuffSync.Raw(storm.PlayerId.Guid, MarkPrefix + victim.PlayerId.Guid) > 0;
        }

        /// <summary>Another player's ball struck me.</summary>
        public static void RecordBallHitOnMe(PlayerInfo attacker)
        {
            PlayerInfo me = Fx.Me;
            if (attacker == null || me == null || attacker == me || attacker.PlayerId == null) return;
            if (!Fx.Ready("balllog", attacker, me, 1.0f)) return;   // one hit can be reported more than once
            ulong g = attacker.PlayerId.Guid;
            int c; ballHits.TryGetValue(g, out c);
            ballHits[g] = c + 1;
            BuffSync.PublishLocal();
        }

        /// <summary>Thunderball (Common, host): every player that a Stormball holder's ball struck
        /// is struck by lightning, once per new hit seen in the synced ball-hit counters,
        /// debounced per pair.</summary>
        private static readonly Dictionary<string, int> tbSeen = new Dictionary<string, int>();   // "victim/owner" -> hits last seen
        private static void HostThunderball()
        {
            if (Time.unscaledTime < nextTb) return;
            nextTb = Time.unscaledTime + 0.25f;
            // A snapshot, taken once, so the pair loops below see one fixed player list.
            List<PlayerInfo> ps = Fx.Players().Where(p => p != null && p.PlayerId != null).ToList();
            foreach (var owner in ps)
            {
                int stacks = BuffSync.StacksFor(owner, "c_stormball");
                if (stacks <= 0) continue;
                ulong gOwner = owner.PlayerId.Guid;
                foreach (var victim in ps)
                {
                    if (victim == owner) continue;
                    ulong gVictim = victim.PlayerId.Guid;
                    int now = BuffSync.Raw(gVictim, BallPrefix + gOwner);
                    string k = gVictim + "/" + gOwner;
                    int prev;
                    bool seen = tbSeen.TryGetValue(k, out prev);
                    // The baseline moves on every pass, even when the debounce below blocks the
                    // strike. Hits seen during the cooldown are dropped, not queued, and a pair
                    // seen for the first time only sets the baseline.
                    tbSeen[k] = now;                                    // baseline is always current
                    if (!seen || now <= prev) continue;                 // first sight, or nothing new
                    // The debounce shrinks with each Stormball stack, down to 4s.
                    if (Fx.Ready("thunderball", owner, victim, Mathf.Max(4f, 12f - 2f * stacks)))
                        Fx.StrikePlayer(victim, owner);
                }
            }
        }

        private static bool IsLightning(ItemType t)
        {
            return t == ItemType.Thunderstorm;
        }

        public static void RecordHitOnMe(PlayerInfo attacker, ItemType item, bool ballOrItem)
        {
            PlayerInfo me = Fx.Me;
            if (attacker == null || me == null || attacker == me || attacker.PlayerId == null) return;
            ulong g = attacker.PlayerId.Guid;
            bool record = false;
            // Each kind has its own Fx.Ready key, so one event can count as a ball/item hit, a
            // Lightning hit and an ambush all at once.
            if (ballOrItem && Fx.Ready("hitlog", attacker, me, 2.0f))
            { int c; taken.TryGetValue(g, out c); taken[g] = c + 1; record = true; }
            if (IsLightning(item) && Fx.Ready("boltlog", attacker, me, 2.0f))
            { int c; bolts.TryGetValue(g, out c); bolts[g] = c + 1; record = true; }
            // Hit from behind (dot < -0.35) or by an invisible attacker
            bool behind = false;
            // If the facing test throws, the hit is treated as not from behind.
            try { behind = attacker.IsSmokeBombInvisibilityActive || Behind(me, attacker); } catch { }
            if (behind && Fx.Ready("ambushlog", attacker, me, 2.0f))
            { int c; ambushed.TryGetValue(g, out c); ambushed[g] = c + 1; record = true; }
            if (record) BuffSync.PublishLocal();
            try { Statuses.FromHit(attacker, item, ballOrItem, IsLightning(item), behind); } catch { }
            // Concussion: a hit from a carrier queues the window (see UpdateConcussion).
            int conc = ballOrItem ? BuffSync.StacksFor(attacker, "d_concuss") : 0;
            if (conc > 0)
            {
                // The pending seconds equal the attacker's Concussion stack count. A second hit
                // keeps the larger value instead of adding. ConcussedMult always takes the latest
                // attacker's value.
                concussPending = Mathf.Max(concussPending, conc);
                concussHitAt = Time.time;
                ConcussedMult = BuffSync.MultFor(attacker, "d_concuss");
            }
        }

        /// <summary>A car/kart struck me.</summary>
        public static void RecordGearHitOnMe(PlayerInfo attacker)
        {
            PlayerInfo me = Fx.Me;
            if (attacker == null || me == null || attacker == me || attacker.PlayerId == null) return;
            if (!Fx.Ready("gearlog", attacker, me, 2.0f)) return;
            ulong g = attacker.PlayerId.Guid;
            int c; gearHits.TryGetValue(g, out c);
            gearHits[g] = c + 1;
            BuffSync.PublishLocal();
        }

        /// <summary>Was `victim` facing away when `attacker` landed the hit? Public wrapper so
        /// other cards can reuse the exact same test.</summary>
        public static bool IsBehind(PlayerInfo victim, PlayerInfo attacker)
        {
            return Behind(victim, attacker);
        }

        private static bool Behind(PlayerInfo victim, PlayerInfo attacker)
        {
            Vector3 f = victim.transform.forward; f.y = 0f;
            Vector3 d = Fx.Pos(attacker) - Fx.Pos(victim); d.y = 0f;
            // A flat facing vector, or an attacker within 0.2 m (0.2 squared is 0.04), has no
            // usable direction and counts as not behind.
            if (f.sqrMagnitude < 0.0001f || d.sqrMagnitude < 0.04f) return false;
            // A dot below -0.35 means the attacker stands more than about 110 degrees from the
            // direction the victim faces.
            return Vector3.Dot(f.normalized, d.normalized) < -0.35f;
        }

        private static void CheckHitsByMe()
        {
            PlayerInfo me = Fx.Me;
            if (me == null || me.PlayerId == null) return;
            ulong myg = me.PlayerId.Guid;
            string mineB = HitPrefix + myg, mineL = BoltPrefix + myg;
            string mineA = AmbushPrefix + myg, mineC = GearPrefix + myg;
            int dealB = 0, dealL = 0;

            foreach (var p in Fx.Players())
            {
                if (p == me || p.PlayerId == null) continue;
                ulong g = p.PlayerId.Guid;
                int b = Diff(lastSeenHits, g, BuffSync.Raw(g, mineB));
                int lt = Diff(lastSeenBolts, g, BuffSync.Raw(g, mineL));
                int am = Diff(lastSeenAmbush, g, BuffSync.Raw(g, mineA));
                int ge = Diff(lastSeenGear, g, BuffSync.Raw(g, mineC));
                dealB += b; dealL += lt;
                // Each Lightning hit gives Storm Focus and then spends the mark on that player. A
                // plain ball hit with no Lightning hit in the same check marks them instead.
                if (lt > 0)
                {
                    // The "marked" reason is read before the mark is removed below, so every bolt
                    // in this batch reports it.
                    for (int i = 0; i < lt; i++) if (Is("storm")) Add(1, Marked(g) ? "struck a marked player" : "lightning hit");
                    if (Marked(g)) { marks.Remove(g); BuffSync.PublishLocal(); }
                }
                else if (b > 0) Mark(p);
                if (am > 0 && Buffs.Has("p_witness")) Fx.Vanish(2f);
                for (int i = 0; i < ge; i++) if (Is("gear")) Add(1, "ran them down");
            }

            for (int i = 0; i < dealB; i++)
                if (Is("demo")) { Add(1, "hit a player"); demoIdle = 0f; }

            // Hit and Run
            int hitrun = Buffs.Stacks("c_hitrun");
            if (dealB > 0 && hitrun > 0 && me.Movement != null)
                SpeedBoost.GiveDirect(me.Movement, 2f + hitrun);

            // A Lightning hit spends the Thunderclap charges
            if (dealL > 0 && Charges > 0) { Charges = 0; Publish(); }

            // Silent Strike: hitting from vanish stretches your vanish
            int silent = Buffs.Stacks("c_silentstrike");
            if (dealL > 0 && silent > 0 && me.IsSmokeBombInvisibilityActive)
                Fx.Vanish(1f + silent);

            if (dealB > 0 && BrewArmed) { BrewArmed = false; BuffSync.PublishLocal(); }

            // Knockouts
            try
            {
                int k = CourseManager.GetLocalPlayerState().matchKnockouts;
                // -1 means no baseline yet, so the first reading never grants knockout Focus.
                if (lastKnockouts >= 0 && k > lastKnockouts && Is("demo"))
                {
                    for (int i = lastKnockouts; i < k; i++) Add(1, "knockout");
                    demoIdle = 0f;
                }
                lastKnockouts = k;
            }
            catch { }
        }

        /// <summary>Positive change in a synced counter since the last check (0 on a fresh baseline,
        /// so nothing fires when a client joins mid-game).</summary>
        private static int Diff(Dictionary<ulong, int> seen, ulong g, int now)
        {
            int prev;
            // A first sighting only sets the baseline and returns 0. A counter that went down
            // re-baselines without firing. Example: last seen 2, now 5, returns 3.
            int d = seen.TryGetValue(g, out prev) && now > prev ? now - prev : 0;
            seen[g] = now;
            return d;
        }

        public static void Tick()
        {
            if (Settings.IsHost)
                try { ItemLegends.HostTick(); } catch (Exception e) { Plugin.Log.LogWarning("[HoleBuffs] Item legendaries (host): " + e.Message); }
            try { ItemLegends.LocalTick(); } catch { }
            try { UpdateConcussion(Fx.Me); } catch { }
            if (Settings.IsHost)
                try { HostThunderball(); } catch (Exception e) { Plugin.Log.LogWarning("[HoleBuffs] Thunderball: " + e.Message); }

            PlayerInfo me = Fx.Me;
            // With no local player, the wolf is treated as off.
            if (me == null) { wolfOn = false; return; }
            bool live = HoleLive();
            // Accumulators use scaled frame time, while the polling gates below use unscaled time.
            float dt = Time.deltaTime;

            // ---- slow readouts ----
            if (Time.unscaledTime >= nextSlow)
            {
                nextSlow = Time.unscaledTime + 0.25f;
                Lie now = LieOf(MyBall());
                if (now != Lie.Unknown) BallLie = now;   // keep the previous confirmed lie if unreadable
                nearest = NearestOther(me);
            }

            // ---- hits I dealt, read from the other players' synced counters ----
            if (Time.unscaledTime >= nextHits)
            {
                nextHits = Time.unscaledTime + 0.5f;
                CheckHitsByMe();
            }

            // ---- catch the moment an item enters my inventory ----
            if (Time.unscaledTime >= nextCountCheck)
            {
                nextCountCheck = Time.unscaledTime + 0.25f;
                int count = ItemCount(me);
                // Only a rise in the count is a pickup. The first read after a reset (-1) only
                // sets the baseline, and the ignore window and the cart race suppress pickups.
                if (lastItemCount >= 0 && count > lastItemCount && live && Time.time >= ItemLegends.IgnorePickupsUntil
                    && Minigames.LocalCartRace == false)
                {
                    lastPickup = Time.time;
                    Minigames.OnItemBoxPickup();
                    if (Is("appetite")) Add(1, "grabbed an item");
                    if (Buffs.Has("a_gravy") && me.Movement != null) SpeedBoost.GiveDirect(me.Movement, Buffs.Mult("a_gravy"));
                }
                lastItemCount = count;
            }

            // ---- time alone ----
            bool alone = nearest >= 15f;
            // Leaving solitude also clears the Phantom accumulator.
            if (live && alone) aloneTime += dt; else { aloneTime = 0f; phantomAcc = 0f; }

            if (live)
            {
                // Lap Time tempo window expired -> cancelled
                if (tempoArmed && Time.time > tempoDeadline + TempoGrace) tempoArmed = false;   // must be shot by the expected time +15s

                // Storm marks: expired ones are dropped and the others told
                if (HasClass("storm") && marks.Count > 0)
                {
                    // Expired marks are pruned and published so other players stop seeing them.
                    // MarkCount and Marked already ignore expired entries in the meantime.
                    if (marks.Any(kv => kv.Value < Time.time))
                    {
                        foreach (ulong g in marks.Where(kv => kv.Value < Time.time).Select(kv => kv.Key).ToList()) marks.Remove(g);
                        BuffSync.PublishLocal();
                    }
                }

                // Zen class: 8s standing with your feet on the short grass
                if (Is("zen"))
                {
                    if (StandingOnFairwayCached(me))
                    {
                        zenStandAcc += dt;
                        while (zenStandAcc >= 8f) { zenStandAcc -= 8f; Add(1, "8s on the short grass"); }
                    }
                    else zenStandAcc = 0f;
                }
            }

            lastPos = Fx.Pos(me); haveLastPos = true;
        }

        private static int ItemCount(PlayerInfo me)
        {
            int n = 0;
            try
            {
                PlayerInventory inv = me.Inventory;
                if (inv != null) foreach (var slot in inv.slots) if (slot.itemType != ItemType.None) n++;
            }
            catch { }
            return n;
        }

        // ---------------- UI ----------------

        /// <summary>Line for the cards panel: Lap Time tempo countdown, Storm marks, Thunderclap
        /// charges and The Middle Path.</summary>
        public static string Status()
        {
            if (!Offers.ClassesMode || Minigames.Active) return null;
            List<string> parts = new List<string>();
            if (Buffs.Has("g_laptime") && tempoArmed)
            {
                float left = tempoDeadline - Time.time;
                // Turns red once the deadline passes, while the grace period is still open.
                parts.Add(left > 0f ? "Tempo " + Mathf.CeilToInt(left) + "s" : "<color=#E05A4A>Tempo: shoot!</color>");
            }

            if (HasClass("storm"))
            {
                int marked = MarkCount;
                if (marked > 0) parts.Add("Marked " + marked);
            }
            if (Buffs.Has("s_thunderclap")) parts.Add("Charges " + Charges + "/" + ChargeCap);
            if (Buffs.Has("z_middlepath") && MiddlePath > 0) parts.Add("Middle Path +" + (6 * MiddlePath) + "%");
            return parts.Count == 0 ? null : string.Join("  ·  ", parts.ToArray());
        }

        private static float NearestTo(Vector3 point, PlayerInfo except)
        {
            float best = 999f;
            foreach (var p in Fx.Players())
            {
                if (p == except) continue;
                // Spectators are skipped. With nobody left the result stays 999, so "alone" is
                // true.
                try { if (p.AsSpectator != null && p.AsSpectator.IsSpectating) continue; } catch { }
                best = Mathf.Min(best, Vector3.Distance(Fx.Pos(p), point));
            }
            return best;
        }

        public static bool Alone => nearest >= 15f;
        public static bool MeOnShortGrass => Fx.Me != null && StandingOnFairwayCached(Fx.Me);
        public static bool MeHoldingItem
        {
            get
            {
                // The slot scan runs at most four times a second of unscaled time.
                if (Time.unscaledTime >= nextHoldCheck) { nextHoldCheck = Time.unscaledTime + 0.25f; holdCached = Fx.Me != null && HoldingItem(Fx.Me); }
                return holdCached;
            }
        }

        private static bool HoldingItem(PlayerInfo me)
        {
            try
            {
                PlayerInventory inv = me.Inventory;
                if (inv == null) return false;
                foreach (var slot in inv.slots) if (slot.itemType != ItemType.None) return true;
            }
            catch { }
            return false;
        }

        private static bool MovingFast(PlayerInfo me, float speed)
        {
            if (Local.InCart(me) || me.IsSmokeBombInvisibilityActive) return true;
            PlayerMovement m = me.Movement;
            if (m != null && m.SpeedBoostRemainingTime > 0f) return true;
            // A BaseRunSpeed of 0.1 or less means it is not known, and only the cart, vanish and
            // boost checks apply. Otherwise the speed must beat it by 10%.
            return BaseRunSpeed > 0.1f && speed > BaseRunSpeed * 1.1f;
        }

        private static float NearestOther(PlayerInfo me)
        {
            Vector3 my = Fx.Pos(me);
            float best = 999f;
            foreach (var p in Fx.Players())
            {
                if (p == me) continue;
                try { if (p.AsSpectator != null && p.AsSpectator.IsSpectating) continue; } catch { }
                best = Mathf.Min(best, Vector3.Distance(Fx.Pos(p), my));
            }
            return best;
        }
    }
}
