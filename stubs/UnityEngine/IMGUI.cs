// Stand-in for the Unity engine (UnityEngine): the immediate-mode GUI that SpaceXHud calls. There is
// no layout engine and nothing is drawn: labels and window controls are kept for the flight host,
// and a GUILayout control is pressed by the text it shows.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Event
    {
        public static Event current;
        public EventType type;
        /// <summary>Pointer in GUI pixels, from the top left.</summary>
        public Vector2 mousePosition, delta;
        /// <summary>
        /// Stand-in: what a press, typing or slider move is aimed at: the text a control shows
        /// (place counts from 1 among controls showing that text), a text field's name, or the
        /// label of a slider's row; text is what is typed and value where the slider is set.
        /// </summary>
        public string target, text;
        public int place = 1;
        public float value;
        public void Use() { type = EventType.Used; }
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none { get { return new GUIContent(""); } }
    }
    public class GUIStyleState { public Color textColor; public Texture2D background; }
    public class GUIStyle
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool wordWrap, richText;
        public float fixedWidth, fixedHeight;
        public RectOffset border = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(),
            focused = new GUIStyleState(), onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState();
        public GUIStyle() { }
        /// <summary>Copies every setting; the copy has states of its own.</summary>
        public GUIStyle(GUIStyle other)
        {
            foreach (FieldInfo f in typeof(GUIStyle).GetFields())
            {
                object v = f.GetValue(other);
                GUIStyleState s = v as GUIStyleState;
                f.SetValue(this, s != null ? new GUIStyleState { textColor = s.textColor, background = s.background } : v);
            }
        }
        public static GUIStyle none { get { return new GUIStyle(); } }
        /// <summary>No font is rendered: glyphs are taken as 0.55 of the size wide (0.6 in bold).</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13;
            return new Vector2(content.text.Length * size * (fontStyle == FontStyle.Bold ? 0.6f : 0.55f), size * 1.25f);
        }
    }
    public class GUISkin : Object
    {
        public GUIStyle window = new GUIStyle(), label = new GUIStyle(), button = new GUIStyle(), toggle = new GUIStyle(),
            textField = new GUIStyle(), horizontalSlider = new GUIStyle(), horizontalSliderThumb = new GUIStyle();
        internal override Object Copy()
        {
            GUISkin s = (GUISkin)MemberwiseClone();
            foreach (FieldInfo f in typeof(GUISkin).GetFields())
                if (f.FieldType == typeof(GUIStyle)) f.SetValue(s, new GUIStyle((GUIStyle)f.GetValue(this)));
            return s;
        }
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            float a = angle * Mathf.Deg2Rad, c = Mathf.Cos(a), s = Mathf.Sin(a);
            Matrix4x4 r = new Matrix4x4 { m00 = c, m01 = -s, m10 = s, m11 = c,
                m03 = pivot.x - c * pivot.x + s * pivot.y, m13 = pivot.y - s * pivot.x - c * pivot.y };
            GUI.matrix = r * GUI.matrix;
        }
        /// <summary>
        /// Stand-in for the engine's part before each OnGUI call: the event, a fresh GUI state and
        /// empty records, so that what is recorded afterwards is that call's. A click or press
        /// takes keyboard focus away.
        /// </summary>
        public static void BeginOnGUI(Event e)
        {
            Event.current = e;
            GUI.skin = GUI.defaultSkin;
            GUI.matrix = Matrix4x4.identity;
            GUI.contentColor = Color.white;
            if (e.type == EventType.MouseDown) GUI.FocusControl("");
            GL.vertices.Clear();
            GUI.texts.Clear();
            GUILayout.Begin();
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public struct DrawnText
        {
            public string text;
            public Rect rect;
            public int size;
            public bool bold;
            public Color color;
            public TextAnchor alignment;
            public Matrix4x4 matrix;
        }
        /// <summary>The labels of the last OnGUI call.</summary>
        public static readonly List<DrawnText> texts = new List<DrawnText>();
        internal static readonly GUISkin defaultSkin = new GUISkin();
        public static GUISkin skin = defaultSkin;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static Color contentColor = Color.white;
        static string nextName, focusedName = "";
        internal static Rect window;
        internal static Vector2 moved;

        public static void Label(Rect position, string text, GUIStyle style)
        {
            texts.Add(new DrawnText { text = text, rect = position, size = style.fontSize, bold = style.fontStyle == FontStyle.Bold,
                color = style.normal.textColor, alignment = style.alignment, matrix = matrix });
        }
        /// <summary>True for a click inside the rect.</summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Event e = Event.current;
            if (e.type != EventType.MouseDown || e.target != null || !position.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }
        public static void SetNextControlName(string name) { nextName = name; }
        internal static string TakeName() { string n = nextName; nextName = null; return n; }
        public static string GetNameOfFocusedControl() { return focusedName; }
        public static void FocusControl(string name) { focusedName = name ?? ""; }
        /// <summary>A drag that starts inside the rect, relative to the window, moves the window.</summary>
        public static void DragWindow(Rect position)
        {
            Event e = Event.current;
            Rect r = new Rect(window.x + position.x, window.y + position.y, position.width, position.height);
            if (e.type != EventType.MouseDrag || e.target != null || !r.Contains(e.mousePosition)) return;
            moved = e.delta;
            e.Use();
        }
    }

    public sealed class GUILayoutOption { }

    public static class GUILayout
    {
        public struct Control { public Rect rect; public string text; }
        /// <summary>The window controls of the last OnGUI call, in order, each with its state.</summary>
        public static readonly List<Control> controls = new List<Control>();
        /// <summary>Each row of controls grows the window by this much.</summary>
        const float RowHeight = 28f;
        static int rows, depth;
        static string rowLabel;
        static readonly Dictionary<string, int> seen = new Dictionary<string, int>();

        internal static void Begin() { controls.Clear(); seen.Clear(); rows = depth = 0; rowLabel = null; }
        static void Add(string text)
        {
            int row = depth > 0 ? rows - 1 : rows++;
            Rect w = GUI.window;
            controls.Add(new Control { rect = new Rect(w.x, w.y + 10f + row * RowHeight, w.width, RowHeight), text = text });
        }
        /// <summary>Whether this is the press aimed at this control: its text, at its place among those showing it.</summary>
        static bool Pressed(string text)
        {
            int n;
            seen.TryGetValue(text, out n);
            seen[text] = ++n;
            Event e = Event.current;
            if (e.type != EventType.MouseDown || e.target != text || e.place != n) return false;
            e.Use();
            return true;
        }

        public static GUILayoutOption Width(float w) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float h) { return new GUILayoutOption(); }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { if (depth++ == 0) rows++; rowLabel = null; }
        public static void EndHorizontal() { depth--; }
        public static Vector2 BeginScrollView(Vector2 scroll, params GUILayoutOption[] options) { return scroll; }
        public static void EndScrollView() { }

        public static void Label(string text, params GUILayoutOption[] options) { rowLabel = text; Add(text); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { Label(text, options); }
        public static void Label(Texture image, params GUILayoutOption[] options) { Add("(image)"); }
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Add("[" + text + "]");
            return Pressed(text);
        }
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            if (Pressed(text)) value = !value;
            Add((value ? "[x] " : "[ ] ") + text);
            return value;
        }
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            for (int i = 0; i < texts.Length; i++) if (Pressed(texts[i])) selected = i;
            string shown = "";
            for (int i = 0; i < texts.Length; i++) shown += (i == selected ? "<" + texts[i] + "> " : texts[i] + " ");
            Add(shown.Trim());
            return selected;
        }
        /// <summary>Returns the text typed into the field, cut to its maximum length; typing gives it focus.</summary>
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            string name = GUI.TakeName();
            Event e = Event.current;
            if (e.type == EventType.KeyDown && name != null && e.target == name)
            {
                text = e.text.Length > maxLength ? e.text.Substring(0, maxLength) : e.text;
                GUI.FocusControl(name);
                e.Use();
            }
            Add(name + ": \"" + text + "\"");
            return text;
        }
        /// <summary>Takes the value set for the label drawn before it in its row, clamped to its range.</summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            Event e = Event.current;
            if (e.type == EventType.MouseDrag && e.target != null && e.target == rowLabel)
            {
                value = Mathf.Clamp(e.value, Mathf.Min(leftValue, rightValue), Mathf.Max(leftValue, rightValue));
                e.Use();
            }
            Add("<slider " + value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ">");
            return value;
        }
        /// <summary>
        /// Calls the window function; the window grows to fit its rows and moves by a drag on
        /// its drag rect.
        /// </summary>
        public static Rect Window(int id, Rect rect, GUI.WindowFunction func, GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.window = rect;
            GUI.moved = Vector2.zero;
            rows = 0;
            func(id);
            rect.height = Mathf.Max(rect.height, 20f + rows * RowHeight);
            rect.x += GUI.moved.x;
            rect.y += GUI.moved.y;
            return rect;
        }
    }
}
