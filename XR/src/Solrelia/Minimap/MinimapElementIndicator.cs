/*
 * Is the UI icon on the minimap panel that mirrors one MinimapElement. Initialise links the icon
 * to its panel and element, then copies the element's icon, color, scale, outline, secondary color
 * and tooltip into the images; RefreshGraphics runs again whenever the element changes. The icon
 * can be paired with an out-of-frame indicator. It tells that indicator to re-check its visibility
 * when the icon is enabled or destroyed, and it destroys that indicator together with itself.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.Minimap
{
    public class MinimapElementIndicator : MonoBehaviour
    {
        [SerializeField] private Image _iconImage;
        [SerializeField] private Image _iconOutlineImage;
        [SerializeField] private Image _secondaryColorImage;
        [SerializeField] private TooltipBehaviour _tooltipBehaviour;

        [Header("Serialized For Debug")]
        [SerializeField] private MinimapElement _linkedElement;
        /// <summary>
        /// Set from outside through SetIndicatorIsInFrame; the out-of-frame indicator reads it to
        /// decide whether to show.
        /// </summary>
        [SerializeField] private bool _indicatorIsInFrame = true;
        [SerializeField] private MinimapOutOfFrameIndicator _outOfFrameIndicator;

        private MinimapPanel _panel;

        public MinimapElement LinkedElement => _linkedElement;
        public MinimapOutOfFrameIndicator OutOfFrameIndicator => _outOfFrameIndicator;
        public bool IsInFrame => _indicatorIsInFrame;
        /// <summary>
        /// Returns the image color, which RefreshGraphics copied from the element's graphic.
        /// </summary>
        public Color Color => _iconImage.color;
        public Color SecondaryColor => _secondaryColorImage.color;

        public void Initialise(MinimapPanel panel, MinimapElement elementToLink)
        {
            _panel = panel;
            _linkedElement = elementToLink;
            RefreshGraphics();
        }

        /// <summary>
        /// Whether the out-of-frame indicator shows depends on whether this object is active in the
        /// hierarchy, so it re-checks whenever this object is enabled.
        /// </summary>
        public void OnEnable()
        {
            if (_outOfFrameIndicator != null)
            {
                _outOfFrameIndicator.EvaluateActiveState();
            }
        }

        public void OnDestroy()
        {
            if (_outOfFrameIndicator != null)
            {
                _outOfFrameIndicator.EvaluateActiveState();
            }
        }

        /// <summary>
        /// Needs Initialise to have linked an element first, because every line reads
        /// _linkedElement.
        /// </summary>
        public void RefreshGraphics()
        {
            _iconImage.sprite = _linkedElement.Graphic.Icon;
            _iconImage.color = _linkedElement.Graphic.Color;
            // Uniform scale; for example, a ScaleFactor of 1.5 gives (1.5, 1.5, 1.5).
            transform.localScale = Vector3.one * _linkedElement.Graphic.ScaleFactor;

            _iconOutlineImage.gameObject.SetActive(_linkedElement.Graphic.UseOutline);
            // activeSelf is read right after SetActive, so this test matches UseOutline.
            if (_iconOutlineImage.gameObject.activeSelf)
            {
                _iconOutlineImage.sprite = _linkedElement.Graphic.Icon;
                _iconOutlineImage.color = _linkedElement.Graphic.OutlineColor;
            }

            // A secondary color equal to Color.clear counts as having no secondary color and hides
            // that image.
            if (_linkedElement.Graphic.SecondaryColor == Color.clear)
            {
                _secondaryColorImage.gameObject.SetActive(false);
            }
            else
            {
                _secondaryColorImage.gameObject.SetActive(true);
                _secondaryColorImage.color = _linkedElement.Graphic.SecondaryColor;
            }

            _tooltipBehaviour.Name = _linkedElement.TooltipName;
            _tooltipBehaviour.Description = _linkedElement.TooltipDescription;
        }

        public void OnIndicatorButtonPressed()
        {
            _linkedElement.OnIndicatorSelected();
        }

        public void SetOutOfFrameIndicator(MinimapOutOfFrameIndicator outOfFrameIndicator)
        {
            _outOfFrameIndicator = outOfFrameIndicator;
        }

        public void SetIndicatorIsInFrame(bool isInFrame)
        {
            _indicatorIsInFrame = isInFrame;
        }

        /// <summary>
        /// Calls to Destroy with an argument go to Unity's Object.Destroy, not back to this
        /// parameterless method; the paired indicator is destroyed here along with this object.
        /// </summary>
        public void Destroy()
        {
            if (_outOfFrameIndicator != null)
            {
                Destroy(_outOfFrameIndicator.gameObject);
            }

            Destroy(gameObject);
        }
    }
}
