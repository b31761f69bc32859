/*
 * Shows progress on one panel, either as a radial fill driven by a 0–1 value or as a spinning
 * indeterminate image, with an optional text message. ShowProgress01 and ShowProgressIndeterminate
 * each activate the panel and switch which of the two images is visible. Hide deactivates the
 * panel and both images. Awake starts the panel in indeterminate mode, and Update turns the
 * spinner only while its object is active.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XR.General
{
    /// <summary>
    /// A circular <see cref="CircularProgressDisplay"/>.
    /// </summary>
    public class CircularProgressDisplay : MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI _text;

        [Header("Progress 01")]
        [SerializeField]
        private Image _progressFill01Image;

        [Header("Indeterminate")]
        [SerializeField]
        private Image _indeterminateSpinner;

        [SerializeField]
        private float _rotationSpeed = 5f;
        private Transform _spinnerTransform;

        public void ShowProgress01(float value, string message = null)
        {
            gameObject.SetActive(true);

            SetMessage(message);

            _progressFill01Image.gameObject.SetActive(true);
            _indeterminateSpinner.gameObject.SetActive(false);

            _progressFill01Image.fillAmount = value;
        }

        public void ShowProgressIndeterminate(string message = null)
        {
            gameObject.SetActive(true);
            SetMessage(message);
            // Resetting the angle makes each indeterminate display start from zero rotation.
            _indeterminateSpinner.transform.localEulerAngles = Vector3.zero;
            _indeterminateSpinner.gameObject.SetActive(true);
            _progressFill01Image.gameObject.SetActive(false);
        }

        public void SetMessage(string message = null)
        {
            _text.text = message;
            // A null or empty message hides the text object rather than showing a blank label.
            _text.gameObject.SetActive(!string.IsNullOrEmpty(message));
        }

        public void Hide()
        {
            gameObject.SetActive(false);
            _indeterminateSpinner.gameObject.SetActive(false);
            _progressFill01Image.gameObject.SetActive(false);
        }

        private void Awake()
        {
            ShowProgressIndeterminate();
        }

        private void Update()
        {
            if (_indeterminateSpinner.gameObject.activeSelf)
            {
                // The spinner transform is fetched on the first spinning frame and reused after
                // that.
                if (_spinnerTransform == null) _spinnerTransform = _indeterminateSpinner.transform;
                // The z angle drops by _rotationSpeed degrees per second; with the default 5 and a
                // 0.02 s frame, that is 0.1 degrees per frame.
                var rotation = _rotationSpeed * Time.deltaTime;
                _spinnerTransform.localEulerAngles = new Vector3(_spinnerTransform.localEulerAngles.x, _spinnerTransform.localEulerAngles.y, _spinnerTransform.localEulerAngles.z - rotation);
            }

        }
    }
}
