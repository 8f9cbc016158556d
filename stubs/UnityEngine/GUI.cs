// Stand-in for Unity's IMGUI (GUI, GUIUtility, GUIStyle, GUISkin, GUIContent, RectOffset, Event).
// The renderer is not rebuilt, so drawing calls draw nothing; input is real. Setting Event.current
// starts a new OnGUI call: the matrix, groups, colour, enabled flag and control ids start afresh.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        private static readonly Stack<(Vector2 Offset, bool MouseInside)> Groups = new();
        private static Vector2 _offset;
        private static bool _mouseInside = true;
        private static string _nextName;
        private static string _focused;

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        /// <summary>
        /// This stub stores depth but never reads it, while Unity orders the OnGUI calls of scripts
        /// by it.
        /// </summary>
        public static int depth { get; set; }
        public static GUISkin skin { get; } = new();

        internal static void BeginOnGUI()
        {
            matrix = Matrix4x4.identity;
            color = Color.white;
            enabled = true;
            Groups.Clear();
            _offset = Vector2.zero;
            _mouseInside = true;
            _nextName = null;
            GUIUtility.NextId = 0;
        }

        /// <summary>A screen point carried into the current GUI space: the inverse matrix, less the open groups' origins.</summary>
        internal static Vector2 ToGui(Vector2 screen) => matrix.InverseMap(screen) - _offset;

        private static bool Hit(Rect rect, Event e) => enabled && _mouseInside && e.button == 0 && rect.Contains(e.mousePosition);

        private static string TakeName()
        {
            string name = _nextName ?? "";
            _nextName = null;
            return name;
        }

        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend = true) { }

        /// <summary>True on a left MouseDown inside the rect while enabled; the event is used.</summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            TakeName();
            var e = Event.current;
            // Unity's GUI.Button returns true on the MouseUp that follows a MouseDown on it and
            // sets hotControl in between; this stub returns true on the MouseDown itself and never
            // touches hotControl.
            if (e.type != EventType.MouseDown || !Hit(position, e)) return false;
            e.Use();
            return true;
        }

        /// <summary>A left MouseDown inside takes keyboard focus without using the event; while focused,
        /// a KeyDown adds its character up to maxLength, and Backspace removes one.</summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            string name = TakeName();
            var e = Event.current;
            if (!enabled) return text;
            // Only printable characters and Backspace edit the text here, while Unity's text field
            // also handles arrow keys, Delete, selection and the clipboard.
            if (e.type == EventType.MouseDown && Hit(position, e)) _focused = name;
            else if (e.type == EventType.KeyDown && _focused == name)
            {
                if (e.keyCode == KeyCode.Backspace)
                {
                    if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                    e.Use();
                }
                else if (e.character != '\0' && !char.IsControl(e.character))
                {
                    if (text.Length < maxLength) text += e.character;
                    e.Use();
                }
            }
            return text;
        }

        public static void BeginGroup(Rect position)
        {
            Groups.Push((_offset, _mouseInside));
            _mouseInside = _mouseInside && position.Contains(Event.current.mousePosition);
            _offset = _offset + new Vector2(position.x, position.y);
        }

        public static void EndGroup() => (_offset, _mouseInside) = Groups.Pop();

        public static void SetNextControlName(string name) => _nextName = name;
        public static string GetNameOfFocusedControl() => _focused ?? "";
        public static void FocusControl(string name) => _focused = name;
    }

    public static class GUIUtility
    {
        /// <summary>
        /// GetControlID ignores its focus type here, unlike Unity, where FocusType.Passive keeps a
        /// control from taking keyboard focus.
        /// </summary>
        internal static int NextId;

        public static int hotControl { get; set; }

        /// <summary>Ids count up from the start of each OnGUI call, so the same call gets the same id on every event.</summary>
        public static int GetControlID(int hint, FocusType focus) => ++NextId;
    }

    public class Event
    {
        private static Event _current;
        private Vector2 _screen;

        public static Event current
        {
            get => _current;
            set { _current = value; GUI.BeginOnGUI(); }
        }

        public EventType type { get; set; }
        /// <summary>Set as a screen point; read in the current GUI space.</summary>
        public Vector2 mousePosition { get => GUI.ToGui(_screen); set => _screen = value; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public bool isMouse => type is EventType.MouseDown or EventType.MouseUp or EventType.MouseMove or EventType.MouseDrag;
        public bool isKey => type is EventType.KeyDown or EventType.KeyUp;
        public void Use() => type = EventType.Used;
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            alignment = other.alignment;
            clipping = other.clipping;
            padding = Copy(other.padding);
            border = Copy(other.border);
            margin = Copy(other.margin);
            normal = Copy(other.normal);
            hover = Copy(other.hover);
            active = Copy(other.active);
            focused = Copy(other.focused);
        }

        private static RectOffset Copy(RectOffset o) => new(o.left, o.right, o.top, o.bottom);
        private static GUIStyleState Copy(GUIStyleState s) => new() { background = s.background, textColor = s.textColor };

        public static GUIStyle none { get; } = new();
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public RectOffset padding { get; set; } = new();
        public RectOffset border { get; set; } = new();
        public RectOffset margin { get; set; } = new();
        public GUIStyleState normal { get; set; } = new();
        public GUIStyleState hover { get; set; } = new();
        public GUIStyleState active { get; set; } = new();
        public GUIStyleState focused { get; set; } = new();
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new();
        public GUIStyle textField { get; } = new();
    }

    public class GUIContent
    {
        public static GUIContent none { get; } = new();
    }
}
