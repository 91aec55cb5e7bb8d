// Stand-in for Unity's IMGUI styles (UnityEngine): GUIStyle, GUIStyleState, RectOffset, GUIContent, GUISkin, Font.
// Text is measured on a fixed grid: 8 px a character, 20 px a line; rich-text tags are dropped.
using System;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>
    /// TextAnchor here has six values. Unity's has nine, adding MiddleRight, LowerLeft and
    /// LowerRight, so code that names those does not compile against this stub.
    /// </summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, LowerCenter }
    /// <summary>
    /// FontStyle here has only Normal and Bold. Unity's also has Italic and BoldAndItalic.
    /// </summary>
    public enum FontStyle { Normal, Bold }
    public enum TextClipping { Overflow, Clip }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public int fontSize { get; private set; }
        public bool dynamic { get; private set; }
        public string[] fontNames { get; set; }

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) =>
            new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Arial") { fontNames = fontnames, fontSize = size, dynamic = true };
    }

    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
        public override string ToString() => "RectOffset (l:" + left + " r:" + right + " t:" + top + " b:" + bottom + ")";
    }

    [Serializable]
    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    [Serializable]
    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        static readonly GUIContent s_Temp = new GUIContent();
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }
        internal static GUIContent Temp(string t) { s_Temp.text = t; s_Temp.image = null; s_Temp.tooltip = ""; return s_Temp; }
    }

    [Serializable]
    public class GUIStyle
    {
        internal const float CharWidth = 8f, LineHeight = 20f;
        static readonly Regex s_Tags = new Regex("</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);
        public static GUIStyle none { get; } = new GUIStyle { name = "none" };

        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        // A character is about 0.55 of the font size wide; the default font (size 0) keeps 8 px.
        float CharW => fontSize > 0 ? fontSize * 0.55f : CharWidth;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle;
            alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
            imagePosition = other.imagePosition; contentOffset = other.contentOffset; fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy(); overflow = other.overflow.Copy();
        }

        internal string Plain(string text) => text == null ? "" : richText && text.IndexOf('<') >= 0 ? s_Tags.Replace(text, "") : text;

        /// <summary>
        /// Neither font nor fontStyle is read here, and an unset fontSize keeps the 8 px grid.
        /// Unity measures text with the glyph metrics of the style's font, or the skin's font, so
        /// widths there depend on the actual characters and their weight.
        /// </summary>
        Vector2 TextSize(GUIContent content)
        {
            string[] lines = Plain(content?.text).Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            float w = longest * CharW, h = lines.Length * LineHeight;
            Texture img = content?.image;
            if (img != null && imagePosition != ImagePosition.TextOnly)
            {
                if (imagePosition == ImagePosition.ImageOnly) { w = img.width; h = img.height; }
                else if (imagePosition == ImagePosition.ImageAbove) { w = Math.Max(w, img.width); h += img.height; }
                else { w += img.width; h = Math.Max(h, img.height); }
            }
            return new Vector2(w, h);
        }

        public Vector2 CalcSize(GUIContent content)
        {
            Vector2 s = TextSize(content);
            return new Vector2(fixedWidth > 0f ? fixedWidth : s.x + padding.horizontal, fixedHeight > 0f ? fixedHeight : s.y + padding.vertical);
        }

        // Height with the text wrapped at word boundaries into `width` (when wordWrap is on).
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            if (!wordWrap) return CalcSize(content).y;
            int perLine = Math.Max(1, (int)((width - padding.horizontal) / CharW));
            int lines = 0;
            foreach (string para in Plain(content?.text).Split('\n'))
            {
                int used = 0;
                lines++;
                foreach (string word in para.Split(' '))
                {
                    int len = word.Length;
                    if (used > 0 && used + 1 + len > perLine) { lines++; used = 0; }
                    used += (used > 0 ? 1 : 0) + len;
                    while (used > perLine) { lines++; used -= perLine; }
                }
            }
            return lines * LineHeight + padding.vertical;
        }

        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth)
        {
            maxWidth = CalcSize(content).x;
            minWidth = maxWidth;
            if (wordWrap && fixedWidth <= 0f)
            {
                int word = 0;
                foreach (string w in Plain(content?.text).Split(' ', '\n')) word = Math.Max(word, w.Length);
                minWidth = Math.Min(maxWidth, word * CharW + padding.horizontal);
            }
        }

        public override string ToString() => "GUIStyle '" + name + "'";
    }

    [Serializable]
    public sealed class GUISettings
    {
        public Color cursorColor { get; set; } = Color.white;
        public Color selectionColor { get; set; } = new Color(0.24f, 0.49f, 0.91f, 0.5f);
        public float cursorFlashSpeed { get; set; } = 1f;
        public bool doubleClickSelectsWord { get; set; } = true;
        public bool tripleClickSelectsLine { get; set; } = true;
    }

    // The styles belong to one skin instance: an Instantiate'd copy (a memberwise clone with a new instance id)
    // copies them on first use, so editing the copy never changes the original.
    public sealed class GUISkin : ScriptableObject
    {
        /// <summary>
        /// The skin holds only these twenty built-in styles. Unity's GUISkin also has customStyles
        /// and the FindStyle and GetStyle lookups by name, which this stub does not provide.
        /// </summary>
        static readonly string[] Names =
        {
            "box", "button", "toggle", "label", "textField", "textArea", "window", "horizontalSlider", "horizontalSliderThumb",
            "verticalSlider", "verticalSliderThumb", "horizontalScrollbar", "horizontalScrollbarThumb",
            "horizontalScrollbarLeftButton", "horizontalScrollbarRightButton", "verticalScrollbar", "verticalScrollbarThumb",
            "verticalScrollbarUpButton", "verticalScrollbarDownButton", "scrollView",
        };
        GUIStyle[] _styles;
        GUISettings _settings = new GUISettings();
        int _owner;

        public Font font { get; set; }

        GUIStyle[] Styles
        {
            get
            {
                if (_styles == null) { _styles = new GUIStyle[Names.Length]; for (int i = 0; i < Names.Length; i++) _styles[i] = new GUIStyle { name = Names[i] }; _owner = GetInstanceID(); }
                if (_owner != GetInstanceID())
                {
                    _styles = Array.ConvertAll(_styles, s => new GUIStyle(s));
                    _settings = new GUISettings { cursorColor = _settings.cursorColor, selectionColor = _settings.selectionColor, cursorFlashSpeed = _settings.cursorFlashSpeed, doubleClickSelectsWord = _settings.doubleClickSelectsWord, tripleClickSelectsLine = _settings.tripleClickSelectsLine };
                    _owner = GetInstanceID();
                }
                return _styles;
            }
        }

        GUIStyle Get(int i) => Styles[i];
        void Set(int i, GUIStyle s) => Styles[i] = s ?? GUIStyle.none;
        public GUISettings settings { get { _ = Styles; return _settings; } }
        public GUIStyle box { get => Get(0); set => Set(0, value); }
        public GUIStyle button { get => Get(1); set => Set(1, value); }
        public GUIStyle toggle { get => Get(2); set => Set(2, value); }
        public GUIStyle label { get => Get(3); set => Set(3, value); }
        public GUIStyle textField { get => Get(4); set => Set(4, value); }
        public GUIStyle textArea { get => Get(5); set => Set(5, value); }
        public GUIStyle window { get => Get(6); set => Set(6, value); }
        public GUIStyle horizontalSlider { get => Get(7); set => Set(7, value); }
        public GUIStyle horizontalSliderThumb { get => Get(8); set => Set(8, value); }
        public GUIStyle verticalSlider { get => Get(9); set => Set(9, value); }
        public GUIStyle verticalSliderThumb { get => Get(10); set => Set(10, value); }
        public GUIStyle horizontalScrollbar { get => Get(11); set => Set(11, value); }
        public GUIStyle horizontalScrollbarThumb { get => Get(12); set => Set(12, value); }
        public GUIStyle horizontalScrollbarLeftButton { get => Get(13); set => Set(13, value); }
        public GUIStyle horizontalScrollbarRightButton { get => Get(14); set => Set(14, value); }
        public GUIStyle verticalScrollbar { get => Get(15); set => Set(15, value); }
        public GUIStyle verticalScrollbarThumb { get => Get(16); set => Set(16, value); }
        public GUIStyle verticalScrollbarUpButton { get => Get(17); set => Set(17, value); }
        public GUIStyle verticalScrollbarDownButton { get => Get(18); set => Set(18, value); }
        public GUIStyle scrollView { get => Get(19); set => Set(19, value); }

        // Roughly Unity's built-in runtime skin: light text, padded buttons and fields, 15 px scrollbars.
        internal static GUISkin CreateDefault()
        {
            var skin = CreateInstance<GUISkin>();
            skin.name = "GameSkin";
            skin.hideFlags = HideFlags.HideAndDontSave;
            Color text = new Color(0.9f, 0.9f, 0.9f, 1f);
            foreach (GUIStyle s in skin.Styles)
            {
                s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = text;
                s.onNormal.textColor = s.onHover.textColor = s.onActive.textColor = s.onFocused.textColor = text;
                s.margin = new RectOffset(4, 4, 2, 2);
            }
            skin.label.padding = new RectOffset(2, 2, 1, 2);
            skin.label.wordWrap = true;
            skin.button.padding = new RectOffset(6, 6, 3, 3);
            skin.button.alignment = TextAnchor.MiddleCenter;
            skin.box.padding = new RectOffset(4, 4, 4, 4);
            skin.box.alignment = TextAnchor.UpperCenter;
            skin.box.wordWrap = true;
            skin.toggle.padding = new RectOffset(15, 0, 3, 0);
            skin.textField.padding = skin.textArea.padding = new RectOffset(3, 3, 1, 2);
            skin.textField.clipping = skin.textArea.clipping = TextClipping.Clip;
            skin.textArea.wordWrap = true;
            skin.window.padding = new RectOffset(6, 6, 20, 4);
            skin.window.alignment = TextAnchor.UpperCenter;
            skin.horizontalSlider.fixedHeight = 12f;
            skin.horizontalSliderThumb.fixedWidth = 10f;
            skin.horizontalSliderThumb.fixedHeight = 12f;
            skin.verticalSlider.fixedWidth = 12f;
            skin.verticalSlider.stretchWidth = false;
            skin.verticalSliderThumb.fixedWidth = 12f;
            skin.verticalSliderThumb.fixedHeight = 10f;
            skin.horizontalScrollbar.fixedHeight = skin.horizontalScrollbarThumb.fixedHeight = 15f;
            skin.verticalScrollbar.fixedWidth = skin.verticalScrollbarThumb.fixedWidth = 15f;
            skin.verticalScrollbar.stretchWidth = false;
            skin.verticalScrollbar.stretchHeight = true;
            skin.scrollView.margin = new RectOffset();
            return skin;
        }
    }
}
