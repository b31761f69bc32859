using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using XR.General;

namespace Solrelia.Waypoints
{
    /// <summary>
    /// Shows the waypoint list in either a selection state or an edit state. Rows are pooled and
    /// reused by index, with their content driven by the manager.
    /// </summary>
    public class WaypointsPanel : BasePanelBehaviour
    {
        #region Inspector Assigned

        [Header("Waypoint Selection")]
        [SerializeField] private TextMeshProUGUI _titleBarText = null;

        [SerializeField] private GameObject _waypointSelectionPanel = null;
        [SerializeField] private Transform _rowParent = null;
        [SerializeField] private Scrollbar _verticalScrollbar = null;
        [SerializeField] private WaypointIdentifierRow _waypointIdentifierRowPrefab = null;
        [SerializeField] private GameObject _noWaypointsIndicator = null;
        [SerializeField] private GameObject _addButtonsContainer = null;

        [Header("Waypoint Visibility")]
        [SerializeField] private Button _waypointVisibilityButton = null;
        [SerializeField] private TextMeshProUGUI _waypointVisibilityButtonLabel = null;
        [SerializeField] private Image _waypointVisibilityButtonImage = null;
        [SerializeField] private Sprite _waypointVisibilityHideIcon = null;
        [SerializeField] private Sprite _waypointVisibilityShowIcon = null;

        [Header("Waypoint Editing")]
        [SerializeField] private WaypointEditPanel _waypointEditPanel = null;
        [SerializeField] private ButtonBehaviour _saveButton = null;
        [SerializeField] private ButtonBehaviour _resetButton = null;

        [Header("Overlay Panels")]
        [SerializeField] private ProgressPanelViewModel _progressVM = null;
        [SerializeField] private ErrorPanelViewModel _errorVM = null;

        [Header("Blocking Panel")]
        [SerializeField] private float _savedMessageDisplayTime = 1.25f;
        [SerializeField] private CanvasGroup _mainUICanvasGroup = null;
        [SerializeField] private GameObject _blockingPanel = null;
        [SerializeField] private TextMeshProUGUI _blockingPanelMessageText = null;
        #endregion

        #region Properties
        /// <summary>
        /// Setting this always refreshes the Save and Reset buttons, so assign it through the
        /// property rather than the field.
        /// </summary>
        public bool HasUnsavedChanges
        {
            get => _hasUnsavedChanges;
            set
            {
                _hasUnsavedChanges = value;
                UpdateManagementButtons();
            }
        }

        public ProgressPanelViewModel ProgressVM => _progressVM;

        public ErrorPanelViewModel ErrorVM => _errorVM;
        #endregion

        #region Private vars
        private WaypointsManager _waypointsManager = null;
        private bool _hasInitialised = false;
        private bool _hasUnsavedChanges = false;
        private Coroutine _showMessageCoroutine = null;

        private List<WaypointIdentifierRow> _spawnedWaypointIdentifierRows = new List<WaypointIdentifierRow>();
        private InterfaceState _currentInterfaceState = InterfaceState.Selection;

        private enum InterfaceState
        {
            Selection,
            Edit
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Called by the WaypointsManager to ensure that this 
        /// panel has the correct number of child rows to represent
        /// each available Waypoint. Also responsible for keeping
        /// track of and updating the 'No Waypoints' indicator if required
        /// </summary>
        public void EnsureCorrectWaypointIdentifierRows(List<Waypoint> waypoints)
        {
            // The manager can call this before this panel's Awake. Initialise does nothing once
            // done, and stays pending while WaypointsManager.Instance is null.
            Initialise();

            int waypointIndex = 0;
            foreach (Waypoint waypoint in waypoints)
            {
                // Rows are only ever added, never destroyed. The row for index n is created the
                // first time more than n waypoints are shown.
                if (waypointIndex >= _spawnedWaypointIdentifierRows.Count)
                {
                    WaypointIdentifierRow newIdentifierRow = Instantiate(_waypointIdentifierRowPrefab, _rowParent);
                    _spawnedWaypointIdentifierRows.Add(newIdentifierRow);
                }

                // After showing 5 waypoints and then 3, rows 0 to 2 are relinked, and rows 3 and 4
                // are deactivated below but kept for reuse.
                _spawnedWaypointIdentifierRows[waypointIndex].SetLinkedDefinition(waypoint);
                _spawnedWaypointIdentifierRows[waypointIndex].SetAuthoringModeState(_waypointsManager.CanEdit);
                _spawnedWaypointIdentifierRows[waypointIndex].gameObject.SetActive(true);

                waypointIndex++;
            }

            // Disable any unused rows
            for (int i = waypointIndex; i < _spawnedWaypointIdentifierRows.Count; i++)
            {
                Debug.LogWarning("Disabling waypoint indicator that is not needed");
                _spawnedWaypointIdentifierRows[i].gameObject.SetActive(false);
            }

            // The visibility toggle is offered only when there is at least one waypoint.
            _waypointVisibilityButton.gameObject.SetActive(waypoints.Count > 0);
            _noWaypointsIndicator.SetActive(waypoints.Count < 1);
            // The indicator and then the add buttons are moved to the end, so newly created rows
            // never sit below the add buttons, and the add buttons stay the last child.
            _noWaypointsIndicator.transform.SetAsLastSibling();
            _addButtonsContainer.transform.SetAsLastSibling();
            _addButtonsContainer.SetActive(_waypointsManager.CanEdit);
        }

        /// <summary>
        /// Switches MODEL Model's view into 'Edit' mode for the given waypoint definition
        /// </summary>
        /// <param name="waypointToEdit"></param>
        public void EditWaypoint(Waypoint waypointToEdit)
        {
            // Makes sure the manager reference and the edit panel link exist before the edit panel
            // is used.
            Initialise();
            SetInterfaceState(InterfaceState.Edit);
            _waypointEditPanel.EditWaypoint(waypointToEdit);
        }

        /// <summary>
        /// Called from the edit panel to navigate back to the main selection list
        /// </summary>
        public void ExitWaypointEdit()
        {
            SetInterfaceState(InterfaceState.Selection);
        }

        /// <summary>
        /// Called by the 'Save' button to save the Waypoints experience
        /// </summary>
        public void OnWaypointsSaveButtonPressed()
        {
            _waypointsManager.SaveWaypointsExperience(() =>
            {
                ShowMessage("Waypoints Saved");
            });
        }

        /// <summary>
        /// Called by the 'Reset' button to revert waypoints experience 
        /// back to the last save state
        /// </summary>
        public void OnWaypointsResetButtonPressed()
        {
            _waypointsManager.ResetWaypointsExperience(() =>
            {
                ShowMessage("Waypoints Reset");
            });
        }

        /// <summary>
        /// Called by the 'Hide/Show Waypoints' button to set the visibility state
        /// of the individual visible in-world waypoint indicators
        /// </summary>
        public void OnWaypointsVisibilityButtonPressed()
        {
            _waypointsManager.SetWaypointsVisibility(!_waypointsManager.WaypointsVisible);
            UpdateVisibilityButtonState();
        }

        /// <summary>
        /// Called by the 'New View' button to create a new waypoint in the list with
        /// the required ViewPosition type
        /// </summary>
        public void OnAddNewWaypointViewButtonPressed()
        {
            _waypointsManager.AddNewWaypoint(WaypointType.ViewPosition);
            // The manager has already rebuilt the rows by the time this scroll is scheduled.
            StartCoroutine(ScrollToBottomAfterDelay());
        }

        /// <summary>
        /// Called by the 'New Foot' button to create a new waypoint in the list with
        /// the required 'FeetPosition' type
        /// </summary>
        public void OnAddNewWaypointFeetButtonPressed()
        {
            _waypointsManager.AddNewWaypoint(WaypointType.FeetPosition);
            StartCoroutine(ScrollToBottomAfterDelay());
        }

        private IEnumerator ScrollToBottomAfterDelay()
        {
            // Two frame ends are awaited so the new row has been laid out before scrolling. For a
            // bottom-to-top scrollbar, value 0 is the bottom end.
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
            _verticalScrollbar.value = 0;
        }


        /// <summary>
        /// Called from the Waypoint edit mode when we have made a delete. Informs the Waypoints Manager
        /// to delete the waypoint, and if we are currently in the edit state, exits it
        /// </summary>
        /// <param name="waypointToDelete"></param>
        public void DeleteWaypoint(Waypoint waypointToDelete)
        {
            _waypointsManager.DeleteWaypoint(waypointToDelete);

            // The edit panel may still show the deleted waypoint, so the list view is restored.
            if (_currentInterfaceState != InterfaceState.Selection)
            {
                SetInterfaceState(InterfaceState.Selection);
            }
        }

        #endregion

        #region Initialisation methods

        private void Awake()
        {
            Initialise();
        }

        private void OnEnable()
        {
            // Coroutines stop when the object is disabled, so a pending HideMessageAfterDelay
            // would never unblock the UI. Clearing the blocking state here and in OnDisable keeps
            // the panel from coming back dimmed and non-interactive.
            SetBlockingUIState(false);
        }

        private void OnDisable()
        {
            SetBlockingUIState(false);
        }

        /// <summary>
        /// Called in Awake to pull in references to the Waypoints Manager,
        /// and set up its 'CanEdit' state change callback 
        /// </summary>
        private void Initialise()
        {
            // The manager subscription happens once, guarded by _hasInitialised, so repeated calls
            // cannot add duplicate CanEditStatusChange handlers.
            if (!_hasInitialised && WaypointsManager.Instance != null)
            {
                base.InitialisePanel();

                _waypointsManager = WaypointsManager.Instance;
                _waypointsManager.CanEditStatusChange += OnCanEditStatusChanged;
                _waypointEditPanel.LinkWaypointsPanel(this);
                SetInterfaceState(InterfaceState.Selection);

                UpdateVisibilityButtonState();

                _hasInitialised = true;
            }
        }

        private void OnCanEditStatusChanged(bool canEdit)
        {      
            // Update child indicator rows
            foreach (WaypointIdentifierRow row in _spawnedWaypointIdentifierRows)
            {
                row.SetAuthoringModeState(canEdit);
            }
            // The add buttons are hidden while rows and state update, then shown again at the end
            // only when editing is allowed.
            _addButtonsContainer.SetActive(false);

            // Force selection mode if not in edit mode
            if (_currentInterfaceState != InterfaceState.Selection)
            {
                SetInterfaceState(InterfaceState.Selection);
            }

            UpdateManagementButtons();
            _addButtonsContainer.SetActive(canEdit);
        }
        #endregion

        #region Private visual update methods

        private void SetInterfaceState(InterfaceState state)
        {
            _currentInterfaceState = state;
            _waypointSelectionPanel.SetActive(state == InterfaceState.Selection);
            _waypointEditPanel.SetActiveState(state == InterfaceState.Edit);
            _titleBarText.text = state == InterfaceState.Selection ? "Waypoints" : "Edit Waypoint";

            UpdateManagementButtons();
        }

        private void UpdateManagementButtons()
        {
            // Offline, Save is always hidden, while Reset follows the same rules as online.
            if (!XR.General.BaseLicensingManager.Instance.IsWorkingOffline)
            {
                // Both buttons show only in the list view for a user who can edit, and are
                // clickable only with unsaved changes.
                _saveButton.gameObject.SetActive(_currentInterfaceState == InterfaceState.Selection
                    && _waypointsManager.CanEdit);
                _saveButton.interactable = _hasUnsavedChanges;
            }
            else
            {
                _saveButton.gameObject.SetActive(false);
            }
            
            _resetButton.gameObject.SetActive(_currentInterfaceState == InterfaceState.Selection
                    && _waypointsManager.CanEdit);
            _resetButton.interactable = _hasUnsavedChanges;
        }

        /// <summary>
        /// Updates the UI state of the 'Hide/Show' button in the Waypoints
        /// visibility section. If currently visible, it has a 'hide' icon and
        /// appropriate text indicating hide will occur, and if not visible, vice versa
        /// </summary>
        private void UpdateVisibilityButtonState()
        {
            _waypointVisibilityButtonLabel.text = _waypointsManager.WaypointsVisible
                ? "Hide Waypoints" 
                : "Display Waypoints";
            _waypointVisibilityButtonImage.sprite = _waypointsManager.WaypointsVisible
                ? _waypointVisibilityHideIcon
                : _waypointVisibilityShowIcon;
        }

        /// <summary>
        /// Sets the message on the blocking panel, and displays the blocking UI
        /// before initiating a coroutine to wait for a short amount of time before
        /// hiding it
        /// </summary>
        /// <param name="message"></param>
        private void ShowMessage(string message)
        {
            SetBlockingUIState(true);
            _blockingPanelMessageText.text = message;

            // Only the latest hide timer runs, so a second message gets its full display time
            // instead of being cut short by the first timer.
            if (_showMessageCoroutine != null)
            {
                StopCoroutine(_showMessageCoroutine);
            }
            _showMessageCoroutine = StartCoroutine(HideMessageAfterDelay(_savedMessageDisplayTime));
        }

        private IEnumerator HideMessageAfterDelay(float delayInSeconds)
        {
            yield return new WaitForSeconds(delayInSeconds);
            SetBlockingUIState(false);
            _showMessageCoroutine = null;
        }

        /// <summary>
        /// Sets the state of the blocking UI elements. When blocking is true, a panel is shown
        /// that prevents user interaction with the rest of the UI panel. Also makes the rest of
        /// the UI slightly more transparent
        /// </summary>
        /// <param name="blocking"></param>
        private void SetBlockingUIState(bool blocking)
        {
            _blockingPanel.SetActive(blocking);
            _mainUICanvasGroup.interactable = !blocking;
            // The main UI is dimmed to 0.3 alpha while the blocking panel is up.
            _mainUICanvasGroup.alpha = blocking ? 0.3f : 1;
        }

        #endregion
    }
}
