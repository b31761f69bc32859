/*
 * Drives the general-purpose row. Each mode change makes the row active and disables all its
 * selectables, then re-enables the panels toggle and whatever each mode needs: choose model,
 * shrinkwrap, mic, avatars, pointer or leave session. Toggle and button handlers forward to the
 * application, voice and multi-user managers, checking for null where the voice client or
 * multi-user manager may be absent. The row keeps the avatars toggle value through row resets, and
 * remembers the previous mode so transition mode starts switched on only when entering from
 * NoInteraction. The navigation row calls the linking methods to add the pointer toggle to its
 * shared action toggle group.
 */
using System;
using UnityEngine;
using XR.External;
using XR.RoomTransition;

namespace Solrelia.InteractionMenu
{
    public class MenuRowMiscellaneous : InteractionMenuRow
    {
        /// <summary>
        /// Singleton instance of this InteractionMenuRow that allows global access via MenuRowMiscellaneous.Instance
        /// </summary>
        public static MenuRowMiscellaneous Instance { get; private set; }

        [Header("Miscellaneous Specific Fields")]
        [SerializeField]
        private InteractionMenuToggle _panelsToggle = null;
        [SerializeField]
        private InteractionMenuToggle _shrinkwrapToggle = null;
        [SerializeField]
        private InteractionMenuToggle _enableMicToggle = null;
        [SerializeField]
        private InteractionMenuButton _chooseModelButton = null;
        [SerializeField]
        private InteractionMenuToggle _pointerToggle = null;
        [SerializeField]
        private InteractionMenuToggle _toggleAvatarsButton = null;
        [SerializeField]
        private InteractionMenuButton _leaveMultiUserSessionButton = null;
        [SerializeField]
        private TransitionInterfaceManager _transitionInterfaceManager = null;
        [SerializeField]
        private PointCloudScalingManager _pointCloudScalingManager = null;

        [Header("SolreliaRE Specific")]
        [SerializeField]
        private InteractionMenuToggle _spectateToggle = null;

        public Action<bool> SpectateValueChanged = null;
        /// <summary>
        /// Raised only after the pointer state has been sent through the multi-user manager. When
        /// no manager exists, subscribers are not told.
        /// </summary>
        public Action<bool> PointerValueChanged = null;

        private Action<bool> SwapMaterialValueChanged = null;
        private Action<bool> AnimationValueChanged = null;
        private Action<bool> MicMuteValueChanged = null;
        private Action SaveLayoutPressed = null;
        private Action AuthoringPressed = null;
        /// <summary>
        /// Assigned by SetVisualisationActions and invoked by OnChooseModelPressed. While it is
        /// null, pressing the button does nothing.
        /// </summary>
        private Action ChooseModelPressed = null;
        private Action LeaveSessionPressed = null;

        /// <summary>
        /// Holds the avatars toggle value captured just before the base reset, so that value
        /// survives ResetRow.
        /// </summary>
        private bool _userAvatarsToggleWasOnBeforeReset = false;

        /// <summary>
        /// Compared against NoInteraction to decide whether transition mode starts switched on. It
        /// is updated at the end of every mode change.
        /// </summary>
        private InteractionMenuMode _previousMenuMode;

        private string _activeActionKey;

        public InteractionMenuToggle SpectateToggle
        {
            get
            {
                return _spectateToggle;
            }
        }

        public InteractionMenuToggle EnableMicToggle
        {
            get
            {
                return _enableMicToggle;
            }
        }

        /// <summary>
        /// Set up the menu and initialise the events.
        /// </summary>
        public override void Initialise()
        {
            if (_hasInitialised == false)
            {
                base.Initialise();

                _enableMicToggle.SetCanIgnoreResetRequests(true);

                // Both child managers are initialised here, inside the guard, so each is
                // initialised once alongside this row.
                _transitionInterfaceManager.Initialise();
                _pointCloudScalingManager.Initialise();

                if (Instance == null)
                {
                    Instance = this;
                }
            }
        }

        public override void ResetRow(bool isIgnorable = false)
        {
            // The value is snapshot before the base reset and written back after it. For example,
            // if avatars were on and the reset turns them off, they end up on again. Assigning
            // isOn on a Unity Toggle raises its onValueChanged when the value actually changes.
            _userAvatarsToggleWasOnBeforeReset = _toggleAvatarsButton.LinkedToggle.isOn;
            base.ResetRow(isIgnorable);

            _toggleAvatarsButton.LinkedToggle.isOn = _userAvatarsToggleWasOnBeforeReset;
        }

        /// <summary>
        /// Localise the interactable actions for visualisation mode.
        /// </summary>
        public void SetVisualisationActions(Action chooseModel)
        {
            ChooseModelPressed = chooseModel;
        }

        public void OnPanelsDisplayValueChanged(bool isOn)
        {
            InteractionMenuManager.Instance.SetPanelsDisplayActiveState(isOn);
        }

        public void OnSectionValueChanged(bool value)
        {
            Debug.LogError("No supporting sectioning logic available via this method");
        }

        public void OnShrinkwrapValueChanged(bool value)
        {
            ApplicationManager.Instance.SetShrinkwrapMode(value);
        }

        public void OnEnableMicToggleValueChanged(bool enableMic)
        {
            if (DissonanceClient.Instance != null)
            {
                // Mute is the inverse of enable: enableMic true gives muted false.
                DissonanceClient.Instance.SetMicrophoneMuted(!enableMic);
            }
            else
            {
                Debug.LogWarning("Mic Mute toggle interacted with but DissonanceClient not available");
            }
        }

        public void OnPointerVisibilityValueChanged(bool isVisible)
        {
            // Without a multi-user manager, nothing is transmitted and PointerValueChanged is not
            // raised.
            if (MultiUserManager.Instance != null)
            {
                MultiUserManager.Instance.TransmitClientPointer(isVisible);

                if (PointerValueChanged != null)
                {
                    PointerValueChanged(isVisible);
                }
            }
        }

        #region GUIDE ACTIONS

        public void OnAuthoringPressed()
        {
            ApplicationManager.Instance.StartAuthoringMode();
        }

        #endregion

        public void OnChooseModelPressed()
        {
            if (ChooseModelPressed != null)
            {
                ChooseModelPressed();
            }
        }

        public void OnLeaveMultiUserSessionPressed()
        {
            if (MultiUserManager.Instance != null)
            {
                MultiUserManager.Instance.ExitSession();
            }
            else
            {
                Debug.LogError($"Leave Session button pressed, but no MultiUserManager available");
            }
        }

        /// <summary>
        /// Update the visibility of the row based on mode.
        /// </summary>
        /// <param name="newMenuMode">The new operating mode for the menu.</param>
        protected override void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            // The order matters: the row is made active, every selectable is disabled, the panels
            // toggle is restored and the pointer is forced off. Only then do the per-mode cases
            // re-enable selectables; MultiUserClient alone restores the pointer from preferences.
            SetRowActiveState(true);
            SetAllSelectablesActiveState(false);
            _panelsToggle.SetSelectableActiveState(true);

            _pointerToggle.SetToggleState(false, false);

            switch (newMenuMode)
            {
                case InteractionMenuMode.SingleUserVisualisation:
                    _chooseModelButton.SetSelectableActiveState(true);
                    // Shrinkwrap is offered only in single-user visualisation, and only when the
                    // application reports it as available.
                    _shrinkwrapToggle.SetSelectableActiveState(ApplicationManager.Instance.ShrinkwrapAvailable);

                    break;
                case InteractionMenuMode.SingleUserExperience:
                    _chooseModelButton.SetSelectableActiveState(true);
                    break;
                case InteractionMenuMode.SingleUserGuides:
                    _chooseModelButton.SetSelectableActiveState(false);
                    break;
                case InteractionMenuMode.MultiUserHost:
                    _chooseModelButton.SetSelectableActiveState(true);
                    _enableMicToggle.SetSelectableActiveState(true);
                    _toggleAvatarsButton.SetSelectableActiveState(true);

                    break;
                case InteractionMenuMode.MultiUserHostLayouts:
                    _enableMicToggle.SetSelectableActiveState(true);
                    _toggleAvatarsButton.SetSelectableActiveState(true);
                    break;
                case InteractionMenuMode.MultiUserClient:
                    _enableMicToggle.SetSelectableActiveState(true);
                    _leaveMultiUserSessionButton.SetSelectableActiveState(true);
                    _pointerToggle.SetSelectableActiveState(true);
                    _toggleAvatarsButton.SetSelectableActiveState(true);
                    _pointerToggle.SetToggleState(PreferenceManager.Instance.ClientPointerEnabled, false);

                    break;
                case InteractionMenuMode.PanoramicImages:
                    _chooseModelButton.SetSelectableActiveState(true);
                    // In panoramic mode the choose model button is enabled, but the whole row is
                    // hidden in kiosk mode.
                    SetRowActiveState(!ApplicationManager.Instance.IsInPanoramicKioskMode);
                    break;
                default:
                    break;
            }

            // When a voice client exists, the mic toggle is interactable only if it reports a
            // microphone. Without a client, the toggle's interactable state is left unchanged.
            if (DissonanceClient.Instance != null)
            {
                _enableMicToggle.SetInteractable(DissonanceClient.Instance.HasMicrophone);
            }

            // Transition mode - start on if this is the first time using this mode
            bool isTransitionModeActive = ApplicationManager.Instance.IsTransitionMode;
            _transitionInterfaceManager.SetAvailableState(isTransitionModeActive);
            // For example, going from NoInteraction to SingleUserVisualisation with transition
            // mode active turns the transition toggle on. Coming from SingleUserExperience leaves
            // that toggle as it was.
            if (_previousMenuMode == InteractionMenuMode.NoInteraction &&
                isTransitionModeActive)
            {
                _transitionInterfaceManager.SetToggleIsOnState(true);
            }

            // _previousMenuMode must be updated only after the NoInteraction comparison above, or
            // that check would always see the new mode.
            base.OnMenuModeChanged(newMenuMode);
            _previousMenuMode = newMenuMode;
        }

        public void ResetMicState()
        {
            // Sets the toggle to the opposite value and then back, so it ends where it started
            // after passing through both states via SetToggleState.
            bool toggleState = _enableMicToggle.LinkedToggle.isOn;
            _enableMicToggle.SetToggleState(!toggleState, false);
            _enableMicToggle.SetToggleState(toggleState, false);
        }

        public void SetMicrophoneEnabledStartState(bool micEnabled)
        {
            _enableMicToggle.SetToggleState(micEnabled, false);
        }

        public void SetPointerState(bool isOn)
        {
            _pointerToggle.SetToggleState(isOn, false);
        }

        public void SetPointCloudScalingAvailability(bool availability)
        {
            _pointCloudScalingManager.SetAvailableState(availability);
        }

        public void EstablishActionGroupLinking(string activeActionKey)
        {
            _activeActionKey = activeActionKey;

            // Only the pointer toggle from this row joins the shared group.
            _pointerToggle.SetInteractionToggleGroupKey(_activeActionKey);

            InteractionMenuManager.Instance.AddToInteractionToggleGroup(_activeActionKey, _pointerToggle);
        }

        public void DisbandActionGroupLinking(string activeActionKey)
        {
            // Removal uses the caller's key rather than the stored _activeActionKey.
            InteractionMenuManager.Instance.RemoveFromInteractionToggleGroup(activeActionKey, _pointerToggle);
        }
    }
}
