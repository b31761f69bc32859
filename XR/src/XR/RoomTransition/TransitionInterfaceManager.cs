/*
 * Drives the transition settings panel: a clipping toggle and two radius sliders whose values,
 * divided by SLIDER_INCREMENT, become the inner and outer sphere radii sent to the linked
 * TransitionManager. Instance is set only by Initialise. Initialise must therefore run before
 * TransitionManager.Awake and before any model is sized, since both use Instance. While
 * transitioning is off, the linked manager receives radii of 5000 instead, and the slider radii
 * are kept for when it is turned back on. Quad tree sizing can raise the slider maxima, and
 * ResetInnerOuterLimits restores them.
 */
using JetBrains.Annotations;
using Solrelia.InteractionMenu;
using Solrelia.Minimap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XR.RoomTransition
{
    public class TransitionInterfaceManager : MonoBehaviour
    {
        #region Singleton
        public static TransitionInterfaceManager Instance { get; private set; }
        #endregion

        /// <summary>
        /// Slider values are ten times the radius shown in metres, so a slider value of 150 gives
        /// 15.0 m.
        /// </summary>
        private static float SLIDER_INCREMENT = 10f; // 50 * 0.2f

        [SerializeField] private InteractionMenuToggle _transitionClippingToggle;

        [SerializeField] private Slider _innerRadiusSlider;
        [SerializeField] private Slider _outerRadiusSlider;
        [SerializeField] private TextMeshProUGUI _innerRadiusText;
        [SerializeField] private TextMeshProUGUI _outerRadiusText;

        private TransitionManager _transitionManager;
        private float _innerSphereRadius;
        private float _outerSphereRadius;

        [Header("Serialized for Debug")]
        [SerializeField] private bool _transitioningActive;
        [SerializeField] private bool _hasInitialised;
        [SerializeField] private bool _hasBeenActive;

        /// <summary>
        /// The largest outer limit applied so far. It starts at 20 to match the 200 slider maximum
        /// that ResetInnerOuterLimits sets.
        /// </summary>
        private float _currentOuterLimit = 20f;

        public bool TransitioningActive { get { return _transitioningActive; } }

        public void Initialise()
        {
            // Guarded so that repeated calls keep the first assignment of Instance and the
            // toggle's reset setting.
            if (_hasInitialised == false)
            {
                Instance = this;
                _transitionClippingToggle.SetCanIgnoreResetRequests(true); // Transition clipping is user configuration preference - don't wipe it with the reset
                _hasInitialised = true;
            }
        }

        /// <summary>
        /// Programatically changes the state of the toggle to the one indicated by isOn - only to be used if you need to set the state because of internal logic and 
        /// you don't want to run the handler that subscribes to the ValueChanged event of the toggle
        /// </summary>
        /// <param name="isOn"></param>
        public void SetToggleIsOnState(bool isOn)
        {
            _transitionClippingToggle.SetToggleState(isOn, false);
        }

        /// <summary>
        /// Sets the state of the _transitionClipping to indicates it's availability to the user
        /// </summary>
        /// <param name="transitioningAvailable"></param>
        public void SetAvailableState(bool transitioningAvailable)
        {
            _transitionClippingToggle.SetSelectableActiveState(transitioningAvailable);
        }

        /// <summary>
        /// Unlinks the transition manager so that slider and toggle changes no longer update its spheres
        /// </summary>
        [UsedImplicitly]
        public void ClearLinkedTransitionManager()
        {
            _transitionManager = null;
        }

        /// <summary>
        /// Every link resets the radii to 10 and 20 (sliders 100 and 200) before sending them,
        /// discarding earlier slider positions. With a null manager, only the sliders and labels
        /// are updated.
        /// </summary>
        public void SetLinkedTransitionManager(TransitionManager transitionManager)
        {
            _transitionManager = transitionManager;
            _innerSphereRadius = 10f;
            _outerSphereRadius = 20f;
            UpdateSliders();

            if (_transitionManager != null)
            {
                if (_transitioningActive == true)
                {
                    _transitionManager.UpdateSpheres(_innerSphereRadius, _outerSphereRadius);
                }
                else
                {
                    _transitionManager.UpdateSpheres(5000, 5000);
                }
            }
        }

        public void OnTransitioningModeToggleValueChanged(bool isOn)
        {
            // The stored radii are left untouched, so switching back on resends the last slider
            // values.
            _transitioningActive = isOn;

            if (isOn && _hasBeenActive == false)
            {
                _hasBeenActive = true;
            }

            if (isOn)
            {
                if (_transitionManager != null)
                {
                    _transitionManager.UpdateSpheres(_innerSphereRadius, _outerSphereRadius);
                }
            }
            else
            {
                if (_transitionManager != null)
                {
                    _transitionManager.UpdateSpheres(5000, 5000);
                }
            }

            MinimapManager.Instance.UpdateMapRenderAfterFrames(2);
        }

        public void OnTransitionModeChangedOverride(bool isOn)
        {
            // Has the same effect as SetToggleIsOnState.
            _transitionClippingToggle.SetToggleState(isOn, false);
        }

        /// <summary>
        /// Keeps inner no larger than outer. For example, with outer at 20, moving the inner slider
        /// to 250 makes inner 25, so outer also becomes 25 and its slider moves to 250. The spheres
        /// update only while transitioning is on.
        /// </summary>
        public void OnInnerRadiusSliderValueChanged(float value)
        {
            _innerSphereRadius = value/SLIDER_INCREMENT;

            if (_innerSphereRadius > _outerSphereRadius)
            {
                _outerSphereRadius = _innerSphereRadius;
                _outerRadiusSlider.value = value;
            }

            UpdateTextLabels();

            if (_transitionManager != null && _transitioningActive)
            {
                _transitionManager.UpdateSpheres(_innerSphereRadius, _outerSphereRadius);
            }
        }

        /// <summary>
        /// Mirrors the inner handler: dragging outer below inner pulls inner down to match.
        /// </summary>
        public void OnOuterRadiusSliderValueChanged(float value)
        {
            _outerSphereRadius = value/SLIDER_INCREMENT;

            if (_outerSphereRadius < _innerSphereRadius)
            {
                _innerSphereRadius = _outerSphereRadius;
                _innerRadiusSlider.value = value;
            }

            UpdateTextLabels();

            if (_transitionManager != null && _transitioningActive)
            {
                _transitionManager.UpdateSpheres(_innerSphereRadius, _outerSphereRadius);
            }
        }

        /// <summary>
        /// Only ever raises the maximum. It uses the same factor of ten as SLIDER_INCREMENT, so a
        /// limit of 50 allows sliders up to 500, that is 50 m. Current slider values are not
        /// changed here.
        /// </summary>
        public void SetInnerOuterLimits(float newOuterLimit)
        {
            if (_currentOuterLimit < newOuterLimit)
            {
                _innerRadiusSlider.maxValue = newOuterLimit * 10;
                _outerRadiusSlider.maxValue = newOuterLimit * 10;
                _currentOuterLimit = newOuterLimit;
            }
        }

        /// <summary>
        /// Restores the 200 maximum, radii of 10 and 20, and the baseline limit that later
        /// SetInnerOuterLimits calls compare against.
        /// </summary>
        public void ResetInnerOuterLimits()
        {
            _innerRadiusSlider.maxValue = 200;
            _outerRadiusSlider.maxValue = 200;
            _innerSphereRadius = 10;
            _outerSphereRadius = 20;
            _currentOuterLimit = 20;

            UpdateSliders();

            if (_transitionManager != null && _transitioningActive)
            {
                _transitionManager.UpdateSpheres(_innerSphereRadius, _outerSphereRadius);
            }
        }

        private void UpdateSliders()
        {
            _innerRadiusSlider.value = _innerSphereRadius * SLIDER_INCREMENT;
            _outerRadiusSlider.value = _outerSphereRadius * SLIDER_INCREMENT;

            UpdateTextLabels();
        }

        private void UpdateTextLabels()
        {
            _innerRadiusText.text = $"Inner: {RadiusToString(_innerSphereRadius)}m";
            _outerRadiusText.text = $"Outer: {RadiusToString(_outerSphereRadius)}m";

        }

        /// <summary>
        /// Formats to one decimal place, so 10 shows as 10.0.
        /// </summary>
        private string RadiusToString(float value)
        {
            return value.ToString("F1");
        }

        public void OnRadiusSliderHandleReleased()
        {
            MinimapManager.Instance.UpdateMapRenderAfterFrames(2);
        }

        /// <summary>
        /// While this panel is enabled, the toggle's tooltip is suppressed and any tooltip already
        /// showing is hidden; OnDisable restores the tooltip.
        /// </summary>
        public void OnEnable()
        {
            _transitionClippingToggle.HasTooltip = false;
            TooltipManagerDesktop.Instance.HideTooltip();
        }

        private void OnDisable()
        {
            _transitionClippingToggle.HasTooltip = true;
        }
    }
}
