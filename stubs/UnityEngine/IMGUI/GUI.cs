// Stand-in of the engine's immediate-mode GUI (GUI, GUIUtility, Event, EventType) and its driver, written from the
// plug-in's callers (not the real engine). Controls record the text they draw on the Repaint pass, in screen coordinates.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { Layout, Repaint, MouseDown, MouseUp, KeyDown, ScrollWheel, Used }

    public sealed partial class Event
    {
        internal EventType kind;
        internal Vector2 screenMouse;
        internal Vector2 delta;

        public static Event current { get; internal set; } = new Event();

        public EventType type => kind;
        // In the current window / scroll view's coordinates; far away when outside the visible part of a clip.
        public Vector2 mousePosition => GUI.ToLocal(screenMouse);
        public int button { get; internal set; }
        public KeyCode keyCode { get; internal set; }

        // Layout and Repaint belong to every control, so only input events can be used up.
        public void Use() { if (kind != EventType.Layout && kind != EventType.Repaint) kind = EventType.Used; }
    }

    public static partial class GUI
    {
        public delegate void WindowFunction(int id);

        struct Clip { public Vector2 origin; public Rect visible; public bool nested; }
        static readonly List<Clip> clips = new List<Clip>();
        static GUISkin skinValue;
        static Rect windowRect;

        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin => skinValue == null ? (skinValue = new GUISkin()) : skinValue;
        // The tooltip of the control under the mouse, drawn earlier in this pass.
        public static string tooltip { get; internal set; } = "";

        static Clip Top => clips.Count > 0 ? clips[clips.Count - 1] : new Clip { visible = new Rect(0f, 0f, Screen.width, Screen.height) };

        internal static Vector2 ToLocal(Vector2 screen)
        {
            var c = Top;
            if (c.nested && !c.visible.Contains(screen)) return new Vector2(-10000f, -10000f);
            return new Vector2(screen.x - c.origin.x, screen.y - c.origin.y);
        }

        static Rect ToScreen(Rect r) { var o = Top.origin; return new Rect(r.x + o.x, r.y + o.y, r.width, r.height); }

        static Rect Intersect(Rect a, Rect b)
        {
            float x = Math.Max(a.x, b.x), y = Math.Max(a.y, b.y);
            return new Rect(x, y, Math.Max(0f, Math.Min(a.xMax, b.xMax) - x), Math.Max(0f, Math.Min(a.yMax, b.yMax) - y));
        }

        static void PushClip(Vector2 origin, Rect screenVisible) =>
            clips.Add(new Clip { origin = origin, visible = Intersect(Top.visible, screenVisible), nested = true });

        internal static void ResetPass()
        {
            clips.Clear();
            tooltip = "";
            color = Color.white;
            matrix = Matrix4x4.identity;
        }

        static void Record(Rect local, string text)
        {
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(text)) return;
            Rect r = ToScreen(local), v = Top.visible;
            if (r.xMax <= v.x || r.x >= v.xMax || r.yMax <= v.y || r.y >= v.yMax) return;
            IMGUIDriver.Record(text, r);
        }

        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            if (!string.IsNullOrEmpty(content?.tooltip) && position.Contains(Event.current.mousePosition)) tooltip = content.tooltip;
            Record(position, (style ?? GUIStyle.none).Visible(content?.text));
        }

        // Textures carry no text: they are recorded apart, with the colour they are tinted with.
        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            if (Event.current.type == EventType.Repaint && image != null) IMGUIDriver.RecordTexture(image, ToScreen(position), color);
        }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        // A click inside the bar sets the value at that point.
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            var e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0 && position.width > 0f && position.Contains(e.mousePosition))
            {
                value = leftValue + (rightValue - leftValue) * Mathf.Clamp01((e.mousePosition.x - position.x) / position.width);
                e.Use();
            }
            return value;
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) =>
            BeginScrollView(position, scrollPosition, viewRect, false, false, null, null);

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal,
            bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            var e = Event.current;
            if (e.type == EventType.ScrollWheel && position.Contains(e.mousePosition))
            {
                scrollPosition = new Vector2(scrollPosition.x + e.delta.x, scrollPosition.y + e.delta.y);
                e.Use();
            }
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height));
            Rect s = ToScreen(position);
            PushClip(new Vector2(s.x - scrollPosition.x - viewRect.x, s.y - scrollPosition.y - viewRect.y), s);
            return scrollPosition;
        }

        public static void EndScrollView() { if (clips.Count > 0) clips.RemoveAt(clips.Count - 1); }

        // The window is drawn at once (no deferred window order); its function draws in window coordinates.
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            Record(new Rect(clientRect.x - Top.origin.x, clientRect.y - Top.origin.y, clientRect.width, 20f), text);
            int saved = clips.Count;
            Rect outer = windowRect;
            windowRect = clientRect;
            clips.Add(new Clip { origin = new Vector2(clientRect.x, clientRect.y), visible = Intersect(new Rect(0f, 0f, Screen.width, Screen.height), clientRect), nested = true });
            try { func?.Invoke(id); }
            finally { clips.RemoveRange(saved, clips.Count - saved); }
            Rect result = windowRect;
            windowRect = outer;
            return result;
        }

        // A press on the strip is taken by the window (nothing else under it reacts); the driver sends no drags.
        public static void DragWindow(Rect position)
        {
            var e = Event.current;
            if (e.type == EventType.MouseDown && position.Contains(e.mousePosition)) e.Use();
        }
    }

    public static partial class GUIUtility
    {
        // The clipboard of the stand-in (a host may read or set it).
        public static string systemCopyBuffer { get; set; } = "";

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            float c = Mathf.Cos(angle * Mathf.Deg2Rad), s = Mathf.Sin(angle * Mathf.Deg2Rad);
            var rot = Matrix4x4.identity;
            rot.m00 = c; rot.m01 = -s; rot.m10 = s; rot.m11 = c;
            rot.m03 = pivotPoint.x - c * pivotPoint.x + s * pivotPoint.y;
            rot.m13 = pivotPoint.y - s * pivotPoint.x - c * pivotPoint.y;
            GUI.matrix = Mul(rot, GUI.matrix);
        }

        static float[] Flat(Matrix4x4 m) => new[] { m.m00, m.m01, m.m02, m.m03, m.m10, m.m11, m.m12, m.m13, m.m20, m.m21, m.m22, m.m23, m.m30, m.m31, m.m32, m.m33 };

        static Matrix4x4 Mul(Matrix4x4 a, Matrix4x4 b)
        {
            float[] x = Flat(a), y = Flat(b), v = new float[16];
            for (int r = 0; r < 4; r++)
                for (int k = 0; k < 4; k++)
                    for (int i = 0; i < 4; i++) v[r * 4 + k] += x[r * 4 + i] * y[i * 4 + k];
            return new Matrix4x4
            {
                m00 = v[0], m01 = v[1], m02 = v[2], m03 = v[3], m10 = v[4], m11 = v[5], m12 = v[6], m13 = v[7],
                m20 = v[8], m21 = v[9], m22 = v[10], m23 = v[11], m30 = v[12], m31 = v[13], m32 = v[14], m33 = v[15]
            };
        }
    }

    // Driver (for hosts and tests): runs a frame's OnGUI passes, queues mouse/key input and reads what was drawn.
    public static partial class IMGUIDriver
    {
        static readonly Queue<Event> queued = new Queue<Event>();
        static List<(string text, Rect rect)> drawn = new List<(string text, Rect rect)>();
        static List<(string text, Rect rect)> building;

        // Where the mouse rests, in screen coordinates (top-left origin). Starts off screen.
        public static Vector2 MousePosition { get; set; } = new Vector2(-1000f, -1000f);

        // What the last Repaint pass drew: each text with its screen rect, in drawing order.
        public static IReadOnlyList<(string text, Rect rect)> Drawn => drawn;
        public static string DrawnText() => string.Join("\n", drawn.Select(d => d.text));

        // Called once per frame by the frame runner: each queued input event (after its Layout pass), then Layout and Repaint.
        public static void RunOnGUI(Action callAll)
        {
            while (queued.Count > 0)
            {
                var e = queued.Dequeue();
                MousePosition = e.screenMouse;
                Pass(new Event { kind = EventType.Layout, screenMouse = MousePosition }, callAll);
                Pass(e, callAll);
            }
            Pass(new Event { kind = EventType.Layout, screenMouse = MousePosition }, callAll);
            building = new List<(string text, Rect rect)>();
            buildingTextures = new List<(Texture, Rect, Color)>();
            try { Pass(new Event { kind = EventType.Repaint, screenMouse = MousePosition }, callAll); }
            finally { drawn = building; building = null; drawnTextures = buildingTextures; buildingTextures = null; }
        }

        static void Pass(Event e, Action callAll)
        {
            Event.current = e;
            GUI.ResetPass();
            try { callAll?.Invoke(); }
            finally { GUI.ResetPass(); }
        }

        internal static void Record(string text, Rect screenRect) => building?.Add((text, screenRect));

        // The textures the last Repaint pass drew: each with its screen rect and tint, in drawing order.
        public static IReadOnlyList<(Texture texture, Rect rect, Color color)> DrawnTextures => drawnTextures;
        static List<(Texture texture, Rect rect, Color color)> drawnTextures = new List<(Texture, Rect, Color)>(), buildingTextures;
        internal static void RecordTexture(Texture texture, Rect screenRect, Color color) => buildingTextures?.Add((texture, screenRect, color));

        // A left click (MouseDown then MouseUp) at a screen point, handled in the next frame.
        public static void Click(Vector2 screenPoint)
        {
            queued.Enqueue(new Event { kind = EventType.MouseDown, screenMouse = screenPoint });
            queued.Enqueue(new Event { kind = EventType.MouseUp, screenMouse = screenPoint });
        }

        // Clicks the centre of the last-drawn (topmost) text that contains the given part; false if none was drawn.
        public static bool ClickText(string textContains)
        {
            for (int i = drawn.Count - 1; i >= 0; i--)
                if (drawn[i].text.Contains(textContains, StringComparison.Ordinal)) { Click(drawn[i].rect.center); return true; }
            return false;
        }

        // A key press as IMGUI sees it (KeyDown with keyCode), handled in the next frame.
        public static void KeyDown(KeyCode key) => queued.Enqueue(new Event { kind = EventType.KeyDown, keyCode = key, screenMouse = MousePosition });

        // The mouse wheel over a screen point; pixels > 0 scrolls the content up (towards its end).
        public static void Scroll(Vector2 screenPoint, float pixels) =>
            queued.Enqueue(new Event { kind = EventType.ScrollWheel, screenMouse = screenPoint, delta = new Vector2(0f, pixels) });

        // Forgets queued input and the record, and moves the mouse off screen.
        public static void Reset()
        {
            queued.Clear();
            drawn = new List<(string text, Rect rect)>();
            drawnTextures = new List<(Texture, Rect, Color)>();
            MousePosition = new Vector2(-1000f, -1000f);
            Event.current = new Event();
        }
    }
}
