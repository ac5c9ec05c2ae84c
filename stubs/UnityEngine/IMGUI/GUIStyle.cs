// Stand-in of the engine's IMGUI styles, skin and content (GUIStyle, GUIStyleState, GUISkin, GUIContent, RectOffset),
// written from the plug-in's callers (not the real engine). Text is measured with a simple fixed-width font model.
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>
    /// Has only six of Unity's nine anchors: the Lower ones are missing.
    /// </summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    /// <summary>
    /// Has only StretchToFill, while Unity also has ScaleAndCrop and ScaleToFit.
    /// </summary>
    public enum ScaleMode { StretchToFill }

    public partial class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public partial class GUIContent
    {
        public string text;
        public string tooltip;
        public GUIContent() : this("", "") { }
        public GUIContent(string text) : this(text, "") { }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
    }

    public partial class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    public partial class GUIStyle
    {
        // Font model of the stand-in: size 0 means this default size; a glyph is ~0.55 em wide, a line 1.25 em high.
        internal const int DefaultFontSize = 13;
        static readonly Regex Tags = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);
        static GUIStyle noneStyle;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            // Copies only the properties this stub has, and only the normal state, unlike Unity's
            // copy constructor, which also carries the hover, active and other states, the fixed
            // sizes and the name.
            alignment = other.alignment; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle;
            richText = other.richText; wordWrap = other.wordWrap;
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy();
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
        }

        public static GUIStyle none => noneStyle ??= new GUIStyle();

        public TextAnchor alignment { get; set; }
        public RectOffset border { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public GUIStyleState normal { get; } = new GUIStyleState();
        public bool richText { get; set; }
        public bool wordWrap { get; set; }

        float Em => fontSize > 0 ? fontSize : DefaultFontSize;
        float GlyphWidth => Em * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.6f : 0.55f);
        float LineHeight => MathF.Ceiling(Em * 1.25f);

        // The text as shown: rich-text tags are not drawn when richText is on.
        internal string Visible(string text) => text == null ? "" : richText ? Tags.Replace(text, "") : text;

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Visible(content?.text).Split('\n');
            int longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(MathF.Ceiling(longest * GlyphWidth) + padding.horizontal, lines.Length * LineHeight + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            string text = Visible(content?.text);
            if (!wordWrap) return text.Split('\n').Length * LineHeight + padding.vertical;
            int perLine = Math.Max(1, (int)((width - padding.horizontal) / GlyphWidth));
            int count = 0;
            foreach (var para in text.Split('\n'))
            {
                int used = 0;
                count++;
                foreach (var word in para.Split(' '))
                {
                    int need = used == 0 ? word.Length : used + 1 + word.Length;
                    if (need <= perLine || used == 0) { used = need; }
                    else { count++; used = word.Length; }
                    // A word longer than the line breaks over as many lines as it fills.
                    while (used > perLine) { count++; used -= perLine; }
                }
            }
            return count * LineHeight + padding.vertical;
        }

        // Draws the background only (no content); nothing textual to record.
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
    }

    public partial class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true, normal = { textColor = new Color(0.9f, 0.9f, 0.9f) } };
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle();
    }
}
