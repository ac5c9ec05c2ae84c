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
            typeof(Plugin).GetMethod("CloseAll", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host.Plugin, null);
            SettingsScreen.Close(false);
            BuffsScreen.IsOpen = Tuner.IsOpen = false;
            StandIn.Frame();
            return host;
        }

        static string Drawn => IMGUIDriver.DrawnText();

        static Rect Find(string text) => IMGUIDriver.Drawn.Last(d => d.text == text).rect;

        /// <summary>Clicks the last-drawn control with exactly this text, just inside its top-left corner (with
        /// bonus rounds on, the settings screen's left column reaches over the middle of Save at 1080p).</summary>
        static void Click(string text)
        {
            Rect r = Find(text);
            IMGUIDriver.Click(new Vector2(r.x + 6f, r.y + 6f));
            StandIn.Frame();
        }

        /// <summary>Clicks the first button with this text drawn after the label, in its row (a stepper's "−" / "+").</summary>
        static void ClickRow(string label, string button)
        {
            var drawn = IMGUIDriver.Drawn.ToList();
            int at = drawn.FindLastIndex(d => d.text == label);
            Rect row = drawn[at].rect;
            IMGUIDriver.Click(drawn.Skip(at).First(d => d.text == button && d.rect.center.y > row.y && d.rect.center.y < row.yMax).rect.center);
            StandIn.Frame();
        }

        static string ConfigText(Host host) => File.ReadAllText(host.Plugin.Config.ConfigFilePath);

        // ---- 6. Settings screen ----

        [Fact]
        public void Settings_F7_edits_a_draft_that_Save_stores_writes_and_the_next_course_plays()
        {
            var host = NewHost();
            var events = new GameObject("EventSystem").AddComponent<EventSystem>();
            Host.Press(Key.F7);
            Assert.True(SettingsScreen.IsOpen);
            Assert.False(events.enabled);
            Assert.Contains("Hole Buffs Settings", Drawn);

            Click("Regular");
            ClickRow("Cards offered", "+");
            ClickRow("Cards you can pick", "+");
            ClickRow("Time to pick", "+");
            Click("On");
            ClickRow("Bonus round every", "+");
            Click("Sumo Dive");
            Click("Cards (136/136)");
            Click("All off");
            Click("Fairway Stroll");
            Assert.Contains("Cards (1/136)", Drawn);
            Assert.Equal(3, Settings.Local.CardsOffered);

            Click("Save");
            Assert.False(SettingsScreen.IsOpen);
            Assert.True(events.enabled);
            RuleSet saved = Settings.Local;
            Assert.Equal((GameMode.Regular, 4, 2, 35, true, 4), (saved.Mode, saved.CardsOffered, saved.PicksPerOffer, saved.PickTime, saved.Minigames, saved.MinigameEvery));
            Assert.False(saved.MinigameOn(MiniGame.Sumo));
            Assert.True(saved.MinigameOn(MiniGame.Frogger));
            Assert.Equal(135, saved.Disabled.Count);
            Assert.DoesNotContain(Buffs.Pool.First(b => b.Name == "Fairway Stroll").Id, saved.Disabled);
            Assert.Contains("CardsOffered = 4", ConfigText(host));
            Assert.Contains("Mode = 0", ConfigText(host));

            // The course being played keeps its rules; the next course start takes the saved ones.
            Assert.Equal(3, Settings.Active.CardsOffered);
            CourseManager.StandInStartCourse();
            Assert.True(Host.RunUntil(() => Host.Logged("Course start")));
            Assert.Equal((GameMode.Regular, 4, 2), (Settings.Active.Mode, Settings.Active.CardsOffered, Settings.Active.PicksPerOffer));
            Assert.Equal(135, Settings.Active.Disabled.Count);
        }

        [Fact]
        public void Main_menu_button_opens_settings_once_the_intro_is_over_and_Escape_or_Cancel_drop_the_draft()
        {
            var host = NewHost();
            new GameObject("MainMenu").AddComponent<MainMenu>();
            StandIn.Frame();
            Assert.DoesNotContain("Hole Buffs Settings", Drawn);
            Assert.True(Host.RunUntil(() => Drawn.Contains("Hole Buffs Settings"), 5f));

            Click("Hole Buffs Settings");
            Assert.True(SettingsScreen.IsOpen);
            ClickRow("Cards offered", "+");
            Assert.Contains("4", IMGUIDriver.Drawn.Select(d => d.text));
            Host.Press(Key.Escape);
            StandIn.Frame();
            Assert.False(SettingsScreen.IsOpen);

            Click("Hole Buffs Settings");
            Assert.Equal("3", IMGUIDriver.Drawn.First(d => d.rect.y > Find("Cards offered").y && d.text.Length == 1 && char.IsDigit(d.text[0])).text);
            ClickRow("Cards offered", "+");
            Click("Cancel");
            Assert.False(SettingsScreen.IsOpen);
            Assert.Equal(3, Settings.Local.CardsOffered);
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
            Assert.True(Host.RunUntil(() => Plugin.AnyPickOpen), Host.Log);
            Assert.False(SettingsScreen.IsOpen);
            Assert.Equal(3, Settings.Local.CardsOffered);
            Host.Press(Key.F7);
            Assert.False(SettingsScreen.IsOpen);
        }

        [Fact]
        public void Steppers_keep_picks_within_cards_offered_and_map_the_top_reroll_step_to_unlimited()
        {
            NewHost(rules: r => { r.CardsOffered = 2; r.PicksPerOffer = 2; r.Rerolls = 10; });
            Host.Press(Key.F7);
            ClickRow("Cards offered", "−");
            ClickRow("Rerolls per course", "+");
            Assert.Contains("Unlimited", Drawn);
            Click("Save");
            Assert.Equal((1, 1, 99), (Settings.Local.CardsOffered, Settings.Local.PicksPerOffer, Settings.Local.Rerolls));

            Host.Press(Key.F7);
            ClickRow("Rerolls per course", "−");
            Click("Save");
            Assert.Equal(10, Settings.Local.Rerolls);
        }

        [Fact]
        public void Schedule_and_class_tabs_edit_the_draft_and_Defaults_resets_it()
        {
            NewHost();
            Host.Press(Key.F7);
            Click("Schedule");
            Assert.Contains("18 holes:", Drawn);
            Click("Manual");
            ClickRow("Legendary pick", "−");
            Click("Classes");
            ClickRow("Classes per player", "+");
            ClickRow("Common item chance", "−");
            Click("Save");
            Assert.Equal((false, 6, 3, 9), (Settings.Local.AutoSchedule, Settings.Local.LegendaryAt1, Settings.Local.ClassCount, Settings.Local.CommonItemPct));

            Host.Press(Key.F7);
            Click("Defaults");
            Click("Save");
            Assert.Equal((true, 7, 2, 10), (Settings.Local.AutoSchedule, Settings.Local.LegendaryAt1, Settings.Local.ClassCount, Settings.Local.CommonItemPct));
        }

        [Fact]
        public void Saved_rules_are_read_back_from_the_config_file_by_the_next_load()
        {
            var host = NewHost(rules: r => { r.Mode = GameMode.Regular; r.Rerolls = 99; r.Minigames = true; r.Disabled.Add("a"); r.Disabled.Add("b"); });
            string path = host.Plugin.Config.ConfigFilePath;
            var cfg = new BepInEx.Configuration.ConfigFile(path, false);
            Settings.Init(cfg);
            Assert.Equal((GameMode.Regular, 99, true), (Settings.Local.Mode, Settings.Local.Rerolls, Settings.Local.Minigames));
            Assert.Equal(new[] { "a", "b" }, Settings.Local.Disabled.OrderBy(s => s));
        }
    
        // ---- 7. Buffs screen ----

        [Fact]
        public void F5_shows_your_classes_schedule_item_odds_and_cards_and_F6_every_card_by_class_and_duos()
        {
            var host = NewHost();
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
            Assert.Contains(card.Value(Buffs.EffectiveNow(card)), Drawn);

            Host.Press(Key.F6);
            Assert.Contains($"All {Buffs.Pool.Count} cards", Drawn);
            Assert.Contains(Buffs.Classes[0].Name + "  ·  " + Buffs.Classes[0].Mechanic, Drawn);
            IMGUIDriver.Scroll(new Vector2(960f, 600f), 1e6f);
            StandIn.Frame();
            BuffDef duo = Buffs.Duos.Last();
            Assert.Contains($"{duo.Name}  Duo · {duo.ClassInfo.Name} + {Buffs.GetClass(duo.Class2).Name}", Drawn);

            Host.Press(Key.Escape);
            Assert.False(BuffsScreen.IsOpen);
            Assert.Empty(StandIn.Errors);
        }

        [Fact]
        public void Buffs_screen_follows_the_pad_closes_on_a_click_outside_and_hides_for_a_picker()
        {
            var host = NewHost();
            host.StartAndPlayFirstHole();
            Gamepad pad = InputDriver.ConnectGamepad();
            Press(pad.selectButton);
            Assert.Contains("[B] close", Drawn);
            Assert.Contains("Your item boxes:", Drawn);
            Press(pad.rightShoulder);
            Assert.Contains($"All {Buffs.Pool.Count} cards", Drawn);
            Press(pad.leftShoulder);
            Assert.Contains("Your item boxes:", Drawn);
            Press(pad.buttonEast);
            Assert.False(BuffsScreen.IsOpen);

            Host.Press(Key.F6);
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
            CourseManager.StandInFinishHole();
            Assert.True(Host.RunUntil(() => Plugin.AnyPickOpen));
            StandIn.Frame();
            Assert.False(BuffsScreen.IsOpen);
            Host.Press(Key.F5);
            Assert.False(BuffsScreen.IsOpen);
        }

        static void Press(UnityEngine.InputSystem.Controls.ButtonControl button) { InputDriver.Press(button); StandIn.Frame(); }
    }
}
