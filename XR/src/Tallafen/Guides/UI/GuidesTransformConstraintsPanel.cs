/*
 * Adapts the transform-constraints panel to guides. It acts as an author-menu tab, tracks the
 * highlighted GuidesObject next to the base class's active constrainable, and saves constraints
 * after every edit. Toggle and button edits go through a handler that ends a running manipulation,
 * calls the base handler, saves through the data manager and then restarts the manipulation.
 * Slider edits end manipulation without restarting it. Position-lock toggles are refused for a
 * ghost parent that has a ghost: a fail sound plays and the toggle is forced back off.
 */
using UnityEngine;

namespace Tallafen.Guides.UI
{
    public class GuidesTransformConstraintsPanel : TransformConstraintsPanel, ITabbedPanel
    {
        // Managers
        private GuidesManager _guidesManager;

        /// <summary>
        /// The GuidesObject whose CompInstance is held in _activeObject. It is passed to
        /// SaveConstraints and reused when manipulation is restarted.
        /// </summary>
        private GuidesObject _guidesObject;

        // Accesses the activation and deactivation methods of the info panel
        private AuthorMenuInfoPanel _infoPanel;

        /// <summary>
        /// Set only when a toggle or button press had to end a running manipulation, and cleared
        /// when that manipulation is restarted.
        /// </summary>
        private bool _switchManipulationBoxBackOn;

        public string PanelName => "Transform Constraints";

        public PanelTab RespectiveTab { get; private set; }

        #region ITABBED PANEL IMPLEMENTATIONS

        /// <summary>
        /// Activating refreshes the toggles and sliders from the active object, or resets to
        /// defaults if there is none. Deactivating always resets to defaults.
        /// </summary>
        public void SetPanelActiveState(bool active)
        {
            gameObject.SetActive(active);
            if (active)
            {
                if(_activeObject != null)
                {
                    UpdateTogglesAndFieldswithCorrectValues();
                    UpdateSliders();
                }
                else
                {
                    SetPanelToDefaults();
                }
                
            }
            else
            {
                SetPanelToDefaults();
            }
            AuthorMenuInfoPanel.Instance.RebuildLayout();
        }

        public void SetRespectiveTab(PanelTab tab)
        {
            RespectiveTab = tab;
        }

        #endregion

        #region BASE CLASS OVERRIDES

        // Used for initialisation
        public override void UpdateActiveConstrainableObject(IConstrainable constrainable)
        {
            // The as cast yields null for any constrainable that is not a GuidesObject. Such input
            // only logs a warning and leaves the current object unchanged.
            if(constrainable as GuidesObject != null)
            {
                // The cast gives the argument the static type GuidesObject, so overload resolution
                // picks the more specific overload below and does not recurse into this one.
                UpdateActiveConstrainableObject(constrainable as GuidesObject);
            }
            else
            {
                Debug.LogWarning("In Guides, the active constrainable should be a GuidesObject.");
            }
        }

        // Gets called as new shape and component objects are highlighted
        public void UpdateActiveConstrainableObject(GuidesObject obj)
        {
            // Null clears both references and the fields, so later saves and restarts have no
            // object.
            if (obj == null)
            {
                _guidesObject = null;
                _activeObject = null;
                SetPanelToDefaults();
                return;
            }

            // If a shape component in Guides has been passed as the active object
            if (obj.CompInstance != null)
            {
                // An object without a CompInstance matches neither branch, so the previously
                // active object and its displayed values stay as they were.
                _guidesObject = obj;
                _activeObject = obj.CompInstance;

                UpdateTogglesAndFieldswithCorrectValues();
                UpdateSliders();
            }
        }

        public override void OnLockManipulationInXToggled(bool isOn) 
        {
            // Only the three position locks carry this guard; the rotation locks below go straight
            // to the handler.
            if(_guidesObject != null && _guidesObject.IsGhostParent && _guidesObject.AsGhostParent.HasGhost)
            {
                if(isOn)
                {
                    // The fail sound plays at the current view camera only on an attempt to turn
                    // the lock on. Turning it off is just reset silently.
                    AudioFeedbackManager.Instance.Fail(ApplicationManager.Instance.CurrentViewCamera.transform.position);
                }
                // Setting without notify stops this reset from firing the toggle's event and
                // re-entering this handler.
                _lockManipulationInXToggle.SetIsOnWithoutNotify(false);
            }
            else
            {
                HandleTogglePress(base.OnLockManipulationInXToggled, isOn);
            }
        }
        public override void OnLockManipulationInYToggled(bool isOn) 
        {
            if (_guidesObject != null && _guidesObject.IsGhostParent && _guidesObject.AsGhostParent.HasGhost)
            {
                if (isOn)
                {
                    AudioFeedbackManager.Instance.Fail(ApplicationManager.Instance.CurrentViewCamera.transform.position);
                }
                _lockManipulationInYToggle.SetIsOnWithoutNotify(false);
            }
            else
            {
                HandleTogglePress(base.OnLockManipulationInYToggled, isOn);
            }
        }
        public override void OnLockManipulationInZToggled(bool isOn) 
        {
            if (_guidesObject != null && _guidesObject.IsGhostParent && _guidesObject.AsGhostParent.HasGhost)
            {
                if (isOn)
                {
                    AudioFeedbackManager.Instance.Fail(ApplicationManager.Instance.CurrentViewCamera.transform.position);
                }
                _lockManipulationInZToggle.SetIsOnWithoutNotify(false);
            }
            else
            {
                HandleTogglePress(base.OnLockManipulationInZToggled, isOn);
            }
        }
        /// <summary>
        /// Rotation locks have no ghost check and always go through the toggle handler.
        /// </summary>
        public override void OnLockRotationInXToggled(bool isOn) 
        {
            HandleTogglePress(base.OnLockRotationInXToggled, isOn);
        }
        public override void OnLockRotationInYToggled(bool isOn) 
        {
            HandleTogglePress(base.OnLockRotationInYToggled, isOn);
        }
        public override void OnLockRotationInZToggled(bool isOn) 
        {
            HandleTogglePress(base.OnLockRotationInZToggled, isOn);
        }

        /// <summary>
        /// The refresh buttons share the same end, save and restart sequence as the toggles.
        /// </summary>
        public override void OnRefreshXLimitsPressed()
        {
            HandleButtonPress(base.OnRefreshXLimitsPressed);
        }

        public override void OnRefreshYLimitsPressed()
        {
            HandleButtonPress(base.OnRefreshYLimitsPressed);
        }

        public override void OnRefreshZLimitsPressed()
        {
            HandleButtonPress(base.OnRefreshZLimitsPressed);
        }

        /// <summary>
        /// All six rotation-limit sliders share the slider handler, which saves after every value
        /// change.
        /// </summary>
        public override void OnRotationLimitXMinSet(float value)
        {
            HandleSliderInput(base.OnRotationLimitXMinSet, value);
        }

        public override void OnRotationLimitXMaxSet(float value)
        {
            HandleSliderInput(base.OnRotationLimitXMaxSet, value);
        }

        public override void OnRotationLimitYMinSet(float value)
        {
            HandleSliderInput(base.OnRotationLimitYMinSet, value);
        }

        public override void OnRotationLimitYMaxSet(float value)
        {
            HandleSliderInput(base.OnRotationLimitYMaxSet, value);
        }

        public override void OnRotationLimitZMinSet(float value)
        {
            HandleSliderInput(base.OnRotationLimitZMinSet, value);
        }

        public override void OnRotationLimitZMaxSet(float value)
        {
            HandleSliderInput(base.OnRotationLimitZMaxSet, value);
        }

        #endregion

        #region INPUT HANDLER METHODS

        /// <summary>
        /// Order matters: manipulation is ended before the base handler changes constraints, the
        /// result is saved, and only then is the manipulation box restored.
        /// </summary>
        void HandleTogglePress(System.Action<bool> methodToCall, bool value)
        {
            CheckManipulationBoxIsOff();
            methodToCall(value);
            _guidesManager.DataManager.SaveConstraints(_guidesObject);
            SwitchOnManipulationBoxIfRequired();
        }

        void HandleButtonPress(System.Action methodToCall)
        {
            CheckManipulationBoxIsOff();
            methodToCall();
            _guidesManager.DataManager.SaveConstraints(_guidesObject);
            SwitchOnManipulationBoxIfRequired();
        }

        void HandleSliderInput(System.Action<float> methodToCall, float value)
        {
            // Unlike the toggle and button paths, this always ends manipulation and never restores
            // it afterwards.
            GuidesManipulationHandler.EndManipulation();
            methodToCall(value);
            _guidesManager.DataManager.SaveConstraints(_guidesObject);
        }

        void CheckManipulationBoxIsOff()
        {
            // The flag is set only if a manipulation was running, so a box that was already off
            // stays off afterwards.
            if (GuidesManipulationHandler.IsManipulating)
            {
                _switchManipulationBoxBackOn = true;
                GuidesManipulationHandler.EndManipulation();
            }
        }

        void SwitchOnManipulationBoxIfRequired()
        {
            if (_switchManipulationBoxBackOn)
            {
                _switchManipulationBoxBackOn = false;
                // Restarts manipulation on whichever object is current at this point.
                GuidesManipulationHandler.ManipulateObject(_guidesObject);
            }
        }

        #endregion

        #region UNITY METHODS

        void Start()
        {
            _guidesManager = GuidesManager.Instance;
            // The info panel is looked up among this object's parents once, at Start.
            _infoPanel = GetComponentInParent<AuthorMenuInfoPanel>();
        }

        #endregion
    }
}
