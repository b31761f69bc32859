// Stand-in for the Unity engine: the text enums (UnityEngine), TextGenerator with a fixed-advance layout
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

    public struct UICharInfo
    {
        public Vector2 cursorPos;
        public float charWidth;
    }

    public struct TextGenerationSettings
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public Vector2 generationExtents;
    }

    public sealed class TextGenerator
    {
        private readonly List<UICharInfo> m_Characters = new List<UICharInfo>();

        public IList<UICharInfo> characters { get { return m_Characters; } }
        public int characterCount { get { return m_Characters.Count; } }
        public Rect rectExtents { get; private set; }

        /// <summary>
        /// Lays the text out on one line per '\n', each character half the font size wide. As in the engine, one
        /// more character than the text has is listed: the cursor position after the last character.
        /// </summary>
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
                    y -= size;
                }
                else
                {
                    x += w;
                    width = Mathf.Max(width, x);
                }
            }
            m_Characters.Add(new UICharInfo { cursorPos = new Vector2(x, y), charWidth = 0f });
            rectExtents = new Rect(0f, y - size, width, size - y);
            return true;
        }
    }

    public class TextEditor
    {
        public string text = "";
        private int m_CursorIndex;
        private int m_SelectIndex;

        public void SelectAll()
        {
            m_SelectIndex = 0;
            m_CursorIndex = text != null ? text.Length : 0;
        }

        /// <summary>Puts the selected text into the copy buffer.</summary>
        public void Copy()
        {
            int start = Mathf.Min(m_CursorIndex, m_SelectIndex);
            int length = Mathf.Abs(m_CursorIndex - m_SelectIndex);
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
