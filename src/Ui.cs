/*
 * Draws the mod's IMGUI screens, with colours from BepInEx config entries bound in Init and with
 * textures, icons and text styles built lazily and cached. Init must run before Ensure, and Ensure
 * should run before the rounded textures are drawn, so that they match the current screen height.
 * Rounded textures are white with an alpha mask, so each draw tints them through GUI.color and
 * restores the previous colour afterwards. Sizes are written in 1080p pixels and scaled by Px, and
 * a height change rebuilds the scaled textures and empties the style cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace HoleBuffs;

internal static class Ui
{
    /// <summary>
    /// Bound by Init; they stay null until it runs.
    /// </summary>
    private static ConfigEntry<string> panelHex;
    private static ConfigEntry<string> panelEdgeHex;
    private static ConfigEntry<string> cardHex;
    private static ConfigEntry<string> textHex;
    private static ConfigEntry<string> mutedHex;
    private static ConfigEntry<string> fontNameCfg;

    public static Texture2D White;
    public static Texture2D Circle;
    public static Texture2D RoundCard;
    public static Texture2D RoundPanel;
    public static Texture2D RoundPill;
    public static Texture2D RoundSmall;

    private static Font font;
    private static bool loggedFonts;
    /// <summary>
    /// -1 matches no real screen height, so the first Ensure always builds the scaled textures.
    /// </summary>
    private static int builtForHeight = -1;

    private static readonly Dictionary<string, Texture2D> icons = new Dictionary<string, Texture2D>();
    private static readonly Dictionary<ItemType, Sprite> itemSprites = new Dictionary<ItemType, Sprite>();
    /// <summary>
    /// Keyed by texture object; Ensure removes the entries for textures it destroys, so no cached
    /// style keeps a destroyed background.
    /// </summary>
    private static readonly Dictionary<Texture2D, GUIStyle> sliceStyles = new Dictionary<Texture2D, GUIStyle>();
    /// <summary>
    /// Keyed by size, font style, colour, anchor and wrap, and cleared on resize because each style
    /// stores an already scaled font size.
    /// </summary>
    private static readonly Dictionary<string, GUIStyle> styleCache = new Dictionary<string, GUIStyle>();

    public static readonly Color Gold = new Color(0.78f, 0.59f, 0.18f);
    public static readonly Color Silver = new Color(0.6f, 0.65f, 0.71f);
    public static readonly Color CommonColor = new Color(0.55f, 0.6f, 0.66f);
    public static readonly Color UncommonColor = new Color(0.2f, 0.62f, 0.4f);
    public static readonly Color LegendaryColor = new Color(0.85f, 0.62f, 0.12f);
    public static readonly Color ComboColor = new Color(0.66f, 0.33f, 0.78f);
    // Darker tier shades, for tier text and stripes on the light card colour.
    public static readonly Color CommonDark = Color.Lerp(CommonColor, Color.black, 0.35f);
    public static readonly Color UncommonDark = Color.Lerp(UncommonColor, Color.black, 0.35f);
    public static readonly Color ChallengeDark = new Color(0.75f, 0.38f, 0.08f);

    /// <summary>
    /// Read on each access, so edited config values show without rebuilding anything.
    /// </summary>
    public static Color Panel => Hex(panelHex, "#F3E7CF");
    public static Color PanelEdge => Hex(panelEdgeHex, "#D8C39A");
    public static Color Card => Hex(cardHex, "#FFFAF0");
    public static Color Ink => Hex(textHex, "#4A3726");
    public static Color Muted => Hex(mutedHex, "#8A7254");

    /// <summary>
    /// Tries the configured text first, then the given default, and returns magenta only if neither
    /// parses.
    /// </summary>
    private static Color Hex(ConfigEntry<string> e, string fallback)
    {
        if (ColorUtility.TryParseHtmlString(e?.Value, out var c)) return c;
        if (ColorUtility.TryParseHtmlString(fallback, out var f)) return f;
        return Color.magenta;
    }

    public static void Init(ConfigFile config)
    {
        panelHex = config.Bind("UI", "PanelColor", "#F3E7CF", "Panel color (the cream of the game's menus). Hex like #F3E7CF.");
        panelEdgeHex = config.Bind("UI", "PanelEdgeColor", "#D8C39A", "Thin edge around panels.");
        cardHex = config.Bind("UI", "CardColor", "#FFFAF0", "Card background color.");
        textHex = config.Bind("UI", "TextColor", "#4A3726", "Main text color (dark brown).");
        mutedHex = config.Bind("UI", "MutedTextColor", "#8A7254", "Secondary text color.");
        fontNameCfg = config.Bind("UI", "FontName", "", "Font for the mod's screens. Empty = Unity default. The log lists the game's fonts the first time a screen opens.");
    }

    // scale relative to a 1080p screen
    public static float S => Screen.height / 1080f;

    /// <summary>
    /// Rounds to whole pixels and never returns less than 1; at 720p, Px(28) is 28 × 0.667 ≈ 18.7,
    /// so 19.
    /// </summary>
    public static int Px(float v) => Mathf.Max(1, Mathf.RoundToInt(v * S));

    /// <summary>
    /// Each pixel centre is clamped into the inner square [radius, size − radius], and its distance
    /// to that point sets alpha, giving a one-pixel soft edge. With size 60 and radius 28, an inner
    /// pixel has distance 0 and alpha 1, while corner pixel (0,0) lies 38.9 from (28,28) and gets
    /// alpha 0.
    /// </summary>
    private static Texture2D MakeRounded(int size, int radius)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        var pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float cx = Mathf.Clamp(x + 0.5f, radius, size - radius);
                float cy = Mathf.Clamp(y + 0.5f, radius, size - radius);
                float dx = x + 0.5f - cx;
                float dy = y + 0.5f - cy;
                float dist = Mathf.Sqrt(dx * dx + dy * dy);
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(radius - dist + 0.5f) * 255f));
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply();
        return tex;
    }

    public static Texture2D Icon(string key)
    {
        if (key == null) return null;
        if (icons.TryGetValue(key, out var cached)) return cached;
        if (!IconData.Alpha.TryGetValue(key, out var data)) return null;

        // The stored data must inflate to one alpha byte per pixel of a 128×128 image; a shorter
        // stream leaves the remaining bytes at zero, which is fully transparent.
        const int size = 128;
        var alpha = new byte[size * size];
        using (var inflate = new DeflateStream(new MemoryStream(Convert.FromBase64String(data)), CompressionMode.Decompress))
        {
            int read = 0;
            // DeflateStream may return fewer bytes than asked for, so reading repeats until the
            // buffer is full or the stream ends.
            while (read < alpha.Length)
            {
                int n = inflate.Read(alpha, read, alpha.Length - read);
                if (n <= 0) break;
                read += n;
            }
        }

        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        tex.SetPixels32(alpha.Select(a => new Color32(255, 255, 255, a)).ToArray());
        tex.Apply();
        icons[key] = tex;
        return tex;
    }

    public static Sprite ItemSprite(ItemType item)
    {
        // Unity's null comparison also catches a cached sprite that has since been destroyed, so
        // that one is fetched again.
        if (itemSprites.TryGetValue(item, out var sprite) && sprite != null) return sprite;
        // A lookup that throws or finds nothing returns null and is not cached, so later calls try
        // again.
        try
        {
            sprite = GameManager.AllItems != null ? GameManager.AllItems.GetItemIcon(item) : null;
        }
        catch
        {
            sprite = null;
        }
        if (sprite != null) itemSprites[item] = sprite;
        return sprite;
    }

    public static void Ensure()
    {
        // White and Circle do not depend on screen size, so they are made once; Circle's radius is
        // half its size, so the inner square shrinks to its centre and the mask becomes a disc.
        if (White == null)
        {
            White = new Texture2D(1, 1);
            White.SetPixel(0, 0, Color.white);
            White.Apply();
            Circle = MakeRounded(256, 128);
        }
        if (builtForHeight != Screen.height)
        {
            builtForHeight = Screen.height;
            // The old textures and their nine-slice styles go before the new ones are made.
            foreach (var old in new[] { RoundCard, RoundPanel, RoundPill, RoundSmall })
                if (old != null) { sliceStyles.Remove(old); UnityEngine.Object.Destroy(old); }
            // Each size is twice the radius plus 4, so Round's border comes out exactly at the
            // radius and only the 4-pixel middle band stretches.
            RoundCard = MakeRounded(Px(28f) * 2 + 4, Px(28f));
            RoundPanel = MakeRounded(Px(40f) * 2 + 4, Px(40f));
            RoundPill = MakeRounded(Px(18f) * 2 + 4, Px(18f));
            RoundSmall = MakeRounded(Px(12f) * 2 + 4, Px(12f));
            styleCache.Clear();
        }
        if (!loggedFonts)
        {
            loggedFonts = true;
            // Duplicates are removed so the log shows each font name once.
            string[] names = Resources.FindObjectsOfTypeAll<Font>().Select(f => f.name).Distinct().ToArray();
            Plugin.Log.LogInfo("[HoleBuffs] Fonts available for [UI] FontName: " + string.Join(", ", names));
            // The font is looked up only on this first pass, so a FontName changed later is not
            // picked up by later calls; if no name matches, the Unity default stays.
            if (!string.IsNullOrEmpty(fontNameCfg.Value))
                font = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(f => f.name == fontNameCfg.Value);
        }
    }

    // nine-sliced draw of a rounded texture
    public static void Round(Rect r, Texture2D tex, Color col)
    {
        // Drawing is skipped outside Repaint events, so layout and input passes draw nothing.
        if (Event.current.type != EventType.Repaint || tex == null) return;
        if (!sliceStyles.TryGetValue(tex, out var style))
        {
            // Recovers the radius from the width, since Ensure makes every rounded texture 2 ×
            // radius + 4 wide.
            int border = (tex.width - 4) / 2;
            style = new GUIStyle
            {
                normal = { background = tex },
                border = new RectOffset(border, border, border, border)
            };
            sliceStyles[tex] = style;
        }
        Color prev = GUI.color;
        GUI.color = col;
        // The border keeps the corners at native size while the edges and middle stretch to fill
        // r.
        style.Draw(r, false, false, false, false);
        GUI.color = prev;
    }

    public static void Tex(Rect r, Texture tex, Color col)
    {
        if (Event.current.type != EventType.Repaint || tex == null) return;
        Color prev = GUI.color;
        GUI.color = col;
        // Alpha blending is on, so the texture's alpha mask shapes the tinted area.
        GUI.DrawTexture(r, tex, ScaleMode.StretchToFill, true);
        GUI.color = prev;
    }

    public static void SpriteIn(Rect box, Sprite sprite)
    {
        if (Event.current.type != EventType.Repaint || sprite == null || sprite.texture == null) return;
        Rect src = sprite.textureRect;
        float texW = sprite.texture.width;
        float texH = sprite.texture.height;
        // The Max guards against a zero height. Wider sprites fit the box width and are centred
        // vertically, others fit the height and are centred horizontally; a 200×100 sprite in an
        // 80×80 box is drawn 80×40, starting 20 down.
        float aspect = src.width / Mathf.Max(1f, src.height);
        Rect dst = box;
        if (aspect > 1f)
        {
            dst.height = box.width / aspect;
            dst.y += (box.height - dst.height) / 2f;
        }
        else
        {
            dst.width = box.height * aspect;
            dst.x += (box.width - dst.width) / 2f;
        }
        // Texture coordinates are the sprite rect divided by the full texture size, so a sprite
        // packed in an atlas draws only its own region.
        GUI.DrawTextureWithTexCoords(dst, sprite.texture, new Rect(src.x / texW, src.y / texH, src.width / texW, src.height / texH));
    }

    public static void Dim(float alpha = 0.45f) =>
        Tex(new Rect(0f, 0f, Screen.width, Screen.height), White, new Color(0f, 0f, 0f, alpha));

    public static void PanelBox(Rect panel)
    {
        // A panel-edge shape 4 scaled pixels larger on each side goes under the panel, leaving a
        // thin border.
        Round(new Rect(panel.x - Px(4f), panel.y - Px(4f), panel.width + Px(8f), panel.height + Px(8f)), RoundPanel, PanelEdge);
        Round(panel, RoundPanel, Panel);
    }

    public static GUIStyle Style(int size, FontStyle fs, Color col, TextAnchor anchor = TextAnchor.UpperLeft, bool wrap = true)
    {
        // Colour enters the key as RGBA hex, so colours that differ only in alpha get separate
        // styles.
        string key = string.Format("{0}|{1}|{2}|{3}|{4}", size, fs, ColorUtility.ToHtmlStringRGBA(col), anchor, wrap);
        if (styleCache.TryGetValue(key, out var style)) return style;
        style = new GUIStyle(GUI.skin.label)
        {
            fontSize = Px(size),
            fontStyle = fs,
            alignment = anchor,
            wordWrap = wrap,
            richText = true,
            padding = new RectOffset(0, 0, 0, 0),
            margin = new RectOffset(0, 0, 0, 0)
        };
        if (font != null) style.font = font;
        style.normal.textColor = col;
        styleCache[key] = style;
        return style;
    }

    /// <summary>
    /// Measures the wrapped height at the area's width, draws there and moves y down, so
    /// consecutive calls stack.
    /// </summary>
    public static float Text(Rect area, ref float y, string text, GUIStyle st)
    {
        var content = new GUIContent(text);
        float h = st.CalcHeight(content, area.width);
        GUI.Label(new Rect(area.x, y, area.width, h), content, st);
        y += h;
        return h;
    }

    public static float Height(string text, GUIStyle st, float width) => st.CalcHeight(new GUIContent(text), width);

    public static bool Button(Rect r, string label, Color fill, Color textCol, int fontSize = 22, bool enabled = true)
    {
        Event e = Event.current;
        bool hover = enabled && r.Contains(e.mousePosition);
        // Hover lightens the fill by 15%; a disabled button keeps its hue at 35% alpha and never
        // reports a click.
        Color col = enabled
            ? (hover ? Color.Lerp(fill, Color.white, 0.15f) : fill)
            : new Color(fill.r, fill.g, fill.b, 0.35f);
        Round(r, RoundSmall, col);
        GUI.Label(r, label, Style(fontSize, FontStyle.Bold, textCol, TextAnchor.MiddleCenter, false));
        // A click counts on a left MouseDown inside the rect, and Use consumes the event so
        // controls handled afterwards do not also react to the same press.
        if (enabled && e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition))
        {
            e.Use();
            return true;
        }
        return false;
    }

    public static void Tag(Rect r, string label, Color fill, Color textCol, int fontSize = 16)
    {
        Round(r, RoundSmall, fill);
        GUI.Label(r, label, Style(fontSize, FontStyle.Bold, textCol, TextAnchor.MiddleCenter, false));
    }

    /// <summary>
    /// Challenge and any tier not listed take the common colour.
    /// </summary>
    public static Color TierColor(CardTier t)
    {
        switch (t)
        {
            case CardTier.Legendary: return LegendaryColor;
            case CardTier.Uncommon: return UncommonColor;
            case CardTier.Combo: return ComboColor;
            default: return CommonColor;
        }
    }

    /// <summary>
    /// Legendary and Combo have no stored dark shade, so they are darkened 35% toward black on each
    /// call.
    /// </summary>
    public static Color TierDark(CardTier t)
    {
        switch (t)
        {
            case CardTier.Uncommon: return UncommonDark;
            case CardTier.Challenge: return ChallengeDark;
            case CardTier.Common: return CommonDark;
            default: return Color.Lerp(TierColor(t), Color.black, 0.35f);
        }
    }

    /// <summary>"#RRGGBBAA", for rich-text colour tags.</summary>
    public static string HexOf(Color c) => "#" + ColorUtility.ToHtmlStringRGBA(c);

    public static string TierName(CardTier t)
    {
        switch (t)
        {
            case CardTier.Legendary: return "Legendary";
            case CardTier.Uncommon: return "Uncommon";
            case CardTier.Combo: return "Combo";
            default: return "Common";
        }
    }

    public static string TierIcon(CardTier t)
    {
        switch (t)
        {
            case CardTier.Legendary: return "tier_legendary";
            case CardTier.Uncommon: return "tier_uncommon";
            case CardTier.Combo: return "tier_combo";
            default: return "tier_common";
        }
    }

    /// <summary>
    /// Draws a card-coloured disc 4 scaled pixels wider as a ring, then the tier-coloured disc,
    /// then the tier icon inset by 20% on each side.
    /// </summary>
    public static void TierBadge(Rect r, CardTier t)
    {
        Tex(new Rect(r.x - Px(4f), r.y - Px(4f), r.width + Px(8f), r.height + Px(8f)), Circle, Card);
        Tex(r, Circle, TierColor(t));
        Tex(new Rect(r.x + r.width * 0.2f, r.y + r.height * 0.2f, r.width * 0.6f, r.height * 0.6f), Icon(TierIcon(t)), Color.white);
    }
}
