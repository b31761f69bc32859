/*
 * Blinks a caret image using unscaled time, so it keeps blinking when the time scale is zero.
 * SetPosition moves it along x and restarts the blink.
 */
using UnityEngine;
using UnityEngine.UI;

namespace XR.Keyboard
{
    [RequireComponent(typeof(Image))]
    public class TextCursor : MonoBehaviour
    {
        [SerializeField]
        private float blinksPerSecond = 0.6f;

        private Image _image;

        private RectTransform _rect;

        private float _blinkTime;
        private Vector2 _anchor;

        public void SetPosition(float position)
        {
            _anchor.x = position;
            _rect.anchoredPosition = _anchor;
            // Hiding it and zeroing _blinkTime makes the next Update show it at once, so the caret
            // is visible right after a move.
            _image.enabled = false;
            _blinkTime = 0.0f;
        }

        void Awake()
        {
            _image = GetComponent<Image>();
            _rect = (RectTransform)transform;
            _anchor = _rect.anchoredPosition;
        }

        void Update()
        {
            if (Time.unscaledTime >= _blinkTime)
            {
                _image.enabled = !_image.enabled;
                _blinkTime = Time.unscaledTime + blinksPerSecond;
            }
        }
    }
}
