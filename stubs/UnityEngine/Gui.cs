// Stand-in for UnityEngine (not Unity's code): IMGUI (GUI, GUILayout, styles, Event) drawing into text rows for the host, written from the plug-ins' callers.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, MiddleLeft = 3 }
    public enum FontStyle { Normal = 0, Bold = 1 }
    public enum EventType { MouseDown = 0, Repaint = 7, Used = 12 }

    public class Event
    {
        public static Event current { get; set; } = new Event();

        public EventType type { get; set; } = EventType.Repaint;
        public Vector2 mousePosition { get; set; }

        public void Use() => type = EventType.Used;
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = new Color(1f, 1f, 1f, 1f);
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();

        /// <summary>A skin style by name, such as "Button": a plain style here.</summary>
        public static implicit operator GUIStyle(string str) => new GUIStyle();
    }

    public class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true };
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static GUISkin skinValue;

        public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;

        public static GUISkin skin
        {
            get => skinValue != null ? skinValue : (skinValue = new GUISkin { name = "GameSkin" });
            set => skinValue = value;
        }

        public static void DragWindow(Rect position) { }
        public static void DrawTexture(Rect position, Texture image) => Host.TexturesDrawn++;

        /// <summary>A label placed on the screen (a marker): a row "(x,y) text".</summary>
        public static void Label(Rect position, string text, GUIStyle style) =>
            Host.GuiControl(string.Format(CultureInfo.InvariantCulture, "({0:F0},{1:F0}) {2}", position.x, position.y, text));
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();

        public static void BeginHorizontal(params GUILayoutOption[] options) => Host.GuiBeginRow();
        public static void EndHorizontal() => Host.GuiEndRow();
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        public static void Label(string text, params GUILayoutOption[] options) => Host.GuiControl(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Host.GuiControl(text);

        public static bool Button(string text, params GUILayoutOption[] options) => Host.GuiButton(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Host.GuiButton(text);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Host.GuiToggle(value, text);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => Host.GuiToggle(value, text);

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => Host.GuiTextField(text, maxLength);

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) =>
            Host.GuiWindow(id, screenRect, func, text);
    }

    /// <summary>
    /// The IMGUI part of the host: each OnGUI pass draws into text rows, and input given by the
    /// host (a click on a caption, text typed into a field, a mouse click at a point) is handed to
    /// the controls of the first pass after it was given.
    /// </summary>
    public static partial class Host
    {
        /// <summary>The rows drawn in the last frame's OnGUI pass.</summary>
        public static List<string> GuiRows { get; private set; } = new List<string>();

        /// <summary>Textures drawn with GUI.DrawTexture in the current or last OnGUI pass.</summary>
        public static int TexturesDrawn;

        private static List<string> rows = new List<string>();
        private static List<string> line;     // the open horizontal group, if any
        private static int rowDepth, fieldCount, windowRows;
        private static bool inWindow;

        private static string clickText, typedText;
        private static int typedField, clickOccurrence, clickSeen;
        private static Vector2? clickPoint;
        private static bool inputFresh, inputLive;

        /// <summary>Whether the last Click has not yet been taken by a button or toggle.</summary>
        public static bool ClickPending => clickText != null;

        /// <summary>In the next OnGUI pass the occurrence-th enabled button or toggle whose caption starts with text
        /// (an empty text: whose caption is empty) is clicked.</summary>
        public static void Click(string text, int occurrence = 1) { clickText = text; clickOccurrence = occurrence; inputFresh = true; }

        /// <summary>In the next OnGUI pass text field n (counted from 1 in draw order) returns text.</summary>
        public static void Type(int n, string text) { typedField = n; typedText = text; inputFresh = true; }

        /// <summary>In the next OnGUI pass Event.current is a MouseDown at (x, y), screen pixels from the top left.</summary>
        public static void ClickAt(float x, float y) { clickPoint = new Vector2(x, y); inputFresh = true; }

        public static void CancelInput()
        {
            clickText = typedText = null;
            clickPoint = null;
            inputFresh = inputLive = false;
        }

        static partial void BeginGui()
        {
            rows = new List<string>();
            line = null;
            rowDepth = fieldCount = clickSeen = TexturesDrawn = 0;
            inWindow = false;
            inputLive = inputFresh;
            inputFresh = false;
            GUI.enabled = true;
            GUI.color = new Color(1f, 1f, 1f, 1f);
            bool down = inputLive && clickPoint.HasValue;
            Event.current = new Event
            {
                type = down ? EventType.MouseDown : EventType.Repaint,
                mousePosition = down ? clickPoint.Value : Vector2.zero,
            };
        }

        static partial void EndGui()
        {
            FlushRow();
            GuiRows = rows;
            // Input not taken in this pass lapses; ClickPending still tells the host a click found no control.
            if (inputLive) { typedText = null; clickPoint = null; }
            inputLive = false;
        }

        static partial void ResetGui()
        {
            CancelInput();
            rows = new List<string>();
            GuiRows = new List<string>();
            line = null;
            rowDepth = fieldCount = 0;
            inWindow = false;
            GUI.enabled = true;
            GUI.color = new Color(1f, 1f, 1f, 1f);
            GUI.skin = null;
            Event.current = new Event();
        }

        private static void AddRow(string row)
        {
            rows.Add(row);
            if (inWindow) windowRows++;
        }

        private static void FlushRow()
        {
            if (line != null && line.Count > 0) AddRow(string.Join("  ", line));
            line = null;
            rowDepth = 0;
        }

        internal static void GuiBeginRow()
        {
            if (rowDepth++ == 0) line = new List<string>();
        }

        internal static void GuiEndRow()
        {
            if (rowDepth > 0 && --rowDepth == 0) FlushRow();
        }

        internal static void GuiControl(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (line != null) line.Add(text);
            else AddRow(text);
        }

        private static string Disabled(string text) => GUI.enabled ? text : "~" + text;

        private static bool TakeClick(string caption)
        {
            if (!inputLive || clickText == null || !GUI.enabled) return false;
            if (clickText.Length == 0 ? !string.IsNullOrEmpty(caption) : !(caption ?? "").StartsWith(clickText, StringComparison.Ordinal)) return false;
            if (++clickSeen < clickOccurrence) return false;
            clickText = null;
            return true;
        }

        internal static bool GuiButton(string text)
        {
            GuiControl(Disabled("[" + text + "]"));
            return TakeClick(text);
        }

        internal static bool GuiToggle(bool value, string text)
        {
            if (TakeClick(text)) value = !value;
            GuiControl(Disabled((value ? "[x] " : "[ ] ") + text));
            return value;
        }

        internal static string GuiTextField(string text, int maxLength)
        {
            int n = ++fieldCount;
            if (inputLive && typedText != null && typedField == n && GUI.enabled)
            {
                text = maxLength > 0 && typedText.Length > maxLength ? typedText.Substring(0, maxLength) : typedText;
                typedText = null;
            }
            GuiControl(Disabled("{" + n + ": " + text + "}"));
            return text;
        }

        internal static Rect GuiWindow(int id, Rect rect, GUI.WindowFunction func, string title)
        {
            FlushRow();
            bool outer = inWindow;
            int outerRows = windowRows;
            inWindow = true;
            windowRows = 0;
            AddRow("== " + title + " ==");
            Event e = Event.current;
            Vector2 mouse = e.mousePosition;
            // Inside the window function Unity gives the mouse in window coordinates.
            e.mousePosition = new Vector2(mouse.x - rect.x, mouse.y - rect.y);
            try
            {
                func(id);
            }
            finally
            {
                FlushRow();
                e.mousePosition = mouse;
                rect.height = Math.Max(rect.height, 20f * windowRows);
                inWindow = outer;
                windowRows = outerRows;
            }
            return rect;
        }
    }
}
