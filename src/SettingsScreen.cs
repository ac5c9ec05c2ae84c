/*
 * Draws the mod's settings screen with Unity's immediate-mode GUI, and the main-menu button that
 * opens it. Open clones Settings.Local into a draft and turns off the game's UI event systems.
 * Every Draw pass then edits only that draft through the Choice and Stepper helpers, which return
 * the new value for the caller to store back. Close(true) commits and saves the draft, while
 * Close(false) or Escape discards it. All layout shares the static cursor fields area and rowY,
 * which Draw resets for each column before the tabs and helpers advance them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;
using Mirror;

namespace HoleBuffs;

/// <summary>
/// The in-game settings menu: a "Hole Buffs Settings" button on the main menu.
/// Edits a draft copy of the rules and saves it when you hit Save.
/// </summary>
static class SettingsScreen
{
    /// <summary>
    /// Draw and DrawMenuButton both check this flag, and only Open and Close change it.
    /// </summary>
    public static bool IsOpen { get; private set; }
    /// <summary>
    /// The working copy that every control reads and writes; it replaces Settings.Local only when
    /// Save is pressed, and the Defaults button swaps it for a new RuleSet.
    /// </summary>
    private static RuleSet draft;
    /// <summary>
    /// The scroll position of the card list; it is static, so it persists across frames and across
    /// openings of the screen.
    /// </summary>
    private static Vector2 cardScroll;

    /// <summary>
    /// Unscaled time is used, so the throttle keeps working while the game's time scale is paused.
    /// </summary>
    private static bool OnMainMenu()
    {
        // Cheap lookup, but no point hitting the scene every frame.
        if (Time.unscaledTime >= nextMenuCheck)
        {
            // For example, a check at 10.0 s schedules the next for 10.5 s, and calls in between
            // return the cached onMainMenu.
            nextMenuCheck = Time.unscaledTime + 0.5f;
            var menu = UnityEngine.Object.FindAnyObjectByType<MainMenu>();
            onMainMenu = menu != null && menu.isActiveAndEnabled;
            // Only show the button once MainMenu has finished its intro.
            if (onMainMenu && finishedIntro != null)
            {
                // If the field isn't readable or isn't a bool, the exception is swallowed and
                // onMainMenu keeps the true set above.
                try { onMainMenu = (bool)finishedIntro.GetValue(menu); }
                catch { }
            }
        }
        return onMainMenu;
    }
    /// <summary>
    /// Starts at 0, so the very first call runs the scene lookup immediately.
    /// </summary>
    private static float nextMenuCheck;
    private static bool onMainMenu;

    /// <summary>
    /// AccessTools.Field yields null when the field doesn't exist, and the intro check is then
    /// skipped.
    /// </summary>
    private static readonly System.Reflection.FieldInfo finishedIntro =
        AccessTools.Field(typeof(MainMenu), "finishedIntro");

    /// <summary>Turns the game's UI event systems off/on, so the rest of the UI
    /// ignores input while this menu is open.</summary>
    private static void PauseGameUi(bool pause)
    {
        // Any failure is logged as a warning only, so the menu still opens and closes.
        try
        {
            if (pause)
            {
                // The type is resolved by its assembly-qualified name at run time, so no
                // compile-time reference is needed; if it can't be found, nothing is paused.
                var es = Type.GetType("UnityEngine.EventSystems.EventSystem, UnityEngine.UI");
                pausedEventSystems = es == null ? Array.Empty<Behaviour>() :
                    UnityEngine.Object.FindObjectsByType(es, FindObjectsSortMode.None).OfType<Behaviour>()
                        .Where(b => b.enabled).ToArray();
                foreach (var b in pausedEventSystems) b.enabled = false;
            }
            else
            {
                // Unity's overloaded == treats destroyed objects as null, so systems destroyed
                // while the menu was open are skipped.
                foreach (var b in pausedEventSystems) if (b != null) b.enabled = true;
                pausedEventSystems = Array.Empty<Behaviour>();
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("[HoleBuffs] Couldn't pause menu input: " + e.Message); }
    }
    /// <summary>
    /// This field is filled by a pause and consumed by the next unpause, so the calls must
    /// alternate the way Open and Close enforce.
    /// </summary>
    private static Behaviour[] pausedEventSystems = Array.Empty<Behaviour>();

    public static void Open()
    {
        // A second Open would overwrite unsaved edits and re-capture the event systems while they
        // are already disabled, leaving nothing to restore.
        if (IsOpen) return;
        // The settings are cloned, so edits don't reach the live settings until Save.
        draft = Settings.Local.Clone();
        IsOpen = true;
        PauseGameUi(true);
    }

    public static void Close(bool save)
    {
        if (!IsOpen) return;
        if (save)
        {
            // The draft object itself becomes Settings.Local; the next Open clones it again, so
            // the menu never edits the live object.
            Settings.Local = draft;
            Settings.Save();
        }
        IsOpen = false;
        PauseGameUi(false);
    }

    /// <summary>
    /// This must be called on every GUI pass, and it draws nothing while the screen is open or the
    /// main menu isn't ready.
    /// </summary>
    public static void DrawMenuButton()
    {
        if (IsOpen || !OnMainMenu()) return;
        Ui.Ensure();

        float w = Ui.Px(290), h = Ui.Px(64);
        // The button is anchored to the bottom-right corner: 330 in from the right with a width of
        // 290 leaves a 40 margin, and 110 up with a height of 64 leaves 46 below, all in Ui.Px
        // units.
        var r = new Rect(Screen.width - Ui.Px(330), Screen.height - Ui.Px(110), w, h);

        // A rounded rect 3 larger on every side is drawn first, so it shows as a border around the
        // button.
        Ui.Round(new Rect(r.x - Ui.Px(3), r.y - Ui.Px(3), r.width + Ui.Px(6), r.height + Ui.Px(6)), Ui.RoundSmall, Ui.PanelEdge);
        if (Ui.Button(r, "Hole Buffs Settings", Ui.Panel, Ui.Ink, 24))
            Open();
    }

    // ====================================================================
    //  The menu itself
    // ====================================================================

    // ---- Layout cursor ---------------------------------------------------

    private static Rect area;     // the content width of the panel being filled in
    /// <summary>
    /// Ui.Text receives this by reference, which is how the cursor moves past text; the helpers add
    /// their own row heights.
    /// </summary>
    private static float rowY;    // next free row within the current panel
    /// <summary>
    /// 0 is Classes, 1 is Schedule and 2 is Cards; the field is static, so the last tab stays
    /// selected between openings.
    /// </summary>
    private static int tab;

    private static void Label(string text, int size = 22, FontStyle fs = FontStyle.Bold, Color? col = null)
        => Ui.Text(new Rect(area.x, 0, area.width, 0), ref rowY, text, Ui.Style(size, fs, col ?? Ui.Ink));

    /// <summary>A label with a row of small buttons; returns the new value.</summary>
    private static int Choice(string label, string help, int value, (int value, string name)[] options)
    {
        // The label takes the left 42% of the row, and the option buttons are right-aligned in the
        // remaining space.
        float h = Ui.Px(50);
        GUI.Label(new Rect(area.x, rowY, area.width * 0.42f, h), label, Ui.Style(23, FontStyle.Bold, Ui.Ink, TextAnchor.MiddleLeft, false));

        // Each button is at most 150 wide and shares 56% of the width less the 8 gaps. For
        // example, with a width of 1000 and 3 options, (560 − 16) / 3 ≈ 181, which is capped at
        // 150.
        float bw = Mathf.Min(Ui.Px(150), (area.width * 0.56f - Ui.Px(8) * (options.Length - 1)) / options.Length);
        // Starting from the right edge minus all buttons and gaps right-aligns the row; in that
        // example the row starts 466 left of xMax.
        float bx = area.xMax - options.Length * bw - (options.Length - 1) * Ui.Px(8);
        foreach (var o in options)
        {
            // An option is highlighted only when it equals the current value, so a value matching
            // no option highlights nothing.
            bool on = o.value == value;
            if (Ui.Button(new Rect(bx, rowY + Ui.Px(4), bw, h - Ui.Px(8)), o.name, on ? Ui.Ink : Ui.Card, on ? Ui.Panel : Ui.Ink, 20))
                value = o.value;
            bx += bw + Ui.Px(8);
        }
        rowY += h;
        if (!string.IsNullOrEmpty(help))
        {
            Ui.Text(new Rect(area.x, 0, area.width * 0.9f, 0), ref rowY, help, Ui.Style(17, FontStyle.Italic, Ui.Muted));
            rowY += Ui.Px(8);
        }
        // Nothing is stored here, so callers must assign the result back to the draft.
        return value;
    }

    /// <summary>A label with − / value / + buttons; returns the new value.</summary>
    private static int Stepper(string label, string help, int value, int min, int max, Func<int, string> show = null, int step = 1)
    {
        float h = Ui.Px(46);
        GUI.Label(new Rect(area.x, rowY, area.width * 0.6f, h), label, Ui.Style(21, FontStyle.Bold, Ui.Ink, TextAnchor.MiddleLeft, false));

        float bw = Ui.Px(46), disp = Ui.Px(120);
        // The stepper is right-aligned: two 46-wide buttons, a 120-wide value box and two 8 gaps.
        float dispX = area.xMax - (bw * 2 + disp + Ui.Px(16));

        // The button gets value > min as its last argument, matching the bound that the final
        // clamp enforces anyway.
        if (Ui.Button(new Rect(dispX, rowY + Ui.Px(4), bw, h - Ui.Px(8)), "−", Ui.Ink, Ui.Panel, 24, value > min))
            value -= step;

        float dx = dispX + bw + Ui.Px(8);
        Ui.Round(new Rect(dx, rowY + Ui.Px(4), disp, h - Ui.Px(8)), Ui.RoundSmall, Ui.Card);
        GUI.Label(new Rect(dx, rowY + Ui.Px(4), disp, h - Ui.Px(8)), show != null ? show(value) : value.ToString(),
            Ui.Style(21, FontStyle.Bold, Ui.Ink, TextAnchor.MiddleCenter, false));

        if (Ui.Button(new Rect(dx + disp + Ui.Px(8), rowY + Ui.Px(4), bw, h - Ui.Px(8)), "+", Ui.Ink, Ui.Panel, 24, value < max))
            value += step;

        rowY += h;
        if (!string.IsNullOrEmpty(help))
        {
            Ui.Text(new Rect(area.x, 0, area.width * 0.95f, 0), ref rowY, help, Ui.Style(16, FontStyle.Italic, Ui.Muted));
            rowY += Ui.Px(6);
        }
        // The clamp catches step overshoot (118 + 5 becomes 120 for PickTime) and bounds that
        // shrink: PicksPerOffer's max is CardsOffered, so lowering offers from 4 to 3 pulls picks
        // of 4 down to 3.
        return Mathf.Clamp(value, min, max);
    }

    // ---- Tabs ------------------------------------------------------------

    private static void DrawSchedule()
    {
        // The bool is mapped to 1/0 for Choice and turned back into a bool with == 1.
        draft.AutoSchedule = Choice("Card schedule", draft.AutoSchedule
            ? "Auto: when Uncommon and Legendary cards appear depends on how many holes the course has."
            : "Manual: you choose the holes below.", draft.AutoSchedule ? 1 : 0,
            new[] { (1, "Auto"), (0, "Manual") }) == 1;

        if (draft.AutoSchedule)
        {
            rowY += Ui.Px(6);
            // The preview is recomputed from the draft on every pass, so it follows setting
            // changes live for these four course lengths.
            foreach (int n in new[] { 6, 9, 12, 18 })
            {
                var s = Offers.Schedule(draft, n);
                // An empty Legendary list prints "none"; otherwise the holes are joined, e.g. "4 &
                // 9".
                string leg = s.Legendary.Count == 0 ? "none" : string.Join(" & ", s.Legendary);
                Ui.Text(new Rect(area.x, 0, area.width, 0), ref rowY,
                    $"<b>{n} holes:</b>  Uncommon after {s.UncommonFrom}  ·  Legendary after {leg}  ·  Duos from {s.ComboFrom}",
                    Ui.Style(18, FontStyle.Normal, Ui.Ink));
                rowY += Ui.Px(6);
            }
            rowY += Ui.Px(6);
        }
        else
        {
            draft.UncommonFrom = Stepper("Uncommon cards from", null, draft.UncommonFrom, 1, 18, v => $"After {v}");
            // HoleText shows 0 as Off, so 0 is the in-range value for switching this pick off.
            draft.LegendaryAt1 = Stepper("Legendary pick", null,  draft.LegendaryAt1, 0, 18, HoleText);
            draft.LegendaryAt2 = Stepper("Second Legendary pick", null, draft.LegendaryAt2, 0, 18, HoleText);
            draft.ComboFrom = Stepper("Duo cards from", null, draft.ComboFrom, 1, 18, v => $"Hole {v}");
        }
        // The chance moves in steps of 5 from 0 to 100, and 0 is displayed as Off.
        draft.ComboChance = Stepper("Duo round chance", "In a Duo round, every player with two classes gets the Duo card for their pair. Otherwise nobody does.",
            draft.ComboChance, 0, 100, v => v == 0 ? "Off" : $"{v}%", step: 5);
    }

    /// <summary>Describes the bar sizes the current settings give, e.g. '2 bars, 3 from hole 4'.</summary>
    private static string FocusSteps(int holes)
    {
        // Without growth, a fixed description is returned and Focus isn't consulted.
        if (!draft.FocusGrowth) return "5 bars";
        var steps = new List<string>();
        int last = Focus.MaxLevelFor(1, holes, draft);
        // Only rises in the maximum level are recorded; if levels are 2 for holes 1–3 and 3 from
        // hole 4, the result is "2 bars, 3 from hole 4".
        for (int n = 1; n <= holes; n++)
        {
            int m = Focus.MaxLevelFor(n, holes, draft);
            if (m > last) { steps.Add($"{m} from hole {n}"); last = m; }
        }
        return $"{Focus.MaxLevelFor(1, holes, draft)} bars" + (steps.Count == 0 ? "" : ", " + string.Join(", ", steps));
    }

    /// <summary>
    /// Any value of zero or below reads as Off.
    /// </summary>
    private static string HoleText(int v) => v <= 0 ? "Off" : $"Hole {v}";

    // ---- The whole screen ------------------------------------------------

    public static void Draw()
    {
        if (!IsOpen) return;
        Ui.Ensure();

        var e = Event.current;
        // Escape discards the draft like Cancel, and Use consumes the key so other GUI code
        // doesn't also react to it.
        if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { Close(false); e.Use(); return; }

        Ui.Dim(0.55f);

        // The panel is centred and takes 76% of the screen width and 88% of its height.
        float pw = Screen.width * 0.76f, ph = Screen.height * 0.88f;
        var panel = new Rect(Screen.width * 0.5f - pw / 2, Screen.height * 0.5f - ph / 2, pw, ph);
        Ui.PanelBox(panel);
        float y = panel.y + Ui.Px(24);

        Ui.Text(new Rect(panel.x, 0, panel.width, 0), ref y, "Hole Buffs Settings",
            Ui.Style(42, FontStyle.Bold, Ui.Ink, TextAnchor.UpperCenter));
        Ui.Text(new Rect(panel.x, 0, panel.width, 0), ref y,
            "The host's settings are used by everyone in the lobby. Changes apply when the next course starts.",
            Ui.Style(17, FontStyle.Normal, Ui.Muted, TextAnchor.UpperCenter));
        y += Ui.Px(18);

        // Two columns with a 40 margin on each side and a 40 gap; a panel 1000 wide gives columns
        // (1000 − 80 − 40) / 2 = 440 wide.
        float gap = Ui.Px(40), cw = (panel.width - Ui.Px(80) - gap) / 2;
        var left = new Rect(panel.x + Ui.Px(40), y, cw, 0);
        var right = new Rect(left.xMax + gap, y, cw, 0);

        // The card list stops above this line, leaving room for the Save, Cancel and Defaults row
        // at yMax − 80.
        float bottomBar = panel.yMax - Ui.Px(92);

        // ---- Left: the rules ----
        area = left; rowY = y;

        // The option values 0 and 1 are cast straight to GameMode, so they must stay equal to the
        // enum's values for Regular and Classes.
        draft.Mode = (GameMode)Choice("Game mode", draft.Mode == GameMode.Classes
            ? "Classes: pick a class before hole 1, another before hole 2 (see Classes tab). Cards and item boxes come from your classes."
            : "Regular: cards from every class can be offered. Switch cards on or off on the Cards tab.",
            (int)draft.Mode, new[] { (0, "Regular"), (1, "Classes") });

        draft.CardPower = Choice("Card power", "How many levels each card gives when you pick it.", draft.CardPower,
            new[] { (1, "1 level"), (2, "2 levels"), (3, "3 levels") });
        draft.CardsOffered = Stepper("Cards offered", "How many cards appear in each normal offer.",
            draft.CardsOffered, 1, 6);
        // The max is read from CardsOffered after the line above updated it, so picks are clamped
        // in the same pass.
        draft.PicksPerOffer = Stepper("Cards you can pick", "How many of the offered cards you take each time.",
            draft.PicksPerOffer, 1, draft.CardsOffered);
        // Unlimited is stored as 99 but shown as step 11; any stored value of 99 or more maps to
        // 11. For example, from 10, pressing + gives 11, which is saved as 99, and pressing − from
        // Unlimited gives 10.
        draft.Rerolls = Stepper("Rerolls per course", "Press R (or the button) for new cards.",
            draft.Rerolls >= 99 ? 11 : draft.Rerolls, 0, 11, v => v >= 11 ? "Unlimited" : v.ToString());
        if (draft.Rerolls == 11) draft.Rerolls = 99;

        rowY += Ui.Px(8);
        Label("Between holes", 24);
        rowY += Ui.Px(2);
        draft.PickTime = Stepper("Time to pick", "The next hole waits until everyone has picked, up to this long. Then a random card is picked for anyone still choosing.",
            draft.PickTime, 15, 120, v => $"{v}s", step: 5);
        // 0 is a real setting here and is displayed as "Game default".
        draft.FirstPlacePoints = Stepper("First place points", "Points for finishing 1st. Every other place is scaled the same way, so the game's spacing stays.",
            draft.FirstPlacePoints, 0, 200, v => v == 0 ? "Game default" : v.ToString(), step: 5);
        draft.Minigames = Choice("Bonus rounds (experimental)", "Minigames between holes: Closest to the Pin, Golf Cart Race, Frogger (Rush Hour), Showdown, Sumo Dive, Bumper Carts, Coin Rush, Lightning Dodge, Target Practice. Cards are off during them; the winner gets a free card.",
            draft.Minigames ? 1 : 0, new[] { (0, "Off"), (1, "On") }) == 1;
        if (draft.Minigames)
        {
            draft.MinigameEvery = Stepper("Bonus round every", "A bonus round after every this many holes (never after the last one).",
                draft.MinigameEvery, 2, 9, v => $"{v} holes");
            // Each round has an on/off toggle, three per row.
            var games = Minigames.Rotation;
            // Three columns per row: each toggle is the width less two gaps, divided by three.
            float mg = Ui.Px(8), mh = Ui.Px(40), mw = (area.width - mg * 2) / 3;
            for (int gi = 0; gi < games.Length; gi++)
            {
                var g = games[gi];
                bool on = draft.MinigameOn(g);
                // Each toggle is placed by gi % 3 for its column and gi / 3 for its row, so gi = 4
                // lands in column 1, row 1.
                if (Ui.Button(new Rect(area.x + (gi % 3) * (mw + mg), rowY + (gi / 3) * (mh + mg), mw, mh),
                              Minigames.Title(g) + (on ? "" : " (off)"),
                              on ? Ui.Ink : Ui.Card, on ? Ui.Panel : Ui.Muted, 16))
                    draft.MinigamesOff ^= 1 << (int)g;                       // toggle this round on/off
            }
            // (n + 2) / 3 is the row count rounded up: 9 games give 3 rows, and 7 also give 3.
            rowY += ((games.Length + 2) / 3) * (mh + mg);
            if (games.All(g => !draft.MinigameOn(g)))
                Ui.Text(new Rect(area.x, 0, area.width, 0), ref rowY, "All bonus rounds are off, so none will be played.",
                    Ui.Style(16, FontStyle.Italic, Ui.Muted));
            rowY += Ui.Px(6);
        }

        // ---- Right: classes / schedule / cards ----
        area = right; rowY = y;

        float wTab = (area.width - Ui.Px(20)) / 3;
        // Cards counted as on are those in Buffs.Pool whose Id isn't in Disabled; the count feeds
        // the Cards tab label.
        int enabledCount = Buffs.Pool.Count(b => !draft.Disabled.Contains(b.Id));
        string[] tabs = { "Classes", "Schedule", $"Cards ({enabledCount}/{Buffs.Pool.Count})" };
        // Three tab buttons share the width less two gaps of 10.
        for (int i = 0; i < 3; i++)
            if (Ui.Button(new Rect(area.x + i * (wTab + Ui.Px(10)), rowY, wTab, Ui.Px(44)), tabs[i],
                          tab == i ? Ui.Ink : Ui.Card, tab == i ? Ui.Panel : Ui.Ink, 18))
                tab = i;
        rowY += Ui.Px(58);

        // Only the selected tab is drawn, and the card tab receives bottomBar to size its scroll
        // area.
        if (tab == 0) DrawClassRules();
        else if (tab == 1) DrawSchedule();
        else DrawCardToggles(bottomBar);

        // ---- Bottom ----
        float bw = Ui.Px(200), bh = Ui.Px(54);
        // Three 200-wide buttons with two 20 gaps total 640, centred on the panel.
        float bx = panel.center.x - (bw * 3 + Ui.Px(40)) / 2;
        float by = panel.yMax - Ui.Px(80);
        // draft.Clamp runs on the draft before it is committed, and the return stops the remaining
        // buttons from drawing after the screen closes.
        if (Ui.Button(new Rect(bx, by, bw, bh), "Save", new Color(0.18f, 0.55f, 0.32f), Color.white, 24))
        { draft.Clamp(); Close(true); return; }
        if (Ui.Button(new Rect(bx + bw + Ui.Px(20), by, bw, bh), "Cancel", Ui.Ink, Ui.Panel, 24))
        { Close(false); return; }
        // Defaults only replaces the draft; nothing is saved until Save, and Cancel still restores
        // the previous settings.
        if (Ui.Button(new Rect(bx + 2 * (bw + Ui.Px(20)), by, bw, bh), "Defaults", Ui.PanelEdge, Ui.Ink, 24))
            draft = new RuleSet();
    }

    private static void DrawClassRules()
    {
        // In Regular mode a notice is shown, but the class controls below stay editable.
        if (draft.Mode != GameMode.Classes)
        {
            Ui.Text(new Rect(area.x, 0, area.width, 0), ref rowY,
                "Class rules only apply in Classes mode.", Ui.Style(18, FontStyle.Italic, Ui.Muted));
            rowY += Ui.Px(10);
        }

        draft.ClassCount = Stepper("Classes per player", "The 1st is picked before hole 1, the 2nd before hole 2, the 3rd before hole 3.",
            draft.ClassCount, 1, 3);
        draft.ClassesOffered = Stepper("Classes to choose from", "How many classes are offered at each class pick.",
            draft.ClassesOffered, 2, 5);
        draft.CommonItemPct = Stepper("Common item chance", "Item boxes: chance of each of your classes' common item.",
            draft.CommonItemPct, 0, 30, v => $"{v}%");
        draft.UncommonItemPct = Stepper("Uncommon item chance", "Item boxes: chance of each of your classes' uncommon item.",
            draft.UncommonItemPct, 0, 30, v => $"{v}%");

        // ---- Starting items, shown with the current settings ----
        Ui.Text(new Rect(area.x, 0, area.width, 0), ref rowY, $"With {draft.ClassCount} class{(draft.ClassCount > 1 ? "es" : "")}: " + "Pistol, Coffee, Shield, Spring Boots " + $"{ItemOdds.StarterWeight(draft):0.#}% each  ·  each common item {draft.CommonItemPct}%  ·  each uncommon item {draft.UncommonItemPct}%",
            Ui.Style(16, FontStyle.Italic, Ui.Muted));
        rowY += Ui.Px(8);

        rowY += Ui.Px(10);
        Label($"The {Buffs.Classes.Count} classes", 22);
        rowY += Ui.Px(4);
        foreach (var c in Buffs.Classes)
        {
            // One row per class: colored swatch with icon, name, card count and its two items.
            var r = new Rect(area.x, rowY, area.width, Ui.Px(40));
            Ui.Round(r, Ui.RoundSmall, new Color(c.Color.r, c.Color.g, c.Color.b, 0.16f));
            Ui.Tex(new Rect(r.x + Ui.Px(6), r.y + Ui.Px(4), Ui.Px(32), Ui.Px(32)), Ui.Circle, c.Color);
            Ui.Tex(new Rect(r.x + Ui.Px(11), r.y + Ui.Px(9), Ui.Px(22), Ui.Px(22)), Ui.Icon(c.Icon), Color.white);
            // Duo cards are excluded from each class's count.
            int cardCount = Buffs.Pool.Count(b => b.Class == c.Id && !b.IsCombo);
            string items = ItemOdds.Pretty(c.CommonItem) + ", " + ItemOdds.Pretty(c.UncommonItem) + " (uncommon)";
            GUI.Label(new Rect(r.x + Ui.Px(48), r.y, r.width - Ui.Px(56), r.height),
                $"<b>{c.Name}</b>  ·  {cardCount} cards  ·  {items}", Ui.Style(17, FontStyle.Normal, Ui.Ink, TextAnchor.MiddleLeft, false));
            rowY += r.height + Ui.Px(5);
        }
    }

    private static void DrawCardToggles(float bottomBar)
    {
        var e = Event.current;

        float hb = (area.width - Ui.Px(10)) / 2;
        // All on empties Disabled, and All off adds every pool Id to it.
        if (Ui.Button(new Rect(area.x, rowY, hb, Ui.Px(38)), "All on", Ui.Ink, Ui.Panel, 17, true)) draft.Disabled.Clear();
        if (Ui.Button(new Rect(area.x + hb + Ui.Px(10), rowY, hb, Ui.Px(38)), "All off", Ui.Ink, Ui.Panel, 17, true)) foreach (var b in Buffs.Pool) draft.Disabled.Add(b.Id);
        rowY += Ui.Px(48);

        // One section per class plus one for the duos, two cards per row. Each card is a button.
        var sections = new List<(string Name, Color Color, List<BuffDef> Buffs)>();
        // Sections follow the order of Buffs.Classes, with Duos added last.
        foreach (var c in Buffs.Classes)
            sections.Add((c.Name, c.Color, Buffs.Pool.Where(b => b.Class == c.Id && !b.IsCombo).ToList()));
        sections.Add(("Duos", Ui.ComboColor, Buffs.Duos.ToList()));

        // The scroll area runs from the cursor to 10 above bottomBar.
        var chipArea = new Rect(area.x, rowY, area.width, bottomBar - rowY - Ui.Px(10));
        float chipH = Ui.Px(42), chipGap = Ui.Px(6), headH = Ui.Px(32);
        // Size the scroll content to all sections together (fixed row height).
        float contentH = sections.Sum(cc => headH + Mathf.CeilToInt(cc.Buffs.Count / 2f) * (chipH + chipGap) + Ui.Px(6));
        // The width is 20 less for the vertical scrollbar, and the height sums every section: a
        // 5-card section needs ceil(2.5) = 3 rows, giving 32 + 3 × 48 + 6 = 182.
        var view = new Rect(0, 0, chipArea.width - Ui.Px(20), contentH);
        // GUIStyle.none hides the horizontal scrollbar, and positions inside the view start at 0,
        // which is why the cells use cy from 0.
        cardScroll = GUI.BeginScrollView(chipArea, cardScroll, view, false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
        float cw = (view.width - chipGap) / 2;
        float cy = 0;
        foreach (var section in sections)
        {
            GUI.Label(new Rect(0, cy, view.width, headH), section.Name, Ui.Style(18, FontStyle.Bold,
                Color.Lerp(section.Color, Ui.Ink, 0.35f), TextAnchor.MiddleLeft, false));
            cy += headH;

            for (int i = 0; i < section.Buffs.Count; i++)
            {
                var b = section.Buffs[i];
                bool enabled = !draft.Disabled.Contains(b.Id);
                // Two cards per row: column i % 2 and row i / 2.
                var cell = new Rect((i % 2) * (cw + chipGap), cy + (i / 2) * (chipH + chipGap), cw, chipH);

                Color classCol = b.Color;
                Ui.Round(cell, Ui.RoundSmall, enabled ? Color.Lerp(classCol, Color.white, 0.78f) : new Color(0.85f, 0.83f, 0.8f, 0.6f));
                var sw = new Rect(cell.x + Ui.Px(5), cell.y + Ui.Px(5), chipH - Ui.Px(10), chipH - Ui.Px(10));
                Ui.Tex(sw, Ui.Circle, enabled ? Ui.TierColor(b.Tier) : new Color(0.6f, 0.6f, 0.6f));
                Ui.Tex(new Rect(sw.x + sw.width * 0.2f, sw.y + sw.height * 0.2f, sw.width * 0.6f, sw.height * 0.6f), Ui.Icon(Ui.TierIcon(b.Tier)), Color.white);
                GUI.Label(new Rect(sw.xMax + Ui.Px(8), cell.y, cell.width - sw.width - Ui.Px(62), cell.height),
                    b.Name + (b.Experimental ? " *" : ""), Ui.Style(17, FontStyle.Bold, enabled ? Ui.Ink : Ui.Muted, TextAnchor.MiddleLeft, false));
                GUI.Label(new Rect(cell.xMax - Ui.Px(56), cell.y, Ui.Px(48), cell.height), enabled ? "ON" : "OFF",
                    Ui.Style(15, FontStyle.Bold, enabled ? Color.Lerp(classCol, Ui.Ink, 0.3f) : Ui.Muted, TextAnchor.MiddleRight, false));

                // Clicks are tested directly on MouseDown, where mousePosition is in the scroll
                // view's own coordinates, matching the cell rects.
                if (e.type == EventType.MouseDown && e.button == 0 && cell.Contains(e.mousePosition))
                {
                    if (enabled) draft.Disabled.Add(b.Id); else draft.Disabled.Remove(b.Id);
                    // Using the event stops the same click from being handled again later in this
                    // GUI pass.
                    e.Use();
                }
            }
            // This advance must match the per-section formula in contentH, or the list would be
            // cut off or end in empty space.
            cy += Mathf.CeilToInt(section.Buffs.Count / 2f) * (chipH + chipGap) + Ui.Px(6);
        }
        // This closes the scroll view that BeginScrollView opened above, so the legend draws in
        // panel coordinates again.
        GUI.EndScrollView();

        GUI.Label(new Rect(area.x, bottomBar - Ui.Px(6), area.width, Ui.Px(20)),
            "* experimental · badge color = tier (grey Common, blue Uncommon, gold Legendary, purple Duo)",
            Ui.Style(14, FontStyle.Italic, Ui.Muted, TextAnchor.UpperLeft, false));
    }
}
