// Stands in for the game engine's immediate-mode GUI. Nothing is drawn: each control drawn in a
// Repaint pass records a line of text, and typed commands reach the controls in an input pass.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public sealed class GUIStyle
    {
        public string name;
    }

    public sealed class GUISkin : Object
    {
        private readonly Dictionary<string, GUIStyle> _styles = new Dictionary<string, GUIStyle>();

        // Any skin answers any style name, so code written for the real skin finds its styles.
        public GUIStyle GetStyle(string styleName)
        {
            GUIStyle _style;
            if (!_styles.TryGetValue(styleName, out _style))
                _styles[styleName] = _style = new GUIStyle { name = styleName };
            return _style;
        }
    }

    public sealed class GUIContent
    {
        public string text;
        public Texture image;
        public string tooltip;

        public GUIContent(string text) : this(text, null, null)
        {
        }

        public GUIContent(string text, string tooltip) : this(text, null, tooltip)
        {
        }

        public GUIContent(Texture image, string tooltip) : this(null, image, tooltip)
        {
        }

        public GUIContent(string text, Texture image, string tooltip)
        {
            this.text = text;
            this.image = image;
            this.tooltip = tooltip;
        }
    }

    public sealed class GUILayoutOption
    {
        internal readonly float? Width;
        internal readonly float? Height;

        internal GUILayoutOption(float? width, float? height)
        {
            Width = width;
            Height = height;
        }
    }

    public sealed class Event
    {
        public static Event current { get; internal set; } = new Event();

        public EventType type = EventType.Repaint;
        public KeyCode keyCode;
        // No mouse here: it stays at the corner.
        public Vector2 mousePosition;

        public void Use()
        {
            type = EventType.Used;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static readonly GUISkin s_defaultSkin = new GUISkin();
        private static GUISkin s_skin = s_defaultSkin;
        private static GuiInput s_input;
        private static List<string> s_lines = new List<string>();
        private static int s_fieldIndex;
        private static string s_nextName;
        private static string s_focused = string.Empty;
        internal static List<string> Shown = new List<string>();

        public static Color color { get; set; } = Color.white;

        public static bool enabled { get; set; } = true;

        public static bool changed { get; set; }

        // Nothing hovers without a mouse, so no tooltip is ever set.
        public static string tooltip { get; set; } = string.Empty;

        public static GUISkin skin
        {
            get { return s_skin; }
            set { s_skin = value ?? s_defaultSkin; }
        }

        /// <summary>
        /// These controls ignore their Rect, unlike Unity, which draws and hit-tests them there;
        /// here they only record a line or answer a typed command.
        /// </summary>
        public static void Label(Rect position, string text)
        {
            Record("Label", new GUIContent(text), null, null);
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Record("Label", new GUIContent(text), style, null);
        }

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            Record("Label", content, style, null);
        }

        public static void Box(Rect position, string text)
        {
            Record("Box", new GUIContent(text), null, null);
        }

        public static bool Button(Rect position, string text)
        {
            return DoButton(new GUIContent(text), null);
        }

        public static bool Button(Rect position, GUIContent content)
        {
            return DoButton(content, null);
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            return DoButton(new GUIContent(text), style);
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            if (image != null)
                Record("Texture", new GUIContent(image.name), null, null);
        }

        /// <summary>
        /// Empty here, unlike Unity, where a group makes later control positions relative to it and
        /// clips them.
        /// </summary>
        public static void BeginGroup(Rect position)
        {
        }

        public static void EndGroup()
        {
        }

        public static void SetNextControlName(string name)
        {
            s_nextName = name;
        }

        public static void FocusControl(string name)
        {
            s_focused = name ?? string.Empty;
        }

        public static string GetNameOfFocusedControl()
        {
            return s_focused;
        }

        internal static void BeginPass(GuiInput input)
        {
            s_input = input;
            s_lines = new List<string>();
            s_fieldIndex = 0;
            Event.current = new Event();
            if (input != null)
            {
                Event.current.type = input.Type;
                Event.current.keyCode = input.Key;
            }
        }

        internal static void EndPass()
        {
            if (s_input == null)
                Shown = s_lines;
        }

        // Each behaviour's OnGUI starts from the engine's defaults.
        internal static void BeginBehaviour()
        {
            color = Color.white;
            enabled = true;
            changed = false;
            skin = null;
            s_nextName = null;
            GUILayoutUtility.Reset();
        }

        internal static bool DoButton(GUIContent content, GUIStyle style)
        {
            Record("Button", content, style, null);
            return Clicked(content, style);
        }

        internal static bool DoToggle(bool value, GUIContent content)
        {
            if (Clicked(content, null))
            {
                value = !value;
                changed = true;
            }
            Record("Toggle", content, null, value.ToString());
            return value;
        }

        internal static int DoToolbar(int selected, GUIContent[] items)
        {
            for (int i = 0; i < items.Length; i++)
            {
                if (Clicked(items[i], null))
                {
                    changed |= selected != i;
                    selected = i;
                }
            }
            string[] _texts = Array.ConvertAll(items, c => TextOf(c, null));
            string _value = selected >= 0 && selected < items.Length ? _texts[selected] : string.Empty;
            Record("Toolbar", new GUIContent(string.Join(" | ", _texts)), null, _value);
            return selected;
        }

        // Fields are found by the name set just before them, else by their index in the pass.
        internal static string DoField(string kind, string text, char? mask)
        {
            int _index = s_fieldIndex++;
            string _name = s_nextName;
            s_nextName = null;
            text = text ?? string.Empty;
            int _number;
            // Unity edits a field by keystrokes while it holds keyboard focus; here one typed
            // command replaces the whole text at once and gives the field focus under its name.
            if (s_input != null && s_input.Field != null && Event.current.type == EventType.mouseUp && enabled
                && (_name == s_input.Field || (int.TryParse(s_input.Field, out _number) && _number == _index)))
            {
                changed |= text != s_input.Text;
                text = s_input.Text;
                s_focused = _name ?? string.Empty;
                Use();
            }
            string _shown = mask.HasValue ? new string(mask.Value, text.Length) : text;
            Record(kind, new GUIContent(_name ?? _index.ToString(CultureInfo.InvariantCulture)), null, _shown);
            return text;
        }

        internal static void DoWindow(int id, Rect position, WindowFunction func, GUIContent content)
        {
            Record("Window", content, null, null);
            GUILayoutUtility.BeginArea(position);
            func(id);
            GUILayoutUtility.EndArea();
        }

        // Clicks are not blocked by alpha; a used event reaches no other control.
        private static bool Clicked(GUIContent content, GUIStyle style)
        {
            if (s_input == null || s_input.Click == null || Event.current.type != EventType.mouseUp || !enabled)
                return false;
            // Unity finds a clicked button by the mouse position inside its rect; here the click
            // matches the content's text or tooltip, or else the style's name.
            string _target = s_input.Click;
            if (content == null || (content.text != _target && content.tooltip != _target))
            {
                if (style == null || style.name != _target)
                    return false;
            }
            Use();
            return true;
        }

        private static void Use()
        {
            Event.current.Use();
            s_input.Matched = true;
        }

        private static string TextOf(GUIContent content, GUIStyle style)
        {
            if (content != null && !string.IsNullOrEmpty(content.text))
                return content.text;
            if (content != null && !string.IsNullOrEmpty(content.tooltip))
                return content.tooltip;
            return style != null ? style.name : string.Empty;
        }

        // One line per control: line breaks in a text are written as \n.
        private static void Record(string kind, GUIContent content, GUIStyle style, string value)
        {
            if (s_input != null || color.a <= 0f)
                return;
            string _line = kind + ": " + TextOf(content, style);
            if (value != null)
                _line += " = " + value;
            if (!enabled)
                _line += " (disabled)";
            s_lines.Add(_line.Replace("\r", string.Empty).Replace("\n", "\\n"));
        }
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options)
        {
            Label(text, null, options);
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Label(GUILayoutUtility.GetRect(new GUIContent(text), style, options), new GUIContent(text), style);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return Button(new GUIContent(text), options);
        }

        public static bool Button(GUIContent content, params GUILayoutOption[] options)
        {
            return GUI.DoButton(Place(content, options), null);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.DoButton(Place(new GUIContent(text), options), style);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            return GUI.DoToggle(value, Place(new GUIContent(text), options));
        }

        public static int Toolbar(int selected, GUIContent[] contents, params GUILayoutOption[] options)
        {
            Place(null, options);
            return GUI.DoToolbar(selected, contents);
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            Place(null, options);
            return GUI.DoField("TextField", text, null);
        }

        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            // The style argument is ignored here, unlike Unity, which draws the field with it.
            Place(null, options);
            return GUI.DoField("TextField", text, null);
        }

        public static string PasswordField(string password, char maskChar, params GUILayoutOption[] options)
        {
            Place(null, options);
            return GUI.DoField("PasswordField", password, maskChar);
        }

        public static string PasswordField(string password, char maskChar, GUIStyle style, params GUILayoutOption[] options)
        {
            // The style argument is ignored here, unlike Unity, which draws the field with it.
            Place(null, options);
            return GUI.DoField("PasswordField", password, maskChar);
        }

        public static string TextArea(string text, params GUILayoutOption[] options)
        {
            Place(null, options);
            return GUI.DoField("TextArea", text, null);
        }

        // Takes the control's layout rect and hands its content on.
        private static GUIContent Place(GUIContent content, GUILayoutOption[] options)
        {
            GUILayoutUtility.GetRect(content, null, options);
            return content;
        }

        // The window's contents are laid out at once, not after every OnGUI as the engine does.
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, GUIContent content, params GUILayoutOption[] options)
        {
            GUI.DoWindow(id, screenRect, func, content);
            return screenRect;
        }

        public static void BeginArea(Rect screenRect)
        {
            GUILayoutUtility.BeginArea(screenRect);
        }

        public static void EndArea()
        {
            GUILayoutUtility.EndArea();
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            GUILayoutUtility.BeginGroup(true, options);
        }

        public static void EndHorizontal()
        {
            GUILayoutUtility.EndGroup();
        }

        public static void BeginVertical(params GUILayoutOption[] options)
        {
            GUILayoutUtility.BeginGroup(false, options);
        }

        public static void EndVertical()
        {
            GUILayoutUtility.EndGroup();
        }

        // Nothing scrolls: the view is a plain vertical group and keeps its position.
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            GUILayoutUtility.BeginGroup(false, options);
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            GUILayoutUtility.EndGroup();
        }

        public static void Space(float pixels)
        {
            GUILayoutUtility.Space(pixels);
        }

        /// <summary>
        /// Empty here, unlike Unity, where flexible space takes up the room left over and pushes
        /// later controls along.
        /// </summary>
        public static void FlexibleSpace()
        {
        }

        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption(width, null);
        }

        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption(null, height);
        }

        public static GUILayoutOption ExpandWidth(bool expand)
        {
            // The argument is ignored here, unlike Unity, where the option sets whether the
            // control stretches to fill its group.
            return new GUILayoutOption(null, null);
        }

        public static GUILayoutOption ExpandHeight(bool expand)
        {
            // The argument is ignored here, unlike Unity, where the option sets whether the
            // control stretches to fill its group.
            return new GUILayoutOption(null, null);
        }
    }

    // Simple stacked layout: a control takes its group's width in a vertical group and about its
    // text's width in a horizontal one, 20 pixels high unless an option says otherwise.
    public static class GUILayoutUtility
    {
        private sealed class Group
        {
            internal Rect Rect;
            internal bool Horizontal;
            internal bool IsArea;
            internal float Used;
            internal float Across;
            internal float? Height;
        }

        private static readonly Stack<Group> s_groups = new Stack<Group>();
        private static Rect s_last;

        public static Rect GetRect(float width, float height)
        {
            return Place(width, height);
        }

        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            Group _group = Top;
            string _text = content != null ? content.text ?? string.Empty : string.Empty;
            // Unity measures the text with its style; here a horizontal width is guessed at 8
            // pixels a character plus 10, at least 20, so "OK" gives 26.
            float _width = _group.Horizontal ? Math.Max(20, _text.Length * 8 + 10) : _group.Rect.width;
            float _height = 20;
            foreach (GUILayoutOption _option in options ?? new GUILayoutOption[0])
            {
                _width = _option.Width ?? _width;
                _height = _option.Height ?? _height;
            }
            return Place(_width, _height);
        }

        public static Rect GetLastRect()
        {
            return s_last;
        }

        private static Group Top
        {
            get
            {
                if (s_groups.Count == 0)
                    Reset();
                return s_groups.Peek();
            }
        }

        internal static void Reset()
        {
            s_groups.Clear();
            s_groups.Push(new Group { Rect = new Rect(0, 0, Screen.width, Screen.height), IsArea = true });
            s_last = new Rect(0, 0, 0, 0);
        }

        // Areas and windows lay out from their own origin, as the engine's layout rects are relative.
        internal static void BeginArea(Rect rect)
        {
            s_groups.Push(new Group { Rect = new Rect(0, 0, rect.width, rect.height), IsArea = true });
        }

        internal static void EndArea()
        {
            while (s_groups.Count > 1 && !s_groups.Pop().IsArea)
            {
            }
        }

        internal static void BeginGroup(bool horizontal, GUILayoutOption[] options)
        {
            Group _parent = Top;
            float _width = _parent.Horizontal ? Math.Max(0, _parent.Rect.width - _parent.Used) : _parent.Rect.width;
            Group _group = new Group { Horizontal = horizontal };
            foreach (GUILayoutOption _option in options)
            {
                _width = _option.Width ?? _width;
                _group.Height = _option.Height ?? _group.Height;
            }
            float _x = _parent.Rect.x + (_parent.Horizontal ? _parent.Used : 0);
            float _y = _parent.Rect.y + (_parent.Horizontal ? 0 : _parent.Used);
            _group.Rect = new Rect(_x, _y, _width, 0);
            s_groups.Push(_group);
        }

        internal static void EndGroup()
        {
            if (s_groups.Count < 2 || Top.IsArea)
                return;
            Group _group = s_groups.Pop();
            float _width = _group.Horizontal ? _group.Used : _group.Rect.width;
            float _height = _group.Height ?? (_group.Horizontal ? _group.Across : _group.Used);
            Place(_width, _height);
        }

        internal static void Space(float pixels)
        {
            Top.Used += pixels;
        }

        private static Rect Place(float width, float height)
        {
            Group _group = Top;
            s_last = _group.Horizontal
                ? new Rect(_group.Rect.x + _group.Used, _group.Rect.y, width, height)
                : new Rect(_group.Rect.x, _group.Rect.y + _group.Used, width, height);
            _group.Used += _group.Horizontal ? width : height;
            _group.Across = Math.Max(_group.Across, _group.Horizontal ? height : width);
            return s_last;
        }
    }
}
