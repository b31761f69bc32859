using Tallafen.ProductionLayout;
using Solrelia.ModelManipulation;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;

namespace Solrelia.InteractionMenu
{
    /// <summary>
    /// Menu row for moving layout components: grab, manipulation box, ungroup and incremental move.
    /// </summary>
    public class MenuRowLayoutManipulate : InteractionMenuRow
    {
        /// <summary>
        /// Singleton instance of this InteractionMenuRow that allows global access via MenuRowLayoutManipulate.Instance
        /// </summary>
        public static MenuRowLayoutManipulate Instance { get; private set; }

        [Header("Layout-Manipulate Specific Fields")]
        [SerializeField]
        private InteractionMenuToggle _grabModeToggle = null;
        [SerializeField]
        private InteractionMenuToggle _manipulationBoxToggle = null;
        [SerializeField]
        private InteractionMenuToggle _ungroupModeToggle = null;
        [SerializeField]
        private InteractionMenuToggle _incrementalMoveToggle = null;
        [SerializeField]
        private IncrementalOptionsViewModel _incrementalOptionsVM = null;

        [Header("Manipulation Box Mode Toggles")]
        [SerializeField]
        private Toggle _componentManipulationToggle = null;
        [SerializeField]
        private Toggle _rootManipulationToggle = null;

        private bool _ungroupModeToggleAvailable = false;

        /// <summary>
        /// Step size taken from the incremental options view model for incremental moves.
        /// </summary>
        public float IncrementalMoveValue
        {
            get
            {
                return _incrementalOptionsVM.IncrementValue;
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

                if (Instance == null)
                {
                    Instance = this;
                }

                // Ungroup starts unavailable until something calls
                // SetUngroupModeToggleActiveState(true).
                SetUngroupModeToggleActiveState(false);
            }
        }

        protected override void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            SetRowActiveState(false);
            // Set before the switch so the box toggle follows the preference even when the row is
            // hidden.
            _manipulationBoxToggle.SetSelectableActiveState(PreferenceManager.Instance.ShowManipulationBox);

            switch (newMenuMode)
            {
                case InteractionMenuMode.SingleUserVisualisation:
                case InteractionMenuMode.SingleUserExperience:
                case InteractionMenuMode.SingleUserGuides:
                case InteractionMenuMode.MultiUserClient:
                case InteractionMenuMode.PanoramicImages:
                    break;
                case InteractionMenuMode.SingleUserLayouts:
                case InteractionMenuMode.MultiUserHostLayouts:
                    SetRowActiveState(true);
                    break;
                default:
                    break;
            }
        }

        protected override void OnExclusiveMenuRowStateChanged(ExclusiveMenuRowType exclusiveRowType, bool state)
        {
            if (exclusiveRowType == ExclusiveMenuRowType.Alignment)
            {
                // While alignment is active the row stays visible but cannot be used.
                SetRowInteractableState(!state);
            }
        }

        protected override void OnMenuOverrideStateChanged(InteractionMenuOverrideState newMenuOverrideState)
        {
            // Clear every selectable first so each override state only shows what it enables.
            SetAllSelectablesActiveState(false);

            switch (newMenuOverrideState)
            {
                case InteractionMenuOverrideState.None:
                    SetRowActiveState(true);
                    SetAllSelectablesActiveState(true);
                    // Restores the ungroup toggle to its remembered availability, since enabling
                    // all selectables would otherwise show it unconditionally.
                    SetUngroupModeToggleActiveState(_ungroupModeToggleAvailable);
                    _manipulationBoxToggle.SetSelectableActiveState(PreferenceManager.Instance.ShowManipulationBox);

                    ClearRowOverride();
                    break;
                case InteractionMenuOverrideState.LayoutComponentManipulationAnalysis:
                    SetRowActiveState(true);
                    // In component analysis only grab and, if preferred, the manipulation box are
                    // shown.
                    ResetQuickAction();
                    _grabModeToggle.SetSelectableActiveState(true);
                    _manipulationBoxToggle.SetSelectableActiveState(
                        PreferenceManager.Instance.ShowManipulationBox);
                    break;
                case InteractionMenuOverrideState.ComponentAnimationSetup:
                    SetRowActiveState(false);
                    break;
                default:
                    break;
            }
        }

        public void SetIncrementalMoveToggleState(bool isOn)
        {
            // False keeps the change from firing the toggle's listeners.
            _incrementalMoveToggle.SetToggleState(isOn, false);
        }

        /// <summary>
        /// Set the state of the grab mode toggle UI element to be on or off.
        /// </summary>
        /// <param name="isOn">Whether the toggle should be on.</param>
        public void SetGrabModeToggleState(bool isOn)
        {
            _grabModeToggle.SetToggleState(isOn, false);
        }

        /// <summary>
        /// Set the state of the manipulation box toggle UI element to be on or off.
        /// </summary>
        /// <param name="isOn">Whether the toggle should be on.</param>
        public void SetManipBoxToggleState(bool isOn)
        {
            _manipulationBoxToggle.SetToggleState(isOn, false);
        }

        /// <summary>
        /// Set whether or not the ungroup mode toggle UI element is available or no
        /// </summary>
        /// <param name="isActive"></param>
        public void SetUngroupModeToggleActiveState(bool isActive)
        {
            // The flag is remembered so a later override reset can restore it.
            _ungroupModeToggleAvailable = isActive;
            _ungroupModeToggle.SetSelectableActiveState(isActive);
        }

        /// <summary>
        /// Sets the state of the toggles so the manipualtion box manipulates at the component level
        /// </summary>
        public void SetComponentManipulationModeToggleActive()
        {
            // Both toggles are set explicitly so exactly one mode is on.
            _componentManipulationToggle.isOn = true;
            _rootManipulationToggle.isOn = false;
        }

        /// <summary>
        /// Sets the state of the toggles so the manipualtion box manipulates at the root level
        /// </summary>
        public void SetRootManipulationModeToggleActive()
        {
            _rootManipulationToggle.isOn = true;
            _componentManipulationToggle.isOn = false;
        }

        #region OVERRIDE FUNCTIONS
        protected override void OnShowMenuRow()
        {
            // Refreshes the incremental options each time the row is shown.
            _incrementalOptionsVM.Refresh();
        }
        #endregion
    }
}
