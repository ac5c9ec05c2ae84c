using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace HoleBuffs
{
    [BepInPlugin("com.yourname.holebuffs", "HoleBuffs", "0.10.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static Plugin Instance;
        internal static ConfigEntry<bool> ShowCursor;

        private enum PickScreen { None, ClassPick, Cards }
        private static PickScreen screen = PickScreen.None;
        private List<ClassDef> classChoices;
        private bool classIntro;
        private Offer offer;
        private int selected;
        private int picksLeft;
        private Vector2 lastMouse;
        public static bool AnyScreenOpen => screen != PickScreen.None || SettingsScreen.IsOpen;

        // Overlays are queued so the class choice is always shown first.
        private static readonly Queue<Action> queue = new Queue<Action>();
        private static bool courseActive;
        private static int courseSerial;
        private static float nextWatch;
        private static int lastHole;
        /// <summary>
        /// -1 never equals a course serial, so the first course always gets its intro.
        /// </summary>
        private static int introShownForCourse = -1;
        private int queuedClassPicks;
        private static float nextCheck;
        private static bool menuish;
        // Saved cursor state for while a card screen is open.
        private bool cursorSaved;
        private bool savedVisible;
        private CursorLockMode savedLock;

        // =====================================================================
        void Awake()
        {
            Log = Logger;
            Instance = this;
            ShowCursor = Config.Bind("Cards", "ShowCursor", true,
                "Unlock and show the mouse cursor while a picker is open, so you can click cards.");
            Settings.Init(Config);
            CardOverlay.Init(Config);
            Scoring.Init(Config);

            // One class failing to patch (e.g. after a game update) must not
            // silently take the other cards down with it.
            Harmony harmony = new Harmony("com.yourname.holebuffs");
            int ok = 0, failed = 0;
            foreach (Type type in AccessTools.GetTypesFromAssembly(System.Reflection.Assembly.GetExecutingAssembly()))
            {
                // Only classes with a HarmonyPatch attribute are patched, each on its own, so one
                // failure doesn't stop the rest.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
                try { harmony.CreateClassProcessor(type).Patch(); ok++; }
                catch (Exception ex)
                {
                    failed++;
                    // The inner exception's message is used when there is one.
                    Log.LogWarning("[HoleBuffs] Patch " + type.Name + " failed (that card may not work): " + (ex.InnerException?.Message ?? ex.Message));
                }
            }
            Log.LogInfo($"[HoleBuffs] {ok} patches applied, {failed} failed.");

            CourseManager.MatchStateChanged += OnMatchStateChanged;

            Log.LogInfo($"[HoleBuffs] Loaded with {Buffs.Pool.Count} cards in {Buffs.Classes.Count} classes. Mode: {Settings.Local.Mode}. Press F7 or use the main-menu button for settings.");
        }

        void OnDestroy()
        {
            // Unsubscribes from the static event so a destroyed plugin is no longer called.
            CourseManager.MatchStateChanged -= OnMatchStateChanged;
        }

        // =====================================================================
        void OnMatchStateChanged(MatchState previous, MatchState current)
        {
            // The course index is zero-based; the log shows it plus one.
            int courseIndex = CourseManager.CurrentHoleCourseIndex;
            Log.LogInfo($"[HoleBuffs] Hole {courseIndex + 1}: {previous} -> {current}");

            // Waiting = the tee overview of a hole.
            if (current == MatchState.Waiting)
            {
                // A course starts at hole 1; joining a course already under way
                // starts one too.
                if (courseIndex == 0) StartCourse("hole 1 overview");
                else if (!courseActive) StartCourse("joined mid-course");
                else BuffSync.PublishLocal();      // otherwise just publish my buffs
                CourseEffects.ResetHole();
                LuckyItems.ClearPending();
                Scoring.SafeApply();
            }
            else if (current != MatchState.WaitingOnReadyUp && !courseActive)
            {
                StartCourse($"missed the start ({current})");
            }

            if (current == MatchState.InProgress)
                CourseEffects.HostGrantStartItems(courseIndex);
            if (current == MatchState.Ongoing)
                CourseEffects.OnOngoing();

            // No offer after the course's last hole.
            if (current == MatchState.ManuallyFinished && !CourseManager.IsLastMatchOfCourse())
            {
                int nextHoleNumber = courseIndex + 1;

                // Class picks go FIRST: they open up new cards that can appear in this same offer.
                if (Offers.ClassesMode)
                {
                    // Example: 3 classes configured, 1 owned and 1 queued or open leaves 1
                    // missing.
                    int missing = Settings.Active.ClassCount - Buffs.MyClasses.Count - CountQueuedClassPicks();
                    // At most one class pick is added per hole, however many are missing.
                    for (int i = 0; i < missing && i < 1; i++)
                        Enqueue(() => OpenClassPick(intro: false), isClassPick: true);
                }
                Enqueue(() => OpenOffer(Offers.Roll(nextHoleNumber)));   // rolled when the picker opens (class state may change)
            }
        }

        // =====================================================================
        // Watchdog: polls the match state as well, in case a state event was
        // missed, and reopens a missing class pick.
        // =====================================================================
        void StartCourse(string why)
        {
            courseActive = true;
            try { lastHole = CourseManager.CurrentHoleCourseIndex; } catch { lastHole = 0; }
            // The new serial lets EnsureIntro show once for this course.
            courseSerial++;
            Log.LogInfo("[HoleBuffs] Course start (" + why + ").");
            Settings.CaptureForCourse();
            Buffs.Clear();
            Offers.ResetCourse();
            CourseEffects.ResetCourse();
            CourseEffects.ResetHole();
            LuckyItems.ClearPending();
            CloseAll();
            // CloseAll runs first so the intro isn't left behind pickers queued in the previous
            // course. It opens directly, without going through the queue.
            EnsureIntro();
        }

        /// <summary>Opens the course's first class pick (with its starter), once per course.</summary>
        void EnsureIntro()
        {
            // No intro without classes mode, once a class is owned, or if it was already shown
            // this course.
            if (!Offers.ClassesMode || Buffs.MyClasses.Count > 0 || introShownForCourse == courseSerial) return;
            introShownForCourse = courseSerial;
            OpenClassPick(intro: true);
        }

        void Watchdog()
        {
            // Polled every 0.5 s on unscaled time, so it keeps running when the time scale is 0.
            if (Time.unscaledTime < nextWatch) return;
            nextWatch = Time.unscaledTime + 0.5f;

            if (IsOnMainMenuish())
            {
                // Leaving to the menu ends the course and drops every picker; the next match state
                // starts a new one.
                if (courseActive) { courseActive = false; CloseAll(); }
                return;
            }

            MatchState ms;
            try { ms = CourseManager.MatchState; } catch { return; }
            // Ready-up never starts a course here, matching OnMatchStateChanged.
            if (ms == MatchState.WaitingOnReadyUp) return;   // ready-up is not counted as a course start

            int hole = CourseManager.CurrentHoleCourseIndex;
            // A hole index lower than the last one seen means a new course. Example: last 8, now
            // 0.
            bool newCourse = courseActive && hole < lastHole;     // first hole again = new course (even if the game missed the overview)
            lastHole = hole;

            if (!courseActive || newCourse) { StartCourse(newCourse ? "new course (watchdog)" : $"watchdog ({ms})"); return; }
            // The intro opens only when nothing else is on screen or waiting.
            if (screen == PickScreen.None && queue.Count == 0 && !SettingsScreen.IsOpen) EnsureIntro();
        }

        int CountQueuedClassPicks() => queuedClassPicks + (screen == PickScreen.ClassPick ? 1 : 0);

        void Enqueue(Action open, bool isClassPick = false)
        {
            if (isClassPick) queuedClassPicks++;
            // Settings count as open too: without this, a picker could open OVER the
            // settings screen or steal keyboard input from its text fields.
            Action queued = () => { if (isClassPick) queuedClassPicks--; open(); };

            // Runs at once only when no picker and no settings screen are open.
            if (screen == PickScreen.None && !SettingsScreen.IsOpen) queued(); else queue.Enqueue(queued);
        }

        void ShowNext()
        {
            screen = PickScreen.None;
            classChoices = null;
            offer = null;
            if (queue.Count > 0) queue.Dequeue()();
            // If the dequeued action opened nothing, the cursor is handed back. A picker with no
            // choices calls ShowNext again, so empty entries drain one after another.
            if (screen == PickScreen.None) RestoreCursor();
        }

        void CloseAll()
        {
            queue.Clear();
            // The dropped actions would have lowered the counter, so it is reset with the queue.
            queuedClassPicks = 0;
            screen = PickScreen.None;
            classChoices = null;
            offer = null;
            RestoreCursor();
        }

        // =====================================================================
        void OpenClassPick(bool intro)
        {
            // No picker when there are no choices.
            if (!Offers.NeedsClassPick) { ShowNext(); return; }
            // A picker closes the settings screen, so the two never overlap.
            if (SettingsScreen.IsOpen) SettingsScreen.Close(false);
            classChoices = Offers.RollClasses();
            if (classChoices.Count == 0) { ShowNext(); return; }
            classIntro = intro;
            selected = 0;
            screen = PickScreen.ClassPick;
            Log.LogInfo("[HoleBuffs] Class choice: " + string.Join(", ", classChoices.Select(c => c.Name)));
        }

        void PickClass(int index)
        {
            if (classChoices == null || index < 0 || index >= classChoices.Count) return;
            ClassDef c = classChoices[index];
            Buffs.AddClass(c.Id);

            if (classIntro)
            {
                Offer starter = Offers.RollStarter(c.Id);
                if (starter.Cards.Count > 0)
                {
                    // First class chosen: go straight into a starter pick from that class.
                    OpenOffer(starter);
                    return;
                }
            }
            ShowNext();
        }

        void OpenOffer(Offer o)
        {
            if (SettingsScreen.IsOpen) SettingsScreen.Close(false);
            // No picker when there are no cards.
            if (o == null || o.Cards.Count == 0) { Log.LogWarning("[HoleBuffs] No cards available to offer (all cards off, or everything is maxed)."); ShowNext(); return; }
            classChoices = null;
            offer = o;
            // Normal offers allow the configured number of picks, capped at the
            // cards actually offered; other offers allow one.
            picksLeft = o.Kind == OfferKind.Normal
                ? Mathf.Min(Settings.Active.PicksPerOffer, o.Cards.Count)
                : 1;
            selected = 0;
            screen = PickScreen.Cards;
            Log.LogInfo($"[HoleBuffs] Offering ({o.Kind}{(o.ComboRound ? ", combo round" : "")}): " +
                string.Join(", ", o.Cards.Select(c => c.Name)) + $". Pick {picksLeft}.");
        }

        void Pick(int index)
        {
            if (offer == null || index < 0 || index >= offer.Cards.Count) return;
            BuffDef chosen = offer.Cards[index];
            Offers.OnPicked(chosen);
            picksLeft--;
            offer.Cards.RemoveAt(index);

            // Cards may have become unavailable (e.g. a class was completed).
            offer.Cards = offer.Cards.Where(Offers.StillAllowed).ToList();

            // The offer ends when the picks run out or no card is left.
            if (picksLeft <= 0 || offer.Cards.Count == 0) ShowNext();
            else selected = Mathf.Clamp(selected, 0, offer.Cards.Count - 1);
        }

        void Reroll()
        {
            if (offer == null || Offers.RerollsLeft <= 0) return;
            Offer fresh;
            // Starter re-rolls stay within the same class.
            if (offer.Kind == OfferKind.Starter) fresh = Offers.RollStarter(offer.StarterClass);
            else
            {
                fresh = Offers.Roll(offer.HoleNumber);
                // Keep this round's combo card; replace the rest.
                BuffDef combo = offer.Cards.FirstOrDefault(c => c.IsCombo);
                fresh.Cards.RemoveAll(c => c.IsCombo);
                if (combo != null)
                {
                    // Room is made before the combo goes back in, so the count never goes above
                    // CardsOffered. Example: 3 allowed and 3 fresh cards leave 2 plus the combo.
                    if (fresh.Cards.Count >= Settings.Active.CardsOffered) fresh.Cards.RemoveAt(fresh.Cards.Count - 1);
                    // The int Random.Range excludes its upper bound, so Count + 1 lets the combo
                    // land at the end as well.
                    fresh.Cards.Insert(UnityEngine.Random.Range(0, fresh.Cards.Count + 1), combo);
                }
                fresh.ComboRound = combo != null;
            }
            // An empty roll leaves the current cards and the re-roll count as they were.
            if (fresh.Cards.Count == 0) return;
            Offers.RerollsUsed++;                    // consume one only on an actual re-roll
            offer.Cards = fresh.Cards;
            selected = 0;
        }

        // =====================================================================
        void Update()
        {
            Keyboard kb = Keyboard.current;
            // F7 works only while no picker is open, so settings can't cover a picker.
            if (kb != null && kb.f7Key.wasPressedThisFrame && screen == PickScreen.None)
            {
                if (SettingsScreen.IsOpen) SettingsScreen.Close(false); else SettingsScreen.Open();
            }

            // While any picker/settings screen is open, show the mouse so you can
            // click cards instead of having to remember the number keys.
            bool uiOpen = AnyScreenOpen;
            if (uiOpen && ShowCursor.Value)
            {
                // The pre-UI cursor state is saved only on the first frame a screen is open.
                if (!cursorSaved) { cursorSaved = true; savedVisible = Cursor.visible; savedLock = Cursor.lockState; }
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
            }
            else if (!uiOpen) RestoreCursor();

            // Each step has its own try block, so an exception there can't stop the key handling
            // below.
            try { CourseEffects.Tick(); } catch (Exception ex) { Log.LogWarning("[HoleBuffs] Tick: " + ex.Message); }
            try { Watchdog(); } catch (Exception ex) { Log.LogWarning("[HoleBuffs] Watchdog: " + ex.Message); }
            if (kb == null || screen == PickScreen.None) return;

            int count = screen == PickScreen.ClassPick ? (classChoices?.Count ?? 0) : (offer?.Cards.Count ?? 0);

            KeyControl[] cardKeys = { kb.digit1Key, kb.digit2Key, kb.digit3Key, kb.digit4Key, kb.digit5Key, kb.digit6Key };
            // Number keys 1 to 6, limited to the cards shown.
            for (int i = 0; i < cardKeys.Length && i < count; i++)
                if (cardKeys[i].wasPressedThisFrame) { Choose(i); return; }

            if (kb.rightArrowKey.wasPressedThisFrame) selected = Mathf.Min(selected + 1, count - 1);
            if (kb.leftArrowKey.wasPressedThisFrame) selected = Mathf.Max(selected - 1, 0);
            // R is ignored in a frame where Enter was pressed.
            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame) Choose(selected);
            else if (kb.rKey.wasPressedThisFrame && screen == PickScreen.Cards) Reroll();
        }

        void Choose(int i)
        {
            if (screen == PickScreen.ClassPick) PickClass(i);
            else if (screen == PickScreen.Cards) Pick(i);
        }

        /// <summary>Give the mouse back what we took (only if WE changed it).</summary>
        void RestoreCursor()
        {
            if (!cursorSaved) return;
            cursorSaved = false;
            Cursor.visible = savedVisible;
            Cursor.lockState = savedLock;
        }

        void OnGUI()
        {
            // Draw above most in-game UI so clicks reach the pickers.
            GUI.depth = -1000;

            // The settings screen takes over while it is open, so a queued picker waits until you close it.
            if (SettingsScreen.IsOpen) { SettingsScreen.Draw(); return; }
            if (screen == PickScreen.None)
            {
                SettingsScreen.DrawMenuButton();
                if (!IsOnMainMenuish()) CardOverlay.DrawHud();   // no HUD on the main menu
                // Open a queued picker during the layout pass.
                if (queue.Count > 0 && Event.current.type == EventType.Layout) ShowNext();
                return;
            }

            int hover, pick; bool reroll = false;
            if (screen == PickScreen.ClassPick && classChoices != null)
                pick = CardOverlay.DrawClassPick(classChoices, selected, classIntro, out hover);
            else if (screen == PickScreen.Cards && offer != null)
                pick = CardOverlay.Draw(offer, selected, picksLeft, out hover, out reroll);
            else return;

            // Mouse wins as soon as it MOVES; the keyboard owns the highlight otherwise.
            Vector2 m = Event.current.mousePosition;
            // Squared distance over 1 means a move of more than one pixel.
            if (hover >= 0 && (m - lastMouse).sqrMagnitude > 1f) selected = hover;
            lastMouse = m;
            if (reroll) Reroll(); else if (pick >= 0) Choose(pick);
        }

        /// <summary>"On the main menu" = a MainMenu component exists, even if it is
        /// only stacked hidden under the course-start screen.</summary>
        static bool IsOnMainMenuish()
        {
            // The scene search is cached for 0.5 s, so it doesn't run every frame.
            if (Time.unscaledTime >= nextCheck)
            {
                nextCheck = Time.unscaledTime + 0.5f;
                menuish = UnityEngine.Object.FindAnyObjectByType<MainMenu>() != null;
            }
            return menuish;
        }
    }
}
