/*
 * Shows a progress panel that is driven by calls from outside. ShowProgress resets and opens it,
 * SetProgress feeds it values, and Cancel or a value of 1 or more ends it. Update animates the bar
 * each frame: while progress is 0 it waits half a second and then sweeps an indeterminate
 * indicator back and forth; otherwise the fill eases toward the target. While the panel is open,
 * colliders under its parent can be disabled, and they are re-enabled on close, on cancel or when
 * the panel is disabled.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using XR.Utility;

namespace XR.General
{
    /// <summary>
    /// A base progress panel that can be shown via its ShowProgress method.  It can contain a progress bar, or an "endless" progress bar
    /// where no value is specified, and it can contain a message too
    /// </summary>
    public class BaseProgressPanelViewModel : MonoBehaviour, IProgressIndicator
    {
        [FormerlySerializedAs("progressBar"), SerializeField] private Image _progressBar;
        [FormerlySerializedAs("progressMessage"), SerializeField] private TMP_Text _progressMessage;
        [FormerlySerializedAs("indeterminateIndicator"), SerializeField] private RectTransform _indeterminateIndicator;
        [FormerlySerializedAs("cancelButton"), SerializeField] private GameObject _cancelButton;
        [SerializeField] private bool _isBlockingInteraction;
        [SerializeField] private bool _isClosingParents = true;

        /// <summary>
        /// Target fill. Exactly 0 means no value has arrived yet and sends Update down the waiting
        /// and indeterminate path.
        /// </summary>
        private float _progress;
        private bool _isIndeterminate;
        /// <summary>
        /// Earliest Time.time at which the indeterminate indicator may appear.
        /// </summary>
        private float _indeterminateTime;
        private float _maxX;
        private float _value;
        /// <summary>
        /// SmoothDamp state that is carried between frames.
        /// </summary>
        private float _velocity;
        private Action _cancelCallback;
        /// <summary>
        /// Colliders disabled by BlockInteraction; null while none are blocked.
        /// </summary>
        private Collider[] _blockedColliders;

        public string Message
        {
            get
            {
                return _progressMessage != null ? _progressMessage.text : string.Empty;
            }
        }

        public virtual void ShowProgress(string message, Action cancelCallback = null, bool forceActiveRecursively = true)
        {
            if (_progressMessage != null)
            {
                _progressMessage.text = message;
            }

            _progressBar.fillAmount = 0.0f;
            _progress = 0.0f;
            if (_indeterminateIndicator != null)
            {
                _indeterminateIndicator.gameObject.SetActive(false);
            }
            _isIndeterminate = false;
            // The sliding indicator appears only if no nonzero progress arrives within 0.5 s, so
            // short tasks never show it.
            _indeterminateTime = Time.time + 0.5f;

            _cancelCallback = cancelCallback;

            if (_cancelButton != null)
            {
                _cancelButton.SetActive(_cancelCallback != null);
            }

            if (forceActiveRecursively)
            {
                if (!gameObject.activeInHierarchy)
                {
                    gameObject.EnsureActive();
                }
            }
            else
            {
                // Only this object is activated, so the panel stays hidden if a parent is
                // inactive.
                gameObject.SetActive(true);
            }

            BlockInteraction();
        }

        public void SetProgress(float value, bool forceActiveRecursively = true)
        {
            // Any value of 1 or more counts as completion: the panel closes, colliders are
            // restored and the message is cleared, while _progress keeps its last value.
            if (value < 1f)
            {
                if (forceActiveRecursively && !gameObject.activeInHierarchy)
                {
                    gameObject.EnsureActive();
                }
                _progress = value;
            }
            else
            {
                if (_isClosingParents)
                {
                    gameObject.DeactivateParentHierarchy();
                }
                else
                {
                    gameObject.SetActive(false);
                }
                UnblockInteraction();
                if (_progressMessage != null)
                {
                    _progressMessage.text = string.Empty;
                }
            }
        }

        /// <summary>
        /// Setting progress back to 0 returns Update to the indeterminate path; the panel stays
        /// visible and shows "Cancelling..." until it is closed elsewhere.
        /// </summary>
        public virtual void Cancel()
        {
            _cancelButton.SetActive(false);
            _progress = 0.0f;
            UnblockInteraction();
            if (_progressMessage != null)
            {
                _progressMessage.text = "Cancelling...";
            }
            _cancelCallback.Invoke();
        }

        private void BlockInteraction()
        {
            if (_isBlockingInteraction)
            {
                // Colliders from an earlier call are restored first, so none stay disabled if the
                // set under the parent has changed.
                if (_blockedColliders != null)
                {
                    UnblockInteraction();
                }
                // The panel's own colliders are included, because the panel sits under that
                // parent.
                _blockedColliders = transform.parent.GetComponentsInChildren<Collider>();
                foreach (Collider collider in _blockedColliders)
                {
                    collider.enabled = false;
                }
            }
        }

        private void UnblockInteraction()
        {
            if (_blockedColliders != null)
            {
                foreach (Collider collider in _blockedColliders)
                {
                    // A collider destroyed while it was blocked compares equal to null and is
                    // skipped.
                    if (collider != null)
                    {
                        collider.enabled = true;
                    }
                }
                _blockedColliders = null;
            }
        }

        private void Update()
        {
            if (_progress == 0f)
            {
                _progressBar.fillAmount = 0.0f;
                _value = Time.time - _indeterminateTime;
                if (_value >= 0.0f)
                {
                    if (!_isIndeterminate)
                    {
                        _isIndeterminate = true;
                        if (_indeterminateIndicator != null)
                        {
                            _indeterminateIndicator.gameObject.SetActive(true);
                            // Travel range of the indicator, computed once per indeterminate
                            // phase; for example, a 300-wide bar and a 60-wide indicator give 240.
                            _maxX = _progressBar.rectTransform.rect.width - _indeterminateIndicator.rect.width;
                        }
                    }
                    if (_indeterminateIndicator != null)
                    {
                        // The indicator moves at half the range per second; with _maxX 240 and
                        // _value 3, PingPong(360, 240) puts it at 120 on the way back.
                        _indeterminateIndicator.anchoredPosition = new Vector2(Mathf.PingPong(_value * _maxX / 2.0f, _maxX), 0.0f);
                    }
                }
            }
            else
            {
                // Eases the fill toward the target with a 0.2 s smoothing time.
                _progressBar.fillAmount = Mathf.SmoothDamp(_progressBar.fillAmount, _progress, ref _velocity, 0.2f);
                if (_isIndeterminate)
                {
                    if (_indeterminateIndicator != null)
                    {
                        _indeterminateIndicator.gameObject.SetActive(false);
                    }
                    _isIndeterminate = false;
                }
            }
        }

        private void OnDisable()
        {
            // Any deactivation, including closing through parents, restores the blocked colliders.
            UnblockInteraction();
        }

        public void SetMessage(string message)
        {
            if (_progressMessage != null)
            {
                _progressMessage.text = message;
            }
        }
    }
}
