/*
 * Shares each player's buff stacks through Steam lobby member data, draws the card-pick and
 * class-pick screens with immediate-mode GUI, and uses Harmony patches so coffee and giant-form
 * durations follow the buffs. BuffSync writes the local serialized buffs under one lobby key and
 * reads other players' strings back, parsing again only when a string changed. The CardOverlay
 * draw methods do hit-testing and drawing in one pass per GUI event and report clicks and hovers
 * through return values and out parameters. Coffee patches raise a thread-static flag while the
 * coffee method runs, so the speed-boost prefix scales only boosts that happen inside it. The
 * giant patches hand reads of the giant-form duration setting to Scale helpers, one in the
 * activation routine and one in the UI timer getter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;

namespace HoleBuffs {

    /// <summary>
    /// Gives other code a single way to ask how many stacks any player holds. The local player's
    /// answer comes from Buffs; everyone else's comes from the Steam lobby.
    /// </summary>
    public static class BuffSync {
        /// <summary>
        /// Lobby member-data key. Publisher and readers must use the same key, so changing it on
        /// one side breaks syncing with players who still use the old one.
        /// </summary>
        private const string Key = "holebuffs";
        /// <summary>
        /// Reflects a field of BNetworkManager that is read with a null target, so it is used as a
        /// static. The field is null if the name is not found, and CurrentLobby checks for that
        /// case.
        /// </summary>
        private static readonly System.Reflection.FieldInfo lobbyField =
            AccessTools.Field(typeof(BNetworkManager), "steamLobby");
        /// <summary>
        /// Keyed by Steam id. Holds the last raw string seen for that player and the map parsed
        /// from it. Entries are never removed, so the cache keeps one entry for every id ever
        /// looked up.
        /// </summary>
        private static readonly Dictionary<ulong, (string raw, Dictionary<string, int> map)> cache =
            new Dictionary<ulong, (string, Dictionary<string, int>)>();
        /// <summary>
        /// Returns null in three cases: the field was not found, the network manager reports no
        /// valid lobby, or any exception occurs while reading. Callers only have to test for null.
        /// </summary>
        private static Steamworks.Data.Lobby? CurrentLobby() {
            try {
                if (lobbyField == null || !BNetworkManager.IsSteamLobbyValid()) return null;
                // Unboxes the struct. A null field value makes the cast throw, and the catch turns
                // that into null.
                return (Steamworks.Data.Lobby)lobbyField.GetValue(null);
            } catch { return null; }
        }
        /// <summary>
        /// Other players see local buff changes only after this runs. With no lobby, the buffs are
        /// only logged as local and nothing is written.
        /// </summary>
        public static void PublishLocal() {
            var lobby = CurrentLobby();
            if (lobby == null) {
                Plugin.Log.LogInfo("[HoleBuffs] No Steam lobby; buffs stay local only.");
                return;
            }
            lobby.Value.SetMemberData(Key, Buffs.Serialize());
        }
        /// <summary>
        /// Returns 0 for a null player, when there is no lobby, or when the buff is absent.
        /// </summary>
        public static int StacksFor(PlayerInfo player, string buffId) {
            if (player == null) return 0;
            // The casts make the comparison use Unity's object equality. The local player never
            // goes through the lobby, so its count is always current, even before a publish.
            if ((UnityEngine.Object)player == (UnityEngine.Object)GameManager.LocalPlayerInfo)
                return Buffs.Stacks(buffId);
            var lobby = CurrentLobby();
            if (lobby == null) return 0;
            // The player's id Guid is used directly as the Steam id, both for the member-data
            // lookup and as the cache key.
            ulong id = player.PlayerId.Guid;
            // Missing member data becomes an empty string. The result of parsing it is cached like
            // any other string.
            string raw = lobby.Value.GetMemberData(new Steamworks.Friend(id), Key) ?? "";
            // The map is rebuilt only when the string differs from the cached one. If a player
            // republishes, the first read after that parses once, and later reads reuse the map
            // until the string changes again.
            if (!cache.TryGetValue(id, out var entry) || entry.raw != raw) {
                entry = (raw, Buffs.Parse(raw));
                cache[id] = entry;
            }
            return entry.map.TryGetValue(buffId, out int n) ? n : 0;
        }
        /// <summary>
        /// Converts the stack count into a multiplier through Buffs.MultFor. Remote players use
        /// their synced stacks, and the local player uses its own.
        /// </summary>
        public static float MultFor(PlayerInfo player, string buffId) => Buffs.MultFor(buffId, StacksFor(player, buffId));
    }

    // ---------------------------------------------------------------------
    //  Card screen drawing
    // ---------------------------------------------------------------------
    internal static class CardOverlay {
        /// <summary>
        /// Forwards the config to Ui. Every method below relies on Ui having been set up.
        /// </summary>
        public static void Init(ConfigFile config) => Ui.Init(config);
        /// <summary>
        /// Shorthand for Ui.Px. Every size and offset in these draw methods goes through it.
        /// </summary>
        private static int Px(float v) => Ui.Px(v);
        /// <summary>
        /// Draws one rounded pill at the top left that lists the local buffs. When
        /// Offers.ClassSummary returns something, the classes are shown in front of the buffs.
        /// </summary>
        public static void DrawHud() {
            Ui.Ensure();
            string roster = "Buffs: " + Buffs.Summary();
            string classes = Offers.ClassSummary();
            if (classes != null) roster = "Classes: " + classes + "     " + roster;
            GUIStyle st = Ui.Style(18, FontStyle.Bold, Ui.Ink, TextAnchor.MiddleLeft, false);
            Vector2 tsz = st.CalcSize(new GUIContent(roster));
            // The width is the text width plus 28 px of padding, capped at the screen width minus
            // 32. With the 16 px left margin, that cap leaves a 16 px gap on the right.
            var bg = new Rect(Px(16), Px(14), Mathf.Min(tsz.x + Px(28), Screen.width - Px(32)), tsz.y + Px(12));
            Ui.Round(bg, Ui.RoundPill, new Color(Ui.Panel.r, Ui.Panel.g, Ui.Panel.b, 0.88f));
            GUI.Label(new Rect(bg.x + Px(14), bg.y, bg.width - Px(20), bg.height), roster, st);
        }

        /// <summary>
        /// Draws and returns a panel centred at 80% of the screen. On a 1920x1080 screen it sits at
        /// x 192, y 108, with a size of 1536x864. A legendary panel adds a faint halo 14 px out, a
        /// solid rim 6 px out, and a tinted fill.
        /// </summary>
        static Rect Panel(bool legendary) {
            float w = Screen.width, h = Screen.height;
            var panel = new Rect(w * 0.1f, h * 0.1f, w * 0.8f, h * 0.8f);
            if (legendary) {
                Ui.Round(new Rect(panel.x - Px(14), panel.y - Px(14), panel.width + Px(28), panel.height + Px(28)),
                    Ui.RoundPanel, new Color(Ui.LegendaryColor.r, Ui.LegendaryColor.g, Ui.LegendaryColor.b, 0.55f));
                Ui.Round(new Rect(panel.x - Px(6), panel.y - Px(6), panel.width + Px(12), panel.height + Px(12)),
                    Ui.RoundPanel, Ui.LegendaryColor);
                Ui.Round(panel, Ui.RoundPanel, Color.Lerp(Ui.Panel, new Color(1f, 0.93f, 0.70f), 0.45f));
            } else Ui.PanelBox(panel);
            return panel;
        }

        /// Draws the pick screen; returns index of clicked card or -1.
        public static int Draw(Offer offer, int selected, int picksLeft, out int hovered, out bool rerollClicked) {
            // Both out parameters are set before anything else, so every path returns them
            // defined.
            hovered = -1; rerollClicked = false;
            Ui.Ensure();
            var rules = Settings.Active;
            var cards = offer.Cards;
            bool legendary = offer.Kind == OfferKind.Legendary;
            // Legendary rounds darken the background more, 0.6 against 0.45.
            Ui.Dim(legendary ? 0.6f : 0.45f);
            Rect panel = Panel(legendary);
            // y is a running cursor. Each Ui.Text call below moves it down by the height of the
            // text it drew.
            float y = panel.y + panel.height * 0.035f;
            var textRect = new Rect(panel.x + Px(40), y, panel.width - Px(80), 0);

            string title; string sub;
            if (legendary) {
                title = "LEGENDARY PICK";
                sub = "Only Legendary cards this round. You keep it for the rest of the course, so choose carefully.";
            } else if (offer.Kind == OfferKind.Starter) {
                title = "Your first card";
                // If the starter class is not found, the ?. gives null, and the concatenation
                // leaves the name out.
                sub = "Pick a Common card from " + Buffs.GetClass(offer.StarterClass)?.Name + ".";
            } else {
                title = picksLeft > 1
                    ? $"Hole {offer.HoleNumber} complete! Choose {picksLeft} buffs"
                    : $"Hole {offer.HoleNumber} complete! Choose a buff";
                string cs = Offers.ClassSummary();
                // The keyboard hint is shown only when there is no class summary to show instead.
                sub = cs != null ? "Your classes:  " + cs : $"Press 1-{cards.Count}  ·  ← → and Enter  ·  or click a card";
                if (offer.ComboRound) sub = "COMBO ROUND: everyone gets a combo card this time.   " + sub;
            }
            // Appended for every offer kind, including legendary and starter rounds.
            if (rules.CardPower > 1) sub += $"   ·   Each card gives {rules.CardPower} levels";
            Ui.Text(textRect, ref y, title, Ui.Style(legendary ? 50 : 46, FontStyle.Bold, legendary ? Color.Lerp(Ui.LegendaryColor, Ui.Ink, 0.45f) : Ui.Ink));
            y += Px(4);
            Ui.Text(textRect, ref y, sub, Ui.Style(21, offer.ComboRound || legendary ? FontStyle.Bold : FontStyle.Normal, offer.ComboRound ? Ui.ComboColor : Ui.Muted));

            // Card layout. With n 3 and a panel width of 1536, pitch is 384 and margin is 38.4.
            // The fitted width of 460.8 is capped at 384, so scale is 1 and x0 = (1536 − 1152) / 4
            // = 96.
            int n = cards.Count;
            float pitch = panel.width * 0.25f;
            float margin = panel.width * 0.025f;
            // With n 5, the width is (1536 − 230.4) / 5 = 261.12, which gives a scale of about
            // 0.68. Mathf.Max guards against division by zero when there are no cards.
            float cardW = Mathf.Min(pitch, (panel.width - (n + 1) * margin) / Mathf.Max(1, n));
            // The lower clamp of 0.62 keeps the card fonts from shrinking further, even when the
            // cards themselves get narrower.
            float scale = Mathf.Clamp(cardW / pitch, 0.62f, 1f);
            float cardH = panel.height * 0.66f;
            // x0 is an equal gap before, between and after the cards, so the row stays centred for
            // any count.
            float x0 = (panel.width - n * cardW) / (n + 1);
            float cardY = panel.y + panel.height * 0.20f;

            int clicked = -1;
            var mouse = Event.current;
            for (int i = 0; i < n; i++) {
                BuffDef def = cards[i];
                bool isSel = i == selected;
                // The selected card is raised 12 px. Hit-testing uses the raised rectangle.
                float lift = isSel ? Px(12) : 0;
                var card = new Rect(panel.x + x0 + i * (cardW + x0), cardY - lift, cardW, cardH);
                // hovered ends up as the last card that contains the mouse. A left mouse-down is
                // consumed with Use so other GUI code in the same event does not act on it too.
                if (card.Contains(mouse.mousePosition)) {
                    hovered = i;
                    if (mouse.type == EventType.MouseDown && mouse.button == 0) { clicked = i; mouse.Use(); }
                }
                // Each card is drawn right after its own hit test, in the same loop.
                DrawCard(card, def, i, isSel, scale, rules);
            }

            float btnY = panel.yMax - panel.height * 0.085f;
            int rl = Offers.RerollsLeft;
            // A rerolls setting of 99 or more is treated as unlimited, so the count is left off
            // the label.
            string rerollLabel = rules.Rerolls >= 99 ? "Reroll (R)" : $"Reroll (R) · {rl} left";
            var rerollR = new Rect(panel.xMax - Px(260) - Px(40), btnY - Px(6), Px(260), Px(46));
            // Only reports the click. Rerolling happens elsewhere. rl > 0 is passed to Ui.Button
            // along with the label.
            if (Ui.Button(rerollR, rerollLabel, Ui.Ink, Ui.Panel, 20, rl > 0)) rerollClicked = true;

            // Leaves 360 px on the right so the roster text does not run under the 260 px reroll
            // button and its 40 px margin.
            var rosterR = new Rect(panel.x + Px(40), btnY + Px(4), panel.width - Px(360), 0);
            float ry = rosterR.y;
            Ui.Text(rosterR, ref ry, "Your buffs:  " + Buffs.Summary(), Ui.Style(20, FontStyle.Normal, Ui.Muted, TextAnchor.UpperLeft));
            // Returns -1 unless a left mouse-down landed on a card during this event.
            return clicked;
        }

        /// <summary>
        /// k is the scale from Draw. Paddings and font sizes are multiplied by it, so narrow cards
        /// shrink their content. Fixed Px values, such as borders and the shadow, do not scale.
        /// </summary>
        static void DrawCard(Rect card, BuffDef def, int index, bool isSel, float k, RuleSet rules) {
            // The second accent is used only for combo cards. It falls back to the first accent
            // when Class2 has no class entry.
            Color accent = def.Color, accent2 = def.IsCombo ? (Buffs.GetClass(def.Class2)?.Color ?? accent) : accent;
            Color tierCol = Ui.TierColor(def.Tier);
            bool legend = def.Tier == CardTier.Legendary;

            // Drop shadow offset by 4,8 px. It is darker on the selected card.
            Ui.Round(new Rect(card.x + Px(4), card.y + Px(8), card.width, card.height), Ui.RoundCard,
                new Color(0.25f, 0.18f, 0.1f, isSel ? 0.22f : 0.12f));
            if (legend)
                Ui.Round(new Rect(card.x - Px(8), card.y - Px(8), card.width + Px(16), card.height + Px(16)),
                    Ui.RoundCard, new Color(Ui.LegendaryColor.r, Ui.LegendaryColor.g, Ui.LegendaryColor.b, isSel ? 0.75f : 0.45f));
            Ui.Round(card, Ui.RoundCard, legend ? Ui.LegendaryColor : accent);
            // The border is thicker when selected. A combo card draws a second ring inset by 0.6
            // of the border, then widens the border by 1.2. For a selected combo card, the ring
            // sits 6 px in and the inner fill starts 12 px in, inside the ring.
            float border = isSel ? Px(10) : Px(6);
            if (def.IsCombo) { // combo cards get a second border in the other class's color
                Ui.Round(new Rect(card.x + border * 0.6f, card.y + border * 0.6f, card.width - border * 1.2f, card.height - border * 1.2f), Ui.RoundCard, accent2);
                border *= 1.2f;
            }
            var inner = new Rect(card.x + border, card.y + border, card.width - 2 * border, card.height - 2 * border);
            Ui.Round(inner, Ui.RoundCard, legend ? Color.Lerp(Ui.Card, new Color(1f, 0.92f, 0.62f), 0.35f) : Ui.Card);

            float pad = Px(18 * k);
            var area = new Rect(inner.x + pad, inner.y + pad, inner.width - 2 * pad, inner.height - 2 * pad);
            float cy = area.y;

            // class tag + tier badge
            float badgeSize = Px(54 * k);
            // Combo cards show both class names joined with " + ". Other cards use their own class
            // name, or nothing if it is missing.
            string tagName = def.IsCombo ? Buffs.GetClass(def.Class)?.Name + " + " + Buffs.GetClass(def.Class2)?.Name : def.ClassInfo?.Name ?? "";
            var tag = new Rect(area.x, cy, area.width - badgeSize * 0.75f, Px(30 * k));
            Ui.Tag(tag, tagName, def.IsCombo ? Ui.ComboColor : accent, Color.white, Mathf.RoundToInt(15 * k));
            cy = tag.yMax + Px(12 * k);
            // The badge hangs 20% of its size above the card top and 20% past its right edge, so
            // it overlaps the corner.
            var badgeR = new Rect(card.xMax - badgeSize * 0.8f, card.y - badgeSize * 0.2f, badgeSize, badgeSize);
            Ui.TierBadge(badgeR, def.Tier);
            GUIStyle tierSt = Ui.Style(Mathf.RoundToInt(13 * k), FontStyle.Bold, Color.Lerp(tierCol, Ui.Ink, 0.3f), TextAnchor.UpperCenter, false);
            // The tier name is centred under the badge in a fixed 120 px wide label.
            GUI.Label(new Rect(badgeR.center.x - Px(60), badgeR.yMax + Px(4), Px(120), Px(20)), Ui.TierName(def.Tier).ToUpper(), tierSt);

            // The icon is at most half the content width, and never more than 160 scaled px.
            float iconSize = Mathf.Min(area.width * 0.5f, Px(160 * k));
            var iconR = new Rect(area.center.x - iconSize / 2, cy, iconSize, iconSize);
            if (legend) {
                var halo = new Rect(iconR.x - Px(7), iconR.y - Px(7), iconSize + Px(14), iconSize + Px(14));
                Ui.Tex(halo, Ui.Circle, Color.Lerp(Ui.LegendaryColor, Color.white, 0.35f));
            }
            // An item sprite is drawn only when the card has an item and a sprite exists for it.
            // Otherwise a glyph goes on a solid accent circle.
            if (def.Item != ItemType.none && Ui.ItemSprite(def.Item) != null) {
                Ui.Tex(iconR, Ui.Circle, Color.Lerp(accent, Color.white, 0.75f));
                Ui.SpriteIn(new Rect(iconR.x + iconSize * 0.16f, iconR.y + iconSize * 0.16f, iconSize * 0.68f, iconSize * 0.68f), Ui.ItemSprite(def.Item));
                if (def.Badge != null) { // small badge icon over the item
                    float bs = iconSize * 0.42f;
                    var bd = new Rect(iconR.xMax - bs * 0.85f, iconR.yMax - bs * 0.85f, bs, bs);
                    Ui.Tex(new Rect(bd.x - Px(4), bd.y - Px(4), bs + Px(8), bs + Px(8)), Ui.Circle, Ui.Card);
                    Ui.Tex(bd, Ui.Circle, accent);
                    Ui.Tex(new Rect(bd.x + bs * 0.2f, bd.y + bs * 0.2f, bs * 0.6f, bs * 0.6f), Ui.Icon(def.Badge), Color.white);
                }
            } else {
                Ui.Tex(iconR, Ui.Circle, accent);
                // Falls back to the badge glyph when the card has no icon of its own.
                string glyph = def.Icon ?? def.Badge;
                Ui.Tex(new Rect(iconR.x + iconSize * 0.17f, iconR.y + iconSize * 0.17f, iconSize * 0.66f, iconSize * 0.66f), Ui.Icon(glyph), Color.white);
            }
            cy = iconR.yMax + Px(12 * k);

            Ui.Text(area, ref cy, def.Name, Ui.Style(Mathf.RoundToInt(31 * k), FontStyle.Bold, Ui.Ink, TextAnchor.UpperCenter));
            cy += Px(6);
            Ui.Tex(new Rect(area.center.x - area.width * 0.2f, cy, area.width * 0.4f, Px(4)), Ui.White, legend ? Ui.LegendaryColor : accent);
            cy += Px(12);
            Ui.Text(area, ref cy, def.Description, Ui.Style(Mathf.RoundToInt(20 * k), FontStyle.Normal, Ui.Ink, TextAnchor.UpperCenter));

            // key hint
            float hintSize = Px(50 * k);
            // The number hint is pinned 14 px above the inner bottom edge. The text block below is
            // laid out relative to it.
            var hintR = new Rect(inner.center.x - hintSize / 2, inner.yMax - Px(40 * k) - Px(14), hintSize, Px(40 * k));
            // Counts only the local player's stacks, because this screen is for the local player.
            int itemStacks = Buffs.Stacks(def.Id);
            int gain = Buffs.GainFor(def, rules.CardPower);
            // A MaxStacks of 1 hides both the current-stacks line and the preview line.
            bool stackable = def.MaxStacks != 1;
            string line = itemStacks > 0 ? $"You have x{itemStacks}: {def.Value?.Invoke(itemStacks)}" : "You don't have this yet";
            // Previews the value after taking the card. Someone with 2 stacks and a gain of 3 sees
            // Value(5) followed by "(+3)". The suffix appears only when the gain is above 1.
            string nextLine = def.Value != null
                ? $"→ {def.Value(itemStacks + gain)}" + (gain > 1 ? $"  (+{gain})" : "")
                : "";
            string extra = def.StackText ?? "";
            // The separator is added only when extra already has text.
            if (def.ItemGroup != null) extra += (extra.Length > 0 ? "  ·  " : "") + "Your only " + Buffs.GroupName(def.ItemGroup) + " card";
            if (def.Experimental) extra += (extra.Length > 0 ? "  ·  " : "") + "Experimental";
            if (def.Needs == "host") extra += "  ·  Host needs the mod";
            else if (def.Needs == "everyone") extra += "  ·  Everyone needs the mod";
            GUIStyle small = Ui.Style(Mathf.RoundToInt(18 * k), FontStyle.Normal, Ui.Muted, TextAnchor.UpperCenter);
            GUIStyle nextSt = Ui.Style(Mathf.RoundToInt(21 * k), FontStyle.Bold, Color.Lerp(accent, Ui.Ink, 0.35f), TextAnchor.UpperCenter);
            GUIStyle extraSt = Ui.Style(Mathf.RoundToInt(16 * k), FontStyle.Italic, Ui.Muted, TextAnchor.UpperCenter);
            float padd = Px(12 * k), innerW = area.width - 2 * padd;
            // The height is measured before drawing, so the block can be anchored to sit just
            // above the hint.
            float blockH = (stackable ? Ui.Height(line, small, innerW) + Px(4) + Ui.Height(nextLine, nextSt, innerW) + Px(6) : 0)
                         + Ui.Height(extra, extraSt, innerW) + 2 * padd;
            // The block bottom aims for 14 px above the hint. The Max keeps its top at least 10 px
            // below the description, and that wins when the text is long.
            float blockY = Mathf.Max(cy + Px(10), hintR.y - Px(14) - blockH);
            var block = new Rect(area.x, blockY, area.width, blockH);
            // Tint priority: combo first, then legendary, then the card's own accent.
            Color bc = def.IsCombo ? Ui.ComboColor : legend ? Ui.LegendaryColor : accent;
            Ui.Round(block, Ui.RoundPill, new Color(bc.r, bc.g, bc.b, 0.14f));
            var tr = new Rect(block.x + padd, block.y + padd, innerW, 0);
            float ty = tr.y;
            if (stackable) {
                Ui.Text(tr, ref ty, line, small);
                ty += Px(4);
                Ui.Text(tr, ref ty, nextLine, nextSt);
                ty += Px(6);
            }
            if (extra.Length > 0) Ui.Text(tr, ref ty, extra, extraSt);

            Ui.Round(hintR, Ui.RoundPill, isSel ? (legend ? Ui.LegendaryColor : accent) : Ui.Ink);
            // Number labels are drawn only for the first nine cards, so every label is a single
            // digit.
            if (index < 9) GUI.Label(hintR, (index + 1).ToString(), Ui.Style(Mathf.RoundToInt(22 * k), FontStyle.Bold, Ui.Panel, TextAnchor.MiddleCenter, false));
        }

        /// <summary>
        /// Same hit-test and draw pattern as Draw, but for class cards. It returns the clicked
        /// index or -1.
        /// </summary>
        public static int DrawClassPick(IList<ClassDef> choices, int selected, bool intro, out int hovered) {
            hovered = -1;
            Ui.Ensure();
            var rules = Settings.Active;
            Ui.Dim(0.5f);
            Rect panel = Panel(false);
            float y = panel.y + panel.height * 0.035f;
            var textRect = new Rect(panel.x + Px(60), y, panel.width - Px(120), 0);
            // The pick number is the count of classes already owned plus 1. Owning 2 gives "Choose
            // class 3". The intro flag overrides this with the first-class title.
            int pick = Buffs.MyClasses.Count + 1;
            string title = intro ? "Choose your first class" : pick == 2 ? "Choose your second class" : $"Choose class {pick}";
            Ui.Text(textRect, ref y, title, Ui.Style(46, FontStyle.Bold, Ui.Ink));
            y += Px(6);
            if (intro) {
                // Adds "es" only when more than one class will be built.
                string info = $"This course you'll build {rules.ClassCount} class{(rules.ClassCount > 1 ? "es" : "")}. Cards only come from your classes. " +
                              "Item boxes give everyone Pistols, Coffee, Shields and Spring Boots. Each class unlocks its own items.";
                string info2 = "You pick a Common card right after this. " + Offers.ScheduleText();
                Ui.Text(textRect, ref y, info, Ui.Style(21, FontStyle.Normal, Ui.Ink));
                y += Px(2);
                Ui.Text(textRect, ref y, info2, Ui.Style(19, FontStyle.Normal, Ui.Muted));
            } else {
                Ui.Text(textRect, ref y, "Your classes:  " + Offers.ClassSummary() + "   ·   You'll pick a card from both right after.", Ui.Style(21, FontStyle.Normal, Ui.Muted));
            }

            int n = choices.Count;
            // Wider pitch (36%) and a lower minimum scale (0.55) than the buff cards, because
            // class cards carry more text.
            float pitch = panel.width * 0.36f, margin = panel.width * 0.03f;
            float cardW = Mathf.Min(pitch, (panel.width - (n + 1) * margin) / Mathf.Max(1, n));
            float scale = Mathf.Clamp(cardW / pitch, 0.55f, 1f);
            float cardY = y + Px(26);
            // Card height fills the space from below the header text down to 40 px above the panel
            // bottom, so a taller header gives shorter cards.
            float cardH = panel.yMax - Px(40) - cardY;
            float x0 = (panel.width - n * cardW) / (n + 1);
            int clicked = -1;
            var mouse = Event.current;
            for (int i = 0; i < n; i++) {
                ClassDef c = choices[i];
                bool isSel = i == selected;
                var card = new Rect(panel.x + x0 + i * (cardW + x0), cardY - (isSel ? Px(10) : 0), cardW, cardH);
                if (card.Contains(mouse.mousePosition)) {
                    hovered = i;
                    if (mouse.type == EventType.MouseDown && mouse.button == 0) { clicked = i; mouse.Use(); }
                }
                DrawClassCard(card, c, i, isSel, scale);
            }
            return clicked;
        }

        /// <summary>
        /// Lays out top to bottom: icon, name, theme, divider, playstyle, item row, then the
        /// per-tier card pool lists. The cy cursor carries the position down through each step.
        /// </summary>
        static void DrawClassCard(Rect card, ClassDef c, int index, bool isSel, float k) {
            Color accent = c.Color;
            Ui.Round(new Rect(card.x + Px(4), card.y + Px(8), card.width, card.height), Ui.RoundCard,
                new Color(0.25f, 0.18f, 0.1f, isSel ? 0.22f : 0.12f));
            Ui.Round(card, Ui.RoundCard, accent);
            float border = isSel ? Px(10) : Px(6);
            var inner = new Rect(card.x + border, card.y + border, card.width - 2 * border, card.height - 2 * border);
            Ui.Round(inner, Ui.RoundCard, Ui.Card);
            var area = new Rect(inner.x + Px(22 * k), inner.y + Px(20 * k), inner.width - Px(44 * k), inner.height - Px(40 * k));
            float cy = area.y;
            float iconSize = Mathf.Min(area.width * 0.34f, Px(150 * k));
            var iconR = new Rect(area.center.x - iconSize / 2, cy, iconSize, iconSize);
            Ui.Tex(new Rect(iconR.x - Px(6), iconR.y - Px(6), iconSize + Px(12), iconSize + Px(12)), Ui.Circle, Color.Lerp(accent, Color.white, 0.55f));
            Ui.Tex(iconR, Ui.Circle, accent);
            Ui.Tex(new Rect(iconR.x + iconSize * 0.18f, iconR.y + iconSize * 0.18f, iconSize * 0.64f, iconSize * 0.64f), Ui.Icon(c.Icon), Color.white);
            cy = iconR.yMax + Px(12);
            Ui.Text(area, ref cy, c.Name, Ui.Style(Mathf.RoundToInt(38 * k), FontStyle.Bold, Ui.Ink, TextAnchor.UpperCenter));
            Ui.Text(area, ref cy, c.Theme, Ui.Style(Mathf.RoundToInt(20 * k), FontStyle.Italic, Color.Lerp(accent, Ui.Ink, 0.3f), TextAnchor.UpperCenter));
            cy += Px(6);
            Ui.Tex(new Rect(area.center.x - area.width * 0.2f, cy, area.width * 0.4f, Px(4)), Ui.White, accent);
            cy += Px(12);
            Ui.Text(area, ref cy, c.Playstyle, Ui.Style(Mathf.RoundToInt(21 * k), FontStyle.Normal, Ui.Ink, TextAnchor.UpperCenter));
            cy += Px(10);
            float itemSize = Px(46 * k);
            // Each item takes its size plus an 8 px gap, minus the trailing gap. Three items at 46
            // px give 3 × 54 − 8 = 154. An empty list gives −8, and the loop then draws nothing.
            float totalW = c.Items.Length * (itemSize + Px(8)) - Px(8);
            float ix = area.center.x - totalW / 2;
            foreach (ItemType t in c.Items) {
                var r = new Rect(ix, cy, itemSize, itemSize);
                Ui.Tex(r, Ui.Circle, Color.Lerp(accent, Color.white, 0.75f));
                Sprite sp = Ui.ItemSprite(t);
                if (sp != null) Ui.SpriteIn(new Rect(r.x + itemSize * 0.14f, r.y + itemSize * 0.14f, itemSize * 0.72f, itemSize * 0.72f), sp);
                ix += itemSize + Px(8);
            }
            cy += itemSize + Px(4);
            Ui.Text(area, ref cy, "Unlocks these items in your item boxes", Ui.Style(Mathf.RoundToInt(15 * k), FontStyle.Italic, Ui.Muted, TextAnchor.UpperCenter));
            cy += Px(10);
            GUIStyle poolSt = Ui.Style(Mathf.RoundToInt(15 * k), FontStyle.Normal, Ui.Ink, TextAnchor.UpperLeft);
            // Lists this class's non-combo cards from Buffs.Pool, grouped by tier. Cards with an
            // ItemGroup get the asterisk that the footnote below explains.
            foreach (CardTier tier in new[] { CardTier.Common, CardTier.Uncommon, CardTier.Legendary }) {
                var names = Buffs.Pool.Where(b => b.Class == c.Id && b.Tier == tier && !b.IsCombo)
                    .Select(b => b.ItemGroup != null ? b.Name + "*" : b.Name);
                // Builds the tier heading with color and bold markup tags around it.
                string hex = ColorUtility.ToHtmlStringRGB(Color.Lerp(Ui.TierColor(tier), Ui.Ink, 0.25f));
                Ui.Text(area, ref cy, $"<color=#{hex}><b>{Ui.TierName(tier)}:</b></color> " + string.Join(", ", names), poolSt);
                cy += Px(3);
            }
            Ui.Text(area, ref cy, "* starting-item card (you keep one per item)", Ui.Style(Mathf.RoundToInt(13 * k), FontStyle.Italic, Ui.Muted, TextAnchor.UpperLeft));
            float hintSize = Px(50 * k);
            var hintR = new Rect(inner.center.x - hintSize / 2, inner.yMax - Px(40 * k) - Px(14), hintSize, Px(40 * k));
            Ui.Round(hintR, Ui.RoundPill, isSel ? accent : Ui.Ink);
            // Unlike DrawCard, this labels every index, with no limit of nine.
            GUI.Label(hintR, (index + 1).ToString(), Ui.Style(Mathf.RoundToInt(22 * k), FontStyle.Bold, Ui.Panel, TextAnchor.MiddleCenter, false));
        }
    }

    // ---------------------------------------------------------------------
    //  Class behaviour
    // ---------------------------------------------------------------------

    // Speed boosts from coffee get their duration scaled.
    [HarmonyPatch(typeof(PlayerMovement), "AddSpeedBoost")]
    static class AddSpeedBoostPatch {
        /// <summary>
        /// duration is passed by ref, so scaling it changes the boost actually applied. Only the
        /// local player's boosts are scaled, and only while the coffee flag is up.
        /// </summary>
        static void Prefix(PlayerMovement __instance, ref float duration) {
            if (__instance.isLocalPlayer && SpeedBoost.FromCoffee)
                duration *= Buffs.Mult("a_double");
        }
    }
    internal static class SpeedBoost {
        /// <summary>
        /// Thread-static, so a flag set on one thread does not affect boosts started on another
        /// thread.
        /// </summary>
        [ThreadStatic] internal static bool FromCoffee;
        static System.Reflection.MethodInfo direct;
        /// <summary>
        /// Applies a boost through a method found by a name prefix, and caches it in direct after
        /// the first lookup that succeeds. If it is not found, it calls AddSpeedBoost, which does
        /// run AddSpeedBoostPatch. Failures are logged, not thrown.
        /// </summary>
        public static void GiveDirect(PlayerMovement movement, float seconds) {
            try {
                direct = direct ?? AccessTools.GetDeclaredMethods(typeof(PlayerMovement))
                    .FirstOrDefault(m => m.Name.StartsWith("<AddSpeedBoost>g__AddSpeedBoostAtEndOfFrame"));
                if (direct != null) direct.Invoke(movement, new object[] { seconds });
                else AccessTools.Method(typeof(PlayerMovement), "AddSpeedBoost")?.Invoke(movement, new object[] { seconds });
            } catch (Exception ex) { Plugin.Log.LogError("[HoleBuffs] Speed boost failed: " + ex); }
        }
    }
    [HarmonyPatch(typeof(PlayerMovement), "InformDrankCoffee")]
    static class CoffeePatch {
        /// <summary>
        /// The Prefix raises the flag before the coffee method runs. The Finalizer lowers it even
        /// if that method throws, so later boosts that are not from coffee are never scaled.
        /// </summary>
        static void Prefix() => SpeedBoost.FromCoffee = true;
        static void Finalizer() => SpeedBoost.FromCoffee = false;
        static void Postfix(PlayerMovement __instance) {
            if (!__instance.isLocalPlayer) return;
            // Records when the local coffee effect ends. The base duration from item settings is
            // stretched by the same multiplier used for the speed boost.
            Fx.CoffeeUntil = Time.time + GameManager.ItemSettings.CoffeeEffectDuration * Buffs.Mult("a_double");
            int ion = Buffs.Stacks("s_ionbrew");
            // A stack count above zero triggers the effect with 1 + stacks. For example, 2 stacks
            // pass 3.
            if (ion > 0) Fx.Shield(1f + ion);
            int dark = Buffs.Stacks("p_darkroast");
            if (dark > 0) Fx.Vanish(1f + dark);
        }
    }

    [HarmonyPatch]
    static class GiantDurationPatch {
        /// <summary>
        /// The patch target is resolved at runtime by Fx.FindMoveNext for the local giant-form
        /// activation method.
        /// </summary>
        static System.Reflection.MethodBase TargetMethod() => Fx.FindMoveNext(typeof(PlayerInfo), "LocalPlayerActivateJumboBurgerGiantForm");
        /// <summary>
        /// Example: with v 10, the buffet buff and 3 c_rod stacks give 10 × 1.5 + 2 = 17. One c_rod
        /// stack adds 0.
        /// </summary>
        static float Scale(float v) => (Buffs.Has("a_buffet") ? v * 1.5f : v) + Mathf.Max(0, Buffs.Stacks("c_rod") - 1);
        /// <summary>
        /// Passes the instructions to Fx.AfterGetter, along with the JumboBurgerGiantFormDuration
        /// getter and this Scale method.
        /// </summary>
        static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> code)
            => Fx.AfterGetter(code, typeof(ItemSettings), "JumboBurgerGiantFormDuration", AccessTools.Method(typeof(GiantDurationPatch), nameof(Scale)));
    }
    [HarmonyPatch(typeof(PlayerInfo), "get_NormalizedJumboBurgerGiantFormRemainingTime")]
    static class GiantTimerUiPatch {
        /// <summary>
        /// The Prefix stores the instance whose getter is running, and the Finalizer clears it even
        /// on exceptions, so Owner never outlives the call.
        /// </summary>
        static void Prefix(PlayerInfo __instance) => Fx.Owner = __instance;
        static void Finalizer() => Fx.Owner = null;
        /// <summary>
        /// Reads stacks through Fx.OwnerStacks instead of local Buffs. Keep this formula the same
        /// as GiantDurationPatch.Scale, or the timer bar and the real duration will disagree.
        /// </summary>
        static float Scale(float v) => (Fx.OwnerStacks("a_buffet") > 0 ? v * 1.5f : v) + Mathf.Max(0, Fx.OwnerStacks("c_rod") - 1);
        static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> code)
            => Fx.AfterGetter(code, typeof(ItemSettings), "JumboBurgerGiantFormDuration", AccessTools.Method(typeof(GiantTimerUiPatch), nameof(Scale)));
    }
}
