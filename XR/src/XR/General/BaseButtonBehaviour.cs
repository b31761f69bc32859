/*
 * Adds audio feedback and a disabled look to a UI Selectable. Pointer enter plays the gaze-over
 * sound and click plays the tap sound through AudioFeedbackManager.Instance. The interactable
 * property keeps the Selectable's flag and the CanvasGroup alpha in step. It also records the
 * frame in which the button was switched off, so a click arriving in that same frame still counts.
 * The Selectable and CanvasGroup are fetched on first use and cached.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace XR.General
{
    [RequireComponent(typeof(Selectable))]
    [RequireComponent(typeof(CanvasGroup))]
    public class BaseButtonBehaviour : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        [FormerlySerializedAs("disabledAlpha")]
        [SerializeField] private float _disabledAlpha = 0.3f;
        private Selectable _button;
        private CanvasGroup _canvasGroup;
        private int _lastActiveFrame;

        public bool interactable
        {
            set
            {
                // Only a true-to-false transition records the frame; repeated disables leave the
                // stored frame unchanged.
                if (value == false && Button.interactable)
                {
                    _lastActiveFrame = Time.frameCount;
                }

                if (value == false)
                {
                    //clear button's selected state so that it doesn't show button focus images by 
                    //just hiding the canvas group
                    Button.OnDeselect(null);
                }

                Button.interactable = value;
                // Fully opaque when enabled, otherwise _disabledAlpha (0.3 by default).
                CanvasGroup.alpha = value ? 1.0f : _disabledAlpha;
            }

            get => Button.interactable;
        }

        public Toggle ToggleButton => Button as Toggle;

        public Selectable Selectable => Button;

        public void Select()
        {
            Button.Select();

            // Only a Button gets its onClick fired here; other Selectables such as a Toggle are
            // just selected.
            if (Button is Button button)
            {
                button.onClick.Invoke();
            }
        }

        public void Deselect()
        {
            Button.OnPointerExit(null);
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            if (CanEnter)
            {
                AudioFeedbackManager.Instance.GazeOver(transform.position);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Clearing the EventSystem selection stops a highlight from lingering after the
            // pointer leaves.
            EventSystem.current.SetSelectedGameObject(null);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (CanClick)
            {
                AudioFeedbackManager.Instance.Tap(transform.position);
            }
        }

        protected bool CanEnter => Button.interactable;

        /// <summary>
        /// If the button was disabled earlier in the current frame, _lastActiveFrame equals
        /// Time.frameCount and the click still plays the tap sound.
        /// </summary>
        protected bool CanClick => Button.interactable || _lastActiveFrame == Time.frameCount;

        private Selectable Button
        {
            get
            {
                if (_button == null && gameObject != null)
                {
                    _button = GetComponent<Selectable>();
                }

                return _button;
            }
        }

        private CanvasGroup CanvasGroup
        {
            get
            {
                if (_canvasGroup == null)
                {
                    _canvasGroup = GetComponent<CanvasGroup>();
                }

                return _canvasGroup;
            }
        }

        private void OnEnable()
        {
            // Re-applies the alpha on enable, because interactable may have changed while the
            // object was inactive.
            if (CanvasGroup != null)
            {
                CanvasGroup.alpha = Button.interactable ? 1.0f : _disabledAlpha;
            }
        }
    }
}
