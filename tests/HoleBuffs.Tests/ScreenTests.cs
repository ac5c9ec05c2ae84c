/*
 * Drives the plug-in's settings, buffs and tuner screens the way a player would and checks the
 * results in Settings.Local, Settings.Active, the config file and lobby data. Each test builds a
 * Host through NewHost, presses keys or pad buttons, and clicks controls that it finds by their
 * drawn text. IMGUIDriver.Drawn holds only what the last frame drew, in drawing order, so every
 * click or press is followed by a frame before the next lookup. Screen, picker and settings state
 * is static and lasts across tests in one process, which is why NewHost clears it first.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HoleBuffs;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Xunit;

namespace HoleBuffs.Tests
{
    /// <summary>The settings (F7), buffs (F5/F6) and tuner (F2) screens and the UI look, read and clicked
    /// through the IMGUI stand-in.</summary>
    public class ScreenTests
    {
        /// <summary>A loaded plug-in with no screen or picker left open by an earlier test in this process.</summary>
        static Host NewHost(bool lobby = true, Action<RuleSet> rules = null)
        {
            var host = new Host(lobby: lobby, rules: rules);
            // CloseAll is non-public, so it is reached by reflection; without it a picker left
            // open by an earlier test would swallow the F7, F5 and F2 presses that these tests
            // rely on.
            typeof(Plugin).GetMethod("CloseAll", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host.Plugin, null);
            SettingsScreen.Close(false);
            BuffsScreen.IsOpen = Tuner.IsOpen = false;
            // One frame redraws with everything shut, so the first Drawn lookup in a test never
            // sees a screen from the previous test.
            StandIn.Frame();
            return host;
        }

        /// <summary>
        /// Assert.Contains on this string is a substring check, so a drawn label also matches when
        /// it sits inside longer text.
        /// </summary>
        static string Drawn => IMGUIDriver.DrawnText();

        /// <summary>
        /// Last rather than First: when the same text is drawn twice, the latest control wins; if
        /// nothing carries exactly this text, Last throws and the test fails there.
        /// </summary>
        static Rect Find(string text) => IMGUIDriver.Drawn.Last(d => d.text == text).rect;

        /// <summary>Clicks the last-drawn control with exactly this text, just inside its top-left corner (with
        /// bonus rounds on, the settings screen's left column reaches over the middle of Save at 1080p).</summary>
        static void Click(string text)
        {
            Rect r = Find(text);
            // Clicking 6 px inside the corner rather than at the centre avoids the overlap
            // described above; for example a Save rect at (800, 1000) is clicked at (806, 1006).
            IMGUIDriver.Click(new Vector2(r.x + 6f, r.y + 6f));
            StandIn.Frame();
        }

        /// <summary>What was drawn after the label in its row, in drawing order (a stepper's "−", value, "+").</summary>
        static (string text, Rect rect)[] Row(string label)
        {
            var drawn = IMGUIDriver.Drawn.ToList();
            int at = drawn.FindLastIndex(d => d.text == label);
            Rect row = drawn[at].rect;
            // Keeps only controls drawn after the label whose vertical centre lies strictly inside
            // the label's height, so later rows drop out; for a label spanning y 100–130, a "+"
            // centred at 115 is kept and one centred at 130 is not.
            return drawn.Skip(at + 1).Where(d => d.rect.center.y > row.y && d.rect.center.y < row.yMax).ToArray();
        }

        /// <summary>
        /// Index 1 assumes the stepper layout "−", value, "+", so the value is the second control
        /// after the label.
        /// </summary>
        static string RowValue(string label) => Row(label)[1].text;

        /// <summary>Clicks the first button with this text drawn after the label, in its row.</summary>
        static void ClickRow(string label, string button)
        {
            // First picks the earliest match in the row, and the click lands on that button's
            // centre.
            IMGUIDriver.Click(Row(label).First(d => d.text == button).rect.center);
            StandIn.Frame();
        }

        /// <summary>
        /// The frame after the press lets the plug-in see the pad button before the next Drawn
        /// lookup.
        /// </summary>
        static void Press(UnityEngine.InputSystem.Controls.ButtonControl button) { InputDriver.Press(button); StandIn.Frame(); }

        /// <summary>
        /// Reads the file afresh on each call, so it shows only what Save has actually written.
        /// </summary>
        static string ConfigText(Host host) => File.ReadAllText(host.Plugin.Config.ConfigFilePath);

        // ---- Settings screen ----

        [Fact]
        public void Settings_F7_edits_a_draft_that_Save_stores_writes_and_the_next_course_plays()
        {
            var host = NewHost();
            // The EventSystem lets the test check that the open settings screen turns off game UI
            // input and that Save turns it back on.
            var events = new GameObject("EventSystem").AddComponent<EventSystem>();
            Host.Press(Key.F7);
            Assert.True(SettingsScreen.IsOpen);
            Assert.False(events.enabled);
            Assert.Contains("Hole Buffs Settings", Drawn);

            Click("Regular");
            Click("3 levels");
            ClickRow("Cards offered", "+");
            ClickRow("Cards you can pick", "+");
            ClickRow("Time to pick", "+");
            Click("On");
            ClickRow("Bonus round every", "+");
            Click("Sumo Dive");
            // The Cards tab label counts enabled cards over the pool; All off followed by one card
            // leaves 1/136.
            Click("Cards (136/136)");
            Click("All off");
            Click("Fairway Stroll");
            Assert.Contains("Cards (1/136)", Drawn);
            // Edits live only in the draft until Save, so Settings.Local still holds the starting
            // 3.
            Assert.Equal(3, Settings.Local.CardsOffered);

            Click("Save");
            Assert.False(SettingsScreen.IsOpen);
            Assert.True(events.enabled);
            RuleSet saved = Settings.Local;
            // Each "+" moved its value one step; Cards offered goes from 3 to 4, which the config
            // line below confirms.
            Assert.Equal((GameMode.Regular, 3, 4, 2, 35), (saved.Mode, saved.CardPower, saved.CardsOffered, saved.PicksPerOffer, saved.PickTime));
            Assert.Equal((true, 4), (saved.Minigames, saved.MinigameEvery));
            Assert.False(saved.MinigameOn(MiniGame.Sumo));
            Assert.True(saved.MinigameOn(MiniGame.Frogger));
            // 136 cards minus the one switched back on leaves 135 disabled.
            Assert.Equal(135, saved.Disabled.Count);
            Assert.DoesNotContain(Buffs.Pool.First(b => b.Name == "Fairway Stroll").Id, saved.Disabled);
            Assert.Contains("CardsOffered = 4", ConfigText(host));
            // Regular mode is written to the config as 0.
            Assert.Contains("Mode = 0", ConfigText(host));

            // The course being played keeps its rules; the next course start takes the saved ones.
            Assert.Equal(3, Settings.Active.CardsOffered);
            // Settings.Active changes only on a course start, so one is triggered and the test
            // waits for its log line.
            CourseManager.StandInStartCourse();
            Assert.True(Host.RunUntil(() => Host.Logged("Course start")));
            Assert.Equal((GameMode.Regular, 4, 2), (Settings.Active.Mode, Settings.Active.CardsOffered, Settings.Active.PicksPerOffer));
            Assert.Equal(135, Settings.Active.Disabled.Count);
        }

        [Fact]
        public void Main_menu_button_opens_settings_once_the_intro_is_over_and_Escape_or_Cancel_drop_the_draft()
        {
            var host = NewHost();
            // Adding a MainMenu makes the plug-in offer its button there; one second in it is
            // still hidden, and the test then waits up to five more seconds for it.
            new GameObject("MainMenu").AddComponent<MainMenu>();
            StandIn.Seconds(1f);
            Assert.DoesNotContain("Hole Buffs Settings", Drawn);
            Assert.True(Host.RunUntil(() => Drawn.Contains("Hole Buffs Settings"), 5f));

            Click("Hole Buffs Settings");
            Assert.True(SettingsScreen.IsOpen);
            ClickRow("Cards offered", "+");
            Assert.Equal("4", RowValue("Cards offered"));
            // Escape closes the screen without saving; the reopened screen showing 3 proves the
            // draft was dropped.
            Host.Press(Key.Escape);
            Assert.False(SettingsScreen.IsOpen);

            Click("Hole Buffs Settings");
            Assert.Equal("3", RowValue("Cards offered"));
            ClickRow("Cards offered", "+");
            Click("Cancel");
            Assert.False(SettingsScreen.IsOpen);
            Assert.Equal(3, Settings.Local.CardsOffered);
            // Cancel leaves both the stored rules and the config file untouched.
            Assert.DoesNotContain("CardsOffered = 4", ConfigText(host));
        }

        [Fact]
        public void F7_is_ignored_while_a_picker_is_open_and_a_picker_opening_drops_the_open_draft()
        {
            var host = NewHost();
            Host.Press(Key.F7);
            ClickRow("Cards offered", "+");
            // Classes mode: the course start opens the intro class pick, which closes settings unsaved.
            CourseManager.StandInStartCourse();
            Assert.True(Host.RunUntil(() => Plugin.AnyPickOpen));
            Assert.False(SettingsScreen.IsOpen);
            // The draft that went to 4 was dropped rather than saved.
            Assert.Equal(3, Settings.Local.CardsOffered);
            // With a picker open the F7 press is ignored, so the screen stays shut.
            Host.Press(Key.F7);
            Assert.False(SettingsScreen.IsOpen);
        }

        [Fact]
        public void Steppers_keep_picks_within_cards_offered_and_map_the_top_reroll_step_to_unlimited()
        {
            // Bonus rounds off: their "every N holes" stepper is not drawn, so only Save's clamp bounds it.
            NewHost(rules: r => { r.CardsOffered = 2; r.PicksPerOffer = 2; r.Rerolls = 10; r.MinigameEvery = 20; });
            Host.Press(Key.F7);
            // Lowering Cards offered from 2 to 1 pulls Cards you can pick down from 2 to 1, since
            // picks may not exceed cards offered.
            ClickRow("Cards offered", "−");
            Assert.Equal("1", RowValue("Cards you can pick"));
            // One step above 10 shows Unlimited and is stored as 99.
            ClickRow("Rerolls per course", "+");
            Assert.Equal("Unlimited", RowValue("Rerolls per course"));
            Click("Save");
            // MinigameEvery started at 20 and, without its stepper drawn, Save clamps it to 9.
            Assert.Equal((1, 1, 99, 9), (Settings.Local.CardsOffered, Settings.Local.PicksPerOffer, Settings.Local.Rerolls, Settings.Local.MinigameEvery));

            Host.Press(Key.F7);
            // One step down from Unlimited returns to 10.
            ClickRow("Rerolls per course", "−");
            Click("Save");
            Assert.Equal(10, Settings.Local.Rerolls);
        }

        [Fact]
        public void Schedule_classes_and_cards_tabs_edit_the_draft_and_Defaults_resets_it()
        {
            // One disabled card makes the Cards tab read 135/136.
            NewHost(rules: r => r.Disabled.Add(Buffs.Pool[0].Id));
            Host.Press(Key.F7);
            Click("Cards (135/136)");
            Click("All on");
            Assert.Contains("Cards (136/136)", Drawn);
            Click("Schedule");
            Assert.Contains("18 holes:", Drawn);
            Click("Manual");
            // Moves LegendaryAt1 from 7 to 6; the next two steps move ClassCount from 2 to 3 and
            // CommonItemPct from 10 to 9.
            ClickRow("Legendary pick", "−");
            Click("Classes");
            ClickRow("Classes per player", "+");
            ClickRow("Common item chance", "−");
            Click("Save");
            Assert.Equal((false, 6, 3, 9), (Settings.Local.AutoSchedule, Settings.Local.LegendaryAt1, Settings.Local.ClassCount, Settings.Local.CommonItemPct));
            Assert.Empty(Settings.Local.Disabled);

            Host.Press(Key.F7);
            // Defaults resets only the draft; the Save that follows is what stores it.
            Click("Defaults");
            Click("Save");
            Assert.Equal((true, 7, 2, 10), (Settings.Local.AutoSchedule, Settings.Local.LegendaryAt1, Settings.Local.ClassCount, Settings.Local.CommonItemPct));
        }

        [Fact]
        public void Saved_rules_are_read_back_from_the_config_file_by_the_next_load()
        {
            NewHost(rules: r => { r.Mode = GameMode.Regular; r.Rerolls = 99; r.Minigames = true; r.Disabled.Add("a"); r.Disabled.Add("b"); });
            // A second Host over the same config folder loads the plug-in again and must read the
            // saved rules back from the file.
            new Host(configDir: BepInEx.Paths.ConfigPath);           // the game started again: the plug-in loads anew
            Assert.Equal((GameMode.Regular, 99, true), (Settings.Local.Mode, Settings.Local.Rerolls, Settings.Local.Minigames));
            // Sorted first, so the comparison does not depend on the order the collection yields
            // its items.
            Assert.Equal(new[] { "a", "b" }, Settings.Local.Disabled.OrderBy(s => s));
        }

        // ---- Buffs screen ----

        [Fact]
        public void F5_shows_your_classes_schedule_item_odds_and_cards_and_F6_every_card_by_class_and_duos()
        {
            var host = NewHost();
            // Playing the first hole gives this player classes and at least one owned card for the
            // screen to list.
            host.StartAndPlayFirstHole();
            BuffDef card = Buffs.Owned().First();
            ClassDef cls = Buffs.GetClass(Buffs.MyClasses[0]);

            Host.Press(Key.F5);
            Assert.True(BuffsScreen.IsOpen);
            Assert.Contains(cls.Name, Drawn);
            Assert.Contains(Offers.ScheduleText(), Drawn);
            Assert.Contains("Your item boxes:  " + ItemOdds.Describe(ItemOdds.TableFor(Buffs.MyClasses, null)), Drawn);
            Assert.Contains(ItemOdds.Pretty(cls.CommonItem), Drawn);
            Assert.Contains(card.Name, Drawn);
            Assert.Contains($"Level {Buffs.Level(card.Id)} of {card.MaxStacks}", Drawn);
            // The card's value text is worked out from its current effective level.
            Assert.Contains(card.Value(Buffs.EffectiveNow(card)), Drawn);

            Host.Press(Key.F6);
            Assert.Contains($"All {Buffs.Pool.Count} cards", Drawn);
            Assert.Contains(Buffs.Classes[0].Name + "  ·  " + Buffs.Classes[0].Mechanic, Drawn);
            // A very large scroll reaches the end of the list, where the last duo card is drawn.
            IMGUIDriver.Scroll(new Vector2(960f, 600f), 1e6f);
            StandIn.Frame();
            BuffDef duo = Buffs.Duos.Last();
            Assert.Contains($"{duo.Name}  Duo · {duo.ClassInfo.Name} + {Buffs.GetClass(duo.Class2).Name}", Drawn);

            Host.Press(Key.Escape);
            Assert.False(BuffsScreen.IsOpen);
            // No errors were logged while either tab drew.
            Assert.Empty(StandIn.Errors);
        }

        [Fact]
        public void Buffs_screen_follows_the_pad_closes_on_a_click_outside_and_hides_for_a_picker()
        {
            var host = NewHost();
            host.StartAndPlayFirstHole();
            Gamepad pad = InputDriver.ConnectGamepad();
            // The pad's select button opens the screen, and the close hint changes to the pad's
            // button name.
            Press(pad.selectButton);
            Assert.Contains("[B] close", Drawn);
            Assert.Contains("Your item boxes:", Drawn);
            // The shoulder buttons switch between the two tabs.
            Press(pad.rightShoulder);
            Assert.Contains($"All {Buffs.Pool.Count} cards", Drawn);
            Press(pad.leftShoulder);
            Assert.Contains("Your item boxes:", Drawn);
            Press(pad.buttonEast);
            Assert.False(BuffsScreen.IsOpen);

            Host.Press(Key.F6);
            // A click near the bottom-left corner of a 1080p screen lands outside the panel and
            // closes it.
            IMGUIDriver.Click(new Vector2(20f, 1070f));
            StandIn.Frame();
            Assert.False(BuffsScreen.IsOpen);

            // F5 on the tab showing closes; F6 switches to the other tab and stays open.
            Host.Press(Key.F5);
            Host.Press(Key.F6);
            Assert.True(BuffsScreen.IsOpen);
            Host.Press(Key.F6);
            Assert.False(BuffsScreen.IsOpen);

            Host.Press(Key.F5);
            // Finishing a hole opens a picker, which hides the buffs screen and blocks F5 while it
            // stays open.
            CourseManager.StandInFinishHole();
            Assert.True(Host.RunUntil(() => Plugin.AnyPickOpen));
            StandIn.Frame();
            Assert.False(BuffsScreen.IsOpen);
            Host.Press(Key.F5);
            Assert.False(BuffsScreen.IsOpen);
        }

        // ---- Tuner panel ----

        /// <summary>Clicks a tuner row's slider (under its label, across the row) at a share of its width.</summary>
        static void Slide(string label, float share)
        {
            Rect r = Find(label);
            // The label is taken as 0.7 of the row width, so a 210 px label gives a 300 px slider
            // and share 0.5 clicks 150 px in; 37 px down lands on the slider under the label.
            IMGUIDriver.Click(new Vector2(r.x + r.width / 0.7f * share, r.y + 37f));
            StandIn.Frame();
        }

        /// <summary>
        /// Binding an already bound section and key returns the plug-in's own entry, so this reads
        /// and writes the live tuning value.
        /// </summary>
        static BepInEx.Configuration.ConfigEntry<float> Tuning(Host host, string key) => host.Plugin.Config.Bind("Tuning", key, 0f, "");

        [Fact]
        public void Tuner_F2_edits_values_the_host_publishes_and_copies_and_a_client_follows_them()
        {
            var host = NewHost();
            Host.Press(Key.F2);
            Assert.Contains("Tuning (F2)", Drawn);
            Click("Golf cart");
            Slide("Top speed x", 0.5f);
            Assert.Contains("1.65", IMGUIDriver.Drawn.Select(d => d.text));
            Assert.Contains("SpeedX = 1.65", ConfigText(host));
            // As host, the plug-in publishes its changed values to the lobby as key=value text
            // under "hb_tune".
            Assert.True(Host.RunUntil(() => Chaos.Lobby("hb_tune") == "SpeedX=1.65", 2f));
            var next = Steamworks.Data.Lobby.StandInCreate(Host.MeId, Host.OtherId);   // I host a new lobby
            BNetworkManager.StandInSetLobby(next);
            // A lobby created later by this host also gets the same values.
            Assert.True(Host.RunUntil(() => next.GetData("hb_tune") == "SpeedX=1.65", 2f));

            Click("Copy values (paste to Claude)");
            // The copy lists every value, changed or not, and the same text goes to the log.
            Assert.Contains("SpeedX=1.65, AccelX=1,", GUIUtility.systemCopyBuffer);
            Assert.True(Host.Logged(GUIUtility.systemCopyBuffer));

            // This machine as the other lobby member, its own config saying otherwise.
            Steamworks.SteamClient.SteamId = Host.OtherId;
            // The local config now disagrees with the host on both values.
            Tuning(host, "SpeedX").Value = 0.5f;
            Tuning(host, "HeadScale").Value = 3f;
            // The client takes the host's published 1.65 over its own 0.5.
            Assert.True(Host.RunUntil(() => Tuner.V("SpeedX") == 1.65f, 2f));
            // HeadScale is absent from the host's data, so the client uses 2.1 rather than its own
            // 3.
            Assert.Equal(2.1f, Tuner.V("HeadScale"));
            // Following the host does not open the tuner on the client.
            Assert.False(Tuner.IsOpen);
        }

        [Fact]
        public void Tuner_opens_only_for_the_host_or_outside_a_lobby_and_Reset_this_tab_restores_only_that_tab()
        {
            var host = NewHost();
            Steamworks.SteamClient.SteamId = Host.OtherId;
            Host.Press(Key.F2);
            Assert.False(Tuner.IsOpen);
            // A lobby member who is not host gets this message, and the panel stays shut.
            Assert.Contains("Only the host can open the tuning panel", Drawn);

            // Outside a lobby anyone may open the tuner.
            host = NewHost(lobby: false);
            Host.Press(Key.F2);
            Click("Lowrider & cart games");
            Slide("Center of mass height (fraction)", 0.999f);
            Click("Character");
            Slide("Big Head size", 0f);
            // The preview toggle reads "off" and shows "ON" once clicked.
            ClickRow("Preview Big Head on me", "off");
            Assert.Contains("ON", IMGUIDriver.Drawn.Select(d => d.text));
            Click("Reset this tab");
            // Resetting the Character tab restores its big-head size and preview toggle.
            Assert.Equal((2.1f, 0f), (Tuning(host, "HeadScale").Value, Tuning(host, "PreviewHead").Value));
            // LR_Com, set on the other tab, keeps its slid value.
            Assert.Equal(1f, Tuner.V("LR_Com"));
            Host.Press(Key.Escape);
            Assert.False(Tuner.IsOpen);
        }

        // ---- UI look ----

        [Fact]
        public void UI_config_colours_and_font_style_the_screens()
        {
            var host = NewHost();
            // A font carrying the configured name is created so the plug-in's lookup by name can
            // find it.
            var font = new Font { name = "Serif Display" };
            host.Plugin.Config.Bind("UI", "FontName", "", "").Value = "Serif Display";
            host.Plugin.Config.Bind("UI", "TextColor", "", "").Value = "#102030";
            host.Plugin.Config.Bind("UI", "PanelColor", "", "").Value = "cream";
            // The font is looked up when the first screen draws after the game starts: start afresh.
            typeof(Ui).GetField("loggedFonts", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            // -1 matches no screen height, so the styles are rebuilt with the new font and colours
            // on the next draw.
            typeof(Ui).GetField("builtForHeight", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -1);

            Host.Press(Key.F6);
            // Scrolling to the end makes the whole tab draw, which builds the styles.
            IMGUIDriver.Scroll(new Vector2(960f, 600f), 1e6f);
            StandIn.Frame();
            Assert.True(Host.Logged("Fonts available for [UI] FontName: Serif Display"));
            GUIStyle title = Ui.Style(26, FontStyle.Bold, Ui.Ink, TextAnchor.UpperCenter, true);
            // The style must use the created font instance itself, not merely a font with the same
            // name.
            Assert.Same(font, title.font);
            Assert.Equal("102030FF", ColorUtility.ToHtmlStringRGBA(title.normal.textColor));
            // The colour name "cream" must resolve to this exact RGBA value.
            Assert.Equal("F3E7CFFF", ColorUtility.ToHtmlStringRGBA(Ui.Panel));
            Assert.Empty(StandIn.Errors);
        }

        [Fact]
        public void Icon_inflates_its_alpha_mask_to_a_128px_texture_transparent_where_the_data_ends()
        {
            // 128 × 64 bytes of alpha 200 fill only half of a 128 × 128 mask; they are deflated
            // and stored as base64 under a test key.
            var packed = new MemoryStream();
            using (var deflate = new System.IO.Compression.DeflateStream(packed, System.IO.Compression.CompressionLevel.Optimal, true))
                deflate.Write(Enumerable.Repeat((byte)200, 128 * 64).ToArray());
            IconData.Alpha["test_half"] = Convert.ToBase64String(packed.ToArray());
            try
            {
                Texture2D tex = Ui.Icon("test_half");
                Color32[] px = tex.GetPixels32();
                Assert.Equal((128, 128), (tex.width, tex.height));
                // The first pixel takes the stored alpha; pixel 8192, the first past the data, is
                // fully transparent.
                Assert.Equal((200, 0), (px[0].a, px[128 * 64].a));
                // A second request returns the cached texture instead of building a new one.
                Assert.Same(tex, Ui.Icon("test_half"));
            }
            finally { IconData.Alpha.Remove("test_half"); }
        }
    }
}
