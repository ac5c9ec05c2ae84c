/*
 * Draws a full-screen IMGUI panel with two tabs: the local player's owned cards, or the whole card
 * pool grouped under class headers. The open flag, the current tab and one scroll offset are
 * static state shared by Toggle, SwitchTab and Draw. Draw paints the dimmed backdrop, panel, tab
 * buttons and hint line, applies right-stick scrolling, then hands off to DrawMine or DrawAll.
 * Those build their row lists and draw them through DrawRow and DrawClassHeader inside a clamped
 * scroll view. A click outside the panel closes it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HoleBuffs;

/// The full screen: your current buffs, and the whole card pool.
internal static class BuffsScreen
{
    /// <summary>
    /// Set by Toggle, and cleared either by Toggle on the tab already showing or by a mouse click
    /// outside the panel in Draw.
    /// </summary>
    public static bool IsOpen;

    public enum Tab
    {
        Mine,
        All
    }

    /// Opens to the requested tab, or closes if already open on it.
    /// There is one scroll position, reset whenever the tab changes.
    private static Tab tab = Tab.Mine;
    /// <summary>
    /// Only the y component is ever changed; it is clamped at zero in Draw and against the content
    /// height in DrawMine and DrawAll.
    /// </summary>
    private static Vector2 scroll;

    /// <summary>
    /// Shorthand so layout sizes below are written as plain numbers and converted through Ui.Px.
    /// </summary>
    private static int Px(float v) => Ui.Px(v);

    /// <summary>
    /// Because scroll only resets on a tab change, closing and reopening the same tab keeps the old
    /// position; for example, open on Mine, Toggle(All) stays open, switches and resets scroll.
    /// </summary>
    public static void Toggle(Tab t)
    {
        if (IsOpen && tab == t) { IsOpen = false; return; }
        if (tab != t) scroll = Vector2.zero;
        tab = t;
        IsOpen = true;
    }

    /// <summary>
    /// Flips the tab whether or not the screen is open, and always resets scroll since the two
    /// lists have different lengths.
    /// </summary>
    public static void SwitchTab()
    {
        tab = tab == Tab.Mine ? Tab.All : Tab.Mine;
        scroll = Vector2.zero;
    }

    public static void Draw()
    {
        Ui.Ensure();
        var e = Event.current;

        Ui.Dim(0.45f);
        float w = Screen.width, h = Screen.height;
        // The panel is centred with a 14% side margin and a 6% top margin; at 1920x1080 it is
        // about 269, 65, 1382 wide and 950 tall.
        var panel = new Rect(w * 0.14f, h * 0.06f, w * 0.72f, h * 0.88f);
        Ui.PanelBox(panel);

        float y = panel.y + Px(20);
        // Only x and width of this rect matter; Ui.Text takes the vertical position through the
        // ref y and advances it.
        var head = new Rect(panel.x + Px(40), 0, panel.width - Px(80), 0);

        // ---- tabs: can also be switched with the mouse ----
        float tw = Px(260), th = Px(48);
        // The two tab buttons sit on either side of the panel's centre line, with 6 scaled pixels
        // from the centre to each.
        var rMine = new Rect(panel.center.x - tw - Px(6), y, tw, th);
        var rAll = new Rect(panel.center.x + Px(6), y, tw, th);
        // The active tab is drawn filled in Ink with Panel text; a click does the same as
        // SwitchTab, resetting scroll.
        if (Ui.Button(rMine, "Your buffs (F5)", tab == Tab.Mine ? Ui.Ink : Ui.Card,
                tab == Tab.Mine ? Ui.Panel : Ui.Ink, 20, true)) { tab = Tab.Mine; scroll = Vector2.zero; }
        if (Ui.Button(rAll, "All cards (F6)", tab == Tab.All ? Ui.Ink : Ui.Card,
                tab == Tab.All ? Ui.Panel : Ui.Ink, 20, true)) { tab = Tab.All; scroll = Vector2.zero; }
        y += th + Px(10);

        // Shows gamepad controls when Pad.Recent is true, otherwise the keyboard shortcuts.
        string hint = Pad.Recent ? "[B] close  ·  [LB]/[RB] switch tab  ·  right stick scrolls"
                                 : "Esc to close  ·  F5 / F6 switch tab  ·  F7 settings";
        Ui.Text(head, ref y, hint, Ui.Style(15, FontStyle.Italic, Ui.Muted, TextAnchor.UpperCenter, true));
        y += Px(6);

        float rs = Pad.Scroll;
        // Applied only on Repaint so the stick moves the list once per frame rather than once per
        // IMGUI event; unscaled delta time keeps it moving when game time is scaled. The lower
        // bound is clamped here, the upper bound later per tab.
        if (rs != 0f && e.type == EventType.Repaint)
            scroll.y = Mathf.Max(0, scroll.y + rs * Time.unscaledDeltaTime);

        if (tab == Tab.Mine) DrawMine(panel, head, y);
        else DrawAll(panel, head, y);

        // Runs after the tab contents, so buttons inside the panel get the click first; using the
        // event stops it from reaching anything else.
        if (e.type == EventType.MouseDown && !panel.Contains(e.mousePosition)) { IsOpen = false; e.Use(); }
    }

    // ========================= your buffs =========================

    private static void DrawMine(Rect panel, Rect head, float y)
    {
        // In classes mode the title joins each class name tinted 15% toward Ink; an id with no
        // class definition is shown as the raw id.
        string title = Offers.ClassesMode
            ? (Buffs.MyClasses.Count == 0 ? "No class yet"
                : string.Join("   +   ", Buffs.MyClasses.Select(id =>
                {
                    var c = Buffs.GetClass(id);
                    return c == null ? id
                        : $"<color={Ui.HexOf(Color.Lerp(c.Color, Ui.Ink, .15f))}><b>{c.Name}</b></color>";
                })))
            : "Regular mode";
        Ui.Text(head, ref y, title, Ui.Style(26, FontStyle.Normal, Ui.Ink, TextAnchor.UpperCenter, true));
        y += Px(2);
        Ui.Text(head, ref y, Offers.ScheduleText(), Ui.Style(15, FontStyle.Italic, Ui.Muted, TextAnchor.UpperCenter, true));

        // Each class's gains and the combined item-box odds are listed only in classes mode once
        // at least one class is held.
        if (Offers.ClassesMode && Buffs.MyClasses.Count > 0)
        {
            y += Px(4);
            foreach (var id in Buffs.MyClasses)
            {
                var c = Buffs.GetClass(id);
                if (c == null) continue;
                string col = Ui.HexOf(Color.Lerp(c.Color, Ui.Ink, 0.3f));
                Ui.Text(head, ref y, $"<color={col}><b>{c.Name}:</b></color> {string.Join(".  ", c.Gains)}.",
                    Ui.Style(15, FontStyle.Normal, Ui.Ink, TextAnchor.UpperCenter, true));
            }
            y += Px(2);
            Ui.Text(head, ref y, "Your item boxes:  " + ItemOdds.Describe(ItemOdds.TableFor(Buffs.MyClasses, null)),
                Ui.Style(15, FontStyle.Normal, Ui.Ink, TextAnchor.UpperCenter, true));
        }
        y += Px(12);

        // Cards of your classes come first, in the order of Buffs.MyClasses; any other card's
        // class gets key 8. Within a group, higher tier comes first, then name.
        var owned = Buffs.Owned()
            .OrderBy(b => Buffs.MyClasses.IndexOf(b.Class) < 0 ? 8 : Buffs.MyClasses.IndexOf(b.Class))
            .ThenByDescending(b => (int)b.Tier).ThenBy(b => b.Name).ToList();

        // The list area runs from the current y down to 30 scaled pixels above the panel bottom,
        // inset 40 on each side.
        var area = new Rect(panel.x + Px(40), y, panel.width - Px(80), panel.yMax - Px(30) - y);
        if (owned.Count == 0)
        {
            float ty = area.y + Px(30);
            Ui.Text(area, ref ty, "No cards yet. You'll pick some after each hole. Press F6 to see every card.",
                Ui.Style(22, FontStyle.Normal, Ui.Muted, TextAnchor.UpperCenter, true));
            return;
        }

        float rowH = Px(112), gap = Px(10);
        // Width leaves 20 for the scrollbar; height is count times row plus gap, so five cards at
        // scale 1 give 5 x 122 = 610.
        var content = new Rect(0, 0, area.width - Px(20), owned.Count * (rowH + gap));
        // Clamped before BeginScrollView so a stick scroll or a shorter list cannot leave the
        // offset past the end; with content 610 and area 500 the maximum is 110.
        scroll.y = Mathf.Min(scroll.y, Mathf.Max(0, content.height - area.height));
        scroll = GUI.BeginScrollView(area, scroll, content, false, false, GUIStyle.none, GUI.skin.verticalScrollbar);

        for (int i = 0; i < owned.Count; i++)
            DrawRow(new Rect(0, i * (rowH + gap), content.width, rowH), owned[i], mine: true);

        GUI.EndScrollView();
    }

    // ========================= every card =========================

    /// A divider in the "All cards" list, styled as its own class.
    private static readonly ClassDef DuoHeader = new()
    {
        Id = "duo",
        Name = "Duo cards",
        Mechanic = "One for each pair of classes",
        ColorHex = "#A854C7",
        Icon = "tier_combo",
        Gains = new[] { "Offered in Duo rounds, when everyone with two classes gets the Duo card for their pair" },
        Loss = "Each rewards doing both classes' goals at once"
    };

    private static void DrawAll(Rect panel, Rect head, float y)
    {
        // The count is the whole pool, so it can include duo cards as well as class cards.
        Ui.Text(head, ref y, $"All {Buffs.Pool.Count} cards", Ui.Style(26, FontStyle.Bold, Ui.Ink, TextAnchor.UpperCenter, true));
        Ui.Text(head, ref y,
            "<color=#4C525B><b>Common</b></color> = stats  ·  " +
            "<color=#235E96><b>Uncommon</b></color> = item effects  ·  " +
            "<color=#8E6212><b>Legendary</b></color> = one big effect",
            Ui.Style(16, FontStyle.Normal, Ui.Ink, TextAnchor.UpperCenter, true));
        y += Px(10);

        var area = new Rect(panel.x + Px(40), y, panel.width - Px(80), panel.yMax - Px(30) - y);

        // Cards are grouped by class, and each group has a header for that class.
        // Built as a flat list of rows - class header, then its cards -
        // so the whole thing is still one scrollable list.
        float rowH = Px(96), gap = Px(8), classH = Px(96);
        // A null card marks a header row; each class contributes its header followed by its
        // non-combo cards.
        var items = new List<(ClassDef header, BuffDef card)>();
        foreach (var c in Buffs.Classes)
        {
            items.Add((c, null));
            foreach (var b in Buffs.Pool.Where(b => b.Class == c.Id && !b.IsCombo))
                items.Add((c, b));
        }

        // Duo cards come at the end, under their own header - they're a different
        // thing (you get one for each pair of classes), not another class.
        items.Add((DuoHeader, null));
        // Duo cards are appended after all classes so they appear last in the scroll list.
        foreach (var d in Buffs.Duos) items.Add((DuoHeader, d));

        // Headers and cards use separate heights, summed with the gap so the content height
        // matches the drawing loop.
        float total = items.Sum(it => (it.card == null ? classH : rowH) + gap);
        var content = new Rect(0, 0, area.width - Px(20), total);
        scroll.y = Mathf.Min(scroll.y, Mathf.Max(0, content.height - area.height));
        scroll = GUI.BeginScrollView(area, scroll, content, false, false, GUIStyle.none, GUI.skin.verticalScrollbar);

        float cy = 0;
        foreach (var it in items)
        {
            float h = it.card == null ? classH : rowH;
            var r = new Rect(0, cy, content.width, h);

            // Only rows near the visible part are actually drawn; the rest
            // still take up their space, so the scrolling is the same.
            if (r.yMax >= scroll.y - Px(20) && r.y <= scroll.y + area.height + Px(20))
            {
                if (it.card == null) DrawClassHeader(r, it.header);
                else DrawRow(r, it.card, mine: false);
            }
            // The cursor advances for every item, drawn or culled, so row positions always match
            // the total height.
            cy += h + gap;
        }
        GUI.EndScrollView();
    }

    /// <summary>
    /// The duo header is recognised by reference; it shows only its first gain line and no item
    /// names, since it has no class items.
    /// </summary>
    private static void DrawClassHeader(Rect r, ClassDef c)
    {
        if (c == DuoHeader)
        {
            Ui.Round(r, Ui.RoundSmall, c.Color);
            // The circle is the row height minus 24, so 72 at scale 1 for a 96 header; its icon is
            // inset 20% instead of 18%.
            float dd2 = r.height - Px(24);
            var dc = new Rect(r.x + Px(14), r.y + Px(12), dd2, dd2);
            Ui.Tex(dc, Ui.Circle, Color.Lerp(c.Color, Color.black, 0.2f));
            Ui.Tex(new Rect(dc.x + dd2 * 0.2f, dc.y + dd2 * 0.2f, dd2 * 0.6f, dd2 * 0.6f), Ui.Icon(c.Icon), Color.white);
            float sx = dc.xMax + Px(16);
            GUI.Label(new Rect(sx, r.y + Px(8), r.width, Px(32)),
                $"{c.Name}  <size={Px(17)}>·  {c.Mechanic}</size>", Ui.Style(26, FontStyle.Bold, Color.white, TextAnchor.UpperLeft, false));
            float sy = r.y + Px(42);
            Ui.Text(new Rect(sx, 0, r.width - sx - Px(14), 0), ref sy, c.Gains[0] + ".",
                Ui.Style(15, FontStyle.Normal, Color.white, TextAnchor.UpperLeft, true));
            return;
        }

        Ui.Round(r, Ui.RoundSmall, c.Color);
        float dd = r.height - Px(24);
        var dot = new Rect(r.x + Px(14), r.y + Px(12), dd, dd);
        Ui.Tex(dot, Ui.Circle, Color.Lerp(c.Color, Color.black, 0.2f));
        Ui.Tex(new Rect(dot.x + dd * 0.18f, dot.y + dd * 0.18f, dd * 0.64f, dd * 0.64f), Ui.Icon(c.Icon), Color.white);

        float x = dot.xMax + Px(16);
        var st = Ui.Style(26, FontStyle.Bold, Color.white, TextAnchor.UpperLeft, false);
        // Class headers append the class's common and uncommon item names after the mechanic.
        GUI.Label(new Rect(x, r.y + Px(8), r.width, Px(32)),
            $"{c.Name}  <size={Px(17)}>·  {c.Mechanic}  ·  {ItemOdds.Pretty(c.CommonItem)}, {ItemOdds.Pretty(c.UncommonItem)}</size>", st);

        float yy = r.y + Px(42);
        Ui.Text(new Rect(x, 0, r.width - x - Px(14), 0), ref yy, string.Join(".  ", c.Gains) + ".", Ui.Style(15, FontStyle.Normal, Color.white, TextAnchor.UpperLeft, true));
    }

    /// Shared row for both the owned list (current value shown) and the full
    /// list (a card's max level, and what you've taken so far).

    private static void DrawRow(Rect r, BuffDef def, bool mine)
    {
        // Draws one card row; mine chooses between the owned-list wording and the full-list
        // wording in the right column.
        var classCol = def.Color;

        // Plate is tier-colored and strong, so the rarity reads from across the room.
        Ui.Round(r, Ui.RoundSmall, Color.Lerp(Ui.TierColor(def.Tier), Color.white, 0.72f));
        // A darker tier-coloured strip 8 scaled pixels wide marks the left edge.
        Ui.Round(new Rect(r.x, r.y, Px(8), r.height), Ui.RoundSmall, Ui.TierDark(def.Tier));

        // Capped at 80: owned rows give 112 - 24 = 88, capped to 80, while full-list rows give 72.
        float dd = Mathf.Min(r.height - Px(24), Px(80));
        var dot = new Rect(r.x + Px(22), r.y + Px(12), dd, dd);
        // Class colour behind the card's item sprite; fall back to the card's own
        // icon when there is no item or no sprite for it.
        if (def.Item != ItemType.None && Ui.ItemSprite(def.Item) != null)
        {
            Ui.Tex(dot, Ui.Circle, Color.Lerp(classCol, Color.white, 0.6f));
            Ui.SpriteIn(new Rect(dot.x + dd * 0.15f, dot.y + dd * 0.15f, dd * 0.7f, dd * 0.7f), Ui.ItemSprite(def.Item));
        }
        else
        {
            Ui.Tex(dot, Ui.Circle, classCol);
            Ui.Tex(new Rect(dot.x + dd * 0.18f, dot.y + dd * 0.18f, dd * 0.64f, dd * 0.64f), Ui.Icon(def.Icon ?? def.Badge), Color.white);
        }
        Ui.TierBadge(new Rect(dot.xMax - Px(20), dot.y - Px(4), Px(26), Px(26)), def.Tier);

        float x = dot.xMax + Px(20);
        // Text stops 220 scaled pixels short of the right edge, leaving room for the level column.
        var textRect = new Rect(x, r.y + Px(8), r.width - (x - r.x) - Px(220), r.height);

        // Looked up in both modes: the full list uses it to show your level, the owned list for
        // its level text.
        int stack = Buffs.Level(def.Id);
        // Duo cards name both classes; a missing class prints as empty through the
        // null-conditional access.
        string sub = def.IsCombo ? $"Duo · {def.ClassInfo?.Name} + {Buffs.GetClass(def.Class2)?.Name}"
                                 : $"{Ui.TierName(def.Tier)} · {def.ClassInfo?.Name}";
        // An item group takes precedence over a single item; the single-item suffix is added only
        // for Uncommon cards.
        if (def.ItemGroup != null) sub += $" · {Buffs.GroupName(def.ItemGroup)} card";
        else if (def.Tier == CardTier.Uncommon && def.Item != ItemType.None) sub += $" · {ItemOdds.Pretty(def.Item)} card";
        if (def.Experimental) sub += " · experimental";
        var nameStyle = Ui.Style(23, FontStyle.Normal, Ui.Ink, TextAnchor.UpperLeft, false);
        GUI.Label(new Rect(textRect.x, textRect.y, textRect.width, Px(30)),
            $"<b>{def.Name}</b>  <size={Px(15)}><color=#8A7254>{sub}</color></size>", nameStyle);

        float yy = textRect.y + Px(30);
        Ui.Text(new Rect(textRect.x, 0, textRect.width, 0), ref yy, def.Description, Ui.Style(17, FontStyle.Normal, Ui.Ink, TextAnchor.UpperLeft, true));
        if (!string.IsNullOrEmpty(def.Flavor))
            Ui.Text(new Rect(textRect.x, 0, textRect.width, 0), ref yy, "“" + def.Flavor + "”",
                Ui.Style(15, FontStyle.Italic, Color.Lerp(classCol, Ui.Ink, 0.45f), TextAnchor.UpperLeft, true));

        // Right column: where you are on this card.
        var pill = new Rect(r.xMax - Px(210), r.y + Px(10), Px(195), r.height - Px(20));
        // One-time cards show no level number; Legendary ones say so instead of the one-time
        // wording.
        string level = mine
            ? (def.OneTime ? (def.Tier == CardTier.Legendary ? "Legendary" : "One-time")
                           : $"Level {stack} of {def.MaxStacks}")
            : (def.OneTime ? (def.Tier == CardTier.Legendary ? "Legendary" : "One pick")
                           : $"Max level {def.MaxStacks}");
        // Owned rows show the card's Value text for its current effective level, or nothing when
        // Value is null; full-list rows show your level only when it is above zero.
        string amount = mine ? def.Value?.Invoke(Buffs.EffectiveNow(def)) ?? ""
                             : (stack > 0 ? $"You have level {stack}" : "");
        GUI.Label(new Rect(pill.x, pill.y, pill.width, Px(22)), level,
            Ui.Style(15, FontStyle.Bold, Ui.Muted, TextAnchor.UpperRight, false));
        GUI.Label(new Rect(pill.x, pill.y + Px(22), pill.width, pill.height - Px(22)), amount,
            Ui.Style(16, FontStyle.Bold, Color.Lerp(Ui.TierDark(def.Tier), Ui.Ink, 0.2f), TextAnchor.UpperRight, true));
    }
}
