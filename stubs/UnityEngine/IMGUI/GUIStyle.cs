// Stand-in for Unity's GUIStyle, GUIStyleState, GUIContent, GUISkin and their enums: looks and text measure for IMGUI. Part of the engine stand-in (see README).
using System;

namespace UnityEngine
{
    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3,
    }

    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1,
        ScaleToFit = 2,
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = new Color(0.9f, 0.9f, 0.9f, 1f);

        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIContent
    {
        public string text { get; set; }

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    /// <summary>
    /// Text is measured with the same fixed rule as the TMP stand-in: each character advances
    /// fontSize * 0.5, a line is fontSize * 1.2 high, and fontSize 0 means Unity's default 13.
    /// </summary>
    public class GUIStyle
    {
        private const float DEFAULT_FONT_SIZE = 13f;

        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();
        public RectOffset padding = new RectOffset();
        public RectOffset margin = new RectOffset();

        // Layout hints Unity's styles carry; src never sets them, the layout reads them.
        internal bool stretchWidth = true;
        internal bool stretchHeight;

        internal static readonly GUIStyle none = new GUIStyle();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            padding = CopyOffset(other.padding);
            margin = CopyOffset(other.margin);
            stretchWidth = other.stretchWidth;
            stretchHeight = other.stretchHeight;
        }

        private float Size => fontSize > 0 ? fontSize : DEFAULT_FONT_SIZE;
        private float Advance => Size * 0.5f;
        private float LineHeight => Size * 1.2f;

        /// <summary>Unwrapped size of the content plus padding: the longest line by the number of lines.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content?.text ?? "").Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.Length);
            return new Vector2(longest * Advance + padding.horizontal, lines.Length * LineHeight + padding.vertical);
        }

        /// <summary>Height at the given width; word wrap (when on) breaks lines at spaces, long words by character.</summary>
        internal float CalcHeight(GUIContent content, float width)
        {
            if (!wordWrap) return CalcSize(content).y;
            int maxChars = Math.Max(1, (int)((width - padding.horizontal) / Advance));
            return CountLines(content?.text ?? "", maxChars) * LineHeight + padding.vertical;
        }

        private static int CountLines(string text, int maxChars)
        {
            int lines = 0;
            foreach (string paragraph in text.Split('\n'))
            {
                lines++;
                int length = 0;
                foreach (string word in paragraph.Split(' '))
                {
                    int joined = length == 0 ? word.Length : length + 1 + word.Length;
                    if (length > 0 && joined > maxChars)
                    {
                        lines++;
                        length = word.Length;
                    }
                    else
                    {
                        length = joined;
                    }
                    // A word wider than the line is broken by character.
                    while (length > maxChars)
                    {
                        lines++;
                        length -= maxChars;
                    }
                }
            }
            return lines;
        }

        private static RectOffset CopyOffset(RectOffset o) =>
            o == null ? new RectOffset() : new RectOffset(o.left, o.right, o.top, o.bottom);
    }

    /// <summary>The styles GUI.skin hands out, with paddings and margins close to Unity's built-in skin.</summary>
    public class GUISkin
    {
        public GUIStyle box { get; } = new GUIStyle
        {
            padding = new RectOffset(4, 4, 4, 4),
            margin = new RectOffset(4, 4, 4, 4),
            alignment = TextAnchor.UpperCenter,
            wordWrap = true,
        };

        public GUIStyle label { get; } = new GUIStyle
        {
            padding = new RectOffset(2, 2, 1, 2),
            margin = new RectOffset(4, 4, 2, 2),
            alignment = TextAnchor.UpperLeft,
            wordWrap = true,
        };

        public GUIStyle button { get; } = new GUIStyle
        {
            padding = new RectOffset(6, 6, 3, 3),
            margin = new RectOffset(4, 4, 3, 3),
            alignment = TextAnchor.MiddleCenter,
        };

        public GUIStyle textField { get; } = new GUIStyle
        {
            padding = new RectOffset(3, 3, 3, 3),
            margin = new RectOffset(4, 4, 2, 2),
            alignment = TextAnchor.UpperLeft,
        };
    }
}
