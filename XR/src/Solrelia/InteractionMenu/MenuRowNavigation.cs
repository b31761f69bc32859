/*
 * Runs the navigation row, which is visible only in single-user visualisation, single-user
 * experience and multi-user host modes. Its button and toggle handlers forward to delegates
 * supplied through SetActions, so they do nothing until that call is made. Entering one of those
 * modes creates a shared interaction toggle group under _activeActionKey and links in the measure
 * and miscellaneous rows, the swap materials view, the metadata panel and, when it exists, the
 * comments panel. Leaving those modes disbands the group, and _toggleGroupEstablished stops either
 * step from repeating. Spectating disables the follow toggle.
 */
using System.Collections.Generic;
using UnityEngine;
using Solrelia.ModelManipulation;
using XR.External;
using Toggle = UnityEngine.UI.Toggle;
using XR.MetaData;

namespace Solrelia.InteractionMenu
{
    public class MenuRowNavigation : InteractionMenuRow
    {
        /// <summary>
        /// Singleton instance of this InteractionMenuRow that allows global access via MenuRowNavigation.Instance
        /// </summary>
        public static MenuRowNavigation Instance { get; private set; }

        /// <summary>
        /// A GameObject expected to carry an InteractionMenuToggle. It is optional: every method
        /// that uses it returns or skips when it is null, and its visibility follows the
        /// ShowManipulationBox preference.
        /// </summary>
        [SerializeField]
        private GameObject _manipulationBoxToggle = null;
        [SerializeField]
        private List<InteractionMenuToggle> _activeActionToggles;

        /// <summary>
        /// Set in the inspector and used as the group key for this row and every row linked in
        /// SetToggleGroup.
        /// </summary>
        [Header("Active Action Group")]
        [SerializeField]
        private string _activeActionKey = string.Empty;

        [Header("SolreliaRE Specific")]
        [SerializeField]
        private InteractionMenuToggle _followToggle = null;

        private System.Action _resetScalePressed;
        private System.Action<bool> _zoomValueChanged;
        private System.Action<bool> _revolveValueChanged;
        private System.Action<bool> _rotatePressed;
        private System.Action<bool> _followPressed;
        private System.Action _resetOrientation;

        /// <summary>
        /// Records whether the group currently exists, so repeated mode changes neither add it
        /// twice nor remove it twice.
        /// </summary>
        private bool _toggleGroupEstablished = false;

        /// <summary>
        /// Set up the menu and initialise the events.
        /// </summary>
        public override void Initialise()
        {
            if (_hasInitialised == false)
            {
                base.Initialise();

                if (Instance == null)
                {
                    Instance = this;
                }

                // The subscription sits inside the initialise guard, so it is added only once per
                // row.
                InteractionMenuManager.Instance.SpectatingStateChanged += OnSpectatingStateChanged;
            }
        }

        /// <summary>
        /// Localise all the interactable actions.
        /// </summary>
        public void SetActions(System.Action resetScale, System.Action<bool> zoom, System.Action<bool> revolve, System.Action<bool> rotate, System.Action<bool> follow, System.Action resetOrientation)
        {
            // Each call replaces all six delegates. Any of them may be null, and the matching
            // handler then skips the call.
            _resetScalePressed = resetScale;
            _zoomValueChanged = zoom;
            _revolveValueChanged = revolve;
            _rotatePressed = rotate;
            _followPressed = follow;
            _resetOrientation = resetOrientation;
        }

        /// <summary>
        /// Set of OnValueChanged listeners.
        /// </summary>
        public void OnResetScalePressed()
        {
            if (_resetScalePressed != null)
            {
                _resetScalePressed();
            }
        }

        public void OnZoomValueChanged(bool value)
        {
            if (_zoomValueChanged != null)
            {
                _zoomValueChanged(value);
            }
        }

        public void OnRevolveValueChanged(bool value)
        {
            if (_revolveValueChanged != null)
            {
                _revolveValueChanged(value);
            }
        }

        public void OnRotateValueChanged(bool value)
        {
            if (_rotatePressed != null)
            {
                _rotatePressed(value);
            }
        }

        public void OnFollowValueChanged(bool value)
        {
            if (_followPressed != null)
            {
                _followPressed(value);
            }
        }

        public void OnManipulationBoxValueChange(bool value)
        {
            // The manipulation box bypasses the SetActions delegates and calls the manipulation
            // manager directly, passing false as the second argument.
            ManipulationManager.Instance.ToggleManipulationVisibility(value, false);
        }

        /// <summary>
        /// Localise the Set of OnPressed listeners.
        /// </summary>
        
        public void OnResetOrientationPressed()
        {
            if (_resetOrientation != null)
            {
                _resetOrientation();
            }
        }

        public void DisableManipulationBoxToggle()
        {
            // Does nothing when no manipulation box toggle is assigned.
            // EnableManipulationBoxToggle follows the same rule.
            if (_manipulationBoxToggle == null)
            {
                return;
            }

            InteractionMenuToggle toggle = _manipulationBoxToggle.GetComponent<InteractionMenuToggle>();

            // The toggle is turned off, and the quick action reset, only if it was on. It is then
            // locked in either case.
            if (toggle.LinkedToggle.isOn)
            {
                toggle.LinkedToggle.isOn = false;
                ResetQuickAction();
            }

            toggle.SetInteractable(false);
        }

        public void EnableManipulationBoxToggle()
        {
            if (_manipulationBoxToggle == null)
            {
                return;
            }

            InteractionMenuToggle toggle = _manipulationBoxToggle.GetComponent<InteractionMenuToggle>();
            toggle.SetInteractable(true);
        }

        /// <summary>
        /// Update the visibility of the row based on mode.
        /// </summary>
        /// <param name="newMenuMode">The new operating mode for the menu.</param>
        protected override void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            // The row is hidden first, while the manipulation box visibility is taken from
            // preferences in every mode.
            SetRowActiveState(false);

            if (_manipulationBoxToggle != null)
            {
                _manipulationBoxToggle.SetActive(PreferenceManager.Instance.ShowManipulationBox);
            }

            switch (newMenuMode)
            {
                case InteractionMenuMode.SingleUserVisualisation:
                case InteractionMenuMode.SingleUserExperience:
                case InteractionMenuMode.MultiUserHost:
                    // For example, SingleUserVisualisation shows the row and creates the group,
                    // while SingleUserLayouts falls to default and disbands the group if it
                    // exists.
                    SetRowActiveState(true);
                    SetToggleGroup(true);
                    break;
                default:
                    SetToggleGroup(false);
                    break;
            }
        }

        /// <summary>
        /// Only explode makes this row non-interactable; the alignment row does not affect it,
        /// unlike the measure row.
        /// </summary>
        protected override void OnExclusiveMenuRowStateChanged(ExclusiveMenuRowType exclusiveRowType, bool state)
        {
            switch (exclusiveRowType)
            {
                case ExclusiveMenuRowType.Explode:
                    SetRowInteractableState(!state);
                    break;
                default:
                    break;
            }
        }

        private void SetToggleGroup(bool state)
        {
            // Four cases: established and false disbands; established and true does nothing; not
            // established and true establishes; not established and false does nothing.
            if (_toggleGroupEstablished)
            {
                // Each linked owner drops its toggles before the whole group is removed. Every
                // Instance except the comments panel must exist at this point, because only that
                // one is null-checked.
                if (state == false)
                {
                    // Remove navigation toggle group
                    MenuRowMeasure.Instance.DisbandActionGroupLinking(_activeActionKey);
                    MenuRowMiscellaneous.Instance.DisbandActionGroupLinking(_activeActionKey);
                    CT_Swap.SwapMaterialsViewModel.Instance.DisbandActionGroupLinking(_activeActionKey);
                    MetaDataPanelViewModel.Instance.DisbandActionGroupLinking(_activeActionKey);

                    if (Comments.CommentsPanel.Instance != null)
                    {
                        Comments.CommentsPanel.Instance.DisbandActionGroupLinking(_activeActionKey);
                    }

                    InteractionMenuManager.Instance.RemoveInteractionToggleGroup(_activeActionKey);

                    _toggleGroupEstablished = false;
                }
            }
            else
            {
                if (state)
                {
                    // This row's toggles are tagged and registered first, then the other rows link
                    // under the same key. The flag is set only after all of them are linked.
                    foreach (var toggle in _activeActionToggles)
                    {
                        toggle.SetInteractionToggleGroupKey(_activeActionKey);
                    }

                    InteractionMenuManager.Instance.AddToInteractionToggleGroup(_activeActionKey, _activeActionToggles);

                    MenuRowMeasure.Instance.EstablishActionGroupLinking(_activeActionKey);
                    MenuRowMiscellaneous.Instance.EstablishActionGroupLinking(_activeActionKey);
                    CT_Swap.SwapMaterialsViewModel.Instance.EstablishActionGroupLinking(_activeActionKey);
                    MetaDataPanelViewModel.Instance.EstablishActionGroupLinking(_activeActionKey);

                    if (Comments.CommentsPanel.Instance != null)
                    {
                        Comments.CommentsPanel.Instance.EstablishActionGroupLinking(_activeActionKey);
                    }

                    _toggleGroupEstablished = true;
                }
            }

        }

        public void OnSpectatingStateChanged(bool isSpectating)
        {
            // Follow cannot be used while spectating and is switched off if it was on. The single
            // & on two bools gives the same result as && here.
            _followToggle.SetInteractable(!isSpectating);

            if (_followToggle.LinkedToggle.isOn & isSpectating)
            {
                _followToggle.SetToggleState(false, false);
            }
        }
    }
}
