// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUISkin, GUIContent, GUIUtility, Event):
// controls lay out in window/group/scroll-view coordinates, react to the frame's input event,
// and the Repaint pass records what was drawn so the host's `screen` command can show it.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIns;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
        public Vector2 mousePosition;
        public Vector2 delta;
        public int button;
        public bool shift, control, alt;
        public KeyCode keyCode;
        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }
    }

    public class GUIContent
    {
        public string text;
        public GUIContent() { text = ""; }
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
        public Texture2D background;
        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText;
        public TextClipping clipping;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
        }

        float Size => fontSize > 0 ? fontSize : 14;
        float CharWidth => Size * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.6f : 0.55f);
        float LineHeight => Size * 1.3f;

        /// <summary>Estimated size of the text on one line per line break: width from length, height from font size.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            // Sizes come from character count times a fixed per-character width, not from the
            // font's glyph metrics as in Unity. For example, "abc" at the default size 14 gives 3
            // × 7.7 + 8 = 31.1 wide and 18.2 + 4 = 22.2 high.
            var lines = (content?.text ?? "").Split('\n');
            return new Vector2(lines.Max(l => l.Length) * CharWidth + 8f, lines.Length * LineHeight + 4f);
        }

        /// <summary>Estimated height of the text wrapped at the given width.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            int perLine = Math.Max(1, (int)((width - 8f) / CharWidth));
            int lines = (content?.text ?? "").Split('\n').Sum(l => wordWrap ? Math.Max(1, (l.Length + perLine - 1) / perLine) : 1);
            return lines * LineHeight + 4f;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { wordWrap = true };
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle box = new GUIStyle { alignment = TextAnchor.UpperCenter };
        public GUIStyle window = new GUIStyle { alignment = TextAnchor.UpperCenter };
        public GUIStyle textField = new GUIStyle();
    }

    public static class GUIUtility
    {
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => guiPoint + GUI.s_offset;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin { get; set; } = new GUISkin();
        public static bool enabled = true;

        internal static Vector2 s_offset;
        static Rect s_clip;
        static readonly Stack<(Vector2 offset, Rect clip)> s_stack = new Stack<(Vector2, Rect)>();
        static readonly Stack<(Rect position, Rect view, Vector2 scroll)> s_scrolls = new Stack<(Rect, Rect, Vector2)>();
        static long s_owner;
        static int s_counter;
        internal static long s_focus = -1, s_hot = -1;
        internal static string s_typed;
        internal static readonly List<GuiDraw> Draws = new List<GuiDraw>();
        static readonly List<(int, Rect, WindowFunction, string)> s_windows = new List<(int, Rect, WindowFunction, string)>();

        /// <summary>Called by the host before each behaviour's OnGUI for one event.</summary>
        internal static void Begin(long owner, Event e)
        {
            Event.current = e;
            s_owner = owner;
            s_counter = 0;
            s_offset = Vector2.zero;
            s_clip = new Rect(0, 0, Screen.width, Screen.height);
            s_stack.Clear();
            s_scrolls.Clear();
            s_windows.Clear();
            enabled = true;
        }

        static long NextId() => (s_owner << 20) + ++s_counter;
        static Rect ToScreen(Rect r) => new Rect(r.x + s_offset.x, r.y + s_offset.y, r.width, r.height);
        static Rect Visible(Rect screen)
        {
            float x1 = Math.Max(screen.x, s_clip.x), y1 = Math.Max(screen.y, s_clip.y);
            float x2 = Math.Min(screen.xMax, s_clip.xMax), y2 = Math.Min(screen.yMax, s_clip.yMax);
            return new Rect(x1, y1, Math.Max(0, x2 - x1), Math.Max(0, y2 - y1));
        }
        static bool MouseIn(Rect local)
        {
            var v = Visible(ToScreen(local));
            return v.width > 0 && v.height > 0 && v.Contains(Event.current.mousePosition + s_offset);
        }

        static void Record(string kind, Rect local, string text, long id)
        {
            if (Event.current?.type != EventType.Repaint) return;
            var v = Visible(ToScreen(local));
            if (v.width <= 0 || v.height <= 0) return;
            Draws.Add(new GuiDraw { Kind = kind, Rect = v, Text = text ?? "", Disabled = !enabled, Id = id });
        }

        static void Push(Rect screenClip, Vector2 newOffset)
        {
            s_stack.Push((s_offset, s_clip));
            var mouseScreen = Event.current.mousePosition + s_offset;
            s_clip = Visible(screenClip);
            s_offset = newOffset;
            Event.current.mousePosition = mouseScreen - s_offset;
        }

        static void Pop()
        {
            var mouseScreen = Event.current.mousePosition + s_offset;
            (s_offset, s_clip) = s_stack.Pop();
            Event.current.mousePosition = mouseScreen - s_offset;
        }

        /// <summary>Queues the window; like Unity, its function runs after the behaviour's OnGUI returns.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            s_windows.Add((id, clientRect, func, text));
            return clientRect;
        }

        /// <summary>Runs the windows queued during the behaviour's OnGUI, in window coordinates.</summary>
        internal static void RunWindows(Vector2 screenMouse)
        {
            var windows = s_windows.ToList();
            s_windows.Clear();
            foreach (var (id, rect, func, text) in windows)
            {
                s_stack.Clear();
                s_offset = Vector2.zero;
                s_clip = new Rect(0, 0, Screen.width, Screen.height);
                if (Event.current.type != EventType.Used) Event.current.mousePosition = screenMouse;
                enabled = true;
                Record("Window", rect, text, NextId());
                Push(rect, rect.position);
                func(id);
            }
        }

        public static void BeginGroup(Rect position) { var s = ToScreen(position); Push(s, s.position); }
        public static void EndGroup() => Pop();

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            var e = Event.current;
            if (e.type == EventType.ScrollWheel && MouseIn(position))
            {
                scrollPosition.y = Mathf.Clamp(scrollPosition.y + e.delta.y * 20f, 0, Math.Max(0, viewRect.height - position.height));
                e.Use();
            }
            var s = ToScreen(position);
            s_scrolls.Push((position, viewRect, scrollPosition));
            Push(s, new Vector2(s.x - scrollPosition.x, s.y - scrollPosition.y));
            return scrollPosition;
        }
        public static void EndScrollView() { if (s_scrolls.Count > 0) s_scrolls.Pop(); Pop(); }

        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        /// <summary>
        /// The style argument is ignored here, as it is for Box, whereas Unity draws the control
        /// with that style. The call only records the rect and text during Repaint.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text, NextId());
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Label(position, content?.text, style);

        public static void Box(Rect position, string text) => Box(position, text, skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Record("Box", position, text, NextId());

        public static void DrawTexture(Rect position, Texture image) => Record("Texture", position, image?.name, NextId());
        /// <summary>
        /// texCoords and alphaBlend are ignored, so the whole texture is recorded, whereas Unity
        /// draws only the given sub-rectangle.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) => DrawTexture(position, image);

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        /// <summary>True on the mouse-up inside the visible rect; the press and release are used.</summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            long id = NextId();
            Record("Button", position, content?.text, id);
            var e = Event.current;
            if (!enabled || e.button != 0 || !MouseIn(position)) return false;
            if (e.type == EventType.MouseDown) { s_hot = id; e.Use(); return false; }
            // Any left mouse-up inside the button returns true here. Unity reports a click only
            // when the press also began on this button. s_hot is set and cleared but never
            // checked.
            if (e.type == EventType.MouseUp) { s_hot = -1; e.Use(); return true; }
            return false;
        }

        public static string TextField(Rect position, string text) => TextField(position, text, skin.textField);
        /// <summary>A click focuses the field; text the host types goes to the focused field.</summary>
        public static string TextField(Rect position, string text, GUIStyle style)
        {
            long id = NextId();
            var e = Event.current;
            if (enabled && e.type == EventType.MouseDown && e.button == 0 && MouseIn(position)) { s_focus = id; e.Use(); }
            // Unity edits the text one key at a time. Here, a KeyDown replaces the whole string
            // with what the host put in s_typed.
            if (s_focus == id && s_typed != null && e.type == EventType.KeyDown)
            {
                text = s_typed;
                s_typed = null;
                e.Use();
            }
            Record(s_focus == id ? "TextField*" : "TextField", position, text, id);
            return text;
        }

        /// <summary>
        /// Only a null or empty name does anything here, and it clears focus. Unity moves focus to
        /// the named control, but other names are ignored in this stub.
        /// </summary>
        public static void FocusControl(string name) { if (string.IsNullOrEmpty(name)) s_focus = -1; }
    }
}

namespace StandIns
{
    /// <summary>One IMGUI control drawn in the last Repaint pass, in screen coordinates.</summary>
    public sealed class GuiDraw
    {
        public string Kind;
        public UnityEngine.Rect Rect;
        public string Text;
        public bool Disabled;
        public long Id;
    }
}
