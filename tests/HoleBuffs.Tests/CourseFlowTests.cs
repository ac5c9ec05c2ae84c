using System.Linq;
using HarmonyLib;
using HoleBuffs;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace HoleBuffs.Tests
{
    /// <summary>The course flow: course start and resets, class picks, card offers, the pick
    /// timer and wait, HUD and pad input, scoreboard tags, lobby sync and the sync check.</summary>
    public class CourseFlowTests
    {
        /// <summary>
        /// This is evaluated on every read, so it always gives what was drawn last. That is why
        /// tests run a frame after an input before they look at it.
        /// </summary>
        static string Drawn => IMGUIDriver.DrawnText();

        /// <summary>The cards of the last offer of this kind, as the log lists them.</summary>
        static BuffDef[] Offered(string kind)
        {
            // Contains matches on a prefix, so "Normal" also matches a "Normal, duo round" line.
            // Last throws if no such line was logged, which fails the test.
            string line = BepInEx.Logging.Logger.Lines.Last(l => l.Contains("Offering (" + kind));
            // For example, "Offering (Starter): A, B, C. Pick one" leaves "A, B, C" after these
            // two cuts, and then splits into three names.
            string names = line.Substring(line.IndexOf("): ") + 3);
            names = names.Substring(0, names.LastIndexOf(". Pick"));
            // Each name is looked up by its display name, and First throws if the pool has no card
            // of that name.
            return names.Split(", ").Select(n => Buffs.Pool.First(b => b.Name == n)).ToArray();
        }

        /// <summary>The classes of the last class pick, in their order on screen.</summary>
        static string[] ClassChoice() =>
            BepInEx.Logging.Logger.Lines.Last(l => l.Contains("Class choice: ")).Split("Class choice: ")[1].Split(", ");

        /// <summary>Starts the course and runs until its class pick is on screen.</summary>
        static string[] StartCourse()
        {
            CourseManager.StandInStartCourse();
            // RunUntil returns a bool that the test asserts, so a class pick that never appears
            // fails here instead of hanging the test.
            Assert.True(Host.RunUntil(() => Host.Logged("Class choice: ")));
            // One more frame lets the picker draw before callers read Drawn or press keys.
            StandIn.Frame();
            return ClassChoice();
        }

        /// <summary>Ends the hole being played and runs until its pickers are open.</summary>
        static void FinishHole()
        {
            CourseManager.StandInFinishHole();
            // This waits on AnyPickOpen, not on a log line, so it covers a class pick and a card
            // offer alike.
            Assert.True(Host.RunUntil(() => Plugin.AnyPickOpen));
            StandIn.Frame();
        }

        /// <summary>Unloads the plug-in (Unity's OnDestroy), or loads it again as BepInEx does.</summary>
        static void Unload(Host host) => Object.Destroy(host.Plugin.gameObject);
        static void Load(Host host)
        {
            // Clears every Harmony patch registered under the plug-in's id, so the new Plugin
            // starts from unpatched methods, as a fresh load would.
            new Harmony("tests").UnpatchAll("com.yourname.holebuffs");
            // Replacing host.Plugin means a later Unload destroys this new instance.
            host.Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        // ---- Course start and resets ----

        [Fact]
        public void Hole_one_overview_starts_a_course_clearing_cards_and_rerolls()
        {
            var host = new Host();
            // Leftovers from an earlier course are a class, a card level and a spent reroll, and
            // the course start must clear all three.
            Buffs.AddClass("gear");
            Buffs.Add(Buffs.Get("g_turbo"));
            Offers.RerollsUsed = 1;
            CourseManager.StandInStartCourse();
            Assert.True(Host.RunUntil(() => Host.Logged("Course start (hole 1 overview).")));
            Assert.Equal(0, Buffs.Level("g_turbo"));
            Assert.Empty(Buffs.MyClasses);
            // The default budget is one reroll, because the pad test spends it and reaches 0. So 1
            // left proves that RerollsUsed was reset and not just carried over.
            Assert.Equal(1, Offers.RerollsLeft);
            Assert.True(Settings.CourseRunning);
            // hb_run is the host's lobby flag for a running course: "1" while it runs and "0" once
            // it ends.
            Assert.Equal("1", host.Lobby.Value.GetData("hb_run"));
        }

        [Fact]
        public void Main_menu_ends_the_course_and_a_client_joining_mid_course_starts_one()
        {
            var host = new Host();
            host.StartAndPlayFirstHole();
            Assert.Equal("1", host.Lobby.Value.GetData("hb_run"));
            // Adding a MainMenu stands for the game going back to its menu, and a second of frames
            // lets the plug-in notice it.
            var menu = new GameObject("MainMenu").AddComponent<MainMenu>();
            StandIn.Seconds(1f);
            Assert.False(Settings.CourseRunning);
            Assert.Equal("0", host.Lobby.Value.GetData("hb_run"));
            // Still on the menu while the course goes on; the plug-in first sees the next hole's overview.
            Unload(host);
            // With the plug-in gone the hole ends unseen, and the run stops at EnteringLevel so
            // the reloaded plug-in first sees the next hole.
            CourseManager.StandInFinishHole();
            Assert.True(Host.RunUntil(() => CourseManager.MatchState == MatchState.EnteringLevel));
            Load(host);
            StandIn.Frame();
            // One frame after the reload is enough for the plug-in to find a course under way and
            // treat it as joined mid-course.
            Assert.True(Host.Logged("Course start (joined mid-course)."));
            // One hole has been played, so the course index has moved on to 1.
            Assert.Equal(1, CourseManager.CurrentHoleCourseIndex);
        }

        [Fact]
        public void Watchdog_restarts_the_course_when_the_hole_index_goes_back()
        {
            var host = new Host();
            host.StartAndPlayFirstHole();
            FinishHole();
            // The lambda presses 1 whenever a picker is open, which takes the class and the card,
            // until play resumes.
            Assert.True(Host.RunUntil(() => { if (Plugin.AnyPickOpen) Host.Press(Key.Digit1); return CourseManager.MatchState == MatchState.Ongoing; }));
            Unload(host);
            // While unloaded, the plug-in misses both the end of this course and the start of the
            // next one.
            CourseManager.EndCourse();
            CourseManager.StandInStartCourse();
            Assert.True(Host.RunUntil(() => CourseManager.MatchState == MatchState.Preround));
            Load(host);
            // The only sign of the new course is the hole index falling back, and that must make
            // the plug-in restart the course.
            Assert.True(Host.RunUntil(() => Host.Logged("Course start (new course (watchdog)).")));
        }

        [Fact]
        public void Each_hole_overview_resets_the_per_hole_systems_and_the_lobby_ends_the_course()
        {
            var host = new Host(holes: 2);
            host.StartAndPlayFirstHole();
            // Paint and ice placed during hole 1 show up in the lobby, and the member's hb_paint
            // is not empty.
            GroundPaint.AddFairway(new Vector3(0f, 0f, 30f), 5f);
            GroundPaint.HostIce(new Vector3(0f, 0f, 60f));
            Assert.NotEqual("", host.Lobby.Value.GetMemberData(new Friend(Host.MeId), "hb_paint"));
            FinishHole();
            // Runs to the next overview, pressing 1 on any picker. That overview must clear
            // hb_paint and hb_ice.
            Assert.True(Host.RunUntil(() => { if (Plugin.AnyPickOpen) Host.Press(Key.Digit1); return CourseManager.MatchState == MatchState.OverviewCountdown; }));
            Assert.Equal("", host.Lobby.Value.GetMemberData(new Friend(Host.MeId), "hb_paint"));
            Assert.Equal("", host.Lobby.Value.GetData("hb_ice"));
            // After the last hole the course goes back to the lobby, and the host publishes that it ended.
            Assert.True(Host.RunUntil(() => CourseManager.MatchState == MatchState.Ongoing));
            // With holes: 2 this is the last hole, so finishing it ends the course.
            CourseManager.StandInFinishHole();
            Assert.True(Host.RunUntil(() => host.Lobby.Value.GetData("hb_run") == "0"));
            Assert.False(Settings.CourseRunning);
        }

        // ---- Class pick ----

        [Fact]
        public void Course_start_offers_a_class_then_the_starter_cards_of_that_class()
        {
            var host = new Host();
            string[] choice = StartCourse();
            Assert.Contains("Choose your first class", Drawn);
            // Digit2 takes the second class on screen, which is why choice[1] is expected.
            Host.Press(Key.Digit2);
            Assert.True(Host.Logged("Joined class " + choice[1] + "."));
            // Single also checks that exactly one class was joined.
            string cls = Buffs.MyClasses.Single();
            StandIn.Frame();
            Assert.Contains("Your first card", Drawn);
            BuffDef[] starter = Offered("Starter");
            Assert.Equal(3, starter.Length);
            // Starter cards come only from the joined class, and only from the Common or Challenge
            // tier.
            Assert.All(starter, b => Assert.True(b.Class == cls && (b.Tier == CardTier.Common || b.Tier == CardTier.Challenge)));
            // Digit3 takes the third card, so starter[2] goes from 0 to level 1 and no picker is
            // left open.
            Host.Press(Key.Digit3);
            Assert.Equal(1, Buffs.Level(starter[2].Id));
            Assert.False(Plugin.AnyPickOpen);
        }

        [Fact]
        public void Class_pick_takes_arrows_and_enter_or_a_click_and_comes_once_a_hole_up_to_the_class_count()
        {
            // Three classes over four holes: one at the start and one after each of holes 1 and 2,
            // with a card offer after each of holes 1 to 3.
            var host = new Host(holes: 4, rules: r => r.ClassCount = 3);
            string[] choice = StartCourse();
            // Two right arrows move from the first class to the third, and Enter confirms it, so
            // choice[2] is expected.
            Host.Press(Key.RightArrow);
            Host.Press(Key.RightArrow);
            Host.Press(Key.Enter);
            Assert.True(Host.Logged("Joined class " + choice[2] + "."));
            // Digit1 takes the first starter card.
            Host.Press(Key.Digit1);
            Assert.True(Host.RunUntil(() => CourseManager.MatchState == MatchState.Ongoing));
            FinishHole();
            Assert.Contains("Choose your second class", Drawn);
            choice = ClassChoice();
            // Clicks the centre of the rect where the second class's name was drawn. Last uses the
            // latest drawing of that text.
            IMGUIDriver.Click(IMGUIDriver.Drawn.Last(d => d.text == choice[1]).rect.center);
            StandIn.Frame();
            Assert.True(Host.Logged("Joined class " + choice[1] + "."));
            Assert.Equal(2, Buffs.MyClasses.Count);
            // The hole's card offer follows the class pick.
            StandIn.Frame();
            Assert.Contains("Hole 1 complete!", Drawn);
            Host.Press(Key.Digit1);
            Assert.True(Host.RunUntil(() => CourseManager.MatchState == MatchState.Ongoing));
            FinishHole();
            Assert.Contains("Choose your third class", Drawn);
            // The first press joins the third class, and the second takes the hole 2 card.
            Host.Press(Key.Digit1);
            Host.Press(Key.Digit1);
            Assert.True(Host.RunUntil(() => CourseManager.MatchState == MatchState.Ongoing));
            FinishHole();
            // After hole 3 only a card offer opens: the three classes have reached the ClassCount
            // cap, so no class pick comes first.
            Assert.Contains("Hole 3 complete!", Drawn);
            Assert.Equal(3, Buffs.MyClasses.Count);
        }

        // ---- Card offer after each hole ----

        [Fact]
        public void Each_hole_but_the_last_ends_with_a_card_offer_from_your_classes()
        {
            var host = new Host(holes: 2, rules: r => r.ClassCount = 1);
            host.StartAndPlayFirstHole();
            FinishHole();
            Assert.Contains("Hole 1 complete! Choose a card", Drawn);
            // Offers after a hole are logged as "Normal", with three cards under these rules.
            BuffDef[] cards = Offered("Normal");
            Assert.Equal(3, cards.Length);
            Assert.All(cards, b => Assert.Equal(Buffs.MyClasses[0], b.Class));
            // The level is read before the pick, so the check holds even if that card was already
            // owned.
            int level = Buffs.Level(cards[1].Id);
            Host.Press(Key.Digit2);
            Assert.Equal(level + 1, Buffs.Level(cards[1].Id));
            Assert.False(Plugin.AnyPickOpen);
            Assert.True(Host.RunUntil(() => CourseManager.MatchState == MatchState.Ongoing));
            // Finishing the last hole ends the course with no offer. By Warmup the log still holds
            // only the one offer from hole 1.
            CourseManager.StandInFinishHole();
            Assert.True(Host.RunUntil(() => CourseManager.MatchState == MatchState.Warmup));
            Assert.Single(BepInEx.Logging.Logger.Lines, l => l.Contains("Offering (Normal)"));
        }

        [Fact]
        public void Schedule_sets_legendary_and_duo_rounds()
        {
            // An 18-hole course: uncommons from hole 4, duos from 5, legendaries after holes 7 and 14.
            var s = Offers.Schedule(new RuleSet(), 18);
            Assert.Equal((4, 5), (s.UncommonFrom, s.ComboFrom));
            Assert.Equal(new[] { 7, 14 }, s.Legendary);
            // Five holes are too few for any legendary round.
            Assert.Empty(Offers.Schedule(new RuleSet(), 5).Legendary);

            // With AutoSchedule off, the fields set the rounds: a legendary pick after hole 1, and
            // 0 for the second slot.
            var host = new Host(holes: 3, rules: r => { r.ClassCount = 1; r.AutoSchedule = false; r.LegendaryAt1 = 1; r.LegendaryAt2 = 0; });
            host.StartAndPlayFirstHole();
            FinishHole();
            Assert.Contains("LEGENDARY PICK", Drawn);
            BuffDef[] cards = Offered("Legendary");
            // A legendary offer shows four cards, all of the Legendary tier.
            Assert.Equal(4, cards.Length);
            Assert.All(cards, b => Assert.Equal(CardTier.Legendary, b.Tier));
        }

        [Fact]
        public void Duo_round_card_survives_a_reroll_and_rerolls_are_budgeted_per_course()
        {
            // ComboFrom 1 with ComboChance 100 makes hole 1 a duo round every time, and both
            // legendary slots are 0.
            var host = new Host(holes: 3, rules: r => { r.AutoSchedule = false; r.ComboFrom = 1; r.ComboChance = 100; r.LegendaryAt1 = r.LegendaryAt2 = 0; });
            host.StartAndPlayFirstHole();
            FinishHole();
            Host.Press(Key.Digit1);   // the second class
            StandIn.Frame();
            Assert.Contains("DUO ROUND", Drawn);
            // The duo card is the one with IsCombo, and it must join two classes the player holds.
            BuffDef duo = Offered("Normal, duo round").Single(b => b.IsCombo);
            Assert.Contains(duo.Class, Buffs.MyClasses);
            Assert.Contains(duo.Class2, Buffs.MyClasses);
            // R spends the only reroll: the other cards change, but the duo card stays and "0
            // left" is shown.
            Host.Press(Key.R);
            StandIn.Frame();
            Assert.Contains("Reroll (R) · 0 left", Drawn);
            Assert.Contains(duo.Name, Drawn);
            // With no reroll left, a second R must leave the drawn text exactly as it was.
            string before = Drawn;
            Host.Press(Key.R);
            StandIn.Frame();
            Assert.Equal(before, Drawn);
        }

        [Fact]
        public void Picks_per_offer_and_an_offer_with_nothing_left_closes_with_a_warning()
        {
            var host = new Host(holes: 3, rules: r => { r.ClassCount = 1; r.PicksPerOffer = 2; });
            host.StartAndPlayFirstHole();
            FinishHole();
            Assert.Contains("Choose 2 cards", Drawn);
            // With PicksPerOffer 2 the picker stays open after the first pick and closes after the
            // second.
            Host.Press(Key.Digit1);
            Assert.True(Plugin.AnyPickOpen);
            Host.Press(Key.Digit1);
            Assert.False(Plugin.AnyPickOpen);

            // Disabling every card in the active settings leaves the next offer with nothing to
            // show.
            foreach (var b in Buffs.Pool) Settings.Active.Disabled.Add(b.Id);
            Assert.True(Host.RunUntil(() => CourseManager.MatchState == MatchState.Ongoing));
            CourseManager.StandInFinishHole();
            Assert.True(Host.RunUntil(() => Host.Logged("No cards available to offer")));
            Assert.False(Plugin.AnyPickOpen);
        }

        // ---- Pick timer and the wait ----

        [Fact]
        public void When_pick_time_runs_out_an_option_is_picked_at_random()
        {
            var host = new Host(rules: r => r.PickTime = 15);
            CourseManager.StandInStartCourse();
            // A limit of 60 is well past the PickTime of 15, so the class pick is sure to time
            // out.
            Assert.True(Host.RunUntil(() => Host.Logged("Time's up"), 60f));
            Assert.Single(Buffs.MyClasses);
            // The starter offer shares the spent deadline, so its card is picked at once too.
            StandIn.Frames(2);
            // Owned() holds exactly one card, the starter picked at random.
            Assert.Single(Buffs.Owned());
            Assert.False(Plugin.AnyPickOpen);
        }

        [Fact]
        public void Tee_off_and_the_next_hole_wait_for_the_others_picks_and_the_hud_says_how_many_are_left()
        {
            var host = new Host(rules: r => r.ClassCount = 1);
            var lobby = host.Lobby.Value;
            lobby.StandInSetMemberData(Host.OtherId, "holebuffs", "cls_zen:1");   // the other member has the plug-in
            StartCourse();
            // The first press joins the only class, and the second takes the starter card.
            Host.Press(Key.Digit1);
            Host.Press(Key.Digit1);
            // Twenty seconds later the overview is still held, because the other member has
            // published no pick.
            StandIn.Seconds(20f);
            Assert.Equal(MatchState.OverviewCountdown, CourseManager.MatchState);
            // A pick marker is the course seed, a colon and the pick count. Here ":0" is the first
            // class pick, and this member's marker after hole 1 is ":1".
            lobby.StandInSetMemberData(Host.OtherId, "holebuffs_pick", Settings.CourseSeed() + ":0");
            Assert.True(Host.RunUntil(() => CourseManager.MatchState == MatchState.Ongoing, 10f));
            Assert.True(Host.Logged("Everyone has picked their first class. Tee off!"));

            FinishHole();
            Host.Press(Key.Digit1);
            StandIn.Frame();
            Assert.Equal(Settings.CourseSeed() + ":1", lobby.GetMemberData(new Friend(Host.MeId), "holebuffs_pick"));
            Assert.Contains("Waiting for 1 player to pick...", Drawn);
            // Play is held on the hole results until the other member's ":1" arrives, and then the
            // next level starts within 2 of time.
            StandIn.Seconds(20f);
            Assert.Equal(MatchState.HoleResults, CourseManager.MatchState);
            lobby.StandInSetMemberData(Host.OtherId, "holebuffs_pick", Settings.CourseSeed() + ":1");
            Assert.True(Host.RunUntil(() => CourseManager.MatchState == MatchState.EnteringLevel, 2f));
            Assert.True(Host.Logged("Everyone has picked. Starting the next hole."));
            // Hole 2: the other member has picked before you.
            Assert.True(Host.RunUntil(() => CourseManager.MatchState == MatchState.Ongoing));
            // This marker is published before this member finishes, so after its own pick the wait
            // is already over.
            lobby.StandInSetMemberData(Host.OtherId, "holebuffs_pick", Settings.CourseSeed() + ":2");
            FinishHole();
            Host.Press(Key.Digit1);
            StandIn.Frames(2);
            Assert.Contains("Everyone's ready!", Drawn);
        }

        // ---- HUD and input ----

        [Fact]
        public void Hud_pad_and_cursor_follow_the_pickers()
        {
            var host = new Host(rules: r => r.ClassCount = 1);
            // A connected gamepad lets the test press pad buttons directly.
            var pad = InputDriver.ConnectGamepad();
            CourseManager.StandInStartCourse();
            Assert.True(Host.RunUntil(() => Host.Logged("Class choice: ")));
            // The game holds the cursor during play; the class pick has just opened.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            StandIn.Frame();
            string[] choice = ClassChoice();
            // Opening a picker frees and shows the cursor.
            Assert.True(Cursor.visible);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            // Right on the d-pad moves to the second class and South confirms it, so choice[1] is
            // expected.
            InputDriver.Press(pad.dpad.right); StandIn.Frame();
            InputDriver.Press(pad.buttonSouth); StandIn.Frame();
            Assert.True(Host.Logged("Joined class " + choice[1] + "."));
            StandIn.Frame();
            Assert.Contains("[A] pick", Drawn);
            // West spends the single reroll.
            InputDriver.Press(pad.buttonWest); StandIn.Frame();
            Assert.Equal(0, Offers.RerollsLeft);
            // South takes a card. With no picker left, the cursor is locked and hidden again.
            InputDriver.Press(pad.buttonSouth); StandIn.Frame();
            Assert.False(Plugin.AnyPickOpen);
            Assert.False(Cursor.visible);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            StandIn.Frame();
            // During play the HUD shows the class name and the F5 hint.
            Assert.Contains(Buffs.GetClass(Buffs.MyClasses[0]).Name, Drawn);
            Assert.Contains("F5 your buffs", Drawn);
            // Select opens your buffs, B closes them.
            InputDriver.Press(pad.selectButton); StandIn.Frame();
            Assert.True(BuffsScreen.IsOpen);
            InputDriver.Press(pad.buttonEast); StandIn.Frame();
            Assert.False(BuffsScreen.IsOpen);
        }

        // ---- Scoreboard tags ----

        [Fact]
        public void Scoreboard_names_carry_the_class_tags_once()
        {
            var host = new Host();
            host.StartAndPlayFirstHole();
            // The lobby value lists id:level pairs, with classes under a cls_ prefix.
            host.Lobby.Value.StandInSetMemberData(Host.OtherId, "holebuffs", "z_stride:1,cls_storm:1,cls_zen:1");
            CourseManager.StandInFinishHole();
            StandIn.Frame();
            var rows = Object.FindObjectsOfType<ScoreboardEntry>();
            string mine = rows.Single(r => r.name.text.StartsWith("Me")).name.text;
            string other = rows.Single(r => r.name.text.StartsWith("Other")).name.text;
            // Each class appears as its Short name in bold.
            Assert.Contains("<b>" + Buffs.GetClass(Buffs.MyClasses[0]).Short + "</b>", mine);
            Assert.Contains("<b>ZEN</b>", other);
            Assert.Contains("<b>STORM</b>", other);
            // Exactly one "<size=70%>" shows the tags were added once and not again on later
            // frames.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(mine, "<size=70%>"));
        }

        // ---- Sync ----

        [Fact]
        public void Picks_are_published_and_read_back_for_other_members()
        {
            var host = new Host();
            var lobby = host.Lobby.Value;
            host.StartAndPlayFirstHole();
            Assert.Equal(Buffs.Serialize(), lobby.GetMemberData(new Friend(Host.MeId), "holebuffs"));
            // Each class is serialized as cls_ plus its id with level 1, beside the cards.
            Assert.Contains("cls_" + Buffs.MyClasses[0] + ":1", Buffs.Serialize());
            lobby.StandInSetMemberData(Host.OtherId, "holebuffs", "z_stride:2,cls_zen:1");
            // A card missing from the other member's string counts as 0 stacks.
            Assert.Equal(2, BuffSync.StacksFor(host.Other, "z_stride"));
            Assert.Equal(0, BuffSync.StacksFor(host.Other, "g_turbo"));
        }

        [Fact]
        public void Host_publishes_its_rules_and_a_client_plays_by_them()
        {
            var host = new Host(rules: r => r.CardsOffered = 4);
            host.StartAndPlayFirstHole();
            // The host writes its rules, seed included, under hb_rules.
            RuleSet published = RuleSet.Parse(host.Lobby.Value.GetData("hb_rules"));
            Assert.Equal(4, published.CardsOffered);
            Assert.Equal(Settings.CourseSeed(), published.Seed);

            // Now a client in a lobby the other member owns: it takes the owner's rules.
            var lobby = Lobby.StandInCreate(Host.OtherId, Host.MeId);
            BNetworkManager.StandInSetLobby(lobby);
            var hostRules = new RuleSet { ClassCount = 1, CardsOffered = 5, Seed = 4242 };
            // The lobby data is written while SteamClient.SteamId is the owner's, then the id is
            // switched back so this process acts as a client.
            SteamClient.SteamId = Host.OtherId;
            lobby.SetData("hb_rules", hostRules.Serialize());
            lobby.SetData("hb_run", "1");
            SteamClient.SteamId = Host.MeId;
            StandIn.Frame();
            // After one frame the client has adopted the owner's seed and seen hb_run "1".
            Assert.Equal(4242, Settings.CourseSeed());
            Assert.True(Settings.CourseRunning);
            FinishHole();
            // The offer uses the owner's CardsOffered of 5, not the 4 from the earlier rules.
            Assert.Equal(5, Offered("Normal").Length);
        }

        // ---- Sync check ----

        [Fact]
        public void Another_version_or_other_rules_are_reported_after_two_checks_in_a_row()
        {
            var host = new Host();
            var lobby = host.Lobby.Value;
            host.StartAndPlayFirstHole();
            string mine = lobby.GetMemberData(new Friend(Host.MeId), "hb_chk");
            string[] f = mine.Split('|');
            // hb_chk holds seven fields separated by "|", and the first is the version.
            Assert.Equal(7, f.Length);
            // Same fields as this member's, but with a different version in the first one.
            lobby.StandInSetMemberData(Host.OtherId, "hb_chk", "0.47.0|" + string.Join("|", f.Skip(1)));
            // Nothing is reported at 4.9 seconds, and the report comes by 10.1 in all, since it
            // waits until two checks in a row have seen the mismatch.
            StandIn.Seconds(4.9f);
            Assert.False(Host.Logged("SYNC: Other has HoleBuffs 0.47.0"));
            StandIn.Seconds(5.2f);
            Assert.True(Host.Logged("SYNC: Other has HoleBuffs 0.47.0, you have 0.48.0."));

            // f still carries this member's version, so now only the second field differs, which
            // is reported as different rules.
            f[1] = "1";
            lobby.StandInSetMemberData(Host.OtherId, "hb_chk", string.Join("|", f));
            StandIn.Seconds(20f);
            Assert.True(Host.Logged("SYNC: Other is using different course rules than the host"));
        }
    }
}
