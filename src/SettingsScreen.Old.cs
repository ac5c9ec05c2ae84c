/*
 * Draws the host's rules page as an immediate-mode GUI overlay and the main-menu button that opens
 * it. Open copies the saved rules into a draft, and every widget on the page edits only that
 * draft. Close either stores the draft and saves it, or throws it away. While the page is open,
 * the game's own event systems are switched off and turned back on when it closes. Each widget
 * function draws at a shared cursor (area and rowY) and moves it down, so Draw must set both
 * before starting each column.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace HoleBuffs;

/// <summary>The host's settings page (drawn in the menu's 2D overlay), plus the
/// "Hole Buffs" button that opens it from the main menu.</summary>
internal static class SettingsScreen
{
    public static bool IsOpen { get; private set; }

    /// <summary>
    /// Reflected handle to the menu's private intro flag. If the field lookup finds nothing, the
    /// enabled test alone decides whether the menu counts as shown.
    /// </summary>
    private static readonly System.Reflection.FieldInfo finishedIntro = AccessTools.Field(typeof(MainMenu), "finishedIntro");
    /// <summary>
    /// Working copy edited by the page. It only becomes the live rules when Save is pressed.
    /// </summary>
    private static RuleSet draft;
    private static Vector2 cardScroll;
    private static float    nextMenuCheck;
    private static bool     onMainMenu;
    /// <summary>
    /// Vertical cursor shared by Label, Choice and Stepper. Each one draws at rowY and adds its own
    /// height, so the rows stack in call order.
    /// </summary>
    private static float    rowY;

    /// <summary>True while the game is sitting on its main menu.</summary>
    private static bool OnMainMenu()
    {
        // The scene search runs at most twice per second of unscaled time, so it still updates
        // while the game is paused. Between searches the cached answer is returned.
        if (Time.unscaledTime >= nextMenuCheck)
        {
            nextMenuCheck = Time.unscaledTime + 0.5f;
            var menu = Object.FindAnyObjectByType<MainMenu>();
            onMainMenu = menu != null && menu.isActiveAndEnabled;
            // If reading the flag throws, onMainMenu keeps the result of the active-and-enabled
            // test.
            if (onMainMenu && finishedIntro != null)     // only once the menu has settled
                try { onMainMenu = (bool)finishedIntro.GetValue(menu); } catch { /* private name changed */ }
        }
        return onMainMenu;
    }

    /// EventSystems are components, so turning them off silences the game's own
    /// button presses while the settings page is open.
    private static Behaviour[] pausedEventSystems = new Behaviour[0];
    private static void PauseGameUi(bool pause)
    {
        try
        {
            if (pause)
            {
                // The type is looked up by name at run time. When it cannot be resolved, nothing
                // is paused.
                var t = System.Type.GetType("UnityEngine.EventSystems.EventSystem, UnityEngine.UI");
                // Only systems that are enabled right now are recorded, so resuming turns back on
                // exactly the ones this method switched off.
                pausedEventSystems = t == null ? new Behaviour[0]
                    : Object.FindObjectsByType(t, FindObjectsSortMode.None)
                            .OfType<Behaviour>().Where(b => b.enabled).ToArray();
                foreach (var b in pausedEventSystems) b.enabled = false;
            }
            else
            {
                // A recorded system may have been destroyed while the page was open. Unity's null
                // check skips it.
                foreach (var b in pausedEventSystems) if (b != null) b.enabled = true;
                pausedEventSystems = new Behaviour[0];
            }
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("[HoleBuffs] Couldn't pause menu input: " + e.Message); }
    }

    public static void Open()
    {
        // Guard so a second Open cannot pause again. A second pause would find no enabled systems
        // and overwrite the list, and then closing would re-enable none of them.
        if (IsOpen) return;
        // Cloning means Cancel or Escape can simply drop the draft, leaving Settings.Local
        // untouched.
        draft  = Settings.Local.Clone();
        IsOpen = true;
        PauseGameUi(true);
    }

    public static void Close(bool save)
    {
        if (!IsOpen) return;
        if (save)
        {
            // The draft object itself becomes the live rules. The next Open clones it again, so
            // later edits never reach the saved copy.
            Settings.Local = draft;
            Settings.Save();
        }
        IsOpen = false;
        PauseGameUi(false);
    }

    /// <summary>The always-visible "Hole Buffs" menu button (drawn from OnGUI).</summary>
    public static void DrawMenuButton()
    {
        // The button stays hidden while the page is open and whenever the menu check is false.
        if (IsOpen || !OnMainMenu()) return;
        Ui.Ensure();
        // the game's play buttons live bottom-right
        var r = new Rect(Screen.width - Ui.Px(330f), Screen.height - Ui.Px(110f), Ui.Px(290f), Ui.Px(64f));
        // A frame 3 units larger on every side is drawn first, so the button sits on top of it as
        // a border.
        Ui.Round(new Rect(r.x - Ui.Px(3f), r.y - Ui.Px(3f), r.width + Ui.Px(6f), r.height + Ui.Px(6f)), Ui.RoundSmall, Ui.PanelEdge);
        if (Ui.Button(r, "Hole Buffs Settings", Ui.Panel, Ui.Ink, 24)) Open();
    }

    private static Rect area;
    private static void Label(string text, int size = 22, FontStyle fs = FontStyle.Bold, Color? col = null)
    {
        // The rectangle gives only the column's x and width. The row's top comes from rowY, which
        // is passed by reference.
        var line = new Rect(area.x, 0f, area.width, 0f);
        Ui.Text(line, ref rowY, text, Ui.Style(size, fs, col ?? Ui.Ink));
    }

    private static int Choice(string label, string help, int value, (int v, string name)[] options)
    {
        float rowH = Ui.Px(50f);
        var left = new Rect(area.x, rowY, area.width * 0.42f, rowH);
        GUI.Label(left, label, Ui.Style(23, FontStyle.Bold, Ui.Ink, TextAnchor.MiddleLeft, false));
        // Each option's width is the smaller of 150 units and an equal share of 56% of the column,
        // after taking out the 8-unit gaps. With three options, two gaps are subtracted before
        // dividing by three.
        float width = System.Math.Min(Ui.Px(150f), (area.width * 0.56f - Ui.Px(8f) * (options.Length - 1)) / options.Length);
        // The options are right-aligned: starting x is the column's right edge minus all option
        // widths and gaps.
        float x0 = area.xMax - options.Length * width - (options.Length - 1) * Ui.Px(8f);
        foreach (var (v, name) in options)
        {
            bool on = v == value;
            // Pressing an option only replaces the local value. The last option pressed during the
            // event is what gets returned; otherwise the value passed in comes back unchanged.
            if (Ui.Button(new Rect(x0, rowY + Ui.Px(4f), width, rowH - Ui.Px(8f)), name, on ? Ui.Ink : Ui.Card, on ? Ui.Panel : Ui.Ink, 20)) value = v;
            x0 += width + Ui.Px(8f);
        }
        rowY += rowH;
        if (!string.IsNullOrEmpty(help))
        {
            Ui.Text(new Rect(area.x, 0f, area.width * 0.9f, 0f), ref rowY, help, Ui.Style(17, FontStyle.Italic, Ui.Muted));
            rowY += Ui.Px(8f);
        }
        return value;
    }

    private static int Stepper(string label, string help, int value, int min, int max, System.Func<int, string> show = null, int step = 1)
    {
        float rowH = Ui.Px(46f);
        var left = new Rect(area.x, rowY, area.width * 0.6f, rowH);
        GUI.Label(left, label, Ui.Style(21, FontStyle.Bold, Ui.Ink, TextAnchor.MiddleLeft, false));
        float w = Ui.Px(46f), x0 = area.xMax - (w * 2f + Ui.Px(120f) + Ui.Px(16f));
        // The last argument is value > min, and the + button gets value < max. These flags are
        // handed to Ui.Button at the two ends of the range.
        if (Ui.Button(new Rect(x0, rowY + Ui.Px(4f), w, rowH - Ui.Px(8f)), "−", Ui.Ink, Ui.Panel, 24, value > min)) value -= step;
        x0 += w + Ui.Px(8f);
        var box = new Rect(x0, rowY + Ui.Px(4f), Ui.Px(120f), rowH - Ui.Px(8f));
        Ui.Round(box, Ui.RoundSmall, Ui.Card);
        GUI.Label(box, show != null ? show(value) : value.ToString(), Ui.Style(21, FontStyle.Bold, Ui.Ink, TextAnchor.MiddleCenter, false));
        x0 += Ui.Px(120f) + Ui.Px(8f);
        if (Ui.Button(new Rect(x0, rowY + Ui.Px(4f), w, rowH - Ui.Px(8f)), "+", Ui.Ink, Ui.Panel, 24, value < max)) value += step;
        rowY += rowH;
        if (!string.IsNullOrEmpty(help))
        {
            Ui.Text(new Rect(area.x, 0f, area.width * 0.95f, 0f), ref rowY, help, Ui.Style(16, FontStyle.Italic, Ui.Muted));
            rowY += Ui.Px(6f);
        }
        // The clamp keeps the result in range even when step overshoots. For example, a max of 100
        // with a step of 5 cannot leave 105.
        return Mathf.Clamp(value, min, max);
    }

    /// <summary>
    /// Zero or less reads "Off", so 0 shows as "Off" and 4 shows as "Hole 4".
    /// </summary>
    private static string HoleText(int v) => v <= 0 ? "Off" : $"Hole {v}";

    public static void Draw()
    {
        if (!IsOpen) return;
        Ui.Ensure();
        var e = Event.current;

        // Escape is handled before anything is drawn. It discards the draft and consumes the event
        // so the game does not also act on it.
        if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { Close(false); e.Use(); return; }

        Ui.Dim(0.55f);

        var panel = new Rect(Screen.width * 0.12f, Screen.height * 0.06f, Screen.width * 0.76f, Screen.height * 0.88f);
        Ui.PanelBox(panel);

        float y = panel.y + Ui.Px(24f);
        Ui.Text(new Rect(panel.x, 0f, panel.width, 0f), ref y, "Hole Buffs Settings", Ui.Style(42, FontStyle.Bold, Ui.Ink, TextAnchor.UpperCenter));
        Ui.Text(new Rect(panel.x, 0f, panel.width, 0f), ref y, "The host's settings are used by everyone in the lobby. Changes apply when the next course starts.",
                Ui.Style(17, FontStyle.Normal, Ui.Muted, TextAnchor.UpperCenter));

        float top           = y + Ui.Px(18f);
        float gap           = Ui.Px(40f);
        // Two equal columns fill the panel after 40 units of margin on each side and one 40-unit
        // gap between them.
        float colWidth      = (panel.width - Ui.Px(80f) - gap) / 2f;
        var leftCol         = new Rect(panel.x + Ui.Px(40f), top, colWidth, 0f);
        var rightCol        = new Rect(leftCol.xMax + gap, top, colWidth, 0f);
        float bottomBar     = panel.yMax - Ui.Px(92f);

        // ---- left column: rules ----
        area = leftCol;
        rowY = top;
        // The help text switches with the current mode, so it changes in the same frame a new mode
        // is picked.
        draft.Mode = (GameMode)Choice("Game mode",
            draft.Mode == GameMode.Classes
                ? "Classes: pick 2 classes (one before hole 1, one after it). Cards only come from your classes."
                : "Regular: cards from every class can be offered. Switch cards on or off on the Cards tab.",
            (int)draft.Mode, new[] { (0, "Regular"), (1, "Classes") });
        draft.CardPower = Choice("Card power", "How many levels each card gives when you pick it.", draft.CardPower,
                                 new[] { (1, "1 level"), (2, "2 levels"), (3, "3 levels") });
        draft.CardsOffered  = Stepper("Cards offered", "How many cards appear in each normal offer.", draft.CardsOffered, 1, 6);
        // The upper bound is the CardsOffered value just set above. Lowering cards offered from 5
        // to 3 therefore clamps picks from 5 to 3 in the same frame.
        draft.PicksPerOffer = Stepper("Cards you can pick", "How many of the offered cards you take each time.", draft.PicksPerOffer, 1, draft.CardsOffered);
        // Unlimited is stored as 99 or more but shown as step 11. Stored 99 displays as
        // "Unlimited", and one press of − stores 10. Stored 10, one press of + gives 11, which the
        // next line turns back into 99.
        draft.Rerolls       = Stepper("Rerolls per course", "Press R (or the button) for new cards.", draft.Rerolls >= 99 ? 11 : draft.Rerolls, 0, 11, v => v >= 11 ? "Unlimited" : v.ToString());
        if (draft.Rerolls == 11) draft.Rerolls = 99;

        rowY += Ui.Px(8f);
        Label("Card schedule", 24);
        rowY += Ui.Px(2f);
        draft.UncommonFrom  = Stepper("Uncommon cards from", null, draft.UncommonFrom, 1, 18, v => $"After {v}");
        // A legendary slot set to 0 reads "Off" through HoleText.
        draft.LegendaryAt1  = Stepper("Legendary pick", null, draft.LegendaryAt1, 0, 18, HoleText);
        draft.LegendaryAt2  = Stepper("Second Legendary pick", null, draft.LegendaryAt2, 0, 18, HoleText);
        draft.ComboFrom     = Stepper("Combo cards from", null, draft.ComboFrom, 1, 18, v => $"Hole {v}");
        draft.ComboChance   = Stepper("Combo round chance", "In a combo round, every player gets one combo card. Otherwise nobody does.",
                                      draft.ComboChance, 0, 100, v => v == 0 ? "Off" : $"{v}%", 5);

        // ---- right column: class rules OR individual card switches ----
        area = rightCol;
        // The right column restarts the cursor at the same top as the left one.
        rowY = top;
        float half = (area.width - Ui.Px(10f)) / 2f;
        // Counts pool entries whose Id is not in Disabled. That count feeds the "on" figure on the
        // Cards tab label.
        int onCount = Buffs.Pool.Count(b => !draft.Disabled.Contains(b.Id));
        // cardsTab is static, so the chosen tab is still selected the next time the page opens.
        if (Ui.Button(new Rect(area.x, rowY, half, Ui.Px(44f)), "Class rules", !cardsTab ? Ui.Ink : Ui.Card, !cardsTab ? Ui.Panel : Ui.Ink, 19)) cardsTab = false;
        if (Ui.Button(new Rect(area.x + half + Ui.Px(10f), rowY, half, Ui.Px(44f)), $"Cards ({onCount}/{Buffs.Pool.Count} on)", cardsTab ? Ui.Ink : Ui.Card, cardsTab ? Ui.Panel : Ui.Ink, 19)) cardsTab = true;
        rowY += Ui.Px(58f);

        if (!cardsTab) DrawClassRules(); else DrawCardToggles(bottomBar);

        // ---- bottom bar: Save / Cancel / Defaults ----
        float bw = Ui.Px(200f), bh = Ui.Px(54f);
        float bx = panel.center.x - (bw * 3f + Ui.Px(40f)) / 2f, by = panel.yMax - Ui.Px(80f);
        // The three bottom buttons are chained with else-if, so at most one of them acts per
        // event.
        if (Ui.Button(new Rect(bx, by, bw, bh), "Save", new Color(0.18f, 0.55f, 0.32f), Color.white, 24))
        {
            // Clamp runs before Close so the stored rules pass through RuleSet's own limits.
            draft.Clamp();
            Close(true);
        }
        else if (Ui.Button(new Rect(bx + bw + Ui.Px(20f), by, bw, bh), "Cancel", Ui.Ink, Ui.Panel, 24))
        {
            Close(false);
        }
        else if (Ui.Button(new Rect(bx + 2f * (bw + Ui.Px(20f)), by, bw, bh), "Defaults", Ui.PanelEdge, Ui.Ink, 24))
        {
            // Defaults only resets the draft. Nothing is stored until Save is pressed.
            draft = new RuleSet();
        }
    }

    /// Right-hand tab: every class with its item pool, and the class rules.
    private static void DrawClassRules()
    {
        bool classes = draft.Mode == GameMode.Classes;
        // The class steppers are still drawn and editable in Regular mode; this note is just
        // placed above them.
        if (!classes)
        {
            Ui.Text(new Rect(area.x, 0f, area.width, 0f), ref rowY, "Class rules only apply in Classes mode.", Ui.Style(18, FontStyle.Italic, Ui.Muted));
            rowY += Ui.Px(10f);
        }

        draft.ClassCount     = Stepper("Classes per player", "How many classes each player builds per course. The 1st is picked before hole 1, the rest after holes 1, 2...",
                                       draft.ClassCount, 1, 3);
        draft.ClassesOffered = Stepper("Classes to choose from", "How many classes are shown at each class pick.", draft.ClassesOffered, 2, 5);
        draft.ClassItemOdds  = Stepper("Class item odds", "Everyone gets Pistol, Coffee, Shield and Spring Boots. Each item your classes unlock is this many times as likely as one of those.",
                                       draft.ClassItemOdds, 1, 5, v => $"{v}x");

        rowY += Ui.Px(10f);
        Label("The five classes", 22);
        rowY += Ui.Px(4f);

        foreach (var c in Buffs.Classes)
        {
            var line = new Rect(area.x, rowY, area.width, Ui.Px(40f));
            Ui.Round(line, Ui.RoundSmall, new Color(c.Color.r, c.Color.g, c.Color.b, 0.16f));
            Ui.Tex(new Rect(line.x + Ui.Px(6f),  line.y + Ui.Px(4f), Ui.Px(32f), Ui.Px(32f)), Ui.Circle, c.Color);
            Ui.Tex(new Rect(line.x + Ui.Px(11f), line.y + Ui.Px(9f), Ui.Px(22f), Ui.Px(22f)), Ui.Icon(c.Icon), Color.white);

            // Combo cards are left out of each class's count; they are listed in their own group
            // on the Cards tab.
            int cards = Buffs.Pool.Count(b => b.Class == c.Id && !b.IsCombo);
            // The regex inserts a space wherever a lowercase letter is followed by an uppercase
            // one, so SpringBoots displays as Spring Boots.
            string items = string.Join(", ", c.Items.Select(i => System.Text.RegularExpressions.Regex.Replace(i.ToString(), "(?<=[a-z])(?=[A-Z])", " ")));
            GUI.Label(new Rect(line.x + Ui.Px(48f), line.y, line.width - Ui.Px(56f), line.height),
                      $"<b>{c.Name}</b>  ·  {cards} cards  ·  {items}", Ui.Style(17, FontStyle.Normal, Ui.Ink, TextAnchor.MiddleLeft, false));
            rowY += line.height + Ui.Px(5f);
        }
    }

    /// Everything you can be offered, sorted under its class (or Combos), each one
    /// switchable on or off. Scrolls on its own.
    private static bool cardsTab;
    private static void DrawCardToggles(float bottomBar)
    {
        var ev = Event.current;

        float half = (area.width - Ui.Px(10f)) / 2f;
        // All on clears the disabled set, and All off adds every pool Id to it.
        if (Ui.Button(new Rect(area.x, rowY, half, Ui.Px(38f)), "All on", Ui.Ink, Ui.Panel, 17)) draft.Disabled.Clear();
        if (Ui.Button(new Rect(area.x + half + Ui.Px(10f), rowY, half, Ui.Px(38f)), "All off", Ui.Ink, Ui.Panel, 17))
            foreach (var b in Buffs.Pool) draft.Disabled.Add(b.Id);
        rowY += Ui.Px(48f);

        // One group per class holds that class's non-combo cards, and a final Combos group holds
        // every combo card.
        var groups = Buffs.Classes.Select(c => (c.Name, c.Color, Buffs.Pool.Where(b => b.Class == c.Id && !b.IsCombo).ToList())).ToList();
        groups.Add(("Combos", Ui.ComboColor, Buffs.Pool.Where(b => b.IsCombo).ToList()));

        var viewport = new Rect(area.x, rowY, area.width, bottomBar - rowY - Ui.Px(10f));
        float chipH = Ui.Px(42f), chipGap = Ui.Px(6f), headH = Ui.Px(32f);
        // The scroll content height must be known before BeginScrollView. Each group takes a
        // header, plus one row per two cards rounded up, plus 6 units. With 5 cards that is a
        // header and 3 rows.
        float total = groups.Sum(g => headH + Mathf.CeilToInt(g.Item3.Count / 2f) * (chipH + chipGap) + Ui.Px(6f));
        // The content is 20 units narrower than the viewport, leaving room for the vertical
        // scrollbar.
        var content = new Rect(0f, 0f, viewport.width - Ui.Px(20f), total);
        cardScroll = GUI.BeginScrollView(viewport, cardScroll, content, false, false, GUIStyle.none, GUI.skin.verticalScrollbar);

        float chipW = (content.width - chipGap) / 2f;
        float y = 0f;
        foreach (var (name, color, list) in groups)
        {
            GUI.Label(new Rect(0f, y, content.width, headH), name, Ui.Style(18, FontStyle.Bold, Color.Lerp(color, Ui.Ink, 0.35f), TextAnchor.MiddleLeft, false));
            y += headH;
            for (int i = 0; i < list.Count; i++)
            {
                var b = list[i];
                bool on = !draft.Disabled.Contains(b.Id);
                // Cards fill two columns: index i goes in column i % 2 and row i / 2, so card 3
                // lands in the right column of the second row.
                var box = new Rect((i % 2) * (chipW + chipGap), y + (i / 2) * (chipH + chipGap), chipW, chipH);
                var tint = b.Color;
                Ui.Round(box, Ui.RoundSmall, on ? Color.Lerp(tint, Color.white, 0.78f) : new Color(0.85f, 0.83f, 0.8f, 0.6f));
                var dotBox = new Rect(box.x + Ui.Px(5f), box.y + Ui.Px(5f), chipH - Ui.Px(10f), chipH - Ui.Px(10f));
                Ui.Tex(dotBox, Ui.Circle, on ? Ui.TierColor(b.Tier) : new Color(0.6f, 0.6f, 0.6f));
                Ui.Tex(new Rect(dotBox.x + dotBox.width * 0.2f, dotBox.y + dotBox.height * 0.2f, dotBox.width * 0.6f, dotBox.height * 0.6f),
                       Ui.Icon(Ui.TierIcon(b.Tier)), Color.white);
                GUI.Label(new Rect(dotBox.xMax + Ui.Px(8f), box.y, box.width - dotBox.width - Ui.Px(62f), box.height),
                          b.Name + (b.Experimental ? " *" : ""), Ui.Style(17, FontStyle.Bold, on ? Ui.Ink : Ui.Muted, TextAnchor.MiddleLeft, false));
                GUI.Label(new Rect(box.xMax - Ui.Px(56f), box.y, Ui.Px(48f), box.height), on ? "ON" : "OFF",
                          Ui.Style(15, FontStyle.Bold, on ? Color.Lerp(tint, Ui.Ink, 0.3f) : Ui.Muted, TextAnchor.MiddleRight, false));
                // Clicks are caught directly on left MouseDown inside the chip. Inside the scroll
                // view, mousePosition is in content coordinates, so it lines up with box.
                if (ev.type == EventType.MouseDown && ev.button == 0 && box.Contains(ev.mousePosition))
                {
                    if (on) draft.Disabled.Add(b.Id); else draft.Disabled.Remove(b.Id);
                    // Using the event stops it from reaching other controls during the same pass.
                    ev.Use();
                }
            }
            // Moves past this group's rows with the same formula used for the content height, so
            // the drawn layout and the scroll size match.
            y += Mathf.CeilToInt(list.Count / 2f) * (chipH + chipGap) + Ui.Px(6f);
        }
        GUI.EndScrollView();

        // The footnote sits just above the bottom bar, below the viewport, which ends 10 units
        // above that bar.
        var footnote = new Rect(area.x, bottomBar - Ui.Px(6f), area.width, Ui.Px(20f));
        GUI.Label(footnote, "* experimental · badge color = tier (gray Common, green Uncommon, gold Legendary, purple Combo)", Ui.Style(14, FontStyle.Italic, Ui.Muted, TextAnchor.UpperLeft, false));
    }
}
