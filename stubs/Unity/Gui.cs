// Plain stand-in of Unity's IMGUI (UnityEngine): GUI and GUILayout draw nothing but record, for
// each OnGUI pass, the text of every label and button in order; the host clicks a button by its
// label and that button returns true once. Layout calls return plain rectangles.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, MiddleLeft = 3, MiddleCenter = 4 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2 }
    public enum EventType { Layout = 8, Repaint = 7 }

    public class Event
    {
        /// <summary>
        /// Event.current (Gui.cs): This stub has one shared event whose type stays Repaint unless
        /// code sets it. In Unity, Event.current changes with each GUI event.
        /// </summary>
        public static Event current = new Event();
        public EventType type = EventType.Repaint;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public int fontSize;
        public FontStyle fontStyle;
        public bool richText, wordWrap;
        public Font font;
        public TextAnchor alignment;
        public RectOffset border = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState();

        public GUIStyle() { }

        /// <summary>
        /// GUIStyle copy constructor (Gui.cs): The state objects (normal, hover and the rest) are
        /// not copied; the copy gets fresh empty ones. Border, padding and margin end up as the
        /// same objects as the source's, so editing one style's padding changes both. Unity's copy
        /// constructor copies all of these.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; richText = other.richText; wordWrap = other.wordWrap;
            font = other.font; alignment = other.alignment; border = other.border; padding = other.padding; margin = other.margin;
        }
    }

    public class GUISkin
    {
        public GUIStyle button = new GUIStyle(), label = new GUIStyle(), verticalScrollbar = new GUIStyle();
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUILayoutOption { }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        public static Matrix4x4 matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one);
        public static int depth;

        static List<string> s_pass = new List<string>(), s_passButtons = new List<string>();
        static List<string> s_last = new List<string>(), s_lastButtons = new List<string>();
        static string s_click;

        /// <summary>Stand-in only: the labels ("text") and buttons ("[text]") of the last OnGUI pass.</summary>
        public static List<string> Drawn => s_last;

        /// <summary>Stand-in only: the clickable labels (see Plain) of the last pass's buttons.</summary>
        public static List<string> Buttons => s_lastButtons;

        /// <summary>Stand-in only: the host clicks the button labelled so in the next OnGUI pass.</summary>
        public static void Click(string label) { s_click = label; }

        /// <summary>A label's first line with its rich-text tags left out.</summary>
        public static string Plain(string text)
        {
            string s = Regex.Replace(text ?? "", "<[^>]*>", "");
            int nl = s.IndexOf('\n');
            return (nl >= 0 ? s.Substring(0, nl) : s).Trim();
        }

        internal static void BeginPass()
        {
            s_pass = new List<string>();
            s_passButtons = new List<string>();
        }

        internal static void EndPass()
        {
            s_last = s_pass;
            s_lastButtons = s_passButtons;
            s_click = null;
        }

        internal static void RecordLabel(string text) { s_pass.Add(Regex.Replace(text ?? "", "<[^>]*>", "")); }

        internal static bool RecordButton(string text)
        {
            s_pass.Add("[" + Regex.Replace(text ?? "", "<[^>]*>", "").Replace("\n", " / ") + "]");
            string label = Plain(text);
            s_passButtons.Add(label);
            if (s_click == null || label != s_click) return false;
            s_click = null;
            return true;
        }

        /// <summary>
        /// GUI.Button (Gui.cs): This stub ignores the position and style. It returns true only when
        /// the button's plain label equals the label passed to Click, and only for the first such
        /// button in a pass.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style) { return RecordButton(text); }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }
    }

    public static class GUILayout
    {
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.RecordLabel(text); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.RecordButton(text); }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options)
        {
            return scrollPosition;
        }

        public static void EndScrollView() { }
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(); }
        public static GUILayoutOption ExpandHeight(bool expand) { return new GUILayoutOption(); }
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// GUILayoutUtility.GetRect (Gui.cs): This stub always returns a 100 x 20 rectangle at the
        /// origin. Unity sizes the rectangle from the content, style and options.
        /// </summary>
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { return new Rect(0f, 0f, 100f, 20f); }
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) { return new Rect(0f, 0f, width, height); }
    }
}
