// Stand-in for the Unity engine: IMGUI. Nothing is drawn: each call records what it shows into EngineLoop.GuiLines
// ("label: …", "box: …", "button: …", "toggle [x] …", "toolbar: a | [b] | c", "field: …"), rich-text tags removed; a styled
// label's font size goes to EngineLoop.GuiSizes.
// A button returns true when the start asked to click its text (EngineLoop.ClickButton; the nth one drawn with that text), once; the next text field takes the
// text the start typed (EngineLoop.TypeText). Text sizes are approximate.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class GUIContent
    {
        public string text = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public static GUIContent none => new();
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() => new() { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        public string name { get; set; } = "";
        public GUIStyleState normal { get; private set; } = new();
        public GUIStyleState hover { get; private set; } = new();
        public GUIStyleState active { get; private set; } = new();
        public GUIStyleState focused { get; private set; } = new();
        public GUIStyleState onNormal { get; private set; } = new();
        public GUIStyleState onHover { get; private set; } = new();
        public GUIStyleState onActive { get; private set; } = new();
        public GUIStyleState onFocused { get; private set; } = new();
        public RectOffset border { get; set; } = new();
        public RectOffset padding { get; set; } = new();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public float fixedHeight { get; set; }

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = Copy(other.border); padding = Copy(other.padding);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; fixedHeight = other.fixedHeight;
        }
        static RectOffset Copy(RectOffset r) => new(r.left, r.right, r.top, r.bottom);
        public static GUIStyle none => new();
        /// <summary>
        /// An unknown name gives a new, empty style with that name. Unity's skin lookup instead
        /// logs an error and falls back to its error style. Only the seven styles that Find lists
        /// can be matched here.
        /// </summary>
        public static implicit operator GUIStyle(string name) => GUI.skin.Find(name) ?? new GUIStyle { name = name };

        float Size => fontSize > 0 ? fontSize : 13;
        /// <summary>Approximate: an average glyph is half the font size wide, a line 1.3 times its height.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = GUI.Plain(content?.text).Split('\n');
            float w = lines.Max(l => l.Length) * Size * 0.5f + padding.horizontal;
            float h = fixedHeight > 0 ? fixedHeight : lines.Length * Size * 1.3f + padding.vertical;
            return new Vector2(w, h);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            float perLine = Math.Max(1, (width - padding.horizontal) / (Size * 0.5f));
            int lines = 0;
            foreach (var l in GUI.Plain(content?.text).Split('\n')) lines += wordWrap ? Math.Max(1, (int)Math.Ceiling(l.Length / perLine)) : 1;
            return lines * Size * 1.3f + padding.vertical;
        }
    }

    public class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new() { name = "box" };
        public GUIStyle button { get; set; } = new() { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle label { get; set; } = new() { name = "label", wordWrap = true };
        public GUIStyle textField { get; set; } = new() { name = "textfield" };
        public GUIStyle toggle { get; set; } = new() { name = "toggle" };
        public GUIStyle verticalScrollbar { get; set; } = new() { name = "verticalscrollbar" };
        public GUIStyle verticalScrollbarThumb { get; set; } = new() { name = "verticalscrollbarthumb" };
        internal GUIStyle Find(string n) => new[] { box, button, label, textField, toggle, verticalScrollbar, verticalScrollbarThumb }.FirstOrDefault(s => string.Equals(s.name, n, StringComparison.OrdinalIgnoreCase));
        internal override Object CloneAsset()
        {
            var s = (GUISkin)base.CloneAsset();
            s.box = new(box); s.button = new(button); s.label = new(label); s.textField = new(textField); s.toggle = new(toggle);
            s.verticalScrollbar = new(verticalScrollbar); s.verticalScrollbarThumb = new(verticalScrollbarThumb);
            return s;
        }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// This is a plain string kept in memory, whereas Unity reads and writes the system
        /// clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class GUI
    {
        static GUISkin skinValue;
        public static GUISkin skin { get => skinValue ??= ScriptableObject.CreateInstance<GUISkin>(); set => skinValue = value; }
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        internal static void BeginFrame() { color = Color.white; enabled = true; matrix = Matrix4x4.identity; }
        internal static string Plain(string text) => Regex.Replace(text ?? "", "<[^<>]+>", "");
        internal static void Record(string kind, string text, GUIStyle style = null)
        {
            var t = Plain(text).Trim();
            if (t.Length == 0) return;
            EngineLoop.guiLines.Add(kind + ": " + t);
            if (style != null && style.fontSize > 0) EngineLoop.guiSizes[kind + ": " + t] = style.fontSize;
        }
        /// <summary>True when the start asked to click this text (once), and the GUI is enabled.</summary>
        internal static bool Clicked(string text)
        {
            var t = Plain(text).Trim();
            if (!enabled || EngineLoop.clickText == null || !string.Equals(EngineLoop.clickText.Trim(), t, StringComparison.OrdinalIgnoreCase)) return false;
            if (++EngineLoop.clickSeen < EngineLoop.clickNth) return false;   // a row of buttons with one text: the nth
            EngineLoop.clickText = null;
            return true;
        }
        internal static bool Button(string text) { Record(enabled ? "button" : "button (off)", text); return Clicked(text); }

        public static void Label(Rect r, string text) => Record("label", text);
        public static void Label(Rect r, string text, GUIStyle style) => Record("label", text, style);
        public static void Label(Rect r, GUIContent content, GUIStyle style) => Record("label", content?.text, style);
        public static void Box(Rect r, string text) => Record("box", text);
        public static void Box(Rect r, string text, GUIStyle style) => Record("box", text);
        public static void Box(Rect r, GUIContent content, GUIStyle style) => Record("box", content?.text);
        public static bool Button(Rect r, string text) => Button(text);
        public static bool Button(Rect r, string text, GUIStyle style) => Button(text);
        public static bool Button(Rect r, GUIContent content, GUIStyle style) => Button(content?.text);
        public static bool Toggle(Rect r, bool value, string text) => Toggle(r, value, text, skin.toggle);
        public static bool Toggle(Rect r, bool value, string text, GUIStyle style)
        {
            Record(value ? "toggle [x]" : "toggle [ ]", text);
            return Clicked(text) ? !value : value;
        }
        public static int Toolbar(Rect r, int selected, string[] texts)
        {
            EngineLoop.guiLines.Add("toolbar: " + string.Join(" | ", texts.Select((t, i) => i == selected ? "[" + Plain(t) + "]" : Plain(t))));
            for (int i = 0; i < texts.Length; i++) if (Clicked(texts[i])) return i;
            return selected;
        }
        /// <summary>
        /// Both DrawTexture overloads draw and record nothing, unlike Unity, which draws the
        /// texture into the rectangle, so textures leave no trace among the recorded lines.
        /// </summary>
        public static void DrawTexture(Rect r, Texture t) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode mode) { }
        /// <summary>
        /// The scroll position comes back unchanged and nothing is clipped. In Unity the returned
        /// position follows the user's scrolling, so here it changes only if the caller changes it.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view) => scroll;
        public static void EndScrollView() { }
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind; internal readonly float value;
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float w) => new("width", w);
        /// <summary>
        /// BeginArea, the horizontal groups and Space do no layout in this stub, while in Unity
        /// they place and space the controls that follow.
        /// </summary>
        public static void BeginArea(Rect r) { }
        public static void BeginArea(Rect r, GUIStyle style) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] o) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] o) { }
        public static void EndHorizontal() { }
        /// <summary>
        /// As with GUI.BeginScrollView, the position comes back as passed, without Unity's
        /// scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scroll, params GUILayoutOption[] o) => scroll;
        public static Vector2 BeginScrollView(Vector2 scroll, GUIStyle style, params GUILayoutOption[] o) => scroll;
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void Label(string text, params GUILayoutOption[] o) => GUI.Record("label", text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] o) => GUI.Record("label", text, style);
        public static bool Button(string text, params GUILayoutOption[] o) => GUI.Button(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] o) => GUI.Button(text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] o) => GUI.Toggle(default, value, text);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] o) => GUI.Toggle(default, value, text, style);
        public static string TextField(string text, params GUILayoutOption[] o) => TextField(text, -1, o);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] o)
        {
            if (EngineLoop.typeText != null)   // the keys typed into the field, at its end, as far as maxLength lets them
            {
                text = (text ?? "") + EngineLoop.typeText; EngineLoop.typeText = null;
                if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            }
            EngineLoop.guiLines.Add("field: " + text);
            return text;
        }
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] o) => TextField(text, maxLength, o);
    }
}
