// Stand-in for the Unity engine: Font and the text enums (UnityEngine), TextGenerator with a fixed-advance layout
// (every character is half the font size wide, lines are the font size high), and TextEditor over GUIUtility's copy buffer.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    public enum TextAnchor
    {
        UpperLeft = 0, UpperCenter = 1, UpperRight = 2,
        MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5,
        LowerLeft = 6, LowerCenter = 7, LowerRight = 8
    }

    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

    public sealed class Font : Object
    {
        public int fontSize { get; set; }
        public bool dynamic { get { return true; } }
    }

    public struct UICharInfo
    {
        public Vector2 cursorPos;
        public float charWidth;
    }

    public struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize;
        public int resizeTextMaxSize;
        public bool updateBounds;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
        public bool generateOutOfBounds;
    }

    public sealed class TextGenerator
    {
        private readonly List<UICharInfo> m_Characters = new List<UICharInfo>();

        public IList<UICharInfo> characters { get { return m_Characters; } }
        public int characterCount { get { return m_Characters.Count; } }
        public Rect rectExtents { get; private set; }

        /// <summary>Lays the text out on one line per '\n', each character half the font size wide.</summary>
        public bool Populate(string str, TextGenerationSettings settings)
        {
            m_Characters.Clear();
            str = str ?? "";
            float size = settings.fontSize > 0 ? settings.fontSize : 14;
            float advance = size * 0.5f;
            float x = 0f, y = 0f, width = 0f;
            foreach (char c in str)
            {
                float w = c == '\n' ? 0f : advance;
                m_Characters.Add(new UICharInfo { cursorPos = new Vector2(x, y), charWidth = w });
                if (c == '\n')
                {
                    x = 0f;
                    y -= size * (settings.lineSpacing > 0 ? settings.lineSpacing : 1f);
                }
                else
                {
                    x += w;
                    width = Mathf.Max(width, x);
                }
            }
            // The engine adds one more character: the end-of-text cursor position.
            m_Characters.Add(new UICharInfo { cursorPos = new Vector2(x, y), charWidth = 0f });
            rectExtents = new Rect(0f, y - size, width, size - y);
            return true;
        }
    }

    public class TextEditor
    {
        public string text = "";
        public int cursorIndex;
        public int selectIndex;

        public void SelectAll()
        {
            selectIndex = 0;
            cursorIndex = text != null ? text.Length : 0;
        }

        public void Copy()
        {
            int start = Mathf.Min(cursorIndex, selectIndex);
            int length = Mathf.Abs(cursorIndex - selectIndex);
            if (length > 0)
                GUIUtility.systemCopyBuffer = text.Substring(start, length);
        }
    }

    public class GUIUtility
    {
        /// <summary>The clipboard: kept in the process, there is no system clipboard.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }
}
