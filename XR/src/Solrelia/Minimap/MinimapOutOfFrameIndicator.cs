/*
 * Shows an edge marker on the minimap for an element indicator that has moved outside the visible
 * map. It is bound to one indicator and to the map rect, and is tinted with the element's primary
 * or secondary color at a fixed alpha. Each UpdatePosition call re-checks whether the marker
 * should show, clamps the target's position into the padded map rectangle, and turns the marker
 * toward the side or corner the target lies beyond.
 */
using UnityEngine;
using UnityEngine.UI;
using XR;

namespace Solrelia.Minimap
{
    public class MinimapOutOfFrameIndicator : MonoBehaviour
    {
        [SerializeField] private Image _image;
        /// <summary>
        /// An inset from each map edge in local units; for example, a rect 200 wide gives a
        /// half-width of 100 − 10 = 90.
        /// </summary>
        [SerializeField] private float _mapEdgePadding = 10f;
        [SerializeField, Range(0f, 1f)] private float _elementAlpha = 0.75f;

        private MinimapElementIndicator _targetIndicator;
        private RectTransform _mapRectTransform;

        public void SetColor(Color color)
        {
            _image.color = color;
        }

        /// <summary>
        /// Registering on the indicator lets it re-check this marker's state and destroy it along
        /// with itself.
        /// </summary>
        public void SetTargetElementIndicator(MinimapElementIndicator indicator, RectTransform mapRectTransform)
        {
            _targetIndicator = indicator;
            _mapRectTransform = mapRectTransform;
            indicator.SetOutOfFrameIndicator(this);

            // Reads the colors from the indicator's images, so the indicator must already have
            // refreshed its graphics.
            Color indicatorColor = indicator.LinkedElement.Graphic.UseSecondaryForOutOfFrameIndicator ? indicator.SecondaryColor : indicator.Color;
            indicatorColor.a = _elementAlpha;

            SetColor(indicatorColor);
        }

        /// <summary>
        /// Does nothing without a target; the target's localPosition is treated as an offset from
        /// the map centre.
        /// </summary>
        public void UpdatePosition()
        {
            if (_targetIndicator != null)
            {
                EvaluateActiveState();

                if (gameObject.activeSelf)
                {
                    var mapHalfWidth = _mapRectTransform.rect.width / 2f - _mapEdgePadding;
                    var mapHalfHeight = _mapRectTransform.rect.height / 2f - _mapEdgePadding;
                    // For example, a 200 × 150 rect with padding 10 gives half-sizes of 90 and 65,
                    // so a target at (130, 20) is placed at (90, 20).
                    var posX = Mathf.Clamp(_targetIndicator.transform.localPosition.x, -mapHalfWidth, mapHalfWidth);
                    var posY = Mathf.Clamp(_targetIndicator.transform.localPosition.y, -mapHalfHeight, mapHalfHeight);

                    transform.localPosition = new Vector2(posX, posY);

                    transform.localEulerAngles = new Vector3(0f, 0f, GetRotationToTargetIndicator());
                }
            }
        }

        public void EvaluateActiveState()
        {
            // The marker shows only when all four hold: a target is set, its element tracks
            // out-of-frame, it is not in frame, and it is active in the hierarchy.
            var shouldBeActive = _targetIndicator != null && _targetIndicator.LinkedElement.TrackOutOfFrame && !_targetIndicator.IsInFrame && _targetIndicator.gameObject.activeInHierarchy;

            gameObject.SetActive(shouldBeActive);
        }

        /// <summary>
        /// Corners are tested before edges so that diagonal cases win. Positive z rotation turns
        /// counterclockwise, so with 0 for above, 90 points left, 180 below, 270 right, and the
        /// corners take the angles halfway between.
        /// </summary>
        private float GetRotationToTargetIndicator()
        {
            var position = _targetIndicator.transform.localPosition;
            var mapHalfWidth = _mapRectTransform.rect.width / 2f - _mapEdgePadding;
            var mapHalfHeight = _mapRectTransform.rect.height / 2f - _mapEdgePadding;

            if (position.x < -mapHalfWidth && position.y > mapHalfHeight)
            {
                return 45f;
            }

            if (position.x < -mapHalfWidth && position.y < -mapHalfHeight)
            {
                return 135f;
            }

            if (position.x > mapHalfWidth && position.y > mapHalfHeight)
            {
                return 315f;
            }

            if (position.x > mapHalfWidth && position.y < -mapHalfHeight)
            {
                return 225f;
            }

            if (position.y > mapHalfHeight)
            {
                return 0f;
            }

            if (position.y < -mapHalfHeight)
            {
                return 180f;
            }

            if (position.x > mapHalfWidth)
            {
                return 270f;
            }

            if (position.x < -mapHalfWidth)
            {
                return 90f;
            }

            // A target inside the padded rectangle falls through to 0.
            return 0f;
        }
    }
}
