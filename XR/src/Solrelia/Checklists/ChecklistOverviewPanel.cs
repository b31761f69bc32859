using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Solrelia.Checklists
{
    /// <summary>
    /// The Checklist Overview Panel displays essential and editable information about a specific Checklist
    /// </summary>
    public class ChecklistOverviewPanel : MonoBehaviour
    {
        /// <summary>
        /// Error Message shown when the entered name is empty
        /// </summary>
        private const string ERROR_MESSAGE_NAME_EMPTY = "The Checklist name must not be empty, please enter a name";

        /// <summary>
        /// Error Message shown when the entered name is already used by another instance
        /// </summary>
        private const string ERROR_MESSAGE_NAME_NOT_UNIQUE = "This Checklist name has already been used to save a Checklist Instance, please use a different name";

        /// <summary>
        /// Error Message shown when the entered name matches the template name
        /// </summary>
        private const string ERROR_MESSAGE_NAME_SAME_AS_TEMPLATE = "This Checklist name can not be the same as the original Checklist Template, please use a different name";

        #region Inspector References

        [SerializeField]
        private InputFieldEditGroup _checklistNameEditGroup;
        [SerializeField]
        private InputFieldEditGroup _checklistSummaryEditGroup;
        [SerializeField]
        private InputFieldEditGroup _checklistDescriptionEditGroup;

        [SerializeField]
        private ScrollRect _scrollArea;

        //Step Preview
        [SerializeField]
        private Transform _stepPreviewContainer;
        [SerializeField]
        private ChecklistStepPreviewRow _stepPreviewRowPrefab;

        [SerializeField]
        private GameObject _adhocAddNewStepButton;

        [SerializeField]
        private GameObject _forceNewNameGroup;
        [SerializeField]
        private TMP_InputField _forceNewNameInputField;

        #endregion Inspector References

        #region Private Vars

        private ChecklistsManager _checklistsManager;
        private Checklist _checklist;
        private List<ChecklistStepPreviewRow> _instantiatedPreviewRows = new List<ChecklistStepPreviewRow>();
        private bool _hasInitialised = false;
        private bool _newNameRequired = false;

        #endregion Private Vars

        #region Properties

        /// <summary>
        /// When creating a new Checklist from a Template, a new unique name needs to be applied to the new Checklist Instance
        /// </summary>
        public bool ChecklistNewNameRequired { get { return _newNameRequired; } }

        #endregion Properties

        #region Unity Functions

        private void Start()
        {
            Initialise();
        }

        /// <summary>
        /// This is the unity initialise but it can also be directly called but it also initialises and if it has been
        /// manually called it won't try to initialise again when Unity's Start function is run at a fraction of a second later
        /// </summary>
        public void Initialise()
        {
            // Initialise runs at most once per panel, so calling it from DisplayOverview before
            // Start neither doubles the event subscriptions nor re-reads the manager.
            if (!_hasInitialised)
            {
                _checklistsManager = ChecklistsManager.Instance;

                _checklistsManager.HostStatusChanged += OnHostStatusChanged;
                _checklistsManager.AdhocCreationModeChanged += OnAdhocCreationModeChanged;
                _checklistsManager.StepAdded += OnChecklistStepAdded;
                _checklistsManager.StepRemoved += OnChecklistStepRemoved;

                _checklistNameEditGroup.ValueEditAccepted += OnChecklistNameChangeApplied;
                _checklistSummaryEditGroup.ValueEditAccepted += OnChecklistSummaryChangeApplied;
                _checklistDescriptionEditGroup.ValueEditAccepted += OnChecklistDescriptionChangeApplied;

                // Edit states are pushed once here because HostStatusChanged only fires on later
                // changes; without this the groups keep their inspector defaults until the first
                // change.
                OnHostStatusChanged(_checklistsManager.IsHost);

                _hasInitialised = true;
            }
        }

        private void OnDestroy()
        {
            // The manager is only assigned inside Initialise, so it is null if the panel is
            // destroyed before Initialise ever ran.
            if (_checklistsManager != null)
            {
                _checklistsManager.HostStatusChanged -= OnHostStatusChanged;
                _checklistsManager.AdhocCreationModeChanged -= OnAdhocCreationModeChanged;
                _checklistsManager.StepAdded -= OnChecklistStepAdded;
                _checklistsManager.StepRemoved -= OnChecklistStepRemoved;
            }

            _checklistNameEditGroup.ValueEditAccepted -= OnChecklistNameChangeApplied;
            _checklistSummaryEditGroup.ValueEditAccepted -= OnChecklistSummaryChangeApplied;
            _checklistDescriptionEditGroup.ValueEditAccepted -= OnChecklistDescriptionChangeApplied;
        }

        #endregion Unity Functions

        #region Host/ClientStateUpdates

        /// <summary>
        /// When the host state changes editable elements need to be swapped on or off
        /// </summary>
        /// <param name="isHost"></param>
        public void OnHostStatusChanged(bool isHost)
        {
            UpdateInputFieldEditGroupEditStates();
            SetPreviewRowsInteractable(isHost);
        }

        /// <summary>
        /// When the Checklist is in Adhoc creation mode editable elements need to be available
        /// </summary>
        public void OnAdhocCreationModeChanged(bool isAdhoc)
        {
            UpdateInputFieldEditGroupEditStates();
        }

        private void UpdateInputFieldEditGroupEditStates()
        {
            // The host may always rename, but summary and description need both host and adhoc
            // creation mode, so a client never gets an editable field.
            _checklistNameEditGroup.CanEdit = _checklistsManager.IsHost; //Checklist name can always be edited by the host if they need to create an incident report/deviation
            _checklistSummaryEditGroup.CanEdit = _checklistsManager.IsAdhocCreationMode && _checklistsManager.IsHost;
            _checklistDescriptionEditGroup.CanEdit = _checklistsManager.IsAdhocCreationMode && _checklistsManager.IsHost;
            _adhocAddNewStepButton.SetActive(_checklistsManager.IsAdhocCreationMode && _checklistsManager.IsHost);
        }

        #endregion Host/ClientStateUpdates

        #region Checklist Display and Modification

        /// <summary>
        /// Displays the overview of the given checklist and flags if the host needs to provide a unique instance name
        /// </summary>
        /// <param name="checklist"></param>
        /// <param name="isHostNewInstance"></param>
        public void DisplayOverview(Checklist checklist, bool isHostNewInstance)
        {
            Initialise();
            _checklist = checklist;

            _checklistNameEditGroup.Text = checklist.Name;
            _checklistSummaryEditGroup.Text = checklist.Summary;
            _checklistDescriptionEditGroup.Text = checklist.Description;

            // Rows are rebuilt before the new-name group is shown, so the preview reflects the new
            // checklist even while a name is still required.
            EnsureCorrectStepPreviewRows(_checklist);

            _newNameRequired = isHostNewInstance;
            _forceNewNameGroup.SetActive(isHostNewInstance);
            // The force-name field is cleared on every display so text typed for a previous
            // checklist is never offered as the new name.
            _forceNewNameInputField.text = string.Empty;
            if (isHostNewInstance)
                StartCoroutine(SelectInputFieldAfterFrame(_forceNewNameInputField));
        }

        /// <summary>
        /// Ensures that there is a Step Preview Row for every step in the given checklist
        /// </summary>
        /// <param name="checklist"></param>
        private void EnsureCorrectStepPreviewRows(Checklist checklist)
        {
            // Rows are pooled rather than destroyed: row i always shows step i, new rows are only
            // created when the checklist has more steps than any earlier one, and spare rows are
            // hidden.
            int currentIndexUsed = 0;
            foreach (ChecklistStep step in checklist.Steps)
            {
                if (currentIndexUsed >= _instantiatedPreviewRows.Count)
                    _instantiatedPreviewRows.Add(Instantiate(_stepPreviewRowPrefab, _stepPreviewContainer));

                _instantiatedPreviewRows[currentIndexUsed].SetStep(step, this, false);

                _instantiatedPreviewRows[currentIndexUsed].gameObject.SetActive(true);
                currentIndexUsed++;
            }

            // Hides pooled rows left over from a longer checklist; with 5 rows and 3 steps, rows 3
            // and 4 are deactivated. With zero steps every row is hidden.
            if (currentIndexUsed < _instantiatedPreviewRows.Count)
                for (int i = currentIndexUsed; i <= _instantiatedPreviewRows.Count - 1; i++)
                    _instantiatedPreviewRows[i].gameObject.SetActive(false);

            // Newly instantiated rows start with the prefab's interactable state, so host state is
            // reapplied after every rebuild.
            SetPreviewRowsInteractable(_checklistsManager.IsHost);

            _adhocAddNewStepButton.SetActive(_checklistsManager.IsAdhocCreationMode && _checklistsManager.IsHost);
            // Kept as the last sibling so the add button stays below all rows, including ones
            // instantiated after it.
            _adhocAddNewStepButton.transform.SetAsLastSibling();
        }

        private void OnChecklistStepAdded(ChecklistStep step)
        {
            // Steps are added or removed through the manager, so the whole row list is re-synced
            // instead of patching a single row.
            EnsureCorrectStepPreviewRows(_checklist);
        }

        private void OnChecklistStepRemoved()
        {
            EnsureCorrectStepPreviewRows(_checklist);
        }

        private void SetPreviewRowsInteractable(bool interactable)
        {
            foreach (ChecklistStepPreviewRow row in _instantiatedPreviewRows)
                row.SetButtonInteractableState(interactable);
        }

        /// <summary>
        /// Called when a row is selected, the Checklists Manager handles the display of the new interface
        /// </summary>
        public void RowSelected(ChecklistStepPreviewRow rowSelected)
        {
            ChecklistsManager.Instance.DisplayChecklistStepDetails(rowSelected.LinkedStep);
        }

        /// <summary>
        /// Called when a checklist overview panel returns to focus after a step detail was displayed, this allows
        /// for certain elements to be refreshed
        /// </summary>
        public void OnReturnFromStepDetails()
        {
            RefreshPreviewRows();
        }

        /// <summary>
        /// Just calls to update for each preview row
        /// </summary>
        public void RefreshPreviewRows()
        {
            foreach (ChecklistStepPreviewRow row in _instantiatedPreviewRows)
                row.UpdateVisuals();
        }

        /// <summary>
        /// Resets the display text of the inputfields
        /// </summary>
        public void RefreshTextDisplays()
        {
            _checklistNameEditGroup.Text = _checklist.Name;
            _checklistSummaryEditGroup.Text = _checklist.Summary;
            _checklistDescriptionEditGroup.Text = _checklist.Description;
        }

        #endregion Checklist Display and Modification

        #region Force New Instance Name

        /// <summary>
        /// Selection is deferred to the end of the frame so the force-name group, just set active,
        /// can take focus.
        /// </summary>
        private IEnumerator SelectInputFieldAfterFrame(TMP_InputField inputField)
        {
            yield return new WaitForEndOfFrame();
            EventSystem.current.SetSelectedGameObject(inputField.gameObject, null);
            inputField.Select();
            inputField.ActivateInputField();
        }

        public void OnForceNewNameAcceptButtonPressed()
        {
            string nameFromField = _forceNewNameInputField.text;

            // On an invalid name CheckNameValidity already showed the error, so the group stays
            // open and the typed text is kept.
            if (CheckNameValidity(nameFromField))
            {
                _checklistNameEditGroup.Text = nameFromField;
                _checklist.SetName(nameFromField);
                _newNameRequired = false;
                _forceNewNameGroup.SetActive(false);
            }
        }

        #endregion Force New Instance Name

        #region Edit Accepted State Changes

        /// <summary>
        /// A new name has been applied in the edit group, check the validity of the new name and give an error message if it is invalid, otherwise the change is applied
        /// </summary>
        /// <param name="newValue"></param>
        public void OnChecklistNameChangeApplied(string newValue)
        {
            // A rejected name restores the text from before the edit, so the field never shows a
            // name the checklist does not hold.
            if (CheckNameValidity(newValue))
                _checklist.SetName(newValue);
            else
                _checklistNameEditGroup.Text = _checklistNameEditGroup.TextBeforeEdit;
        }

        public void OnChecklistSummaryChangeApplied(string newValue)
        {
            _checklist.SetSummary(newValue);
        }

        public void OnChecklistDescriptionChangeApplied(string newValue)
        {
            _checklist.SetDescription(newValue);
        }

        /// <summary>
        /// Checks to make sure the entered name for the checklist isn't blank, isn't the same as another instance's (unless it matches the initial name) and doesn't match the template name
        /// </summary>
        /// <param name="nameForChecklist"></param>
        /// <returns></returns>
        public bool CheckNameValidity(string nameForChecklist)
        {
            // Uniqueness is queried before the empty check, so the manager also receives empty or
            // null names.
            bool nameIsUnique = _checklistsManager.CheckNewInstanceNameIsUnique(nameForChecklist);

            // A null or empty name is rejected first, so the later ToLower calls never run on
            // null.
            if (string.IsNullOrEmpty(nameForChecklist))
            {
                _checklistsManager.ErrorPanel.ShowError("Invalid Name", ERROR_MESSAGE_NAME_EMPTY, true);
                return false;
            }

            // Comparisons ignore case: "Pump A" and "pump a" count as the same name. Keeping the
            // instance's initial name skips the duplicate check, since that name is otherwise
            // reported as already used.
            if (nameForChecklist.ToLower() != _checklist.InitialName.ToLower()) //If the name doesn't match the initial name, check for duplicates
            {
                if (!nameIsUnique)
                {
                    _checklistsManager.ErrorPanel.ShowError("Invalid Name", ERROR_MESSAGE_NAME_NOT_UNIQUE, true);
                    return false;
                }
            }

            // The template-name rule still applies even when the name matches the initial name.
            if (nameForChecklist.ToLower() == _checklist.TemplateName.ToLower())
            {
                _checklistsManager.ErrorPanel.ShowError("Invalid Name", ERROR_MESSAGE_NAME_SAME_AS_TEMPLATE, true);
                return false;
            }

            return true;
        }

        public void OnRenameDiscardButtonPressed()
        {
            _checklistNameEditGroup.Text = _checklist.Name;
        }

        #endregion Edit Accepted State Changes

        #region Adhoc Controls

        public void OnAdhocAddNewStepButtonPressed()
        {
            //Add a new adhoc step to the end
            _checklistsManager.AddNewStepAtEnd(_checklistsManager.GetDefaultAdhocStep());
            EnsureCorrectStepPreviewRows(_checklist);
            StartCoroutine(ScrollToBottomAfterDelay());
        }

        /// <summary>
        /// Waits until the end of the frame so the layout includes the new row; 0 is the bottom of
        /// a vertical ScrollRect.
        /// </summary>
        private IEnumerator ScrollToBottomAfterDelay()
        {
            yield return new WaitForEndOfFrame();
            _scrollArea.verticalNormalizedPosition = 0;
        }

        #endregion Adhoc Controls
    }
}
