// Stand-in for the Unity engine: UnityEngine.UI graphics (Graphic, MaskableGraphic, Image, RawImage, Text).
// State only: colour, sprite, texture, text and fill are kept; nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] protected Color m_Color = Color.white;
        [SerializeField] protected Material m_Material;

        // The tint of the last cross-fade: the engine applies it on top of color when drawing.
        private Color m_CrossFadeColor = Color.white;

        public virtual Color color { get { return m_Color; } set { m_Color = value; } }
        public virtual Material material { get { return m_Material; } set { m_Material = value; } }
        /// <summary>
        /// With no texture this gives null, unlike Unity, which returns a plain white texture.
        /// </summary>
        public virtual Texture mainTexture { get { return null; } }

        public RectTransform rectTransform { get { return transform as RectTransform; } }

        public Canvas canvas { get { return GetComponentInParent<Canvas>(); } }

        /// <summary>
        /// Both cross-fades set the tint at once, ignoring duration and ignoreTimeScale, unlike
        /// Unity, which tweens the colour over the duration.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            var c = m_CrossFadeColor;
            c.r = targetColor.r;
            c.g = targetColor.g;
            c.b = targetColor.b;
            if (useAlpha)
                c.a = targetColor.a;
            m_CrossFadeColor = c;
        }

        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            m_CrossFadeColor.a = alpha;
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private bool m_PreserveAspect;
        [SerializeField] private float m_FillAmount = 1f;

        public Sprite sprite { get { return m_Sprite; } set { m_Sprite = value; } }
        public bool preserveAspect { get { return m_PreserveAspect; } set { m_PreserveAspect = value; } }
        public float fillAmount { get { return m_FillAmount; } set { m_FillAmount = Mathf.Clamp01(value); } }

        public override Texture mainTexture
        {
            get
            {
                if (m_Sprite != null)
                    return m_Sprite.texture;
                return material != null ? material.mainTexture : null;
            }
        }
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] private Texture m_Texture;

        public Texture texture { get { return m_Texture; } set { m_Texture = value; } }

        public override Texture mainTexture
        {
            get { return m_Texture != null ? m_Texture : (material != null ? material.mainTexture : null); }
        }
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] protected string m_Text = string.Empty;
        [SerializeField] private int m_FontSize = 14;
        [SerializeField] private FontStyle m_FontStyle = FontStyle.Normal;
        [SerializeField] private TextAnchor m_Alignment = TextAnchor.UpperLeft;

        private TextGenerator m_TextCache;

        public virtual string text { get { return m_Text; } set { m_Text = value ?? string.Empty; } }
        public int fontSize { get { return m_FontSize; } set { m_FontSize = value; } }
        public FontStyle fontStyle { get { return m_FontStyle; } set { m_FontStyle = value; } }
        public TextAnchor alignment { get { return m_Alignment; } set { m_Alignment = value; } }

        public TextGenerator cachedTextGenerator
        {
            get { return m_TextCache ?? (m_TextCache = new TextGenerator()); }
        }

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            return new TextGenerationSettings
            {
                fontSize = m_FontSize,
                fontStyle = m_FontStyle,
                textAnchor = m_Alignment,
                generationExtents = extents
            };
        }

        /// <summary>Width of the text laid out on one line per '\n'.</summary>
        public virtual float preferredWidth
        {
            get
            {
                // The width comes from the fixed-advance layout, not from the font's glyphs as in
                // Unity: "ab\ncde" at size 14 has 3 characters of 7 on its longest line, so 21.
                var generator = new TextGenerator();
                generator.Populate(m_Text, GetGenerationSettings(Vector2.zero));
                return generator.rectExtents.width;
            }
        }
    }
}
