// Stand-in for the Unity engine's TextMeshPro package: TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_FontAsset and the
// text enums. State only: text, colour, size, style and alignment are kept; the preferred size comes from a
// fixed-advance layout (each character half the font size wide, lines the font size high). Nothing is drawn.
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

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = string.Empty;
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected bool m_isRichText = true;

        public virtual string text
        {
            get { return m_text; }
            set { m_text = value ?? string.Empty; }
        }

        public TMP_FontAsset font { get { return m_fontAsset; } set { m_fontAsset = value; } }
        public float fontSize { get { return m_fontSize; } set { m_fontSize = value; } }
        public FontStyles fontStyle { get { return m_fontStyle; } set { m_fontStyle = value; } }
        public TextAlignmentOptions alignment { get { return m_textAlignment; } set { m_textAlignment = value; } }
        public bool richText { get { return m_isRichText; } set { m_isRichText = value; } }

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

        public float preferredHeight
        {
            get { return m_text.Split('\n').Length * m_fontSize; }
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TextMeshPro : TMP_Text
    {
    }
}
