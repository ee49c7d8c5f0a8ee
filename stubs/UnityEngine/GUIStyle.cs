// Stand-in for the Unity engine (headless): IMGUI styles, content, skin and their enums; sizes are estimated from font size.
using System;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }
    public enum FontStyle { Normal = 0, Bold = 1 }
    public enum TextClipping { Overflow = 0, Clip = 1 }
    public enum TextAlignment { Left = 0, Center = 1 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }

    public class RectOffset
    {
        internal int left, right, top, bottom;
        internal RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIContent
    {
        public static GUIContent none = new GUIContent("");
        internal string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Texture2D background { internal get; set; }
        public Color textColor { internal get; set; } = Color.black;
        internal GUIStyleState() { }
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public sealed class GUISettings
    {
        internal GUISettings() { }
        public Color cursorColor { internal get; set; }
        public Color selectionColor { internal get; set; }
    }

    public sealed class GUISkin
    {
        internal GUISkin() { }
        public GUISettings settings { get; } = new GUISettings();
        /// <summary>
        /// Only textField is given here, while Unity's GUISkin carries a full set of styles.
        /// </summary>
        public GUIStyle textField { get; } = new GUIStyle { padding = new RectOffset(3, 3, 3, 3), normal = { textColor = new Color(0.8f, 0.8f, 0.8f) } };
    }

    public sealed class GUIStyle
    {
        static GUIStyle _none;
        static readonly Regex Tags = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>");

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = other.normal.Copy(); hover = other.hover.Copy(); focused = other.focused.Copy();
            alignment = other.alignment; border = other.border.Copy(); padding = other.padding.Copy(); clipping = other.clipping;
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; richText = other.richText; wordWrap = other.wordWrap;
        }

        public static GUIStyle none => _none ??= new GUIStyle();
        public GUIStyleState normal { get; } = new GUIStyleState();
        public GUIStyleState hover { get; } = new GUIStyleState();
        public GUIStyleState focused { get; } = new GUIStyleState();
        public TextAnchor alignment { internal get; set; }
        public RectOffset border { internal get; set; } = new RectOffset();
        public RectOffset padding { internal get; set; } = new RectOffset();
        public TextClipping clipping { internal get; set; }
        public Font font { internal get; set; }
        public int fontSize { internal get; set; }
        public FontStyle fontStyle { internal get; set; }
        public bool richText { internal get; set; }
        public bool wordWrap { internal get; set; }

        // Plain estimates: a character is 0.55 of the font size wide, a line 1.3 of it high (default size 13).
        float Size => fontSize > 0 ? fontSize : 13;
        string[] Lines(GUIContent c) => (richText ? Tags.Replace(c?.text ?? "", "") : c?.text ?? "").Replace("\r", "").Split('\n');

        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Lines(content);
            int n = 0;
            foreach (var l in lines) n = Math.Max(n, l.Length);
            return new Vector2(n * 0.55f * Size + padding.left + padding.right, lines.Length * 1.3f * Size + padding.top + padding.bottom);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            int count = 0;
            int max = Math.Max(1, (int)((width - padding.left - padding.right) / (0.55f * Size)));
            foreach (var line in Lines(content))
            {
                if (!wordWrap) { count++; continue; }
                int len = 0; count++;
                foreach (var w in line.Split(' '))
                {
                    if (len == 0) len = w.Length;
                    else if (len + 1 + w.Length <= max) len += 1 + w.Length;
                    else { count++; len = w.Length; }
                    while (len > max) { count++; len -= max; }   // a word longer than the line breaks
                }
            }
            return count * 1.3f * Size + padding.top + padding.bottom;
        }

        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => Draw(position, GUIContent.none, isHover, isActive, on, hasKeyboardFocus);

        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            var st = hasKeyboardFocus ? focused : isHover ? hover : normal;
            if (st.background != null || normal.background != null) GUI.Record("panel", position, "");
            // The isActive and on arguments are ignored here, so only the focused, hover and
            // normal states are chosen. Unity also uses the active state and the on-states for
            // them.
            if (!string.IsNullOrEmpty(content?.text)) GUI.Record("label", position, content.text, st.textColor.a);
        }
    }
}
