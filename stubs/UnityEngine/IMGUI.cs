// Stand-in for UnityEngine's immediate-mode GUI: GUI, GUILayout, GUIStyle, GUISkin, GUIContent.
// No layout or drawing: each frame with a pending click or slide first runs OnGUI as an input
// event, where the control whose label (ignoring surrounding spaces) was aimed at answers it, then
// runs OnGUI as a repaint that records the controls in draw order: labels as text, buttons as
// [Label] or, in a bold style, [*Label*], toggles as [x] Label, sliders as their value.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public sealed class GUIContent
    {
        public static GUIContent none => new GUIContent();
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy();
            onNormal = other.onNormal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            fixedHeight = other.fixedHeight;
        }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public float fixedHeight { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle window { get; } = new GUIStyle();
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption(string kind, float value) { Kind = kind; Value = value; }
        internal string Kind { get; }
        internal float Value { get; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static bool _inputPass;
        private static List<string> _recording;
        internal static string PendingClick;
        internal static float? PendingSlide;
        internal static bool InputUsed;
        internal static IReadOnlyList<string> Drawn = new string[0];

        /// <summary>
        /// The setter is private here, unlike Unity, where GUI.skin can be assigned by any caller.
        /// </summary>
        public static GUISkin skin { get; private set; } = new GUISkin();

        /// <summary>
        /// An empty body in this stub; in Unity this lets the user drag the window by the given
        /// area during a mouse event.
        /// </summary>
        public static void DragWindow(Rect position) { }

        internal static void Reset()
        {
            skin = new GUISkin();
            PendingClick = null;
            PendingSlide = null;
            InputUsed = false;
            Drawn = new string[0];
        }

        internal static void RunFrame(Action onGui)
        {
            InputUsed = false;
            if (PendingClick is not null || PendingSlide.HasValue)
            {
                _inputPass = true;
                try { onGui(); } finally { _inputPass = false; }
            }
            var recording = _recording = new List<string>();
            try { onGui(); } finally { _recording = null; }
            Drawn = recording;
            PendingClick = null;
            PendingSlide = null;
        }

        internal static void Record(string line) => _recording?.Add(line);

        internal static bool TakeClick(string label)
        {
            if (!_inputPass || PendingClick is null || label.Trim() != PendingClick.Trim()) return false;
            PendingClick = null;
            return InputUsed = true;
        }

        internal static float TakeSlide(float value, float min, float max)
        {
            if (!_inputPass || !PendingSlide.HasValue) return value;
            var slid = Mathf.Clamp(PendingSlide.Value, min, max);
            PendingSlide = null;
            InputUsed = true;
            return slid;
        }
    }

    public static class GUILayout
    {
        /// <summary>
        /// Runs the window function straight away and hands back the rectangle unchanged, whereas
        /// Unity's GUILayout.Window returns the rectangle resized to fit the laid-out contents.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            func(id);
            return screenRect;
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record(text);

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Record(style?.fontStyle == FontStyle.Bold ? $"[*{text}*]" : $"[{text}]");
            return GUI.TakeClick(text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            GUI.Record((value ? "[x] " : "[ ] ") + text.Trim());
            return GUI.TakeClick(text) ? !value : value;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            GUI.Record(value.ToString("0.###", CultureInfo.InvariantCulture));
            return GUI.TakeSlide(value, Math.Min(leftValue, rightValue), Math.Max(leftValue, rightValue));
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
    }
}
