// Stand-in for the Unity engine: GUI styles, contents, the skin and text measurement. Nothing is
// rendered; text is measured with a fixed advance per character.
using System;
using System.Text;

namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    public enum TextAnchor
    {
        UpperLeft = 0, UpperCenter = 1, UpperRight = 2,
        MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5,
        LowerLeft = 6, LowerCenter = 7, LowerRight = 8,
    }

    public enum TextClipping { Overflow = 0, Clip = 1 }

    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }

    public sealed class Font : Object
    {
        Material _material;
        internal Font() { }
        /// <summary>The glyph atlas material; its texture is an empty atlas here.</summary>
        public Material material
        {
            get { return _material ??= new Material(Shader.Find("GUI/Text Shader")) { mainTexture = new Texture2D(1, 1, TextureFormat.Alpha8, false) { name = name } }; }
            set { _material = value; }
        }
    }

    /// <summary>
    /// Only text is kept here, whereas Unity's GUIContent also holds an image and a tooltip and has
    /// constructors for them.
    /// </summary>
    public class GUIContent
    {
        public string text { get; set; }
        public GUIContent(string text) { this.text = text; }
        static readonly GUIContent s_none = new GUIContent("");
        public static GUIContent none => s_none;
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        /// <summary>
        /// There are three states only, whereas Unity's GUIStyle also has active, onNormal,
        /// onHover, onActive and onFocused.
        /// </summary>
        GUIStyleState _normal = new GUIStyleState(), _hover = new GUIStyleState(), _focused = new GUIStyleState();

        internal GUIStyle() { padding = new RectOffset(0, 0, 0, 0); }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) { padding = new RectOffset(0, 0, 0, 0); return; }
            _normal = other._normal.Copy(); _hover = other._hover.Copy(); _focused = other._focused.Copy();
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; clipping = other.clipping; richText = other.richText;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            name = other.name;
        }

        static GUIStyle s_none;
        public static GUIStyle none => s_none ??= new GUIStyle { name = "none" };

        internal string name;
        public GUIStyleState normal { get => _normal; set => _normal = value; }
        public GUIStyleState hover { get => _hover; set => _hover = value; }
        public GUIStyleState focused { get => _focused; set => _focused = value; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        internal bool richText = true;
        public RectOffset padding { get; set; }

        /// <summary>Size of the text on one line per paragraph, plus padding (word wrap is ignored).</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string t = TextMeasure.Plain(content?.text, richText);
            TextMeasure.Measure(t, FontPx, float.PositiveInfinity, out float w, out int lines);
            return new Vector2(w + padding.left + padding.right, lines * TextMeasure.LineHeight(FontPx) + padding.top + padding.bottom);
        }

        /// <summary>Height of the text wrapped to width (when wordWrap is on), plus padding.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            string t = TextMeasure.Plain(content?.text, richText);
            float inner = wordWrap ? width - padding.left - padding.right : float.PositiveInfinity;
            TextMeasure.Measure(t, FontPx, inner, out _, out int lines);
            return lines * TextMeasure.LineHeight(FontPx) + padding.top + padding.bottom;
        }

        internal int FontPx => fontSize > 0 ? fontSize : TextMeasure.DefaultSize;
    }

    /// <summary>
    /// There are only three styles here, whereas Unity's GUISkin also carries box, toggle, window
    /// and scrollbar styles, a font, settings and custom styles.
    /// </summary>
    public sealed class GUISkin : Object
    {
        public GUIStyle label { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle textField { get; set; }

        internal static GUISkin MakeDefault()
        {
            var s = new GUISkin { name = "DefaultSkin" };
            s.label = new GUIStyle { name = "label", wordWrap = true, padding = new RectOffset(2, 2, 1, 2) };
            s.label.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            s.button = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
            s.button.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            s.textField = new GUIStyle { name = "textfield", clipping = TextClipping.Clip, padding = new RectOffset(3, 3, 3, 3) };
            s.textField.normal.textColor = new Color(0.8f, 0.8f, 0.8f, 1f);
            return s;
        }
    }

    /// <summary>
    /// Fixed-advance text measurement: 0.55 em for narrow characters, 1 em for CJK and other wide
    /// ones, 1.2 em per line. Font size 0 means 13.
    /// </summary>
    internal static class TextMeasure
    {
        internal const int DefaultSize = 13;

        internal static float LineHeight(int px) => px * 1.2f;

        internal static bool IsWide(char c) =>
            (c >= 0x1100 && c <= 0x115F) || (c >= 0x2E80 && c <= 0xA4CF) || (c >= 0xAC00 && c <= 0xD7A3)
            || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFE30 && c <= 0xFE4F) || (c >= 0xFF00 && c <= 0xFF60)
            || (c >= 0xFFE0 && c <= 0xFFE6) || char.IsSurrogate(c);

        static float Advance(char c, int px) => char.IsSurrogate(c) ? px * 0.5f : IsWide(c) ? px : px * 0.55f;

        /// <summary>
        /// Tags are only removed, so text inside a size tag is measured at the style's own font
        /// size, whereas Unity's rich text makes that text larger.
        /// </summary>
        static readonly string[] s_tags = { "b", "i", "color", "size", "material", "quad" };

        /// <summary>Drops rich-text tags (b, i, color, size, material, quad) when richText is on.</summary>
        internal static string Plain(string text, bool rich)
        {
            if (string.IsNullOrEmpty(text)) return "";
            if (!rich || text.IndexOf('<') < 0) return text;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '<')
                {
                    int end = text.IndexOf('>', i + 1);
                    if (end > i)
                    {
                        string inner = text.Substring(i + 1, end - i - 1).TrimStart('/');
                        int cut = inner.IndexOfAny(new[] { '=', ' ' });
                        string tag = (cut >= 0 ? inner.Substring(0, cut) : inner).ToLowerInvariant();
                        if (Array.IndexOf(s_tags, tag) >= 0) { i = end; continue; }
                    }
                }
                sb.Append(text[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Lines the text takes at the given width and the widest line. Breaks at '\n', after
        /// spaces and around wide characters; a word wider than the line is split.
        /// </summary>
        internal static void Measure(string text, int px, float width, out float maxW, out int lines)
        {
            maxW = 0f; lines = 0;
            foreach (string para in text.Split('\n'))
            {
                lines++;
                float line = 0f;
                int i = 0;
                while (i < para.Length)
                {
                    // One token: a space, a wide character, or a run of other characters.
                    int j = i + 1;
                    if (para[i] != ' ' && !IsWide(para[i]))
                        while (j < para.Length && para[j] != ' ' && !IsWide(para[j])) j++;
                    else if (char.IsHighSurrogate(para[i]) && j < para.Length && char.IsLowSurrogate(para[j])) j++;
                    float tw = 0f;
                    for (int k = i; k < j; k++) tw += Advance(para[k], px);
                    if (line + tw > width && line > 0f)
                    {
                        maxW = Math.Max(maxW, line);
                        lines++; line = 0f;
                        if (para[i] == ' ') { i = j; continue; }   // the space at the break is dropped
                    }
                    if (tw > width)
                    {
                        // Split the long token character by character.
                        for (int k = i; k < j; k++)
                        {
                            float a = Advance(para[k], px);
                            if (line + a > width && line > 0f) { maxW = Math.Max(maxW, line); lines++; line = 0f; }
                            line += a;
                        }
                    }
                    else line += tw;
                    i = j;
                }
                maxW = Math.Max(maxW, line);
            }
            if (lines == 0) lines = 1;
        }
    }
}
