/*
 * Top-level swap component panel that switches between an overview with mode buttons and
 * sub-panels for linking, swapping and configurations. It passes the selected component to the
 * linking or swapping panel when one of them is open. Initialise must run first: it publishes the
 * static Instance, hooks InteractionMenuManager events and stores the SwapComponentManager used
 * for selection mode. _currentMenuMode and _componentSelected are read by ChangeSwapComponentMode
 * when a mode is entered, so a component chosen in overview appears once linking or swapping
 * opens. Host status decides whether the selection toggle is offered or the passive-user blocking
 * panel covers the panel.
 */
using TMPro;
using UnityEngine;
using XR.External;

namespace Solrelia.SwapComponent
{
    public class SwapComponentPanel : BasePanelBehaviour
    {
        /// <summary>
        /// Only Initialise sets this, and only when the feature is enabled, so it stays null if
        /// Initialise has only run with the feature disabled.
        /// </summary>
        public static SwapComponentPanel Instance { get; private set; }

        /// <summary>
        /// Which view is showing; ChangeSwapComponentMode is the only place the current mode
        /// changes.
        /// </summary>
        private enum CurrentMenuMode
        {
            Overview = 0,
            Linking = 1,
            Swapping = 2,
            Configuration = 3
        }

        [SerializeField] private InteractionMenu.InteractionMenuToggle _interactionMenuToggle = null;
        [SerializeField] private UnityEngine.UI.Toggle _selectionModeToggle = null;

        [Header("Overview Panel Content")]
        [SerializeField] private GameObject _backButton = null;
        [SerializeField] private TextMeshProUGUI _selectedPartText = null;
        [SerializeField] private GameObject _modeButtons = null;

        [Header("Swap Component Panels")]
        [SerializeField] private SwapComponentLinkingPanel _swapComponentLinkingPanel = null;
        [SerializeField] private SwapComponentContentPanel _swapComponentContentPanel = null;
        [SerializeField] private SwapComponentConfigurationPanel _swapComponentConfigurationPanel = null;

        [Header("Blocking Panels")]
        [SerializeField] private GameObject _passiveUserBlockingPanel = null;
        [SerializeField] private GameObject _interactionModeBlockingPanel = null;

        private SwapComponentManager _swapComponentManager = null;
        private bool _hasInitialised = false;
        /// <summary>
        /// Stored by EstablishActionGroupLinking; DisbandActionGroupLinking removes using the key
        /// it is passed, not this field.
        /// </summary>
        private string _activeActionKey = string.Empty;

        private Tallafen.ProductionLayout.ComponentInstance _currentComponentInstance = null;
        /// <summary>
        /// Kept even while no sub-panel is open, so entering linking or swapping later can replay
        /// the selection.
        /// </summary>
        private bool _componentSelected = false;
        private CurrentMenuMode _currentMenuMode = CurrentMenuMode.Overview;

        public void Initialise(SwapComponentManager swapComponentManager, bool swapComponentEnabled)
        {
            // Prevents a second run. A disabled call returns before _hasInitialised is set, so a
            // later call with the feature enabled still initialises.
            if (_hasInitialised == false)
            {
                if (swapComponentEnabled == false)
                {
                    this.gameObject.SetActive(false);
                    return;
                }

                Instance = this;

                base.InitialisePanel();

                _swapComponentManager = swapComponentManager;

                InteractionMenuManager.Instance.MenuModeChanged += OnMenuModeChanged;
                // Applies the current menu mode at once, since the event only covers later
                // changes.
                OnMenuModeChanged(InteractionMenuManager.Instance.InteractionMenuMode);

                _hasInitialised = true;

                SetPanelIsShowing(false);
            }
        }

        public void SetSelectionToggleState(bool state)
        {
            _selectionModeToggle.isOn = state;
        }

        public void SetSelectionMode(bool isOn)
        {
            // Selection mode itself is held by the manager; this only forwards the toggle's value.
            _swapComponentManager.SetSelectionMode(isOn);
        }

        public void EstablishActionGroupLinking(string activeActionKey)
        {
            _activeActionKey = activeActionKey;
            _interactionMenuToggle.SetInteractionToggleGroupKey(_activeActionKey);
            InteractionMenuManager.Instance.AddToInteractionToggleGroup(_activeActionKey, _interactionMenuToggle);
        }

        public void DisbandActionGroupLinking(string activeActionKey)
        {
            InteractionMenuManager.Instance.RemoveFromInteractionToggleGroup(activeActionKey, _interactionMenuToggle);
        }

        public void OverviewMenu()
        {
            ChangeSwapComponentMode(CurrentMenuMode.Overview);
        }

        public void LinkingMenu()
        {
            ChangeSwapComponentMode(CurrentMenuMode.Linking);
        }

        public void SwappingMenu()
        {
            ChangeSwapComponentMode(CurrentMenuMode.Swapping);
        }

        public void ConfigurationsMenu()
        {
            ChangeSwapComponentMode(CurrentMenuMode.Configuration);
        }

        public void SetSelectedComponentInstance(Tallafen.ProductionLayout.ComponentInstance componentInstance, bool componentSelected)
        {
            _currentComponentInstance = componentInstance;

            if (_currentComponentInstance != null)
            {
                _selectedPartText.text = _currentComponentInstance.name;
            }
            else
            {
                _selectedPartText.text = "";
            }

            _componentSelected = componentSelected;

            // Selecting a component turns off the selection toggle and refreshes the open
            // sub-panel. In overview or configuration nothing is forwarded until that mode is
            // entered.
            if (_componentSelected)
            {
                SetSelectionToggleState(false);
                switch (_currentMenuMode)
                {
                    case CurrentMenuMode.Linking:
                        _swapComponentLinkingPanel.SetSelectedComponentInstance(_currentComponentInstance, componentSelected);
                        break;
                    case CurrentMenuMode.Swapping:
                        _swapComponentContentPanel.SetSelectedComponentInstance(_currentComponentInstance, componentSelected);
                        break;
                    default:
                        break;
                }
            }
        }

        public void SetPanelHostDisplayState(bool isHost)
        {
            // Switching to overview must come first. Leaving configuration shows the selection
            // toggle again, and the next line must be the one that sets its visibility.
            if (!isHost)
            {
                OverviewMenu();
            }

            _selectionModeToggle.gameObject.SetActive(isHost);
            _passiveUserBlockingPanel.SetActive(!isHost);
        }

        public void ClearPanels()
        {
            _swapComponentLinkingPanel.ClearPanel();
            _swapComponentContentPanel.ClearPanel();
        }

        public void SetInteractionModeBlockingPanelState(bool blockingState)
        {
            if (_interactionModeBlockingPanel != null)
            {
                _interactionModeBlockingPanel.SetActive(blockingState);
            }

            // Turning blocking on also switches the selection toggle off.
            if (blockingState)
            {
                SetSelectionToggleState(false);
            }
        }

        private void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            // Every menu mode makes the panel available.
            bool isAvailable = true;
            SetPanelIsAvailable(isAvailable);
        }

        private void ChangeSwapComponentMode(CurrentMenuMode newMenuMode)
        {
            // The first switch tears down the mode being left and the second builds the new one.
            // Calling with the current mode rebuilds it, which refreshes the sub-panel from the
            // stored selection.
            switch (_currentMenuMode)
            {
                case CurrentMenuMode.Overview:
                    _modeButtons.SetActive(false);
                    break;
                case CurrentMenuMode.Linking:
                    _backButton.SetActive(false);
                    _swapComponentLinkingPanel.gameObject.SetActive(false);
                    break;
                case CurrentMenuMode.Swapping:
                    _backButton.SetActive(false);
                    _swapComponentContentPanel.gameObject.SetActive(false);
                    break;
                case CurrentMenuMode.Configuration:
                    // Configuration hid the selection toggle on entry, so leaving it shows the
                    // toggle again.
                    _selectionModeToggle.gameObject.SetActive(true);
                    _backButton.SetActive(false);
                    _swapComponentConfigurationPanel.gameObject.SetActive(false);
                    break;
                default:
                    break;
            }

            _currentMenuMode = newMenuMode;

            switch (_currentMenuMode)
            {
                case CurrentMenuMode.Overview:
                    _modeButtons.SetActive(true);
                    break;
                case CurrentMenuMode.Linking:
                    _backButton.SetActive(true);
                    _swapComponentLinkingPanel.gameObject.SetActive(true);
                    // Replays a selection made while another mode was open; without one, the
                    // sub-panel is cleared to its no-component state.
                    if (_componentSelected)
                    {
                        _swapComponentLinkingPanel.SetSelectedComponentInstance(_currentComponentInstance, true);
                    }
                    else
                    {
                        _swapComponentLinkingPanel.ClearPanel();
                    }
                    break;
                case CurrentMenuMode.Swapping:
                    _backButton.SetActive(true);
                    _swapComponentContentPanel.gameObject.SetActive(true);
                    if (_componentSelected)
                    {
                        _swapComponentContentPanel.SetSelectedComponentInstance(_currentComponentInstance, true);
                    }
                    else
                    {
                        _swapComponentContentPanel.ClearPanel();
                    }
                    break;
                case CurrentMenuMode.Configuration:
                    // The toggle is switched off before it is hidden, so it cannot stay on out of
                    // reach while configuration is open.
                    _selectionModeToggle.isOn = false;
                    _selectionModeToggle.gameObject.SetActive(false);
                    _backButton.SetActive(true);
                    _swapComponentConfigurationPanel.gameObject.SetActive(true);
                    break;
                default:
                    break;
            }
        }
    }
}
