// Stand-in of Unity's immediate-mode GUI: GUI, GUILayout, GUIStyle, GUIContent, GUISkin, GUIUtility, Event
// and Font. Controls are laid out and hit-tested against the frame's input events (fed through InputFeed);
// nothing is drawn, but every label, button, toggle and text field of the last Repaint is kept in GUI.Drawn
// with its text and screen rectangle, so the host can print the screen.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout, Used }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextClipping { Overflow, Clip }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    /// <summary>One input or repaint event; mousePosition is in the current GUI space (GUI.matrix and clips undone).</summary>
    public class Event
    {
        public static Event current { get; set; }
        public EventType type;
        public int button;
        public bool shift, control, alt;
        public char character;
        public Vector2 delta;
        internal Key key;
        /// <summary>The mouse in screen pixels, origin top left.</summary>
        internal Vector2 raw;

        public Vector2 mousePosition
        {
            get => GUI.ToLocal(raw);
            set => raw = GUI.ToScreen(value);
        }

        /// <summary>Marks the event as taken; repaint and layout events can't be taken.</summary>
        public void Use()
        {
            if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used;
        }
    }

    /// <summary>A text drawn in the last Repaint: its kind (label, button, toggle, field, window), its plain text
    /// and its screen rectangle as the mouse position reads (pixels, origin bottom left, Rect.y its lower edge).</summary>
    public struct DrawnText
    {
        public string Kind, Text;
        public Rect Rect;
        public override string ToString() => $"{Kind} \"{Text}\" at ({Rect.x:F0}, {Rect.y:F0}) {Rect.width:F0}x{Rect.height:F0}";
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text;
        public GUIContent() { text = ""; }
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = new Color(0f, 0f, 0f, 1f);
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    /// <summary>Text measure: a fixed character width of half the font size (0.55 bold), lines of 1.25 times it.</summary>
    public class GUIStyle
    {
        public static GUIStyle none { get; } = new GUIStyle();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset margin { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool wordWrap, richText, stretchWidth = true;
        public float fixedWidth, fixedHeight;

        public GUIStyle() { }

        public GUIStyle(GUIStyle o)
        {
            foreach (var f in typeof(GUIStyle).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) f.SetValue(this, f.GetValue(o));
            normal = o.normal.Copy(); hover = o.hover.Copy(); focused = o.focused.Copy();
            border = Pad(o.border); margin = Pad(o.margin); padding = Pad(o.padding);
        }

        static RectOffset Pad(RectOffset r) => new RectOffset(r.left, r.right, r.top, r.bottom);

        static readonly Regex Tags = new Regex(@"</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.Compiled);
        internal static string Plain(string s) => Tags.Replace(s ?? "", "");

        int Size => fontSize > 0 ? fontSize : font != null && font.fontSize > 0 ? font.fontSize : 13;
        float CharW => Size * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.55f : 0.5f);
        internal float LineH => (float)Math.Ceiling(Size * 1.25f);
        string[] Lines(GUIContent c) => (richText ? Plain(c.text) : c.text ?? "").Split('\n');

        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Lines(content);
            int longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            float w = fixedWidth > 0 ? fixedWidth : longest * CharW + padding.left + padding.right;
            float h = fixedHeight > 0 ? fixedHeight : lines.Length * LineH + padding.top + padding.bottom;
            return new Vector2(w, h);
        }

        /// <summary>The height the text takes in the width, wrapped at spaces where the style wraps.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            if (!wordWrap) return CalcSize(content).y;
            int perLine = Math.Max(1, (int)((width - padding.left - padding.right) / CharW)), n = 0;
            foreach (var para in Lines(content))
            {
                int col = 0;
                n++;
                foreach (var word in para.Split(' '))
                {
                    if (col > 0 && col + 1 + word.Length <= perLine) { col += 1 + word.Length; continue; }
                    if (col > 0) n++;
                    col = word.Length;
                    while (col > perLine) { n++; col -= perLine; }
                }
            }
            return n * LineH + padding.top + padding.bottom;
        }

        /// <summary>Draws the style's background and the content; the content's text is kept in GUI.Drawn.</summary>
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) =>
            GUI.Record("label", content?.text, position);
    }

    public class GUISkin : Object
    {
        public GUIStyle label, button, toggle, textField, window, horizontalSlider;
    }

    public sealed class GUILayoutOption
    {
        internal float width = -1f;
    }

    public static class GUIUtility
    {
        /// <summary>The control with the keyboard focus, 0 for none.</summary>
        public static int keyboardControl { get; set; }
        /// <summary>The control holding the mouse since its MouseDown, 0 for none.</summary>
        public static int hotControl { get; set; }
    }

    public class Font : Object
    {
        /// <summary>The fonts the stand-in's machine has installed.</summary>
        public static readonly List<string> OSFonts = new List<string> { "Arial", "Georgia", "Times New Roman", "Courier New" };
        public int fontSize;

        public Font() { Resources.Track(this); }
        public Font(string name) : this() { this.name = name; }

        /// <summary>The first of the names installed, else the first installed font.</summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            string pick = Array.Find(fontnames ?? Array.Empty<string>(), OSFonts.Contains) ?? OSFonts[0];
            return new Font(pick) { fontSize = size };
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        /// <summary>Every text drawn in the last Repaint, for the host to print.</summary>
        public static readonly List<DrawnText> Drawn = new List<DrawnText>();
        /// <summary>Textures drawn in the last Repaint.</summary>
        public static int TexturesDrawn { get; private set; }

        public static Color color = new Color(1f, 1f, 1f, 1f);
        public static Matrix4x4 matrix = Matrix4x4.identity;
        static GUISkin skinSet;
        public static GUISkin skin { get => skinSet ??= DefaultSkin(); set => skinSet = value; }

        struct Clip { public float ox, oy, x0, y0, x1, y1; }
        static readonly List<Clip> clips = new List<Clip>();
        static Clip Top => clips.Count > 0 ? clips[clips.Count - 1] : new Clip { x0 = -1e9f, y0 = -1e9f, x1 = 1e9f, y1 = 1e9f };
        internal static int lastId;
        static string nextName;
        static readonly Dictionary<int, string> names = new Dictionary<int, string>();

        static GUISkin DefaultSkin()
        {
            GUIStyle St(TextAnchor a, int l, int r, int t, int b) => new GUIStyle { alignment = a, richText = true, padding = new RectOffset(l, r, t, b) };
            var s = new GUISkin { name = "Default" };
            s.label = St(TextAnchor.UpperLeft, 2, 2, 2, 2);
            s.label.wordWrap = true;
            s.label.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            s.button = St(TextAnchor.MiddleCenter, 6, 6, 3, 3);
            s.toggle = St(TextAnchor.UpperLeft, 18, 2, 2, 2);
            s.textField = St(TextAnchor.UpperLeft, 3, 3, 3, 3);
            s.window = St(TextAnchor.UpperCenter, 8, 8, 20, 8);
            s.horizontalSlider = St(TextAnchor.MiddleLeft, 0, 0, 0, 0);
            s.horizontalSlider.fixedHeight = 12f;
            return s;
        }

        static bool Repainting => Event.current != null && Event.current.type == EventType.Repaint;

        /// <summary>A GUI point (current matrix and clips) to screen pixels, origin top left.</summary>
        internal static Vector2 ToScreen(Vector2 p)
        {
            var c = Top;
            float x = p.x + c.ox, y = p.y + c.oy;
            var m = matrix;
            return new Vector2(m[0, 0] * x + m[0, 1] * y + m[0, 3], m[1, 0] * x + m[1, 1] * y + m[1, 3]);
        }

        /// <summary>Screen pixels (origin top left) to the current GUI space.</summary>
        internal static Vector2 ToLocal(Vector2 s)
        {
            var m = matrix;
            float det = m[0, 0] * m[1, 1] - m[0, 1] * m[1, 0], dx = s.x - m[0, 3], dy = s.y - m[1, 3];
            if (Math.Abs(det) < 1e-12f) return s;
            var c = Top;
            return new Vector2((m[1, 1] * dx - m[0, 1] * dy) / det - c.ox, (m[0, 0] * dy - m[1, 0] * dx) / det - c.oy);
        }

        /// <summary>True when the mouse is over r and inside every open clip.</summary>
        internal static bool Over(Rect r)
        {
            var p = Event.current.mousePosition;
            var c = Top;
            float ux = p.x + c.ox, uy = p.y + c.oy;
            return r.Contains(p) && ux >= c.x0 && ux < c.x1 && uy >= c.y0 && uy < c.y1;
        }

        /// <summary>Keeps a text drawn during Repaint, with its screen rectangle, unless clipped away.</summary>
        internal static void Record(string kind, string text, Rect r)
        {
            if (!Repainting) return;
            text = GUIStyle.Plain(text).Trim();
            var c = Top;
            if ((text.Length == 0 && kind != "field") || r.xMax + c.ox <= c.x0 || r.x + c.ox >= c.x1 || r.yMax + c.oy <= c.y0 || r.y + c.oy >= c.y1) return;
            Vector2 a = ToScreen(new Vector2(r.x, r.y)), b = ToScreen(new Vector2(r.xMax, r.yMax));
            Vector2 d = ToScreen(new Vector2(r.x, r.yMax)), e = ToScreen(new Vector2(r.xMax, r.y));
            float x0 = Math.Min(Math.Min(a.x, b.x), Math.Min(d.x, e.x)), x1 = Math.Max(Math.Max(a.x, b.x), Math.Max(d.x, e.x));
            float y0 = Math.Min(Math.Min(a.y, b.y), Math.Min(d.y, e.y)), y1 = Math.Max(Math.Max(a.y, b.y), Math.Max(d.y, e.y));
            var item = new DrawnText { Kind = kind, Text = text, Rect = new Rect(x0, Screen.height - y1, x1 - x0, y1 - y0) };
            int n = Drawn.Count - 1;
            // A drop shadow is the same text a pixel or two off: the later (top) copy replaces it.
            if (n >= 0 && Drawn[n].Text == text && Math.Abs(Drawn[n].Rect.x - item.Rect.x) <= 3 && Math.Abs(Drawn[n].Rect.y - item.Rect.y) <= 3)
                Drawn[n] = item;
            else Drawn.Add(item);
        }

        /// <summary>Runs the frame's GUI: OnGUI once for each input event of the frame, in order, then for Repaint.</summary>
        internal static void RunFrame()
        {
            var events = new List<Event>(InputFeed.queue);
            events.Add(InputFeed.Queue(EventType.Repaint));
            foreach (var e in events)
            {
                Event.current = e;
                lastId = 0;
                clips.Clear();
                GUILayout.Reset();
                matrix = Matrix4x4.identity;
                color = new Color(1f, 1f, 1f, 1f);
                if (e.type == EventType.Repaint) { Drawn.Clear(); TexturesDrawn = 0; }
                bool up = e.type == EventType.MouseUp;
                Engine.SendAll("OnGUI");
                // Once the button is up nothing holds the mouse, whether or not its control was drawn.
                if (up) GUIUtility.hotControl = dragging = 0;
            }
            Event.current = null;
            clips.Clear();
            matrix = Matrix4x4.identity;
            InputFeed.EndFrame();
        }

        internal static int NextId()
        {
            int id = ++lastId;
            if (nextName != null) names[id] = nextName;
            else names.Remove(id);
            nextName = null;
            return id;
        }

        public static void SetNextControlName(string name) { nextName = name; }

        public static string GetNameOfFocusedControl() =>
            names.TryGetValue(GUIUtility.keyboardControl, out var n) ? n : "";

        public static void Label(Rect position, string text, GUIStyle style) => Record("label", text, position);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record("label", content?.text, position);

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            if (image != null && Repainting) TexturesDrawn++;
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTexture(position, image);

        /// <summary>The mouse went down on it and came up on it (in one frame or over several).</summary>
        static bool Pressed(Rect r, int id)
        {
            var e = Event.current;
            if (e == null) return false;
            if (e.type == EventType.MouseDown && Over(r)) { GUIUtility.hotControl = id; e.Use(); }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0;
                e.Use();
                return Over(r);
            }
            return false;
        }

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = NextId();
            Record("button", content?.text, position);
            return Pressed(position, id);
        }

        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            int id = NextId();
            Record("toggle", (value ? "[x] " : "[ ] ") + text, position);
            return Pressed(position, id) ? !value : value;
        }

        /// <summary>A click gives it the keyboard; then typed characters are added and Backspace takes the last off.</summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = NextId();
            var e = Event.current;
            text ??= "";
            if (e != null && e.type == EventType.MouseDown && Over(position)) { GUIUtility.keyboardControl = id; e.Use(); }
            else if (e != null && e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
            {
                if (e.key == Key.Backspace && text.Length > 0) text = text.Substring(0, text.Length - 1);
                else if (e.character >= ' ' && (maxLength < 0 || text.Length < maxLength)) text += e.character;
                e.Use();
            }
            Record("field", text, position);
            return text;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            int id = NextId();
            var e = Event.current;
            if (e == null) return value;
            bool take = e.type == EventType.MouseDown && Over(position);
            if (take) GUIUtility.hotControl = id;
            if (take || (e.type == EventType.MouseDrag && GUIUtility.hotControl == id))
            {
                float t = Mathf.Clamp01((e.mousePosition.x - position.x) / Math.Max(1f, position.width));
                value = leftValue + (rightValue - leftValue) * t;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
            return value;
        }

        static void Push(Rect visible, float ox, float oy)
        {
            var c = Top;
            clips.Add(new Clip
            {
                ox = ox, oy = oy,
                x0 = Math.Max(c.x0, visible.x + c.ox), y0 = Math.Max(c.y0, visible.y + c.oy),
                x1 = Math.Min(c.x1, visible.xMax + c.ox), y1 = Math.Min(c.y1, visible.yMax + c.oy),
            });
        }

        static void Pop()
        {
            if (clips.Count > 0) clips.RemoveAt(clips.Count - 1);
        }

        /// <summary>Inside, positions and the mouse are relative to the rect's corner, and nothing outside it counts.</summary>
        public static void BeginClip(Rect position) => Push(position, Top.ox + position.x, Top.oy + position.y);

        public static void EndClip() => Pop();

        /// <summary>The wheel over the view scrolls it, 10 pixels per step; inside, positions are in view space.</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            var e = Event.current;
            float maxX = Math.Max(0f, viewRect.width - position.width), maxY = Math.Max(0f, viewRect.height - position.height);
            if (e != null && e.type == EventType.ScrollWheel && Over(position))
            {
                scrollPosition = new Vector2(scrollPosition.x + e.delta.x * 10f, scrollPosition.y + e.delta.y * 10f);
                e.Use();
            }
            scrollPosition = new Vector2(Mathf.Clamp(scrollPosition.x, 0f, maxX), Mathf.Clamp(scrollPosition.y, 0f, maxY));
            Push(position, Top.ox + position.x - scrollPosition.x, Top.oy + position.y - scrollPosition.y);
            return scrollPosition;
        }

        public static void EndScrollView() => Pop();

        // The window GUILayout.Window is running: its id, the drag it had, and whether a drag holds it.
        internal static int windowId, dragging;
        internal static Vector2 windowSize, windowMove;

        /// <summary>Lets the whole window be dragged by a mouse press no control of it took.</summary>
        public static void DragWindow()
        {
            var e = Event.current;
            if (e == null || windowId == 0) return;
            if (e.type == EventType.MouseDown && e.button == 0 && Over(new Rect(0f, 0f, windowSize.x, windowSize.y)))
            {
                dragging = windowId;
                e.Use();
            }
            else if (e.type == EventType.MouseDrag && dragging == windowId)
            {
                windowMove = new Vector2(windowMove.x + e.delta.x, windowMove.y + e.delta.y);
                e.Use();
            }
            else if (e.type == EventType.MouseUp && dragging == windowId) { dragging = 0; e.Use(); }
        }
    }

    /// <summary>Automatic layout: a Layout pass measures the controls, the real pass hands each its rect, top to bottom.</summary>
    public static class GUILayout
    {
        const float Spacing = 4f;

        class Entry
        {
            public float w = -1f, h = -1f;
            public bool stretch, space;
            public GUIStyle style;
            public GUIContent content;
            public Group group;
            public Rect rect;
        }

        class Group
        {
            public bool horizontal;
            public readonly List<Entry> items = new List<Entry>();
            public int next;
            public float x, y, width, end;
        }

        static readonly Stack<Group> stack = new Stack<Group>();
        static bool Measuring => Event.current != null && Event.current.type == EventType.Layout;

        public static GUILayoutOption Width(float width) => new GUILayoutOption { width = width };

        static Group Current()
        {
            if (stack.Count == 0) stack.Push(new Group { width = Screen.width });
            return stack.Peek();
        }

        /// <summary>Measures (Layout) or hands out (other events) the next control's rect.</summary>
        static Rect Next(GUIStyle style, GUIContent content, GUILayoutOption[] options, bool space = false, float size = 0f)
        {
            var g = Current();
            if (Measuring)
            {
                var en = new Entry { style = style, content = content, space = space, stretch = !space && style.stretchWidth };
                if (space) { if (g.horizontal) en.w = size; else en.h = size; }
                foreach (var o in options ?? Array.Empty<GUILayoutOption>())
                    if (o.width >= 0f) { en.w = o.width; en.stretch = false; }
                g.items.Add(en);
                return new Rect(0f, 0f, 1f, 1f);
            }
            if (g.next < g.items.Count) { var got = g.items[g.next++].rect; g.end = got.yMax; return got; }
            // Outside a window, or past what the Layout pass saw: placed below the last, at their natural size.
            var s = content != null ? style.CalcSize(content) : new Vector2(0f, size);
            var r = new Rect(g.x, g.end > 0f ? g.end + Spacing : g.y, Math.Min(g.width, s.x), s.y);
            g.end = r.yMax;
            return r;
        }

        /// <summary>Each event lays out afresh.</summary>
        internal static void Reset() => stack.Clear();

        static float NaturalW(Entry e) => e.w >= 0f ? e.w : e.group != null || e.content == null ? 0f : e.style.CalcSize(e.content).x;

        static float HeightAt(Entry e, float w) =>
            e.h >= 0f ? e.h : e.group != null ? Arrange(e.group, e.rect.x, e.rect.y, w) : e.space ? 0f : e.style.CalcHeight(e.content, w);

        /// <summary>Places the group's entries from (x, y) in the width; returns the height taken.</summary>
        static float Arrange(Group g, float x, float y, float width)
        {
            g.x = x; g.y = y; g.width = width;
            var items = g.items;
            if (!g.horizontal)
            {
                float cy = y;
                for (int i = 0; i < items.Count; i++)
                {
                    var e = items[i];
                    if (i > 0 && !e.space && !items[i - 1].space) cy += Spacing;
                    float w = e.space ? 0f : e.stretch ? width : Math.Min(width, NaturalW(e));
                    e.rect = new Rect(x, cy, w, 0f);
                    float h = HeightAt(e, w);
                    e.rect = new Rect(x, cy, w, h);
                    cy += h;
                }
                return cy - y;
            }
            float used = Spacing * Math.Max(0, items.Count - 1);
            int stretchers = 0;
            foreach (var e in items) { used += NaturalW(e); if (e.stretch) stretchers++; }
            float extra = stretchers > 0 ? (width - used) / stretchers : 0f, cx = x, tall = 0f;
            foreach (var e in items)
            {
                float w = Math.Max(0f, NaturalW(e) + (e.stretch ? extra : 0f));
                e.rect = new Rect(cx, y, w, 0f);
                float h = HeightAt(e, w);
                e.rect = new Rect(cx, y, w, h);
                tall = Math.Max(tall, h);
                cx += w + Spacing;
            }
            return tall;
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            var g = Current();
            if (Measuring)
            {
                var en = new Entry { stretch = true, group = new Group { horizontal = true } };
                g.items.Add(en);
                stack.Push(en.group);
                return;
            }
            var e = g.next < g.items.Count ? g.items[g.next++] : null;
            var child = e?.group ?? new Group { horizontal = true, x = g.x, y = g.y, width = g.width };
            child.next = 0;
            stack.Push(child);
        }

        public static void EndHorizontal()
        {
            if (stack.Count > 1) stack.Pop();
        }

        public static void Space(float pixels) => Next(null, null, null, true, pixels);

        public static void Label(string text, params GUILayoutOption[] options)
        {
            var c = new GUIContent(text);
            GUI.Label(Next(GUI.skin.label, c, options), c, GUI.skin.label);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            var c = new GUIContent(text);
            return GUI.Button(Next(GUI.skin.button, c, options), c, GUI.skin.button);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) =>
            GUI.Toggle(Next(GUI.skin.toggle, new GUIContent(text), options), value, text, GUI.skin.toggle);

        public static string TextField(string text, params GUILayoutOption[] options) =>
            GUI.TextField(Next(GUI.skin.textField, new GUIContent(string.IsNullOrEmpty(text) ? " " : text), options), text, -1, GUI.skin.textField);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            GUI.HorizontalSlider(Next(GUI.skin.horizontalSlider, new GUIContent(""), options), value, leftValue, rightValue);

        /// <summary>
        /// A window laid out from its content: as wide as a Width option (else the rect), as tall as the
        /// content. The function runs twice, to measure and then for the event. Returns the window's rect,
        /// moved by GUI.DragWindow.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            var st = GUI.skin.window;
            float w = screenRect.width;
            foreach (var o in options) if (o.width >= 0f) w = o.width;
            var e = Event.current;
            var root = new Group();
            int firstId = GUI.lastId;
            stack.Clear();
            stack.Push(root);
            var type = e.type;
            e.type = EventType.Layout;
            func(id);
            e.type = type;
            float h = Arrange(root, st.padding.left, st.padding.top, w - st.padding.left - st.padding.right) + st.padding.top + st.padding.bottom;
            var rect = new Rect(screenRect.x, screenRect.y, w, h);
            GUI.lastId = firstId;
            stack.Clear();
            stack.Push(root);
            GUI.windowId = id;
            GUI.windowSize = new Vector2(w, h);
            GUI.windowMove = new Vector2(0f, 0f);
            GUI.BeginClip(rect);
            GUI.Record("window", text, new Rect(0f, 0f, w, st.padding.top));
            func(id);
            if (e.type == EventType.MouseDown && GUI.Over(new Rect(0f, 0f, w, h))) e.Use();
            GUI.EndClip();
            GUI.windowId = 0;
            stack.Clear();
            return new Rect(rect.x + GUI.windowMove.x, rect.y + GUI.windowMove.y, w, h);
        }
    }
}
