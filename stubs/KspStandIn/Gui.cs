// A stand-in for Unity's IMGUI: it lays out and records what each frame draws, and answers with the host runner's input.
using System;
using System.Collections.Generic;
using System.Linq;
using KspStandIn;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextClipping { Overflow, Clip }
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public class Event
    {
        EventType t, raw;
        internal bool byText;
        public static Event current = new Event { type = EventType.Ignore };
        public EventType type { get { return t; } set { t = value; if (value != EventType.Used) raw = value; } }
        public EventType rawType => raw;
        public Vector2 mousePosition, delta;
        public int button;
        public KeyCode keyCode;
        public void Use() { type = EventType.Used; }
    }

    public static class Input
    {
        public static Vector3 mousePosition => new Vector3(HostInput.mouse.x, Screen.height - HostInput.mouse.y, 0f);
        public static bool GetKey(KeyCode k) => HostInput.held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => HostInput.down.Contains(k);
        public static bool GetMouseButtonDown(int b) => GetKeyDown(KeyCode.Mouse0 + b);
    }

    public class GUIContent
    {
        public string text = "", tooltip = "";
        public Texture image;
        /// <summary>
        /// Unity's GUIContent.none is one shared instance. This stub returns a new empty GUIContent
        /// on every read.
        /// </summary>
        public static GUIContent none => new GUIContent("");
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) : this(text) { this.tooltip = tooltip ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(Texture image, string tooltip) : this(image) { this.tooltip = tooltip ?? ""; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public string name = "";
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState(),
            onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset border = new RectOffset(), padding = new RectOffset(), margin = new RectOffset(), overflow = new RectOffset();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool wordWrap, richText = true, stretchWidth = true, stretchHeight;
        public float fixedWidth, fixedHeight;
        public Vector2 contentOffset;
        public static GUIStyle none => new GUIStyle();
        public GUIStyle() { }
        public GUIStyle(GUIStyle o)
        {
            if (o == null) return;
            name = o.name; font = o.font; fontSize = o.fontSize; fontStyle = o.fontStyle; alignment = o.alignment; clipping = o.clipping;
            wordWrap = o.wordWrap; richText = o.richText; stretchWidth = o.stretchWidth; stretchHeight = o.stretchHeight;
            fixedWidth = o.fixedWidth; fixedHeight = o.fixedHeight; contentOffset = o.contentOffset;
            normal = Copy(o.normal); hover = Copy(o.hover); active = Copy(o.active); focused = Copy(o.focused);
            onNormal = Copy(o.onNormal); onHover = Copy(o.onHover); onActive = Copy(o.onActive); onFocused = Copy(o.onFocused);
            border = Copy(o.border); padding = Copy(o.padding); margin = Copy(o.margin); overflow = Copy(o.overflow);
        }
        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
        static RectOffset Copy(RectOffset r) => new RectOffset(r.left, r.right, r.top, r.bottom);
        internal static GUIStyle Named(string name, int padX, int padY) => new GUIStyle { name = name, padding = new RectOffset(padX, padX, padY, padY) };

        /// <summary>The stand-in's text estimate: 8 px a character (7 below size 12) plus padding, 22 px high (15 px more a line).</summary>
        public Vector2 CalcSize(GUIContent c)
        {
            string[] lines = (c.text ?? "").Split('\n');
            float w = lines.Max(l => l.Length) * (fontSize > 0 && fontSize < 12 ? 7f : 8f) + (c.image != null ? Math.Min(c.image.width, 32) : 0) + padding.horizontal;
            float h = Math.Max(22f, 7f + 15f * lines.Length);
            if (c.image != null) h = Math.Max(h, Math.Min(c.image.height, 32) + padding.vertical);
            return new Vector2(fixedWidth > 0 ? fixedWidth : w, fixedHeight > 0 ? fixedHeight : h);
        }
        public float CalcHeight(GUIContent c, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            // Unity measures the font's glyphs to wrap text, but this stub assumes 8 px a
            // character. For example, width 100 with the label's 4 px padding gives 12 characters
            // a line, so a 30-character wrapped text takes 3 lines and gets 7 + 15 × 3 = 52 px.
            float chars = Math.Max(1f, (width - padding.horizontal) / 8f);
            int lines = wordWrap ? (c.text ?? "").Split('\n').Sum(l => Math.Max(1, (int)Math.Ceiling(l.Length / chars))) : (c.text ?? "").Split('\n').Length;
            return Math.Max(22f, 7f + 15f * lines);
        }
    }

    public class GUISkin : Object
    {
        public Font font;
        public GUIStyle box = GUIStyle.Named("box", 6, 3), button = GUIStyle.Named("button", 6, 3), toggle = GUIStyle.Named("toggle", 6, 3),
            label = GUIStyle.Named("label", 2, 2), textField = GUIStyle.Named("textfield", 3, 3), textArea = GUIStyle.Named("textarea", 3, 3),
            window = new GUIStyle { name = "window", padding = new RectOffset(6, 6, 20, 6) },
            horizontalSlider = GUIStyle.Named("horizontalslider", 0, 0), horizontalSliderThumb = GUIStyle.Named("horizontalsliderthumb", 0, 0),
            horizontalScrollbar = GUIStyle.Named("horizontalscrollbar", 0, 0), horizontalScrollbarThumb = GUIStyle.Named("horizontalscrollbarthumb", 0, 0),
            verticalScrollbar = GUIStyle.Named("verticalscrollbar", 0, 0), verticalScrollbarThumb = GUIStyle.Named("verticalscrollbarthumb", 0, 0),
            scrollView = GUIStyle.Named("scrollview", 0, 0);
    }

    public class ExitGUIException : Exception { }

    public sealed class GUILayoutOption
    {
        internal readonly char kind;
        internal readonly float value;
        internal GUILayoutOption(char kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUIUtility
    {
        /// <summary>Setting it to 0 drops the keyboard focus.</summary>
        public static int keyboardControl { get { return GUI.focused == null ? 0 : 1; } set { if (value == 0) GUI.focused = null; } }
    }

    public static partial class GUI
    {
        public delegate void WindowFunction(int id);
        public static Color color = Color.white, backgroundColor = Color.white, contentColor = Color.white;
        public static bool enabled = true;
        /// <summary>
        /// Unity orders OnGUI windows and controls by GUI.depth. This stub only stores the value.
        /// </summary>
        public static int depth;
        public static string tooltip = "";
        static GUISkin skinNow;
        public static GUISkin skin { get { return skinNow ?? (skinNow = new GUISkin { name = "default" }); } set { skinNow = value; } }

        internal static string focused, nextName, lastLabel, window;
        static int windowId, dragWindow = int.MinValue;
        static Vector2 windowMove;
        internal static Vector2 origin;
        internal static int owner;
        static readonly Stack<Vector2> origins = new Stack<Vector2>();

        internal static void BeginPass(Event e, int who)
        {
            owner = who;
            origin = Vector2.zero;
            origins.Clear();
            window = null;
            tooltip = "";
            GUILayout.BeginPass();
        }
        internal static void EndPass() { GUILayout.EndPass(); }

        internal static void PushOrigin(Vector2 by)
        {
            origins.Push(origin);
            origin += by;
            Event.current.mousePosition -= by;
        }
        internal static void PopOrigin()
        {
            Vector2 was = origin;
            origin = origins.Pop();
            Event.current.mousePosition += was - origin;
        }
        static Rect ToScreen(Rect r) => new Rect(r.x + origin.x, r.y + origin.y, r.width, r.height);
        static bool Repaint => Event.current.type == EventType.Repaint;

        /// <summary>Records a control drawn in the Repaint pass; a hovered control's tooltip becomes GUI.tooltip.</summary>
        internal static void Record(GuiKind kind, Rect r, GUIContent c, string value)
        {
            if (c != null && !string.IsNullOrEmpty(c.tooltip) && r.Contains(Event.current.mousePosition)) tooltip = c.tooltip;
            if (!Repaint) return;
            string text = c == null ? "" : !string.IsNullOrEmpty(c.text) ? c.text : !string.IsNullOrEmpty(c.tooltip) ? c.tooltip : c.image != null ? c.image.name : "";
            GuiRecord.Add(new GuiItem { Kind = kind, Text = text, Tooltip = c?.tooltip ?? "", Rect = ToScreen(r), Value = value, Window = window, Enabled = enabled });
        }

        /// <summary>True when the control is clicked: named by the runner's click, or the mouse pressed and released on it.</summary>
        internal static bool Pressed(Rect r, GUIContent c)
        {
            Event e = Event.current;
            if (!enabled || e.type != EventType.MouseUp) return false;
            bool hit = e.byText ? HostInput.TakeClick(c) : e.button == 0 && r.Contains(e.mousePosition) && r.Contains(HostInput.downAt - origin);
            if (hit) e.Use();
            return hit;
        }

        public static void Label(Rect r, string text, GUIStyle style) { Label(r, new GUIContent(text), style); }
        public static void Label(Rect r, GUIContent c, GUIStyle style) { lastLabel = c.text; Record(GuiKind.Label, r, c, null); }
        public static void Box(Rect r, GUIContent c) { Box(r, c, skin.box); }
        public static void Box(Rect r, GUIContent c, GUIStyle style) { Record(GuiKind.Box, r, c, null); }
        public static bool Button(Rect r, GUIContent c) => Button(r, c, skin.button);
        public static bool Button(Rect r, GUIContent c, GUIStyle style) { Record(GuiKind.Button, r, c, null); return Pressed(r, c); }
        public static bool Toggle(Rect r, bool value, GUIContent c, GUIStyle style)
        {
            Record(GuiKind.Toggle, r, c, value ? "True" : "False");
            return Pressed(r, c) ? !value : value;
        }
        public static void DrawTexture(Rect r, Texture image) { DrawTexture(r, image, ScaleMode.StretchToFill); }
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode) { Record(GuiKind.Texture, r, new GUIContent(image), null); }

        public static void SetNextControlName(string name) { nextName = name; }
        public static string GetNameOfFocusedControl() => focused ?? "";
        public static void FocusControl(string name) { focused = name; }

        /// <summary>A text field: the runner's typing reaches the field named, labelled or holding the target text.</summary>
        internal static string Field(Rect r, string text, int maxLength)
        {
            string name = nextName;
            nextName = null;
            Event e = Event.current;
            string typed = HostInput.TakeTyping(name, lastLabel, text);
            if (typed != null) { text = maxLength > 0 && typed.Length > maxLength ? typed.Substring(0, maxLength) : typed; focused = name; }
            if (e.type == EventType.MouseDown && r.Contains(e.mousePosition) && enabled) { focused = name; e.Use(); }
            Record(GuiKind.TextField, r, new GUIContent(name ?? ""), text);
            return text;
        }

        internal static float Slider(Rect r, float value, float left, float right)
        {
            Event e = Event.current;
            if (enabled && (e.type == EventType.MouseDown || e.type == EventType.MouseDrag) && r.Contains(e.mousePosition) && r.width > 0)
            {
                value = left + Mathf.Clamp01((e.mousePosition.x - r.x) / r.width) * (right - left);
                e.Use();
            }
            Record(GuiKind.Slider, r, new GUIContent(lastLabel ?? ""), value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            return value;
        }

        /// <summary>Runs a window function with the window's position as origin; a GUILayout window grows to fit its content.</summary>
        internal static Rect RunWindow(int id, Rect r, WindowFunction func, GUIContent c, GUILayoutOption[] options)
        {
            string outerWindow = window;
            int outerId = windowId;
            window = c.text;
            windowId = id;
            windowMove = Vector2.zero;
            Record(GuiKind.Window, r, c, null);
            PushOrigin(r.position);
            try
            {
                r = GUILayout.BeginWindow(id, r, options);
                func(id);
                r = GUILayout.EndWindow(r);
            }
            finally
            {
                PopOrigin();
                window = outerWindow;
                windowId = outerId;
            }
            r.position += windowMove;
            return r;
        }
        public static void DragWindow() { DragWindow(new Rect(0, 0, 10000, 10000)); }
        public static void DragWindow(Rect handle)
        {
            Event e = Event.current;
            if (e.type == EventType.MouseDown && handle.Contains(e.mousePosition)) { dragWindow = windowId; e.Use(); }
            else if (e.type == EventType.MouseDrag && dragWindow == windowId) { windowMove += e.delta; e.Use(); }
            else if (e.rawType == EventType.MouseUp) dragWindow = int.MinValue;
        }
        /// <summary>
        /// Unity moves the window with this id in front of the others. This stub does nothing.
        /// </summary>
        public static void BringWindowToFront(int id) { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float v) => new GUILayoutOption('W', v);
        public static GUILayoutOption Height(float v) => new GUILayoutOption('H', v);
        public static GUILayoutOption MinHeight(float v) => new GUILayoutOption('h', v);
        public static GUILayoutOption MaxHeight(float v) => new GUILayoutOption('y', v);

        /// <summary>
        /// Unity spaces layout items by their styles' margins. This stub puts a fixed 4 px between
        /// neighbouring items and ignores margins.
        /// </summary>
        const float Spacing = 4f;

        class Item
        {
            public float w, h;
            public bool expW, expH, fixW, fixH;
            public Rect rect;
            public Group group;
        }
        class Group
        {
            public bool horizontal, scroll;
            public RectOffset pad = new RectOffset();
            public readonly List<Item> items = new List<Item>();
            public int cursor;
            public float contentH;
        }

        static readonly Dictionary<string, Group> roots = new Dictionary<string, Group>();
        static readonly Stack<Group> stack = new Stack<Group>();
        static readonly Stack<KeyValuePair<Group, int>> rootStack = new Stack<KeyValuePair<Group, int>>();
        static Group current;
        static int areas;
        static Rect last = new Rect(0, 0, 1, 1);
        static bool Layouting => Event.current.type == EventType.Layout;

        internal static void BeginPass()
        {
            stack.Clear();
            rootStack.Clear();
            areas = 0;
            current = null;
            BeginRoot("top", new RectOffset());
        }
        internal static void EndPass()
        {
            while (rootStack.Count > 0) EndRoot(new Rect(0, 0, Screen.width, Screen.height), false);
        }

        static void BeginRoot(string key, RectOffset pad)
        {
            key = GUI.owner + "/" + key;
            Group g;
            if (Layouting || !roots.TryGetValue(key, out g)) { g = new Group { pad = pad }; if (Layouting) roots[key] = g; }
            Reset(g);
            rootStack.Push(new KeyValuePair<Group, int>(current, stack.Count));
            current = g;
        }
        static Rect EndRoot(Rect r, bool fit)
        {
            while (stack.Count > rootStack.Peek().Value) current = stack.Pop();
            Group g = current;
            current = rootStack.Pop().Key;
            if (Layouting)
            {
                Item root = new Item { group = g };
                Measure(root);
                if (fit) r.height = Math.Max(r.height, root.h);
                Place(root, new Rect(0, 0, r.width, Math.Max(r.height, root.h)));
            }
            return r;
        }
        static void Reset(Group g)
        {
            g.cursor = 0;
            foreach (Item i in g.items) if (i.group != null) Reset(i.group);
        }

        static void Measure(Item it)
        {
            Group g = it.group;
            if (g == null) return;
            foreach (Item c in g.items) Measure(c);
            float along = g.items.Sum(c => g.horizontal ? c.w : c.h) + Spacing * Math.Max(0, g.items.Count - 1);
            float across = g.items.Count == 0 ? 0 : g.items.Max(c => g.horizontal ? c.h : c.w);
            float w = (g.horizontal ? along : across) + g.pad.horizontal, h = (g.horizontal ? across : along) + g.pad.vertical;
            if (g.scroll) { g.contentH = h; return; }
            if (!it.fixW) it.w = Math.Max(it.w, w);
            if (!it.fixH) it.h = Math.Max(it.h, h);
        }

        static void Place(Item it, Rect r)
        {
            it.rect = r;
            Group g = it.group;
            if (g == null) return;
            Rect inner = g.scroll
                ? new Rect(0, 0, r.width - (g.contentH > r.height ? 16f : 0f), Math.Max(r.height, g.contentH))
                : new Rect(r.x + g.pad.left, r.y + g.pad.top, r.width - g.pad.horizontal, r.height - g.pad.vertical);
            if (g.scroll) inner = new Rect(g.pad.left, g.pad.top, inner.width - g.pad.horizontal, inner.height - g.pad.vertical);
            float used = g.items.Sum(c => g.horizontal ? c.w : c.h) + Spacing * Math.Max(0, g.items.Count - 1);
            int stretchers = g.items.Count(c => g.horizontal ? c.expW : c.expH);
            float room = (g.horizontal ? inner.width : inner.height) - used;
            float extra = stretchers > 0 ? Math.Max(0, room) / stretchers : 0;
            // A row too wide for its group narrows the items that have no fixed width, in proportion.
            float squeezable = g.horizontal && room < 0 ? g.items.Where(c => !c.fixW).Sum(c => c.w) : 0;
            float squeeze = squeezable > 0 ? Math.Max(0, 1 + room / squeezable) : 1;
            float at = g.horizontal ? inner.x : inner.y;
            foreach (Item c in g.items)
            {
                if (g.horizontal)
                {
                    float w = c.fixW ? c.w : c.w * squeeze + (c.expW ? extra : 0);
                    Place(c, new Rect(at, inner.y, w, c.expH ? inner.height : c.h));
                    at += w + Spacing;
                }
                else
                {
                    float h = c.h + (c.expH ? extra : 0);
                    Place(c, new Rect(inner.x, at, c.expW || (!c.fixW && c.w > inner.width) ? inner.width : c.w, h));
                    at += h + Spacing;
                }
            }
        }

        /// <summary>Adds (Layout pass) or takes (other passes) the next layout slot of the current group.</summary>
        static Item Next(float w, float h, bool expW, bool expH, GUIStyle style, GUILayoutOption[] options, Group child = null)
        {
            if (Layouting)
            {
                var it = new Item { w = w, h = h, expW = expW, expH = expH, group = child };
                if (style != null && style.fixedWidth > 0) { it.w = style.fixedWidth; it.expW = false; it.fixW = true; }
                if (style != null && style.fixedHeight > 0) { it.h = style.fixedHeight; it.expH = false; it.fixH = true; }
                foreach (GUILayoutOption o in options ?? new GUILayoutOption[0])
                    switch (o.kind)
                    {
                        case 'W': it.w = o.value; it.expW = false; it.fixW = true; break;
                        case 'H': it.h = o.value; it.expH = false; it.fixH = true; break;
                        case 'h': it.h = Math.Max(it.h, o.value); break;
                        case 'y': it.h = Math.Min(it.h, o.value); break;
                    }
                current.items.Add(it);
                last = new Rect(0, 0, 1, 1);
                return it;
            }
            // When a non-Layout pass asks for more controls than the Layout pass added, Unity
            // throws an ArgumentException about the group's control count. This stub gives the
            // extra control a 1×1 rect instead.
            Item got = current != null && current.cursor < current.items.Count ? current.items[current.cursor++] : new Item { rect = new Rect(0, 0, 1, 1) };
            if (child != null && got.group == null) got.group = child;
            last = got.rect;
            return got;
        }

        static Rect Slot(GUIContent c, GUIStyle style, GUILayoutOption[] options, bool expW = true)
        {
            Vector2 size = (style ?? GUI.skin.label).CalcSize(c);
            return Next(size.x, size.y, expW, false, style, options).Final();
        }
        static Rect Final(this Item it) => Layouting ? new Rect(0, 0, 1, 1) : it.rect;

        public static void Label(string text, params GUILayoutOption[] o) { Label(new GUIContent(text), GUI.skin.label, o); }
        public static void Label(string text, GUIStyle s, params GUILayoutOption[] o) { Label(new GUIContent(text), s, o); }
        public static void Label(GUIContent c, GUIStyle s, params GUILayoutOption[] o) { GUI.Label(Slot(c, s, o), c, s); }
        public static bool Button(string text, params GUILayoutOption[] o) => Button(new GUIContent(text), GUI.skin.button, o);
        public static bool Button(string text, GUIStyle s, params GUILayoutOption[] o) => Button(new GUIContent(text), s, o);
        public static bool Button(GUIContent c, params GUILayoutOption[] o) => Button(c, GUI.skin.button, o);
        public static bool Button(GUIContent c, GUIStyle s, params GUILayoutOption[] o) => GUI.Button(Slot(c, s, o), c, s);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] o) => Toggle(value, new GUIContent(text), GUI.skin.toggle, o);
        public static bool Toggle(bool value, string text, GUIStyle s, params GUILayoutOption[] o) => Toggle(value, new GUIContent(text), s, o);
        public static bool Toggle(bool value, GUIContent c, GUIStyle s, params GUILayoutOption[] o) => GUI.Toggle(Slot(c, s, o), value, c, s);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] o) => TextField(text, maxLength, GUI.skin.textField, o);
        public static string TextField(string text, int maxLength, GUIStyle s, params GUILayoutOption[] o) => GUI.Field(Slot(new GUIContent(text ?? ""), s, o), text ?? "", maxLength);
        public static float HorizontalSlider(float value, float left, float right, params GUILayoutOption[] o) =>
            GUI.Slider(Next(60f, 22f, true, false, null, o).Final(), value, left, right);
        public static void Space(float px)
        {
            bool h = current != null && current.horizontal;
            Next(h ? px : 0, h ? 0 : px, false, false, null, null);
        }
        public static void FlexibleSpace()
        {
            bool h = current != null && current.horizontal;
            Next(0, 0, h, !h, null, null);
        }

        static void BeginGroup(bool horizontal, GUIStyle style, GUILayoutOption[] o)
        {
            var g = Layouting ? new Group { horizontal = horizontal, pad = style != null ? style.padding : new RectOffset() } : null;
            Item it = Next(0, 0, true, false, null, o, g);
            if (it.group == null) it.group = new Group { horizontal = horizontal };
            if (style != null) GUI.Box(it.Final(), GUIContent.none, style);
            stack.Push(current);
            current = it.group;
        }
        static void EndGroup() { current = stack.Count > 0 ? stack.Pop() : current; }
        public static void BeginHorizontal(params GUILayoutOption[] o) { BeginGroup(true, null, o); }
        public static void EndHorizontal() { EndGroup(); }
        public static void BeginVertical(params GUILayoutOption[] o) { BeginGroup(false, null, o); }
        public static void BeginVertical(GUIStyle s, params GUILayoutOption[] o) { BeginGroup(false, s, o); }
        public static void EndVertical() { EndGroup(); }

        public static Vector2 BeginScrollView(Vector2 pos, params GUILayoutOption[] o) => BeginScrollView(pos, GUI.skin.scrollView, o);
        public static Vector2 BeginScrollView(Vector2 pos, GUIStyle style, params GUILayoutOption[] o)
        {
            var g = Layouting ? new Group { scroll = true } : null;
            Item it = Next(0, 0, true, true, null, o, g);
            if (it.group == null) it.group = new Group { scroll = true };
            Group s = it.group;
            Rect view = it.Final();
            Event e = Event.current;
            if (!Layouting)
            {
                float maxY = Math.Max(0, s.contentH - view.height);
                if (e.type == EventType.ScrollWheel && view.Contains(e.mousePosition)) { pos.y += e.delta.y * 20f; e.Use(); }
                pos.y = Mathf.Clamp(pos.y, 0, maxY);
            }
            stack.Push(current);
            current = s;
            // Unity's scroll view clips its content to the view. This stub only shifts the origin,
            // so controls scrolled out of sight are still recorded and can still take mouse
            // events.
            GUI.PushOrigin(view.position - pos);
            return pos;
        }
        public static void EndScrollView()
        {
            GUI.PopOrigin();
            EndGroup();
        }

        public static void BeginArea(Rect r)
        {
            GUI.PushOrigin(r.position);
            BeginRoot("area" + areas++, new RectOffset());
            areaRects.Push(r);
        }
        static readonly Stack<Rect> areaRects = new Stack<Rect>();
        public static void EndArea()
        {
            Rect r = areaRects.Pop();
            EndRoot(new Rect(0, 0, r.width, r.height), false);
            GUI.PopOrigin();
        }

        public static Rect Window(int id, Rect r, GUI.WindowFunction func, string text, params GUILayoutOption[] o) =>
            GUI.RunWindow(id, r, func, new GUIContent(text), o);

        internal static Rect BeginWindow(int id, Rect r, GUILayoutOption[] o)
        {
            foreach (GUILayoutOption opt in o)
            {
                if (opt.kind == 'W') r.width = opt.value;
                if (opt.kind == 'H') r.height = opt.value;
                if (opt.kind == 'h') r.height = Math.Max(r.height, opt.value);
            }
            BeginRoot("window" + id, GUI.skin.window.padding);
            windowRects.Push(r);
            return r;
        }
        static readonly Stack<Rect> windowRects = new Stack<Rect>();
        internal static Rect EndWindow(Rect r)
        {
            Rect started = windowRects.Pop();
            Rect fitted = EndRoot(new Rect(0, 0, started.width, started.height), true);
            started.height = fitted.height;
            return started;
        }

        internal static Rect LastRect => last;
        internal static Rect Reserve(float w, float h, GUIStyle style, GUILayoutOption[] o) => Next(w, h, false, false, style, o).Final();
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GUILayout.Reserve(width, height, null, options);
        public static Rect GetLastRect() => GUILayout.LastRect;
    }
}
