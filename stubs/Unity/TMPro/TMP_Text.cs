// Stand-in for the Unity engine's TextMeshPro package: TMP_Text, TextMeshProUGUI, TextMeshPro and the
// text enums. State only: text, colour, size, style and alignment are kept; the preferred width comes from a
// fixed-advance layout (each character half the font size wide). Nothing is drawn.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0x0, Bold = 0x1, Italic = 0x2, Underline = 0x4, LowerCase = 0x8, UpperCase = 0x10,
        SmallCaps = 0x20, Strikethrough = 0x40, Superscript = 0x80, Subscript = 0x100, Highlight = 0x200
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = string.Empty;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;

        public virtual string text
        {
            get { return m_text; }
            set { m_text = value ?? string.Empty; }
        }

        public float fontSize { get { return m_fontSize; } set { m_fontSize = value; } }
        public FontStyles fontStyle { get { return m_fontStyle; } set { m_fontStyle = value; } }
        public TextAlignmentOptions alignment { get { return m_textAlignment; } set { m_textAlignment = value; } }

        public void SetText(string sourceText)
        {
            text = sourceText;
        }

        /// <summary>Width of the longest line, each character half the font size wide.</summary>
        public float preferredWidth
        {
            get
            {
                float longest = 0f;
                foreach (var line in m_text.Split('\n'))
                    longest = Mathf.Max(longest, line.Length * m_fontSize * 0.5f);
                return longest;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TextMeshPro : TMP_Text
    {
    }
}
