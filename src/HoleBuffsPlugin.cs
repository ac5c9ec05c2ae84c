/*
 * Runs a picker state machine that opens class picks, card offers and an intro over a course's
 * holes, driven by match-state events, a half-second watchdog and a per-frame pick timer.
 * OnMatchStateChanged and GrantFreeOffer queue openers through Enqueue. ShowNext opens them one at
 * a time once the current screen closes. Update and OnGUI read keyboard, pad and mouse input, and
 * both route choices through Choose. When every picker is closed, the timer publishes that the
 * local picks are done and the HUD shows how many players are still picking. A Harmony postfix
 * appends coloured class tags to scoreboard names.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace HoleBuffs
{
    [BepInPlugin("com.yourname.holebuffs", "HoleBuffs", "0.48.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Log and Instance are set in Awake, so static members such as GrantFreeOffer and the
        /// scoreboard patch can reach the single plug-in object.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;

        /// <summary>
        /// Bound in Awake and read every Update; when false, an open screen leaves the cursor as
        /// the game set it.
        /// </summary>
        internal static ConfigEntry<bool> ShowCursor;

        /// <summary>
        /// Which picker is on screen; None means no picker. It is static so the static
        /// AnyScreenOpen and AnyPickOpen properties can read it.
        /// </summary>
        private enum PickScreen { None, FocusIntro, ClassPick, Cards }
        private static PickScreen screen = PickScreen.None;
        /// <summary>
        /// Holds the classes on offer only while screen is ClassPick; OpenOffer, ShowNext and
        /// CloseAll null it.
        /// </summary>
        private List<ClassDef> classChoices;
        private bool classIntro;
        private Offer offer;
        /// <summary>
        /// selected is the highlighted option index; picksLeft is how many more cards the current
        /// offer allows.
        /// </summary>
        private int selected, picksLeft;
        /// <summary>
        /// Mouse position from the previous OnGUI event, used to tell a real mouse move from a
        /// stationary cursor.
        /// </summary>
        private Vector2 lastMouse;

        /// <summary>
        /// Update uses this to decide whether to unlock and show the cursor.
        /// </summary>
        public static bool AnyScreenOpen
        {
            get { return screen != PickScreen.None || SettingsScreen.IsOpen || BuffsScreen.IsOpen || Minigames.LauncherOpen || Tuner.IsOpen; }
        }
        /// <summary>
        /// Wrapped openers waiting for the current screen to close; ShowNext runs them in order,
        /// one per call.
        /// </summary>
        private static readonly Queue<Action> queue = new Queue<Action>();
        /// <summary>
        /// Makes sure the cursor state is saved only once per stretch of open screens, so
        /// RestoreCursor puts back the game's own values and not the unlocked ones.
        /// </summary>
        private bool cursorSaved;

        private bool savedVisible;
        private CursorLockMode savedLock;
        private static bool courseActive;
        /// <summary>
        /// Incremented by every StartCourse; introShownForCourse is compared with it so the intro
        /// opens at most once per course.
        /// </summary>
        private static int courseSerial;
        private static bool holesLogged;
        private static int introShownForCourse = -1;
        private static bool introPending;
        /// <summary>
        /// Next unscaled time at which Watchdog may run; this limits it to twice a second.
        /// </summary>
        private static float nextWatch;
        /// <summary>
        /// Last hole index the watchdog saw; a smaller index later on is taken as a new course.
        /// </summary>
        private static int lastHole;
        /// <summary>
        /// Unscaled time at which the open picker auto-picks; -1 means no timer is running.
        /// </summary>
        private static float pickDeadline = -1f;
        /// <summary>
        /// Hole number the current round of picks belongs to; it is published as done only after
        /// every queued picker has closed.
        /// </summary>
        private static int pendingPickHole;
        /// <summary>
        /// After publishing, the hole whose waiting text the HUD shows; 0 means none.
        /// </summary>
        private static int waitingForHole;
        private static float nextWaitCheck;
        private static int othersPicking;
        /// <summary>
        /// Returns -1 with no timer, otherwise the seconds remaining, clamped at 0.
        /// </summary>
        public static float PickSecondsLeft
        {
            get { return pickDeadline < 0f ? -1f : Mathf.Max(0f, pickDeadline - Time.unscaledTime); }
        }
        /// <summary>
        /// Called every Update after Watchdog. It starts a default timer for pickers opened without
        /// one and auto-picks at random when time runs out. Once nothing is open or queued, it
        /// publishes the finished picks.
        /// </summary>
        private void UpdatePickTimer()
        {
            // Pickers opened without a deadline, such as a free offer from GrantFreeOffer, get
            // Settings.Active.PickTime.
            if (screen != PickScreen.None && pickDeadline < 0f)
            {
                pickDeadline = Time.unscaledTime + Settings.Active.PickTime;
            }

            if (screen == PickScreen.FocusIntro && Time.unscaledTime > pickDeadline - (PickWait.IntroSeconds - 2f))
            {
                Choose(0);
                return;
            }
            // The deadline is not reset after a pick, so a multi-pick offer, or a starter offer
            // opened by an intro class pick, keeps taking one random option per frame until every
            // picker has closed.
            if (screen != PickScreen.None && Time.unscaledTime > pickDeadline)
            {
                int count = screen == PickScreen.ClassPick ? (classChoices == null ? 0 : classChoices.Count) : (offer == null ? 0 : offer.Cards.Count);
                if (count > 0)
                {
                    int pick = UnityEngine.Random.Range(0, count);
                    Log.LogInfo("[HoleBuffs] Time's up: picking option " + (pick + 1) + " at random.");
                    Choose(pick);
                }
                return;
            }

            // Only with no screen and an empty queue, so a class pick followed by a queued offer
            // publishes once, after both.
            if (screen == PickScreen.None && queue.Count == 0)
            {
                if (pendingPickHole > 0)
                {
                    PickWait.PublishDone(pendingPickHole);
                    waitingForHole = pendingPickHole;
                    pendingPickHole = 0;
                }
                if (introPending)
                {
                    introPending = false;
                    // The intro is published as hole 0.
                    PickWait.PublishDone(0);
                }
                pickDeadline = -1f;
            }
        }

        /// <summary>
        /// Builds the HUD waiting line for CardOverlay.DrawHud, or returns null when there is
        /// nothing to wait for.
        /// </summary>
        public static string WaitingText()
        {
            if (waitingForHole <= 0)
            {
                return null;
            }
            MatchState state;
            // Reading the match state can throw when no match is loaded; that ends the waiting
            // text for this frame.
            try { state = CourseManager.MatchState; }
            catch { return null; }
            // Waiting ends once the match leaves HoleResults or the hole index moves past the hole
            // that was picked for.
            if (state != MatchState.HoleResults || CourseManager.CurrentHoleCourseIndex + 1 != waitingForHole)
            {
                waitingForHole = 0;
                return null;
            }
            // StillPicking is polled at most every 0.5 s; frames in between reuse the cached
            // count.
            if (Time.unscaledTime > nextWaitCheck)
            {
                nextWaitCheck = Time.unscaledTime + 0.5f;
                othersPicking = PickWait.StillPicking(waitingForHole);
            }
            if (othersPicking <= 0)
            {
                return "Everyone's ready!";
            }
            return "Waiting for " + othersPicking + " player" + (othersPicking > 1 ? "s" : "") + " to pick...";
        }

        /// <summary>
        /// Number of class-pick openers still in the queue; each one's wrapper decrements it when
        /// it runs.
        /// </summary>
        private int queuedClassPicks;
        private int CountQueuedClassPicks()
        {
            // Adds one for a class picker currently on screen, so OnMatchStateChanged counts picks
            // already shown as well as queued.
            return queuedClassPicks + (screen == PickScreen.ClassPick ? 1 : 0);
        }
        /// <summary>
        /// Runs the opener at once when no picker or settings screen is open; otherwise it waits in
        /// the queue for ShowNext. The counter is lowered before open() runs, so the opener sees an
        /// accurate queued count.
        /// </summary>
        private void Enqueue(Action open, bool isClassPick = false)
        {
            if (isClassPick) { queuedClassPicks++; }
            Action wrapped = delegate
            {
                if (isClassPick) { queuedClassPicks--; }
                open();
            };
            if (screen == PickScreen.None && !SettingsScreen.IsOpen)
            {
                wrapped();
                return;
            }
            queue.Enqueue(wrapped);
        }

        /// <summary>
        /// Also true while openers are queued but not yet shown.
        /// </summary>
        public static bool AnyPickOpen
        {
            get { return screen != PickScreen.None || queue.Count > 0; }
        }
        /// <summary>
        /// Cache for IsOnMainMenuish, refreshed at most every 0.5 s.
        /// </summary>
        private static float nextCheck;
        private static bool menuish;

        /// <summary>
        /// Queues an offer rolled for holeNumber. It does nothing before Awake has set Instance.
        /// </summary>
        public static void GrantFreeOffer(int holeNumber)
        {
            if (Instance == null) return;
            Log.LogInfo("[HoleBuffs] You won the bonus round: free card!");
            Instance.Enqueue(delegate { Instance.OpenOffer(Offers.Roll(holeNumber)); });
        }

        /// <summary>
        /// Whether the player behind this name tag shares the local player's picks. Nothing that
        /// the plug-in reads tells a player's team, so nobody is taken for a teammate: every player
        /// reads their own cards.
        /// </summary>
        internal static bool SharedWithTeammate(PlayerNameTag tag) => false;

        /// <summary>
        /// Binds config and initialises the subsystems before patching. Each Harmony patch class is
        /// applied separately, so one failing patch is logged and counted without stopping the
        /// rest. Then it subscribes to match-state changes.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Instance = this;
            ShowCursor = Config.Bind("Cards", "ShowCursor", true,
                "Unlock and show the mouse cursor while a picker is open, so you can click cards.");
            Settings.Init(Config);
            CardOverlay.Init(Config);
            Scoring.Init(Config);
            ItemOdds.Init(Config);
            Focus.Init();
            Minigames.Init(Config);
            Tuner.Init(Config);

            var harmony = new Harmony("com.yourname.holebuffs");
            int ok = 0, failed = 0;
            // Every type in this assembly with a HarmonyPatch attribute is patched, including
            // ScoreboardTagsPatch below.
            foreach (Type patch in AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly()))
            {
                if (patch.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0)
                {
                    continue;
                }
                try
                {
                    harmony.CreateClassProcessor(patch).Patch();
                    ok++;
                }
                catch (Exception e)
                {
                    failed++;
                    // Logs the inner exception's message when there is one, otherwise the outer
                    // message.
                    Log.LogWarning("[HoleBuffs] Patch " + patch.Name + " failed (that card may not work): " + (e.InnerException == null ? e.Message : e.InnerException.Message));
                }
            }
            Log.LogInfo("[HoleBuffs] " + ok + " patches applied, " + failed + " failed.");

            CourseManager.MatchStateChanged += OnMatchStateChanged;
            Log.LogInfo("[HoleBuffs] Loaded with " + Buffs.Pool.Count + " cards in " + Buffs.Classes.Count + " classes. Mode: " + Settings.Local.Mode + ". Press F7 or use the main-menu button for settings.");
        }

        private void OnDestroy()
        {
            // Unsubscribes so the static event no longer calls into this destroyed component.
            CourseManager.MatchStateChanged -= OnMatchStateChanged;
        }

        /// <summary>
        /// Main driver of the picker flow. In bonus rounds it only resets per-hole effects and
        /// offers no picks. An overview countdown starts a course or republishes local buffs, then
        /// resets per-hole state. Any non-warmup state with no active course starts one.
        /// HoleResults queues the next round of picks unless the hole is the last one.
        /// </summary>
        private void OnMatchStateChanged(MatchState previous, MatchState current)
        {
            // Zero-based index; the log shows it plus one.
            int holeIndex = CourseManager.CurrentHoleCourseIndex;
            Minigames.Refresh();
            Log.LogInfo("[HoleBuffs] Hole " + (holeIndex + 1) + (Minigames.Active ? " (bonus round)" : "") + ": " + previous + " -> " + current);
            if (Minigames.Active)
            {
                if (current == MatchState.OverviewCountdown) { CourseEffects.ResetHole(); }
                return;
            }
            if (current == MatchState.OverviewCountdown)
            {
                // The overview of hole 1 always starts a new course (also after a restart); joining mid-way starts one too.
                if (holeIndex == 0) { StartCourse("hole 1 overview"); }
                else if (!courseActive) { StartCourse("joined mid-course"); }
                else { BuffSync.PublishLocal(); }
                CourseEffects.ResetHole();
                Focus.ResetHole(holeIndex);
                Statuses.OnHoleStart(holeIndex);
                Chaos.ResetHole();
                GroundPaint.ResetHole();
                ItemLegends.ResetHole();
                LuckyItems.ClearPending();
                Scoring.SafeApply();
            }
            else if (current != MatchState.Warmup && !courseActive)
            {
                StartCourse("missed the start (" + current + ")");
            }
            if (current == MatchState.Preround)
            {
                CourseEffects.HostGrantStartItems(holeIndex);
            }
            if (current == MatchState.Ongoing)
            {
                CourseEffects.OnOngoing();
            }
            if (current == MatchState.HoleResults && !PickWait.IsLastHole(holeIndex + 1))
            {
                // holeIndex + 1; for example, index 2 gives 3, the same value WaitingText later
                // compares with CurrentHoleCourseIndex + 1.
                int nextHole = holeIndex + 1;
                PickWait.HoleEndedAt = Time.time;
                pendingPickHole = nextHole;
                // The class pick is queued before the offer, so it is shown first.
                if (Offers.ClassesMode)
                {
                    int classPicksLeft = Settings.Active.ClassCount - Buffs.MyClasses.Count - CountQueuedClassPicks();
                    // At most one class pick is added per hole, even with several slots open.
                    // Subtracting picks already queued or on screen keeps a repeated HoleResults event
                    // from stacking extras. For example, ClassCount 3 with one class owned and one
                    // pick queued gives 3 - 1 - 1 = 1, so one more is queued.
                    for (int i = 0; i < classPicksLeft && i < 1; i++)
                    {
                        Enqueue(delegate { OpenClassPick(false); }, true);
                    }
                }
                // The deadline is set before Enqueue, so UpdatePickTimer keeps it instead of using
                // PickTime. It ends two seconds before the span PickWait gives for this hole.
                pickDeadline = Time.unscaledTime + PickWait.PickSecondsFor(nextHole) - 2f;
                Enqueue(delegate { OpenOffer(Offers.Roll(nextHole)); });
            }
        }

        /// <summary>
        /// Resets course and hole state in the subsystems and drops every queued or open picker.
        /// courseSerial is raised before EnsureIntro so the intro check sees the new course.
        /// </summary>
        private void StartCourse(string why)
        {
            courseActive = true;
            // Falls back to hole 0 when the index can't be read.
            try { lastHole = CourseManager.CurrentHoleCourseIndex; } catch { lastHole = 0; }
            courseSerial++;
            Log.LogInfo("[HoleBuffs] Course start (" + why + ").");
            Settings.CaptureForCourse();
            SyncCheck.OnCourseStart();
            Buffs.Clear();
            Offers.ResetCourse();
            CourseEffects.ResetCourse();
            CourseEffects.ResetHole();
            Focus.ResetCourse();
            ItemLegends.ResetCourse();
            Focus.ResetHole(lastHole);
            LuckyItems.ClearPending();
            Minigames.ResetCourse();
            // Clears any picker left from a previous course before the intro may open.
            CloseAll();
            EnsureIntro();
            LogHoleList();
        }

        /// <summary>
        /// Logs every hole of every course once per plug-in lifetime, since holesLogged is never
        /// reset. A scene name that reflection can't read shows as "?", and any other failure only
        /// logs a warning.
        /// </summary>
        private static void LogHoleList()
        {
            if (holesLogged) { return; }
            holesLogged = true;
            try
            {
                CourseCollection col = GameManager.AllCourses;
                if (col == null || col.Courses == null) { return; }
                System.Text.StringBuilder sb = new System.Text.StringBuilder("[HoleBuffs] Hole list (course | # | name | scene | par):");
                foreach (CourseData course in col.Courses)
                {
                    if (course == null || course.Holes == null) { continue; }
                    for (int i = 0; i < course.Holes.Length; i++)
                    {
                        HoleData hole = course.Holes[i];
                        if (hole == null) { continue; }
                        string scene = "?";
                        try
                        {
                            // The Scene property is looked up by name at run time; a missing
                            // property leaves scene as "?".
                            object sceneRef = AccessTools.Property(typeof(HoleData), "Scene") == null ? null
                                : AccessTools.Property(typeof(HoleData), "Scene").GetValue(hole);
                            scene = (sceneRef == null ? null : sceneRef.GetType().GetProperty("Name").GetValue(sceneRef)) as string ?? "?";
                        }
                        catch { }
                        sb.Append("\n    " + course.name + " | " + (i + 1) + " | " + Minigames.DisplayName(hole) + " | " + scene + " | par " + hole.Par);
                    }
                }
                Log.LogInfo(sb.ToString());
            }
            catch (System.Exception e)
            {
                Log.LogWarning("[HoleBuffs] Couldn't list holes: " + e.Message);
            }
        }

        /// <summary>
        /// Opens the intro class pick only in classes mode, when the player has no class yet, once
        /// per courseSerial and never in a bonus round. introPending makes UpdatePickTimer publish
        /// hole 0 when it closes.
        /// </summary>
        private void EnsureIntro()
        {
            if (!Offers.ClassesMode || Buffs.MyClasses.Count > 0 || introShownForCourse == courseSerial || Minigames.Active)
            {
                return;
            }
            introShownForCourse = courseSerial;
            introPending = true;
            // The intro timer ends two seconds before PickWait.IntroSeconds.
            pickDeadline = Time.unscaledTime + PickWait.IntroSeconds - 2f;
            OpenFocusIntro();
        }

        private void OpenFocusIntro()
        {
            OpenClassPick(true);
        }

        /// <summary>
        /// Catches course starts and ends that match-state events alone missed, running at most
        /// every 0.5 s.
        /// </summary>
        private void Watchdog()
        {
            if (Time.unscaledTime < nextWatch) { return; }
            nextWatch = Time.unscaledTime + 0.5f;
            // Back on the main menu or in the lobby, the host drops the live-course flag and publishes it.
            if (Settings.IsHost && Settings.CourseRunning && (IsOnMainMenuish() || Minigames.InLobby()))
            {
                Settings.CourseRunning = false;
                Settings.PublishIfHost();
            }
            // On the main menu every picker is closed once and the course is marked inactive, so
            // the next match starts a new course.
            if (IsOnMainMenuish())
            {
                if (courseActive)
                {
                    courseActive = false;
                    CloseAll();
                    BuffsScreen.IsOpen = false;
                }
                return;
            }
            MatchState state;
            try { state = CourseManager.MatchState; }
            catch { return; }
            // Warmup does not start a course.
            if (state == MatchState.Warmup) { return; }
            int idx = CourseManager.CurrentHoleCourseIndex;
            // A hole index lower than the last one seen means the course restarted without a
            // matching event.
            bool wentBackToStart = courseActive && idx < lastHole;
            lastHole = idx;
            if (!courseActive || wentBackToStart)
            {
                StartCourse(wentBackToStart ? "new course (watchdog)" : "watchdog (" + state + ")");
            }
            else if (screen == PickScreen.None && queue.Count == 0 && !SettingsScreen.IsOpen)
            {
                // Retries the intro only while idle; EnsureIntro ignores repeats within the same
                // course.
                EnsureIntro();
            }
        }

        /// <summary>
        /// Clears the current screen, then runs the next queued opener. An opener with nothing to
        /// show calls ShowNext again, so empty offers drain through the queue in one call. The
        /// cursor is restored only if nothing opened.
        /// </summary>
        private void ShowNext()
        {
            screen = PickScreen.None;
            classChoices = null;
            offer = null;
            if (queue.Count > 0)
            {
                queue.Dequeue()();
            }
            if (screen == PickScreen.None)
            {
                RestoreCursor();
            }
        }

        /// <summary>
        /// Drops all picker state, including timers, waiting text, queue and counters. Used at
        /// course start and on returning to the main menu.
        /// </summary>
        private void CloseAll()
        {
            pendingPickHole = 0;
            pickDeadline = -1f;
            waitingForHole = 0;
            introPending = false;
            queue.Clear();
            queuedClassPicks = 0;
            screen = PickScreen.None;
            classChoices = null;
            offer = null;
            RestoreCursor();
        }

        /// <summary>
        /// Skips straight to the next queued item when no class pick is needed or no classes could
        /// be rolled. It closes settings so the two screens don't overlap.
        /// </summary>
        private void OpenClassPick(bool intro)
        {
            if (!Offers.NeedsClassPick)
            {
                ShowNext();
                return;
            }
            if (SettingsScreen.IsOpen) { SettingsScreen.Close(false); }
            classChoices = Offers.RollClasses();
            if (classChoices.Count == 0)
            {
                ShowNext();
                return;
            }
            classIntro = intro;
            selected = 0;
            screen = PickScreen.ClassPick;
            Log.LogInfo("[HoleBuffs] Class choice: " + string.Join(", ", System.Linq.Enumerable.Select(classChoices, c => c.Name)));
        }
        /// <summary>
        /// Ignores indexes outside the current choices. When a class is picked from the intro, its
        /// starter offer opens directly instead of being queued, so it appears before anything else
        /// waiting.
        /// </summary>
        private void PickClass(int index)
        {
            if (classChoices == null || index < 0 || index >= classChoices.Count) return;
            ClassDef cd = classChoices[index];
            // Re-validate at pick time in case something already filled this player's class slots
            // while this picker was open.
            if (!Offers.NeedsClassPick)
            {
                // Re-validate at pick time in case something already filled this player's class slots
                // while this picker was open.
                Log.LogInfo("[HoleBuffs] Already have all your classes; skipping this class pick.");
                ShowNext();
                return;
            }
            Buffs.AddClass(cd.Id);
            if (classIntro)
            {
                Offer starter = Offers.RollStarter(cd.Id);
                if (starter.Cards.Count > 0) { OpenOffer(starter); return; }
            }
            ShowNext();
        }

        /// <summary>
        /// A null or empty offer is logged and skipped.
        /// </summary>
        private void OpenOffer(Offer o)
        {
            if (SettingsScreen.IsOpen) { SettingsScreen.Close(false); }
            if (o == null || o.Cards.Count == 0)
            {
                Log.LogWarning("[HoleBuffs] No cards available to offer (all cards off, or everything is maxed).");
                ShowNext();
                return;
            }
            classChoices = null;
            offer = o;
            // Normal offers allow PicksPerOffer picks capped by the card count; for example, 2
            // picks with 3 cards gives 2 and 2 picks with 1 card gives 1. Every other kind allows
            // one.
            picksLeft = o.Kind == OfferKind.Normal ? Mathf.Min(Settings.Active.PicksPerOffer, o.Cards.Count) : 1;
            selected = 0;
            screen = PickScreen.Cards;
            Log.LogInfo("[HoleBuffs] Offering (" + o.Kind + (o.ComboRound ? ", duo round" : "") + "): " + string.Join(", ", System.Linq.Enumerable.Select(o.Cards, c => c.Name)) + ". Pick " + picksLeft + ".");
        }

        /// <summary>
        /// Records the pick, removes that card, then drops any remaining card Offers.StillAllowed
        /// rejects. The offer closes when picks or cards run out; otherwise the highlight is
        /// clamped into the shorter list.
        /// </summary>
        private void Pick(int index)
        {
            if (offer == null || index < 0 || index >= offer.Cards.Count) return;
            Offers.OnPicked(offer.Cards[index]);
            picksLeft--;
            offer.Cards.RemoveAt(index);
            offer.Cards = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(
                offer.Cards, Offers.StillAllowed));
            if (picksLeft <= 0 || offer.Cards.Count == 0)
            {
                ShowNext();
                return;
            }
            selected = Mathf.Clamp(selected, 0, offer.Cards.Count - 1);
        }

        /// <summary>
        /// Does nothing without an offer or rerolls left. Starter offers re-roll for the same
        /// class. Normal offers re-roll for the same hole but keep the current combo card.
        /// </summary>
        private void Reroll()
        {
            if (offer == null || Offers.RerollsLeft <= 0) return;
            Offer fresh;
            if (offer.Kind == OfferKind.Starter)
            {
                fresh = Offers.RollStarter(offer.StarterClass);
            }
            else
            {
                fresh = Offers.Roll(offer.HoleNumber);
                BuffDef combo = System.Linq.Enumerable.FirstOrDefault(
                    offer.Cards, c => c.IsCombo);
                // Combo cards from the new roll are dropped and the old one is put back at a
                // random position. A full roll loses its last card first; for example, with
                // CardsOffered 3 and 3 fresh cards, one is removed and the combo inserted, leaving
                // 3.
                fresh.Cards.RemoveAll(c => c.IsCombo);
                if (combo != null)
                {
                    if (fresh.Cards.Count >= Settings.Active.CardsOffered)
                    {
                        fresh.Cards.RemoveAt(fresh.Cards.Count - 1);
                    }
                    fresh.Cards.Insert(UnityEngine.Random.Range(0, fresh.Cards.Count + 1), combo);
                }
                fresh.ComboRound = combo != null;
            }
            // An empty roll leaves the offer as it was and uses no reroll.
            if (fresh.Cards.Count == 0) return;
            Offers.RerollsUsed++;
            // Only the card list is replaced; the offer's kind, hole number and picksLeft stay the
            // same.
            offer.Cards = fresh.Cards;
            selected = 0;
        }
        private void LateUpdate()
        {
            // Runs after Update, for the Chaos cards' late-frame work.
            try { if (!IsOnMainMenuish()) { Chaos.LateTick(); } } catch { }
        }

        /// <summary>
        /// Each frame handles input polling, settings sync, hotkeys and the cursor, then runs the
        /// subsystem ticks, watchdog and pick timer, and last the picker's keyboard and pad input.
        /// </summary>
        private void Update()
        {
            Keyboard kb = Keyboard.current;
            Pad.Tick();

            Settings.ClientSync();
            try { if (!IsOnMainMenuish()) { SyncCheck.Tick(); } } catch { }

            // F7 toggles settings only when no picker is open, and it closes the buffs screen
            // first.
            if (kb != null && kb.f7Key.wasPressedThisFrame && screen == PickScreen.None)
            {
                BuffsScreen.IsOpen = false;
                if (SettingsScreen.IsOpen) { SettingsScreen.Close(false); }
                else { SettingsScreen.Open(); }
            }

            if (screen == PickScreen.None && !SettingsScreen.IsOpen && !IsOnMainMenuish())
            {
                if (kb != null && kb.f5Key.wasPressedThisFrame) { BuffsScreen.Toggle(BuffsScreen.Tab.Mine); }
                if (kb != null && kb.f6Key.wasPressedThisFrame) { BuffsScreen.Toggle(BuffsScreen.Tab.All); }
                if (Pad.Menu) { BuffsScreen.Toggle(BuffsScreen.Tab.Mine); }
                if (BuffsScreen.IsOpen && (Pad.TabLeft || Pad.TabRight)) { BuffsScreen.SwitchTab(); }
            }
            if (BuffsScreen.IsOpen && ((kb != null && kb.escapeKey.wasPressedThisFrame) || Pad.Back))
            {
                BuffsScreen.IsOpen = false;
            }

            // An open picker always hides the buffs screen.
            if (screen != PickScreen.None)
            {
                BuffsScreen.IsOpen = false;
            }

            try { Tuner.HandleKeys(); Tuner.Tick(); } catch { }

            // While any screen is open, the cursor is forced visible and unlocked every frame,
            // after its game state is saved once. When all screens close it is restored.
            bool open = AnyScreenOpen;
            if (open && ShowCursor.Value)
            {
                if (!cursorSaved)
                {
                    cursorSaved = true;
                    savedVisible = Cursor.visible;
                    savedLock = Cursor.lockState;
                }
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
            }
            else if (!open)
            {
                RestoreCursor();
            }
            // Each tick has its own try, so one failing subsystem doesn't stop the others or the
            // pick timer.
            try { CourseEffects.Tick(); } catch (Exception e) { Log.LogWarning("[HoleBuffs] Tick: " + e.Message); }
            try { if (!IsOnMainMenuish()) { Focus.Tick(); } } catch (Exception e) { Log.LogWarning("[HoleBuffs] Focus: " + e.Message); }
            try { if (!IsOnMainMenuish()) { Statuses.Tick(); } } catch (Exception e) { Log.LogWarning("[HoleBuffs] Status: " + e.Message); }
            try { if (!IsOnMainMenuish()) { Clubs.Tick(); } } catch (Exception e) { Log.LogWarning("[HoleBuffs] Clubs: " + e.Message); }
            try { if (!IsOnMainMenuish()) { Chaos.Tick(); } } catch (Exception e) { Log.LogWarning("[HoleBuffs] Chaos: " + e.Message); }
            try { if (!IsOnMainMenuish()) { GroundPaint.Tick(); } } catch (Exception e) { Log.LogWarning("[HoleBuffs] Ground paint: " + e.Message); }
            try { if (!IsOnMainMenuish()) { Minigames.Tick(); } } catch (Exception e) { Log.LogWarning("[HoleBuffs] Minigames: " + e.Message); }
            try { Watchdog(); } catch (Exception e) { Log.LogWarning("[HoleBuffs] Watchdog: " + e.Message); }
            try { UpdatePickTimer(); } catch (Exception e) { Log.LogWarning("[HoleBuffs] Pick timer: " + e.Message); }

            if (screen == PickScreen.None)
            {
                return;
            }
            if (screen == PickScreen.FocusIntro)
            {
                // On the intro, confirm, Enter or Space moves on to the class pick.
                if (Pad.Confirm || (kb != null && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame)))
                {
                    Choose(0);
                }
                return;
            }
            // Number of options on the current screen; with none, input is ignored.
            int count = screen == PickScreen.ClassPick ? (classChoices == null ? 0 : classChoices.Count) : (offer == null ? 0 : offer.Cards.Count);
            if (count <= 0)
            {
                return;
            }
            if (Pad.Right) { selected = Mathf.Min(selected + 1, count - 1); }
            if (Pad.Left) { selected = Mathf.Max(selected - 1, 0); }
            if (Pad.Confirm) { Choose(Mathf.Clamp(selected, 0, count - 1)); return; }
            if (Pad.Alt && screen == PickScreen.Cards) { Reroll(); }
            if (kb == null) return;

            // Digits 1 to 6 choose directly, limited to the number of options; for example, with 3
            // cards, only 1 to 3 work.
            KeyControl[] numberKeys = new KeyControl[] { kb.digit1Key, kb.digit2Key, kb.digit3Key, kb.digit4Key, kb.digit5Key, kb.digit6Key };
            for (int i = 0; i < numberKeys.Length && i < count; i++)
            {
                if (numberKeys[i].wasPressedThisFrame)
                {
                    Choose(i);
                    return;
                }
            }
            if (kb.rightArrowKey.wasPressedThisFrame) { selected = Mathf.Min(selected + 1, count - 1); }
            if (kb.leftArrowKey.wasPressedThisFrame) { selected = Mathf.Max(selected - 1, 0); }
            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame) { Choose(Mathf.Clamp(selected, 0, count - 1)); return; }
            if (kb.rKey.wasPressedThisFrame && screen == PickScreen.Cards) { Reroll(); }
        }

        /// <summary>
        /// Sends a choice to the handler for the current screen; the intro ignores the index and
        /// opens the class pick.
        /// </summary>
        private void Choose(int i)
        {
            if (screen == PickScreen.FocusIntro) { OpenClassPick(true); return; }
            if (screen == PickScreen.ClassPick) { PickClass(i); return; }
            if (screen == PickScreen.Cards) { Pick(i); }
        }

        /// <summary>
        /// Does nothing unless a state was saved, so it is harmless to call repeatedly.
        /// </summary>
        private void RestoreCursor()
        {
            if (!cursorSaved)
            {
                return;
            }
            cursorSaved = false;
            Cursor.visible = savedVisible;
            Cursor.lockState = savedLock;
        }

        private void OnGUI()
        {
            // A low GUI.depth draws this GUI above other OnGUI callers.
            GUI.depth = -1000;
            // Head icons and flashbang use UnityEngine.GUI.Label, so they are only safe here, never in
            // the Update or render-event code path.
            try { Chaos.DrawHeadIcons(); } catch { }
            try { Chaos.DrawFlashbang(); } catch { }
            if (SettingsScreen.IsOpen)
            {
                SettingsScreen.Draw();
                return;
            }
            if (screen == PickScreen.None)
            {
                SettingsScreen.DrawMenuButton();
                if (!IsOnMainMenuish())
                {
                    CardOverlay.DrawHud(WaitingText());
                    Minigames.DrawHud();
                    Minigames.DrawLauncher();
                    if (BuffsScreen.IsOpen) { BuffsScreen.Draw(); }
                    try { Tuner.Draw(); } catch (Exception e) { Log.LogWarning("[HoleBuffs] Tuning panel: " + e.Message); }
                }
                // A queued picker is opened only during a Layout event, so its controls exist in
                // both the Layout and Repaint passes that IMGUI expects to match.
                if (queue.Count > 0 && Event.current.type == EventType.Layout)
                {
                    ShowNext();
                }
                return;
            }
            int hovered = -1;
            int clicked = -1;
            bool rerolled = false;
            if (screen == PickScreen.FocusIntro)
            {
                if (CardOverlay.DrawFocusIntro()) { Choose(0); }
                return;
            }
            else if (screen == PickScreen.ClassPick && classChoices != null)
            {
                clicked = CardOverlay.DrawClassPick(classChoices, selected, classIntro, out hovered);
            }
            else if (screen == PickScreen.Cards && offer != null)
            {
                clicked = CardOverlay.Draw(offer, selected, picksLeft, out hovered, out rerolled);
            }
            else
            {
                return;
            }
            Vector2 mouse = Event.current.mousePosition;
            // Hover changes the highlight only after the mouse moves more than one pixel (squared
            // distance above 1), so a resting cursor doesn't override keyboard or pad selection.
            if (hovered >= 0 && (mouse - lastMouse).sqrMagnitude > 1f)
            {
                selected = hovered;
            }
            lastMouse = mouse;

            // A reroll click returns before the click check, so one event never rerolls and picks
            // at once.
            if (rerolled)
            {
                Reroll();
                return;
            }
            if (clicked >= 0)
            {
                Choose(clicked);
            }
        }

        /// <summary>
        /// Checks for a MainMenu object at most every 0.5 s and returns the cached result in
        /// between.
        /// </summary>
        private static bool IsOnMainMenuish()
        {
            if (Time.unscaledTime >= nextCheck)
            {
                nextCheck = Time.unscaledTime + 0.5f;
                menuish = UnityEngine.Object.FindAnyObjectByType<MainMenu>() != null;
            }
            return menuish;
        }
    }

    /// <summary>
    /// Harmony postfix on ScoreboardEntry.PopulateWith that, in classes mode, appends the player's
    /// class short names in their colours after the name text. Errors are only logged.
    /// </summary>
    [HarmonyPatch(typeof(ScoreboardEntry), "PopulateWith")]
    internal static class ScoreboardTagsPatch
    {
        /// <summary>
        /// Looked up by name; if the field is missing, the postfix does nothing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo nameField =
            HarmonyLib.AccessTools.Field(typeof(ScoreboardEntry), "name");
        /// <summary>
        /// Resolved from the label's runtime type on first use, then cached.
        /// </summary>
        private static System.Reflection.PropertyInfo textProp;
        /// <summary>
        /// Marks text that was already tagged, so a repeated PopulateWith on the same entry doesn't
        /// append twice.
        /// </summary>
        private const string Marker = "  <size=70%>";

        private static void Postfix(ScoreboardEntry __instance, CourseManager.PlayerState playerState)
        {
            try
            {
                if (nameField == null || !Offers.ClassesMode) return;
                object label = nameField.GetValue(__instance);
                if (label == null) return;
                textProp = textProp ?? label.GetType().GetProperty("text");
                if (textProp == null) return;
                string tags = Tags(playerState.playerGuid);
                if (tags.Length == 0) return;
                string current = textProp.GetValue(label) as string ?? "";
                if (current.Contains(Marker)) return;
                textProp.SetValue(label, current + Marker + tags + "</size>");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[HoleBuffs] Scoreboard tags: " + e.Message);
            }
        }

        /// <summary>
        /// The local player's tags come from Buffs.MyClasses, and other players' from synced "cls_"
        /// values above zero. It returns an empty string when the player has no classes.
        /// </summary>
        private static string Tags(ulong guid)
        {
            PlayerInfo me = Fx.Me;
            bool isMe = me != null && me.PlayerId != null && me.PlayerId.Guid == guid;
            System.Collections.Generic.IEnumerable<ClassDef> classes = System.Linq.Enumerable.Where(
                Buffs.Classes,
                c => isMe ? Buffs.MyClasses.Contains(c.Id) : BuffSync.Raw(guid, "cls_" + c.Id) > 0);
            return string.Join(" ", System.Linq.Enumerable.Select(classes,
                c => "<color=" + Ui.HexOf(c.Color) + "><b>" + c.Short + "</b></color>"));
        }
    }
}
