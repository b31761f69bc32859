using Tallafen.ProductionLayout;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;

namespace Solrelia.InteractionMenu
{
    /// <summary>
    /// Menu row for saving layouts, the tabletop view, dynamic walls and 360 image capture in the
    /// layout modes.
    /// </summary>
    public class MenuRowLayoutManage : InteractionMenuRow
    {
        /// <summary>
        /// Singleton instance of this InteractionMenuRow that allows global access via MenuRowLayoutManage.Instance
        /// </summary>
        public static MenuRowLayoutManage Instance { get; private set; }

        [Header("Miscellaneous Selectables")]
        [SerializeField]
        private InteractionMenuToggle _tabletopViewToggle = null;
        [SerializeField]
        private InteractionMenuButton _layoutSaveOverwriteButton = null;
        [SerializeField]
        private InteractionMenuButton _layoutSaveAsNewButton = null;

        [Header("Dynamic Walls Selectables")]
        [SerializeField]
        private InteractionMenuToggle _dynamicWallsDrawingModeToggle = null;
        [SerializeField]
        private InteractionMenuButton _dynamicWallsVisibilityButton = null;
        [SerializeField]
        private GameObject _dynamicWallsSlider = null;

        [Header("Panoramic Capture Elements")]
        [SerializeField]
        private InteractionMenuButton _capture360ImageButton;
        [SerializeField]
        private PanoramicCapture _panoramicCapture;

        private bool _dynamicWallsPreferenceEnabled = false;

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

                // The preference is read once at initialisation, so a later change only takes
                // effect after a restart of this row.
                _dynamicWallsPreferenceEnabled = PreferenceManager.Instance.EnableDynamicWalls;
            }
        }

        /// <summary>
        /// Sets the state of the assocaited save buttons based on the availability of an authored 
        /// production layout from the Web Client
        /// </summary>
        /// <param name="isAvailable">Whether saving is/should be available or not</param>
        public void SetSaveState(bool isAvailable)
        {
            _layoutSaveOverwriteButton.SetSelectableActiveState(isAvailable);
            _layoutSaveAsNewButton.SetSelectableActiveState(isAvailable);
        }

        /// <summary>
        /// Set the state of the Tabletop View toggle UI element to be on or off.
        /// </summary>
        /// <param name="isOn">Whether the toggle should be on.</param>
        public void SetTabletopViewToggle(bool isOn)
        {
            // Only writes when the value differs, and passes false so no change event fires back
            // into the tabletop logic.
            if (isOn != _tabletopViewToggle.LinkedToggle.isOn)
            {
                _tabletopViewToggle.SetToggleState(isOn, false);
            }
        }

        /// <summary>
        /// Set whether the Tabletop View toggle UI element can be interacted with by the user or not.
        /// </summary>
        /// <param name="isInteractable">Whether the toggle should be interactable.</param>
        public void SetTabletopViewToggleInteractable(bool isInteractable)
        {
            _tabletopViewToggle.SetInteractable(isInteractable);
        }

        /// <summary>
        /// Executes the 360 image Capture functionality when the corresponding button is pressed
        /// </summary>
        public void OnCapture360ImageButtonPressed()
        {
            _panoramicCapture.Capture360Image();
        }

        private void SetRowVisibility(bool visibility)
        {
            this.gameObject.SetActive(visibility);
        }

        protected override void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            // Start with everything hidden; only the layout modes turn the row and its selectables
            // back on.
            SetAllSelectablesActiveState(false);
            SetRowVisibility(false);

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
                    SetAllSelectablesActiveState(true);
                    SetRowVisibility(true);
                    break;
                default:
                    break;
            }

            // These checks run after the switch so they override it: without sign-in, saving and
            // capture stay off whatever the mode.
            if (WebClientManager.Instance.IsSignedIn == false)
            {
                _layoutSaveOverwriteButton.SetSelectableActiveState(false);
                _layoutSaveAsNewButton.SetSelectableActiveState(false);
                _capture360ImageButton.SetSelectableActiveState(false);
            }
            else
            {
                // When signed in, capture is shown only if the licence allows panoramic features.
                _capture360ImageButton.SetSelectableActiveState(
                    BaseLicensingManager.Instance.PanoramicFunctionalityAvailability);
            }

            // Disable the save state if a user is already authoring (only one person can author at a time)
            if (ProductionLayoutManager.Instance != null && ProductionLayoutManager.Instance.IsAuthoring)
            {
                _layoutSaveOverwriteButton.SetSelectableActiveState(false);
                _layoutSaveAsNewButton.SetSelectableActiveState(false);
            }

            // Dynamic wall controls follow the cached preference in every mode, including those
            // where the row itself is hidden.
            _dynamicWallsDrawingModeToggle.SetSelectableActiveState(_dynamicWallsPreferenceEnabled);
            _dynamicWallsVisibilityButton.SetSelectableActiveState(_dynamicWallsPreferenceEnabled);
            _dynamicWallsSlider.SetActive(_dynamicWallsPreferenceEnabled);
        }

        protected override void OnMenuOverrideStateChanged(InteractionMenuOverrideState newMenuOverrideState)
        {
            switch (newMenuOverrideState)
            {
                case InteractionMenuOverrideState.None:
                    ClearRowOverride();
                    break;
                case InteractionMenuOverrideState.LayoutSaveOverwriteOverride:
                case InteractionMenuOverrideState.LayoutSaveCreateNewOverride:
                    // Only the row's GameObject is hidden here; the None case relies on
                    // ClearRowOverride to restore it.
                    SetRowVisibility(false);
                    break;
                default:
                    break;
            }
        }
    }
}
