/*
 * Shows a fill bar for progress from 0 to 1, easing the fill toward its target each frame. While
 * progress is exactly zero, it instead shows an indicator that slides back and forth.
 */
using UnityEngine;
using UnityEngine.UI;

namespace XR.General
{
    /// <summary>
    /// A progress bar component that can be set with a progress value from 0-1
    /// </summary>
    public class ProgressBarDisplay : MonoBehaviour
    {
        [SerializeField]
        private Image _progressBar;

        [SerializeField]
        private RectTransform _indeterminateIndicator;

        private float _progress;
        private bool _isIndeterminate;
        private float _indeterminateTime;
        private float _maxX;
        private float _value;
        private float _velocity;

        /// <summary>
        /// Set the progress value
        /// </summary>
        /// <value>Progress from 0-1</value>
        public void SetProgress(float progress)
        {
            _progress = progress;
            _progressBar.fillAmount = _progress;
        }

        // Update is called once per frame
        private void Update()
        {
            // Exact zero means indeterminate: the fill is cleared and the indicator slides.
            if (_progress == 0)
            {
                _progressBar.fillAmount = 0;
                _value = Time.time - _indeterminateTime;

                if (_value >= 0)
                {
                    if (!_isIndeterminate)
                    {
                        _isIndeterminate = true;
                        _indeterminateIndicator.gameObject.SetActive(true);
                        // The travel range is the bar width minus the indicator width, computed
                        // once on entering this mode so the indicator stays inside the bar.
                        _maxX = _progressBar.rectTransform.rect.width - _indeterminateIndicator.rect.width;
                    }

                    // With _maxX of 200, PingPong(100·t, 200) moves the indicator from 0 to 200 in
                    // 2 s and back in the next 2 s.
                    _indeterminateIndicator.anchoredPosition = new Vector2(Mathf.PingPong((_value * _maxX) / 2, _maxX), 0f);
                }
            }
            else
            {
                // SmoothDamp with a 0.2 s smooth time eases the fill from its current amount
                // toward _progress, so the fill settles on the target over several frames.
                _progressBar.fillAmount = Mathf.SmoothDamp(_progressBar.fillAmount, _progress, ref _velocity, 0.2f);

                if (_isIndeterminate)
                {
                    _indeterminateIndicator.gameObject.SetActive(false);
                    _isIndeterminate = false;
                }
            }
        }
    }
}
