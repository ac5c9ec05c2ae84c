/*
 * Draws the mod's immediate-mode GUI: a HUD in the top-left corner, and full-screen panels for
 * choosing cards, for choosing a class, and for explaining Focus. Each public draw method calls
 * Ui.Ensure, lays everything out again from the current screen size, and reads its state from
 * Buffs, Offers, Focus, Settings.Active, Pad and Plugin. The picking screens hit-test
 * Event.current while drawing. They return the index of a card clicked with the left button, or
 * -1, and report the hovered index through an out parameter, so the caller must call them on each
 * GUI pass and act on what they return. Every size goes through Px so the layout scales.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace HoleBuffs;

// Everything the player sees and picks with, in one place.
internal static class CardOverlay
{
    /// <summary>
    /// Unscaled left margin. The HUD uses it twice: as the panel's x on screen and as the text
    /// inset inside that panel, so changing it moves both.
    /// </summary>
    private const float LeftX = 16f;

    /// <summary>
    /// Forwards the config to Ui. No state is kept in this class.
    /// </summary>
    public static void Init(ConfigFile config) => Ui.Init(config);
    /// <summary>
    /// Scales an unscaled pixel value through Ui and returns whole pixels.
    /// </summary>
    private static int Px(float v) => Ui.Px(v);
    /// <summary>
    /// Keeps at most one decimal: 2.5 prints "2.5" and 3.0 prints "3".
    /// </summary>
    private static string F(float x) => x.ToString("0.#");

    // --- Persistent HUD ---

    public static void DrawHud(string waiting = null)
    {
        Ui.Ensure();
        // In classes mode the title joins the owned class names, each one tinted. An id with no
        // class definition is shown raw. Outside classes mode the title shows the count of owned
        // cards.
        var title = Offers.ClassesMode
            ? (Buffs.MyClasses.Count == 0 ? "No class yet"
              : string.Join("  +  ", Buffs.MyClasses.Select(id =>
                { var c = Buffs.GetClass(id);
                  // Pulls the class color 15% toward the ink color. The null check falls back to
                  // the bare id.
                  return c != null ? "<color=" + Ui.HexOf(Color.Lerp(c.Color, Ui.Ink, 0.15f)) + ">" + c.Name + "</color>" : id; })))
            : $"Hole Buffs  ·  {Buffs.Owned().Count()} cards";
        var titleStyle = Ui.Style(22, FontStyle.Bold, Ui.Ink, TextAnchor.MiddleLeft);
        var hintStyle = Ui.Style(15, FontStyle.Normal, Ui.Muted, TextAnchor.MiddleLeft);
        string hint = "<b>F5</b> your buffs   ·   <b>F7</b> settings";
        // Each line is measured so that the panel hugs the widest one. With a 200-pixel title, a
        // 260-pixel hint and no waiting line, the width is 260 + Px(32).
        Vector2 ts = titleStyle.CalcSize(new GUIContent(title));
        Vector2 hs = hintStyle.CalcSize(new GUIContent(hint));
        // A null waiting line measures as zero, so it drops out of both the width max and the
        // height sum.
        Vector2 ws = waiting != null ? hintStyle.CalcSize(new GUIContent(waiting)) : Vector2.zero;
        float w = Mathf.Max(ts.x, Mathf.Max(hs.x, ws.x)) + Px(32f);
        // The Px(4) added here for the waiting line matches the 4-pixel gap that the hint row adds
        // to y below.
        float h = ts.y + hs.y + (waiting != null ? ws.y + Px(4f) : 0f) + Px(18f);
        var panel = new Rect(Px(LeftX), Px(14f), w, h);
        Ui.Round(panel, Ui.RoundSmall, new Color(Ui.Panel.r, Ui.Panel.g, Ui.Panel.b, 0.9f));
        float y = panel.y + Px(8f);
        GUI.Label(new Rect(panel.x + Px(LeftX), y, w, ts.y), title, titleStyle); y += ts.y;
        GUI.Label(new Rect(panel.x + Px(LeftX), y, w, hs.y), hint, hintStyle); y += hs.y + Px(4f);
        if (waiting != null)
            GUI.Label(new Rect(panel.x + Px(LeftX), y, w, ws.y), waiting,
                Ui.Style(15, FontStyle.Bold, Ui.Ink, TextAnchor.MiddleLeft));

        // Focus bar on the left
        if (Focus.Active) DrawFocusBar();
        // Otherwise just the status line
        else DrawStatusOnly();
    }

    /// Shows Focus's status line when the bar is hidden.
    private static void DrawStatusOnly()
    {
        // Reads the status line from Focus on each call, so it updates without any caching here.
        string status = Focus.Status();
        if (string.IsNullOrEmpty(status)) return;
        // Places the box's top edge at mid-screen, where the Focus bar would be centered.
        DrawStatus(status, Px(LeftX), Screen.height * 0.5f);
    }

    /// One line of status in its own box. Returns where it ends.
    private static float DrawStatus(string status, float x, float y)
    {
        // The box is the text size plus 20 wide and 6 tall. The label is inset by 10, which leaves
        // 10 pixels on each side.
        GUIStyle fs = Ui.Style(15, FontStyle.Bold, Ui.Ink, TextAnchor.MiddleLeft);
        Vector2 fsz = fs.CalcSize(new GUIContent(status));
        var box = new Rect(x, y,
            fsz.x + Px(20f), fsz.y + Px(6f));
        Ui.Round(box, Ui.RoundSmall, new Color(Ui.Panel.r, Ui.Panel.g, Ui.Panel.b, 0.8f));
        GUI.Label(new Rect(box.x + Px(10f), box.y, fsz.x, box.height), status, fs);
        return box.yMax;
    }

    /// <summary>
    /// Draws a vertical panel centered on the screen's height. It holds a header, five pegs that
    /// fill from the bottom up, the level and bonus lines, the status line beneath, and up to three
    /// fading event popups to its right.
    /// </summary>
    private static void DrawFocusBar()
    {
        // Two colors when two classes have their challenge
        var ownClasses = Buffs.MyClasses.Select(id => new
            {
                Class = Buffs.GetClass(id),
                Has = Buffs.Has(Buffs.ChallengeId(id)),
            })
            .Where(x => x.Has && x.Class != null).Select(x => x.Class).ToList();
        // Uses the colors of the first two owned classes whose Challenge card is held. Gold is
        // used when there are none, and the second color repeats the first when there is only one.
        Color col = ownClasses.Count > 0 ? ownClasses[0].Color : Ui.Gold;
        Color col2 = ownClasses.Count > 1 ? ownClasses[1].Color : col;
        // Pegs at index MaxLevel and above are drawn greyed and locked.
        int unlocked = Focus.MaxLevel;
        int lv = Focus.Level, pts = Focus.Points;
        int bonus = Settings.Active.FocusPct;
        float boxW = Px(34f), boxH = Px(26f), gap = Px(5f), pad = Px(10f);
        float hdr = Px(22f);
        // Five peg heights plus the four gaps between them. At scale 1 this gives 5*26 + 4*5 =
        // 150.
        float segH = 5 * boxH + 4 * gap;
        float w = Px(96f);
        // At scale 1 the height is 10+22+4+150+6+44+10 = 246, so the panel's top sits 123 pixels
        // above mid-screen.
        float h = pad + hdr + Px(4f) + segH + Px(6f) + hdr * 2f + pad;
        var panel = new Rect(Px(LeftX), Screen.height * 0.5f - h / 2f, w, h);
        Ui.Round(panel, Ui.RoundSmall, new Color(Ui.Panel.r, Ui.Panel.g, Ui.Panel.b, 0.88f));

        float y = panel.y + pad;
        GUI.Label(new Rect(panel.x, y, w, hdr), "<color=" + Ui.HexOf(Color.Lerp(col, Ui.Ink, 0.25f))
            + ">FOCUS</color>", Ui.Style(17, FontStyle.Bold, Ui.Ink, TextAnchor.MiddleCenter));
        y += hdr + Px(4f);

        // Segments, bottom up
        float left = panel.x + (w - boxW) / 2f;
        for (int i = 0; i < 5; i++)
        {
            // Peg 0 is at the bottom. At scale 1, i=0 sits at y+124 and i=4 sits at y.
            var box = new Rect(left, y + segH - (i + 1) * boxH - i * gap, boxW, boxH);
            if (i >= unlocked)
            {
                Ui.Round(box, Ui.RoundSmall, new Color(0.55f, 0.53f, 0.5f, 0.35f));
                continue;
            }
            Ui.Round(box, Ui.RoundSmall, new Color(Ui.Ink.r, Ui.Ink.g, Ui.Ink.b, 0.22f));
            // The fill is an integer clamped to 0 or 1, so a peg is either full or empty. With
            // pts=3, pegs 0 to 2 are full and the rest are empty.
            int fill = Mathf.Clamp(pts - i, 0, 1);
            if (fill > 0)
            {
                // Even pegs take the first color and odd pegs the second. With only one class the
                // two colors are the same.
                Color c = i % 2 == 0 ? col : col2;
                float f = box.height * fill;
                Ui.Round(new Rect(box.x, box.yMax - f, box.width, f), Ui.RoundSmall, c);
            }
        }
        y += segH + Px(6f);
        // The level shown comes from Focus.Level, read separately from the Points that fill the
        // pegs.
        GUI.Label(new Rect(panel.x, y, w, hdr), $"{lv}/5", Ui.Style(17, FontStyle.Bold, Ui.Ink, TextAnchor.MiddleCenter));
        y += hdr;
        // The bonus is the level times FocusPct. For example, level 3 with a FocusPct of 10 shows
        // "+30%".
        GUI.Label(new Rect(panel.x, y, w, hdr),
            lv > 0 ? $"Commons <b>+{lv * bonus}%</b>" : "Commons +0%",
            Ui.Style(13, FontStyle.Normal, Ui.Ink, TextAnchor.MiddleCenter));

        // Status line under the bar
        string status = Focus.Status();
        // The status box sits 6 pixels under the bar, and nothing is drawn when the status is null
        // or empty.
        if (!string.IsNullOrEmpty(status))
            DrawStatus(status, panel.x, panel.yMax + Px(6f));

        // Event popups. The last three from the past few seconds, stacked beside the bar.
        float yy = panel.y + Px(6f);
        // Reversing before Take keeps the three entries at the end of the returned sequence, and
        // draws them from the top down in reversed order.
        foreach (var t in Focus.RecentPopups(2.5f).Reverse().Take(3))
        {
            float age = Time.unscaledTime - t.Time;
            // Alpha stays 1 until the popup is 1.5 seconds old, then falls to 0 at 2.5 seconds,
            // rounded to tenths. At age 2.04 it is 1 - 0.54 = 0.46, which rounds to 0.5.
            float alpha = Mathf.Round(Mathf.Clamp01(1f - (age - 1.5f)) * 10f) / 10f;
            // Ages from about 2.45 seconds on round to 0 and are skipped. They take no vertical
            // space.
            if (alpha <= 0f) continue;
            GUIStyle bs = Ui.Style(t.Big ? 19 : 16, FontStyle.Bold, new Color(Ui.Ink.r, Ui.Ink.g, Ui.Ink.b, alpha), TextAnchor.MiddleLeft);
            Vector2 bsz = bs.CalcSize(new GUIContent(t.Text));
            var bx = new Rect(panel.xMax + Px(10f), yy, bsz.x + Px(20f), bsz.y + Px(6f));
            // Big popups use the first class color and bad ones use red, with white text for both.
            // Other popups use the panel color with ink text.
            Color bg = t.Big ? col : t.Bad ? new Color(0.72f, 0.25f, 0.2f) : Ui.Panel;
            Ui.Round(bx, Ui.RoundSmall, new Color(bg.r, bg.g, bg.b, 0.85f * alpha));
            GUI.Label(new Rect(bx.x + Px(10f), bx.y, bsz.x, bx.height), t.Text,
                t.Big || t.Bad ? Ui.Style(t.Big ? 19 : 16, FontStyle.Bold, new Color(1f, 1f, 1f, alpha), TextAnchor.MiddleLeft) : bs);
            yy += bx.height + Px(4f);
        }
    }

    // --- Picking screens ---

    private static Rect Panel(bool legendary)
    {
        // The panel covers the middle 80% of the screen. At 1920x1080 it is x=192, y=108,
        // 1536x864.
        float sw = Screen.width, sh = Screen.height;
        var rect = new Rect(sw * 0.1f, sh * 0.1f, sw * 0.8f, sh * 0.8f);
        // Legendary adds a half-transparent outer ring 14 pixels out, a solid ring 6 pixels out,
        // and a cream-tinted fill. The returned rect is the same either way, so layout does not
        // change.
        if (legendary)
        {
            Ui.Round(new Rect(rect.x - Px(14f), rect.y - Px(14f), rect.width + Px(28f), rect.height + Px(28f)),
                Ui.RoundPanel, new Color(Ui.LegendaryColor.r, Ui.LegendaryColor.g, Ui.LegendaryColor.b, 0.55f));
            Ui.Round(new Rect(rect.x - Px(6f), rect.y - Px(6f), rect.width + Px(12f), rect.height + Px(12f)),
                Ui.RoundPanel, Ui.LegendaryColor);
            Ui.Round(rect, Ui.RoundPanel, Color.Lerp(Ui.Panel, new Color(1f, 0.93f, 0.7f), 0.45f));
        }
        else
        {
            Ui.PanelBox(rect);
        }
        return rect;
    }

    /// <summary>
    /// Returns the index of a card clicked this pass, or -1. It also outputs the hovered index and
    /// whether Reroll was pressed. picksLeft only changes the title, and selected only raises and
    /// highlights one card.
    /// </summary>
    public static int Draw(Offer offer, int selected, int picksLeft, out int hovered, out bool rerollClicked)
    {
        hovered = -1;
        rerollClicked = false;
        Ui.Ensure();
        RuleSet r = Settings.Active;
        List<BuffDef> cards = offer.Cards;
        bool legendary = offer.Kind == OfferKind.Legendary;
        // The legendary pick dims the game behind it more strongly.
        Ui.Dim(legendary ? 0.6f : 0.45f);
        var panel = Panel(legendary);

        // The text rect has zero height. Ui.Text advances y through ref, and that y is where the
        // cards are placed later.
        float y = panel.y + panel.height * 0.03f;
        var textRect = new Rect(panel.x + Px(40f), y, panel.width - Px(80f), 0);
        string title, sub;
        if (legendary)
        {
            title = "LEGENDARY PICK";
            sub = "Only Legendary cards this round. You keep it for the rest of the course, so choose carefully.";
        }
        else if (offer.Kind == OfferKind.Starter)
        {
            title = "Your first card";
            // If StarterClass has no definition, the null-conditional gives null, which
            // concatenates as an empty name.
            sub = "Pick a card from " + Buffs.GetClass(offer.StarterClass)?.Name + ". Common cards raise your stats.";
        }
        else
        {
            title = picksLeft > 1 ? $"Hole {offer.HoleNumber} complete! Choose {picksLeft} cards"
                : $"Hole {offer.HoleNumber} complete! Choose a card";
            // Class summary first, when there is one.
            string who = Offers.ClassSummary();
            // The class summary is prefixed only when Offers returns one.
            sub = (who != null ? who + "   ·   " : "") +
                "<color=" + Ui.HexOf(Ui.CommonDark) + "><b>Common</b></color> stats   ·   " +
                "<color=" + Ui.HexOf(Ui.UncommonDark) + "><b>Uncommon</b></color> item effects   ·   Pick again to level up";
        }
        // The Duo notice is put in front of the subtitle built above, so it reads first.
        if (offer.ComboRound)
            sub = "<color=" + Ui.HexOf(Color.Lerp(Ui.ComboColor, Ui.Ink, 0.2f)) + "><b>DUO ROUND:</b> everyone gets the Duo card for their two classes.</color>   " + sub;
        if (r.CardPower > 1) sub += $"   ·   Each card gives {r.CardPower} levels";
        Ui.Text(textRect, ref y, title, Ui.Style(legendary ? 50 : 44, FontStyle.Bold,
            legendary ? Color.Lerp(Ui.LegendaryColor, Ui.Ink, 0.45f) : Ui.Ink,
            TextAnchor.MiddleCenter));
        y += Px(4f);
        Ui.Text(textRect, ref y, sub, Ui.Style(19, legendary ? FontStyle.Bold : FontStyle.Normal, Ui.Muted, TextAnchor.MiddleCenter));

        // Card rect
        int n = cards.Count;
        float maxW = panel.width * 0.26f, gap = panel.width * 0.025f;
        // Max(1, n) avoids dividing by zero with no cards. With a 1536-wide panel and 3 cards, the
        // even split is 460.8, so the 399.36 cap wins. With 5 cards the split is 261.12, so scale
        // = 0.654.
        float cardW = Mathf.Min(maxW, (panel.width - (n + 1) * gap) / Mathf.Max(1, n));
        // Text scale follows the shrink but stops at 0.62, so narrow cards keep readable fonts
        // even when cardW keeps falling. 170 / 260 gives 0.65.
        float scale = Mathf.Clamp(cardW / maxW, 0.62f, 1f);
        // Cards start at 17% of the panel's height, or 26 pixels below the subtitle if that is
        // lower, so long subtitles push the cards down.
        float cardTop = Mathf.Max(panel.y + panel.height * 0.17f, y + Px(26f));
        // The bottom 11% is kept free for the reroll button and the timer.
        float cardH = panel.yMax - panel.height * 0.11f - cardTop;
        // Spacing is recomputed so the gaps are equal even when cardW hit its cap. In the 3-card
        // case it is (1536 - 1198.08) / 4 = 84.48.
        float spacing = (panel.width - n * cardW) / (n + 1);
        int clicked = -1;
        Event ev = Event.current;
        for (int i = 0; i < n; i++)
        {
            BuffDef def = cards[i];
            bool isSel = i == selected;
            // The selected card is raised 12 pixels, and its hit area moves with it.
            var cardRect = new Rect(panel.x + spacing + i * (cardW + spacing), cardTop - (isSel ? Px(12f) : 0), cardW, cardH);
            if (cardRect.Contains(ev.mousePosition))
            {
                hovered = i;
                // Use() consumes the left-click so other controls drawn later in this pass do not
                // also react to it.
                if (ev.type == EventType.MouseDown && ev.button == 0) { clicked = i; ev.Use(); }
            }
            DrawCard(cardRect, def, i, isSel, scale, r);
        }

        // Bottom row: timer and reroll
        float btnY = panel.yMax - panel.height * 0.075f;
        int left = Offers.RerollsLeft;
        // A Rerolls setting of 99 or more shows no count.
        string rr = r.Rerolls >= 99 ? "Reroll (R)" : $"Reroll (R) · {left} left";
        // The button is disabled at zero rerolls left, so rerollClicked stays false.
        if (Ui.Button(new Rect(panel.xMax - Px(260f) - Px(40f), btnY - Px(6f), Px(260f), Px(46f)), rr, Ui.Ink, Ui.Panel, 20, left > 0))
            rerollClicked = true;
        DrawTimer(panel, btnY);
        DrawPadHint(panel, btnY, "[A] pick   ·   [X] reroll   ·   D-pad move");

        return clicked;
    }

    /// <summary>
    /// Layers a drop shadow, a gold glow for Legendary cards, a white ring when selected, a dark
    /// tier frame and a tier-colored face. k scales the inner sizes, but the outer ring offsets
    /// stay unscaled.
    /// </summary>
    private static void DrawCard(Rect card, BuffDef def, int index, bool isSel, float k, RuleSet rules)
    {
        CardTier tier = def.Tier;
        Color tierCol = Ui.TierColor(tier), tierDrk = Ui.TierDark(tier);
        Color classCol = def.Color;
        bool legendaryCard = tier == CardTier.Legendary;

        Ui.Round(new Rect(card.x + Px(4f), card.y + Px(8f), card.width, card.height), Ui.RoundCard,
            new Color(0.15f, 0.1f, 0.05f, isSel ? 0.3f : 0.16f));
        if (legendaryCard)
            Ui.Round(new Rect(card.x - Px(9f), card.y - Px(9f), card.width + Px(18f), card.height + Px(18f)),
                Ui.RoundCard, new Color(Ui.LegendaryColor.r, Ui.LegendaryColor.g, Ui.LegendaryColor.b, isSel ? 0.8f : 0.45f));
        if (isSel) Ui.Round(new Rect(card.x - Px(5f), card.y - Px(5f), card.width + Px(10f), card.height + Px(10f)), Ui.RoundCard, new Color(1f, 1f, 1f, 0.95f));
        Ui.Round(card, Ui.RoundCard, tierDrk);
        float m = Px(7f * k);
        var inner = new Rect(card.x + m, card.y + m, card.width - 2 * m, card.height - 2 * m);
        Ui.Round(inner, Ui.RoundCard, tierCol);

        float pad = Px(12f * k);
        var content = new Rect(inner.x + pad, inner.y + pad, inner.width - 2 * pad, 0);

        var namePill = new Rect(content.x, content.y, content.width, Px(50f * k));
        Ui.Round(namePill, Ui.RoundSmall, tierDrk);
        GUI.Label(namePill, def.Name, Ui.Style(Mathf.RoundToInt(28f * k), FontStyle.Bold, Color.white, TextAnchor.MiddleCenter));
        // Tier badge hanging off the top corner
        float tb = Px(50f * k);
        // The badge hangs off the top-right corner by 20% of its size.
        Ui.TierBadge(new Rect(card.xMax - tb * 0.8f, card.y - tb * 0.2f, tb, tb), tier);

        float y = namePill.yMax + Px(6f * k);
        // The order matters here: Challenge and Common come first, and every other tier except
        // Uncommon reads "One pick". Uncommon cards show their group name, "Item" when there is no
        // item, or the item's readable name.
        string what = tier == CardTier.Challenge ? "Unlocks Focus"
            : tier == CardTier.Common ? "Stat"
            : tier != CardTier.Uncommon ? "One pick"
            : def.ItemGroup != null ? Buffs.GroupName(def.ItemGroup)
            : def.Item == ItemType.None ? "Item" : ItemOdds.Pretty(def.Item);
        // Duo cards name both classes. A missing class definition shows up as an empty name.
        string classLine = tier == CardTier.Combo
            ? def.ClassInfo?.Name + " + " + Buffs.GetClass(def.Class2)?.Name + "  ·  Duo"
            : def.ClassInfo?.Name + "  ·  " + Ui.TierName(tier) + "  ·  " + what;
        Ui.Text(new Rect(content.x, 0, content.width, 0), ref y, classLine.ToUpper(),
            Ui.Style(Mathf.RoundToInt(14f * k), FontStyle.Bold, Color.Lerp(tierDrk, Color.black, 0.15f), TextAnchor.UpperCenter));
        y += Px(6f * k);

        // The icon is 36% of the inner width, capped at 118 scaled pixels.
        float iconSize = Mathf.Min(inner.width * 0.36f, Px(118f * k));
        var iconRect = new Rect(content.center.x - iconSize / 2, y, iconSize, iconSize);
        Ui.Tex(new Rect(iconRect.x - Px(5f), iconRect.y - Px(5f), iconSize + Px(10f), iconSize + Px(10f)), Ui.Circle, tierDrk);
        // Item cards draw the item sprite on a pale class-colored disc. Cards with no item, or an
        // item with no sprite, draw the class icon instead.
        if (def.Item != ItemType.None && Ui.ItemSprite(def.Item) != null)
        {
            Ui.Tex(iconRect, Ui.Circle, Color.Lerp(classCol, Color.white, 0.78f));
            Ui.SpriteIn(new Rect(iconRect.x + iconSize*0.16f, iconRect.y + iconSize*0.16f, iconSize*0.68f, iconSize*0.68f), Ui.ItemSprite(def.Item));
            // Class mark down in the corner, so the class is plain
            if (def.Badge != null)
            {
                // The class mark is 42% of the icon's size and overlaps the icon's bottom-right
                // edge by 15% of its own size.
                float s = iconSize * 0.42f;
                var mark = new Rect(iconRect.xMax - s * 0.85f, iconRect.yMax - s * 0.85f, s, s);
                Ui.Tex(new Rect(mark.x - Px(3f), mark.y - Px(3f), s + Px(6f), s + Px(6f)), Ui.Circle, tierDrk);
                Ui.Tex(mark, Ui.Circle, classCol);
                Ui.Tex(new Rect(mark.x + s * 0.2f, mark.y + s * 0.2f, s * 0.6f, s * 0.6f), Ui.Icon(def.Badge), Color.white);
            }
        }
        else
        {
            Ui.Tex(iconRect, Ui.Circle, classCol);
            Ui.Tex(new Rect(iconRect.x + iconSize * 0.17f, iconRect.y + iconSize * 0.17f, iconSize * 0.66f, iconSize * 0.66f),
                Ui.Icon(def.Icon ?? def.Badge), Color.white);
        }
        y = iconRect.yMax + Px(10f * k);

        // Body: description and level lines, above the number pill.
        float slotW = Px(50f * k), slotH = Px(36f * k);
        // The number pill is anchored to the inner bottom, and the body fills the space between
        // the icon and the pill.
        var numberPill = new Rect(content.center.x - slotW / 2, inner.yMax - slotH - Px(10f * k), slotW, slotH);

        var body = new Rect(content.x, y, content.width, numberPill.y - Px(10f * k) - y);
        Ui.Round(body, Ui.RoundCard, Ui.Card);
        float innerPad = Px(12f * k);
        var area = new Rect(body.x + innerPad, 0, body.width - 2 * innerPad, 0);
        float ytxt = body.y + innerPad;
        Ui.Text(area, ref ytxt, def.Description,
            Ui.Style(Mathf.RoundToInt(21f * k), FontStyle.Normal, Ui.Ink, TextAnchor.UpperCenter));
        if (!string.IsNullOrEmpty(def.Flavor))
        {
            ytxt += Px(8f * k);
            Ui.Text(area, ref ytxt, "“" + def.Flavor + "”",
                Ui.Style(Mathf.RoundToInt(18f * k), FontStyle.Italic, Color.Lerp(classCol, Ui.Ink, 0.45f),
                    TextAnchor.UpperCenter));
        }
        // Level line and notes sit at the bottom of the body.
        int curLv = Buffs.Level(def.Id), gain = Buffs.GainFor(def, rules.CardPower);
        var lines = new List<(string text, GUIStyle style)>();
        var gStyle = Ui.Style(Mathf.RoundToInt(16f * k), FontStyle.Normal, Ui.Muted, TextAnchor.UpperCenter);
        var bStyle = Ui.Style(Mathf.RoundToInt(19f * k), FontStyle.Bold, Color.Lerp(tierDrk, Ui.Ink, 0.2f), TextAnchor.UpperCenter);
        var sStyle = Ui.Style(Mathf.RoundToInt(14f * k), FontStyle.Italic, Ui.Muted, TextAnchor.UpperCenter);
        // One-time cards show a note instead of levels.
        if (def.OneTime) lines.Add((legendaryCard ? "One pick · no levels" : "One-time card", gStyle));
        else lines.Add((curLv > 0 ? $"Level {curLv} → {curLv + gain}  ·  max {def.MaxStacks}"
            : $"New  ·  max level {def.MaxStacks}", bStyle));
        string extra = "";
        if (def.Experimental) extra += "Experimental";
        // The separator is added only when a note already precedes this one.
        if (def.Needs == "host") extra += (extra.Length > 0 ? "  ·  " : "") + "Host needs the mod";
        else if (def.Needs == "everyone") extra += (extra.Length > 0 ? "  ·  " : "") + "Everyone needs the mod";
        if (extra.Length > 0) lines.Add((extra, sStyle));
        // The total height of the bottom lines includes 2 pixels after each line. It is used to
        // pin them to the body's bottom edge.
        float subH = lines.Sum(l => Ui.Height(l.text, l.style, area.width) + Px(2f));
        // Lines sit at the bottom of the body unless the description reaches lower, in which case
        // they follow 10 pixels below it.
        float ySubY = Mathf.Max(ytxt + Px(10f * k), body.yMax - innerPad - subH);
        // A half-width divider sits 6 pixels above the first bottom line.
        Ui.Tex(new Rect(body.center.x - body.width * 0.25f, ySubY - Px(6f * k), body.width * 0.5f, Px(2f)),
            Ui.White, new Color(tierDrk.r, tierDrk.g, tierDrk.b, 0.35f));
        foreach (var line in lines)
        {
            Ui.Text(area, ref ySubY, line.text, line.style);
            ySubY += Px(2f);
        }

        // Number pill at the bottom
        Ui.Round(numberPill, Ui.RoundPill, isSel ? Color.white : tierDrk);
        // Only the first nine cards get a digit. Later cards get an empty pill.
        if (index < 9)
            GUI.Label(numberPill, (index + 1).ToString(), Ui.Style(Mathf.RoundToInt(21f * k), FontStyle.Bold,
                isSel ? tierDrk : Color.white, TextAnchor.MiddleCenter));
    }

    // --- Class picking ---

    /// Explains Focus and lists the classes. Returns true when the button is pressed.
    public static bool DrawFocusIntro()
    {
        // Styles and textures must be ready before any style below is built.
        Ui.Ensure();
        RuleSet r = Settings.Active;
        Ui.Dim(0.5f);
        var p = Panel(false);
        float y = p.y + p.height * 0.035f;
        var d = new Rect(p.x + Px(60f), y, p.width - Px(120f), 0);
        Ui.Text(d, ref y, "How Focus works", Ui.Style(46, FontStyle.Bold, Ui.Ink, TextAnchor.MiddleCenter));
        y += Px(8f);

        // Plural forms and the note about a second class follow ClassCount. The percentage shown
        // is the live FocusPct setting.
        string fi = $"You'll pick {r.ClassCount} class{(r.ClassCount > 1 ? "es" : "")} (the first now"
            + (r.ClassCount > 1 ? ", the next before hole 2" : "") + "). "
            + "<b>Focus is optional.</b> Take a class's orange <b>Challenge</b> card to unlock the <b>Focus bar</b> "
            + "for that class, then play its way to fill it. "
            + $"The bar has 5 pegs (even with two Challenges), and each one makes your <b>Common</b> cards <b>{r.FocusPct}% stronger</b> right away.";
        Ui.Text(d, ref y, fi, Ui.Style(21, FontStyle.Normal, Ui.Ink, TextAnchor.MiddleCenter));
        y += Px(4f);
        Ui.Text(d, ref y, "Focus never drops during a hole. When a new hole starts you lose half (rounded up).",
            Ui.Style(19, FontStyle.Normal, new Color(0.64f, 0.23f, 0.16f), TextAnchor.MiddleCenter));
        y += Px(14f);

        // Grid, three per row
        int cols = 3, rows = Mathf.CeilToInt(Buffs.Classes.Count / (float)cols);
        float gap = Px(18f);
        float bottom = p.yMax - Px(100f);
        float w = (p.width - Px(80f) - gap * (cols - 1)) / cols;
        float h = (bottom - y - gap * (rows - 1)) / rows;
        for (int i = 0; i < Buffs.Classes.Count; i++)
        {
            ClassDef c = Buffs.Classes[i];
            // The grid is filled row by row: index 4 lands in row 1, column 1.
            int row = i / cols, col = i % cols;
            var card = new Rect(p.x + Px(40f) + col * (w + gap), y + row * (h + gap), w, h);
            Color cc = c.Color;
            Ui.Round(card, Ui.RoundCard, Color.Lerp(cc, Color.white, 0.82f));
            Ui.Round(new Rect(card.x, card.y, card.width, Px(8f)), Ui.RoundSmall, cc);

            float iconSize = Px(46f);
            var iconRect = new Rect(card.x + Px(14f), card.y + Px(18f), iconSize, iconSize);
            Ui.Tex(iconRect, Ui.Circle, cc);
            Ui.Tex(new Rect(iconRect.x + iconSize * 0.18f, iconRect.y + iconSize * 0.18f, iconSize * 0.64f, iconSize * 0.64f), Ui.Icon(c.Icon), Color.white);

            GUI.Label(new Rect(iconRect.xMax + Px(10f), card.y + Px(14f), card.width - iconSize - Px(34f), Px(30f)),
                "<b>" + c.Name + "</b>", Ui.Style(24, FontStyle.Normal, Color.Lerp(cc, Ui.Ink, 0.4f), TextAnchor.MiddleLeft));
            GUI.Label(new Rect(iconRect.xMax + Px(10f), card.y + Px(42f), card.width - iconSize - Px(34f), Px(24f)),
                c.Mechanic, Ui.Style(17, FontStyle.Italic, Ui.Muted, TextAnchor.MiddleLeft));

            float bulletY = iconRect.yMax + Px(10f);
            var bullets = new Rect(card.x + Px(16f), 0, card.width - Px(32f), 0);
            // How they get Focus first: the class challenge
            BuffDef cdef = Buffs.Get(Buffs.ChallengeId(c.Id));
            // The Challenge line appears only when that class has a Challenge card defined.
            if (cdef != null)
            {
                Ui.Text(bullets, ref bulletY, "<b>Challenge: " + cdef.Name + "</b>", Ui.Style(16, FontStyle.Normal, Ui.ChallengeDark, TextAnchor.UpperLeft));
                bulletY += Px(2f);
            }
            foreach (string gain in c.Gains)
            {
                Ui.Text(bullets, ref bulletY, "• " + gain, Ui.Style(16, FontStyle.Normal, Ui.Ink, TextAnchor.UpperLeft));
                bulletY += Px(2f);
            }
        }

        // The label switches to the gamepad form when Pad.Recent is set. The button is always
        // enabled.
        bool go = Ui.Button(new Rect(p.center.x - Px(170f), p.yMax - Px(84f), Px(340f), Px(56f)),
            Pad.Recent ? "[A]  Choose my class" : "Choose my class  (Enter)", new Color(0.18f, 0.55f, 0.32f), Color.white, 24, true);
        DrawTimer(p, p.yMax - Px(34f));
        return go;
    }

    /// <summary>
    /// Works like Draw. It returns the clicked class index or -1 and outputs the hovered one. n is
    /// the ordinal of the class now being chosen, and any value of 3 or more gets the "third"
    /// title.
    /// </summary>
    public static int DrawClassPick(IList<ClassDef> choices, int selected, bool intro, out int hovered)
    {
        hovered = -1;
        Ui.Ensure();
        RuleSet r = Settings.Active;
        Ui.Dim(0.5f);
        var panel = Panel(false);

        float y = panel.y + panel.height * 0.035f;
        var d = new Rect(panel.x + Px(60f), y, panel.width - Px(120f), 0);
        int n = Buffs.MyClasses.Count + 1;
        string title = r.ClassCount > 1
            ? (n == 1 ? "Choose your first class" : n == 2 ? "Choose your second class" : "Choose your third class")
            : "Choose your class";
        Ui.Text(d, ref y, title, Ui.Style(46, FontStyle.Bold, Ui.Ink, TextAnchor.MiddleCenter));
        y += Px(6f);
        // The first pick explains the course. Later picks list the classes already chosen.
        string have = n == 1
            ? $"You'll play {r.ClassCount} class{(r.ClassCount > 1 ? "es" : "")} this course"
                + (r.ClassCount > 1 ? " (the next one before hole 2)" : "") + ". Your cards and item boxes come from your classes."
            : "Your classes:  " + Offers.ClassSummary() + ".  Your new class adds its cards and items.";
        // When intro is set, a note about the next Common card comes first.
        string sched = (intro ? "You pick a Common card right after this.  " : "") + Offers.ScheduleText();
        Ui.Text(d, ref y, have, Ui.Style(20, FontStyle.Normal, Ui.Ink, TextAnchor.MiddleCenter));
        y += Px(2f);
        Ui.Text(d, ref y, sched, Ui.Style(18, FontStyle.Normal, Ui.Muted, TextAnchor.MiddleCenter));

        // Card row
        int count = choices.Count;
        // Class cards are allowed wider than item cards (36% of the panel) and shrink their text
        // down to 0.55.
        float maxW = panel.width * 0.36f, gap = panel.width * 0.03f;
        float cardW = Mathf.Min(maxW, (panel.width - (count + 1) * gap) / Mathf.Max(1, count));
        float scale = Mathf.Clamp(cardW / maxW, 0.55f, 1f);
        float cardTop = y + Px(26f);
        // The bottom 76 pixels are kept for the timer and the pad hint.
        float cardH = panel.yMax - Px(76f) - cardTop;
        float spacing = (panel.width - count * cardW) / (count + 1);
        int clicked = -1;
        Event ev = Event.current;
        for (int i = 0; i < count; i++)
        {
            ClassDef c = choices[i];
            bool isSel = i == selected;
            // The selected card is raised 10 pixels, and its hit area moves with it.
            var cardRect = new Rect(panel.x + spacing + i * (cardW + spacing), cardTop - (isSel ? Px(10f) : 0), cardW, cardH);
            if (cardRect.Contains(ev.mousePosition))
            {
                hovered = i;
                if (ev.type == EventType.MouseDown && ev.button == 0) { clicked = i; ev.Use(); }
            }
            DrawClassCard(cardRect, c, i, isSel, scale);
        }

        DrawTimer(panel, panel.yMax - Px(34f));
        DrawPadHint(panel, panel.yMax - Px(70f), "[A] pick   ·   D-pad move");
        return clicked;
    }

    private static void DrawPadHint(Rect panel, float y, string text)
    {
        // Draws only when a gamepad was used recently. The label sits 34 pixels below the y it is
        // given.
        if (!Pad.Recent) return;
        GUI.Label(new Rect(panel.center.x - Px(300f), y + Px(34f), Px(600f), Px(26f)), text,
            Ui.Style(17, FontStyle.Bold, Ui.Muted, TextAnchor.MiddleCenter));
    }

    // Quiet seconds-left line under the panel, when the host set a pick timer.
    private static void DrawTimer(Rect panel, float y)
    {
        // A negative value means no pick timer is set.
        float left = Plugin.PickSecondsLeft;
        if (left < 0f) return;
        // Text turns red at 10 seconds or less. CeilToInt shows 9.2 seconds as "10s".
        Color col = left <= 10f ? new Color(0.75f, 0.2f, 0.15f) : Ui.Muted;
        GUI.Label(new Rect(panel.x + Px(40f), y, panel.width * 0.6f, Px(30f)),
            $"<b>{Mathf.CeilToInt(left)}s</b> left to pick. If time runs out, one is picked at random.",
            Ui.Style(20, FontStyle.Normal, col, TextAnchor.MiddleLeft));
    }

    /// <summary>
    /// Frames the card in the class color darkened by 25%, then stacks the class icon, name,
    /// mechanic, gains pill, item icons, odds line, per-tier card names and a number.
    /// </summary>
    private static void DrawClassCard(Rect card, ClassDef c, int index, bool isSel, float k)
    {
        Color col = c.Color;
        Ui.Round(new Rect(card.x + Px(4f), card.y + Px(8f), card.width, card.height), Ui.RoundCard, new Color(0.25f, 0.18f, 0.1f, isSel ? 0.22f : 0.12f));
        if (isSel) Ui.Round(new Rect(card.x - Px(5f), card.y - Px(5f), card.width + Px(10f), card.height + Px(10f)), Ui.RoundCard, Color.white);
        Ui.Round(card, Ui.RoundCard, Color.Lerp(col, Color.black, 0.25f));
        float m = Px(7f);
        var inner = new Rect(card.x + m, card.y + m, card.width - 2 * m, card.height - 2 * m);
        Ui.Round(inner, Ui.RoundCard, Ui.Card);

        // The body is inset 22 scaled pixels at the sides and 20 at the top and bottom.
        var body = new Rect(inner.x + Px(22f * k), inner.y + Px(20f * k), inner.width - Px(44f * k), inner.height - Px(40f * k));
        float yy = body.y;

        float classIcon = Mathf.Min(body.width * 0.3f, Px(130f * k));
        var classIconRect = new Rect(body.center.x - classIcon / 2, yy, classIcon, classIcon);
        Ui.Tex(new Rect(classIconRect.x - Px(6f), classIconRect.y - Px(6f), classIcon + Px(12f), classIcon + Px(12f)), Ui.Circle, Color.Lerp(col, Color.white, 0.55f));
        Ui.Tex(classIconRect, Ui.Circle, col);
        Ui.Tex(new Rect(classIconRect.x + classIcon * 0.18f, classIconRect.y + classIcon * 0.18f, classIcon * 0.64f, classIcon * 0.64f),
            Ui.Icon(c.Icon), Color.white);
        yy = classIconRect.yMax + Px(10f);

        Ui.Text(body, ref yy, c.Name, Ui.Style(Mathf.RoundToInt(38f * k), FontStyle.Bold, Ui.Ink, TextAnchor.UpperCenter));
        Ui.Text(body, ref yy, c.Mechanic, Ui.Style(Mathf.RoundToInt(24f * k), FontStyle.BoldAndItalic, Color.Lerp(col, Ui.Ink, 0.3f), TextAnchor.UpperCenter));
        yy += Px(8f);

        var gainPill = new Rect(body.x, yy, body.width, 0);
        var gstyle = Ui.Style(Mathf.RoundToInt(18f * k), FontStyle.Normal, Ui.Ink, TextAnchor.UpperCenter);
        // Gains are joined into sentences with a final period. The pill's height is the measured
        // text plus 16 pixels of padding.
        string gains = string.Join(".  ", c.Gains) + ".";
        gainPill.height = Ui.Height(gains, gstyle, body.width - Px(20f)) + Px(16f);
        Ui.Round(gainPill, Ui.RoundPill, new Color(col.r, col.g, col.b, 0.16f));
        float ty = gainPill.y + Px(8f);
        Ui.Text(new Rect(gainPill.x + Px(10f), 0, gainPill.width - Px(20f), 0), ref ty, gains, gstyle);
        yy = gainPill.yMax + Px(12f);

        // Item odds as small item icons
        float iconSize = Px(44f * k);
        // The row is N icons with 8-pixel gaps between them, without a trailing gap. Three icons
        // at scale 1 give 3*52 - 8 = 148, centered on the body.
        float rowW = c.Items.Length * (iconSize + Px(8f)) - Px(8f);
        float ix = body.center.x - rowW / 2;
        foreach (ItemType id in c.Items)
        {
            var ir = new Rect(ix, yy, iconSize, iconSize);
            Ui.Tex(ir, Ui.Circle, Color.Lerp(col, Color.white, 0.75f));
            Sprite spr = Ui.ItemSprite(id);
            // An item with no sprite leaves only its pale disc.
            if (spr != null) Ui.SpriteIn(new Rect(ir.x + iconSize * 0.14f, ir.y + iconSize * 0.14f, iconSize * 0.72f, iconSize * 0.72f), spr);
            ix += iconSize + Px(8f);
        }
        yy += iconSize + Px(4f);
        // Odds as the current values, not a fixed recipe
        RuleSet odds = Settings.Active;
        Ui.Text(body, ref yy, $"Item boxes add {ItemOdds.Pretty(c.CommonItem)} ({odds.CommonItemPct}%) and {ItemOdds.Pretty(c.UncommonItem)} ({odds.UncommonItemPct}%)",
            Ui.Style(Mathf.RoundToInt(15f * k), FontStyle.Italic, Ui.Muted, TextAnchor.UpperCenter));
        yy += Px(10f);

        var ls = Ui.Style(Mathf.RoundToInt(15f * k), FontStyle.Normal, Ui.Ink, TextAnchor.UpperLeft);
        // Only the Common, Uncommon and Legendary tiers are listed. A tier with no cards for this
        // class still prints its label.
        foreach (CardTier tier in new[] { CardTier.Common, CardTier.Uncommon, CardTier.Legendary })
        {
            var names = Buffs.Pool.Where(b2 => b2.Class == c.Id && b2.Tier == tier).Select(b2 => b2.Name);
            Ui.Text(body, ref yy, "<color=" + Ui.HexOf(Ui.TierDark(tier)) + "><b>" + Ui.TierName(tier) + ":</b></color> " + string.Join(", ", names), ls);
            yy += Px(3f);
        }

        // Number at the bottom, matching the item cards
        float bw = Px(50f * k), bh = Px(40f * k);
        var numberPill = new Rect(inner.center.x - bw / 2, inner.yMax - bh - Px(14f), bw, bh);
        // The selected pill takes the class color, and others use ink. Unlike item cards, every
        // index gets a number here.
        Ui.Round(numberPill, Ui.RoundPill, isSel ? col : Ui.Ink);
        GUI.Label(numberPill, (index + 1).ToString(), Ui.Style(Mathf.RoundToInt(22f * k), FontStyle.Bold, Ui.Panel, TextAnchor.MiddleCenter));
    }
}
