/*
 * Drives the view of a single checklist step. It holds the current step and its index, passes that
 * step to the details, comments and parts sub-panels, mirrors its status into four status toggles,
 * and handles back/forward navigation and adhoc step insertion. It listens to ChecklistsManager
 * events for host, adhoc-mode and step changes, and only the host writes status, description or
 * comment back to the step. DisplayChecklist and SetCurrentStep call Initialise, so they are safe
 * to call before Start. A finished comment upload is held until the next Update, and only then is
 * its GUID attached to the current step.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;

namespace Solrelia.Checklists
{
    public class ChecklistStepPanel : MonoBehaviour
    {
        /// <summary>
        /// Selects which of the three sub-panels is visible. SetStepInterfaceMode shows exactly one
        /// of them at a time.
        /// </summary>
        private enum StepInterfaceMode
        {
            Details,
            Comments,
            Parts
        }

        #region Inspector References

        [Header("Step Interface Groups")]
        [SerializeField]
        private ChecklistStepPanelDetails _stepDetailsPanel;
        [SerializeField]
        private ChecklistStepPanelComments _stepCommentsPanel;
        [SerializeField]
        private ChecklistStepPanelSelectedParts _stepPartsPanel;

        [Header("Top Bar")]
        [SerializeField]
        private Button _stepBackButton;
        [SerializeField]
        private Button _stepForwardButton;
        [SerializeField]
        private GameObject _addNextStepButton;
        [SerializeField]
        private TextMeshProUGUI _currentStepText;

        [Header("Step Status")]
        [SerializeField]
        private Toggle _statusToggleRed;
        [SerializeField]
        private Toggle _statusToggleOrange;
        [SerializeField]
        private Toggle _statusToggleGreen;
        [SerializeField]
        private Toggle _statusToggleUndefined;
        [SerializeField]
        private ToggleGroup _statusToggleGroup;
        /// <summary>
        /// Covers the status toggles while the current step has no pin definition (see
        /// EvaluateStatusBlockingPanel).
        /// </summary>
        [SerializeField]
        private GameObject _statusBlockingPanel;
        [SerializeField]
        private TextMeshProUGUI _statusBlockingText;

        [Header("Dictation")]
        [SerializeField]
        private DictationPanel _dictationPanel;
        [SerializeField]
        private ButtonBehaviour _dictationButtonStepDescription;
        [SerializeField]
        private ButtonBehaviour _dictationButtonTextComment;

        #endregion Inspector References

        #region Private Vars

        private StepInterfaceMode _currentInterfaceMode;
        private Checklist _checklist;
        private ChecklistStep _currentStep;
        /// <summary>
        /// Index into _checklist.Steps that matches _currentStep. Navigation and the button states
        /// rely on the two staying in step, which SetCurrentStep keeps.
        /// </summary>
        private int _currentStepIndex;
        private ChecklistsManager _checklistsManager;
        private bool _hasInitialised = false;

        /// <summary>
        /// Stays true until Initialise applies the manager's host state. It gates every status,
        /// description and comment write from this panel.
        /// </summary>
        private bool _isHost = true;
        private bool _updateStepNextFrame = false; //Attach the uploaded session comment only on the next frame
        /// <summary>
        /// GUID passed in by CommentUploadCompleted and used in the next Update. Guid.Empty is
        /// logged as a warning and not attached.
        /// </summary>
        private Guid _uploadedCommentGUID = Guid.Empty;

        #endregion Private Vars

        #region Properties

        public DictationPanel DictationPanel { get { return _dictationPanel; } }

        #endregion Properties

        #region External Functions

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
            // The guard makes repeated calls harmless, since Start, DisplayChecklist and
            // SetCurrentStep can all reach this.
            if (!_hasInitialised)
            {
                _checklistsManager = ChecklistsManager.Instance;

                // The sub-panels receive this panel before any step is set, so they can call back
                // into it.
                _stepDetailsPanel.Initialise(this);
                _stepCommentsPanel.Initialise(this);
                _stepPartsPanel.Initialise(this);

                _checklistsManager.StepEdited += OnStepEdited;
                _checklistsManager.HostStatusChanged += OnHostStatusChanged;
                _checklistsManager.AdhocCreationModeChanged += OnAdhocCreationModeChanged;
                _checklistsManager.StepAdded += OnChecklistStepAdded;
                _checklistsManager.StepRemoved += OnChecklistStepRemoved;

                // Dictation buttons follow the preference only here, once, at initialisation.
                _dictationButtonStepDescription.gameObject.SetActive(PreferenceManager.Instance.EnableTextDictation);
                _dictationButtonTextComment.gameObject.SetActive(PreferenceManager.Instance.EnableTextDictation);

                // Applies the current host state now, because the event reports only later
                // changes.
                OnHostStatusChanged(_checklistsManager.IsHost);

                SetStepInterfaceMode(StepInterfaceMode.Details);

                _hasInitialised = true;
            }
        }

        private void Update()
        {
            // The flag is set by CommentUploadCompleted, so the GUID is attached during this
            // panel's next Update and not at the moment the upload reports back.
            if (_updateStepNextFrame)
            {
                SetCurrentStepAttachedSessionComment(_uploadedCommentGUID);
                _updateStepNextFrame = false;
            }
        }

        private void OnDestroy()
        {
            if (_checklistsManager != null)
            {
                _checklistsManager.StepEdited -= OnStepEdited;
                _checklistsManager.HostStatusChanged -= OnHostStatusChanged;
                _checklistsManager.AdhocCreationModeChanged -= OnAdhocCreationModeChanged;
                _checklistsManager.StepAdded -= OnChecklistStepAdded;
                _checklistsManager.StepRemoved -= OnChecklistStepRemoved;
            }
        }

        /// <summary>
        /// Returns to the Details tab and resets the comments sub-panel. The current step is left
        /// unchanged.
        /// </summary>
        public void ResetInterface()
        {
            SetStepInterfaceMode(StepInterfaceMode.Details);
            _stepCommentsPanel.ResetInterface();
        }

        #region Host/Client Changes and Adhoc

        public void OnHostStatusChanged(bool isHost)
        {
            // Only stores the value. The toggle handlers, forced writes and navigation buttons
            // read it the next time they run.
            _isHost = isHost;
        }

        public void OnAdhocCreationModeChanged(bool isAdhoc)
        {
            // The add-next button appears only for a host in adhoc mode.
            // SetStepChangeButtonInteractableStates may switch it again on the next step change.
            bool showAdhocControls = isAdhoc && _isHost;

            _addNextStepButton.SetActive(showAdhocControls);
        }

        public void OnAddPreviousStepButtonPressed()
        {
            // Inserting at the current step's own index puts the new default adhoc step in front
            // of it. For example, a current step at index 3 gives a new step at 3 and moves the
            // old one to 4. _currentStep points at the new step before the manager is asked to
            // insert it.
            ChecklistStep previousStep = _currentStep;
            ChecklistStep defaultAdhoc = _checklistsManager.GetDefaultAdhocStep();
            _currentStep = defaultAdhoc;

            _checklistsManager.AddNewStepAtIndex(defaultAdhoc, previousStep.StepIndex);
        }

        public void OnAddNextStepButtonPressed()
        {
            //Add a new Adhoc step after the current step
            ChecklistStep previousStep = _currentStep;
            ChecklistStep defaultAdhoc = _checklistsManager.GetDefaultAdhocStep();
            _currentStep = defaultAdhoc;

            // Index + 1 places the new step directly after the current one. For example, a current
            // step at 2 gives a new step at 3.
            _checklistsManager.AddNewStepAtIndex(defaultAdhoc, previousStep.StepIndex + 1);
        }

        private void SetCurrentStepAttachedSessionComment(Guid commentGUID)
        {
            // An empty GUID is not written to the step, but the comments panel is still told that
            // the save finished.
            if (commentGUID != Guid.Empty)
                _currentStep.SetAttachedSessionCommentGUID(commentGUID.ToString());
            else
                Debug.LogWarning("On Session comment complete returned an empty comment GUID");

            _stepCommentsPanel.OnCommentGUIDSavedToStep();
        }

        private void OnChecklistStepAdded(ChecklistStep newStep)
        {
            // activeSelf checks only this GameObject's own flag, not its parents'. If it is set,
            // the view jumps to the inserted step.
            if (gameObject.activeSelf)
                SetCurrentStep(newStep.StepIndex);
        }

        private void OnChecklistStepRemoved()
        {
        }

        #endregion Host/Client Changes and Adhoc

        #region Setting and Updating UI

        /// <summary>
        /// When the panel is displayed a step needs to be set
        /// </summary>
        /// <param name="checklist"></param>
        /// <param name="initialIndex"></param>
        public void DisplayChecklist(Checklist checklist, int initialIndex)
        {
            _checklist = checklist;
            // initialIndex must be a valid index into checklist.Steps, or the list indexer throws.
            // SetCurrentStep repeats these assignments.
            _currentStep = checklist.Steps[initialIndex];
            _currentStepIndex = initialIndex;

            SetCurrentStep(initialIndex);
        }

        /// <summary>
        /// Calls to update all UI information for the step at the given index
        /// </summary>
        /// <param name="index"></param>
        private void SetCurrentStep(int index)
        {
            Initialise(); //Ensure has initialised

            _currentStepIndex = index;
            _currentStep = _checklist.Steps[index];

            // All three sub-panels are refreshed whichever tab is visible, so switching tabs never
            // shows stale data.
            _stepDetailsPanel.UpdateInterfaceForStep(_currentStep);
            _stepCommentsPanel.UpdateInterfaceForStep(_currentStep);
            _stepPartsPanel.UpdateInterfaceForStep(_currentStep);

            _currentStepText.text = _currentStep.GetStepNumberText();
            // The group may have every toggle off only while the step is Undefined.
            _statusToggleGroup.allowSwitchOff = _currentStep.StepStatus == StepStatus.Undefined;
            SetTogglesFromStepStatus(_currentStep.StepStatus);

            SetStepChangeButtonInteractableStates();
            EvaluateStatusBlockingPanel();

            // Listeners are notified last, after every part of this panel shows the new step.
            _checklistsManager.NotifyCurrentStepChanged(_currentStep);
        }

        private void OnStepEdited(ChecklistStep editedStep)
        {
            // Edits to other steps are ignored, because the sub-panels show only the current step.
            if (editedStep == _currentStep)
            {
                EvaluateStatusBlockingPanel();
                _stepCommentsPanel.UpdateInterfaceForStep(editedStep);

                //Update the state of elements to match clients and hosts - host changes are made by the toggle events
                if (!_isHost)
                {
                    SetTogglesFromStepStatus(editedStep.StepStatus);
                    _stepDetailsPanel.UpdateInterfaceForStep(editedStep);
                    _stepCommentsPanel.UpdateInterfaceForStep(editedStep);
                    _currentStepText.text = editedStep.GetStepNumberText();
                }
                // The parts view is refreshed for host and client alike.
                _stepPartsPanel.UpdateInterfaceForStep(editedStep);
            }
        }

        private void EvaluateStatusBlockingPanel()
        {
            // The status can't be changed until the step has a pin. The blocking text differs for
            // host and client.
            _statusBlockingPanel.gameObject.SetActive(!_currentStep.HasPinDefinition());
            _statusBlockingText.text = _isHost ? "Place a Pin to modify Status" : "No Pin has been placed";
        }

        #endregion Setting and Updating UI

        #region Step Status Controls
        
        private void SetStepStatus(StepStatus stepStatus)
        {
            // Matches SetCurrentStep: a status of Undefined lets the group have no toggle on.
            _statusToggleGroup.allowSwitchOff = stepStatus == StepStatus.Undefined;
            _currentStep.SetStepStatus(stepStatus);
        }

        private void SetTogglesFromStepStatus(StepStatus stepStatus)
        {
            // All four toggles are cleared first, so only the matching one ends up on. A status
            // outside the four cases leaves all of them off.
            _statusToggleRed.isOn = false;
            _statusToggleOrange.isOn = false;
            _statusToggleGreen.isOn = false;
            _statusToggleUndefined.isOn = false;

            switch (stepStatus)
            {
                case StepStatus.Red:
                    _statusToggleRed.isOn = true;
                    return;
                case StepStatus.Orange:
                    _statusToggleOrange.isOn = true;
                    return;
                case StepStatus.Green:
                    _statusToggleGreen.isOn = true;
                    return;
                case StepStatus.Undefined:
                    _statusToggleUndefined.isOn = true;
                    return;
            }
        }

        /// <summary>
        /// Acts only when a toggle turns on, so the off event from the toggle that was selected
        /// before is ignored.
        /// </summary>
        public void ToggleRedValueChanged(bool isOn)
        {
            //Changes can only be made by host
            if (isOn && _isHost)
                SetStepStatus(StepStatus.Red);
        }

        public void ToggleOrangeValueChanged(bool isOn)
        {
            //Changes can only be made by host
            if (isOn && _isHost)
                SetStepStatus(StepStatus.Orange);
        }

        public void ToggleGreenValueChanged(bool isOn)
        {
            //Changes can only be made by host
            if (isOn && _isHost)
                SetStepStatus(StepStatus.Green);
        }

        public void ToggleUndefinedValueChanged(bool isOn)
        {
            //Changes can only be made by host
            if (isOn && _isHost)
                SetStepStatus(StepStatus.Undefined);
        }

        #endregion Step Status Controls

        #region Step Navigation

        public void StepBackButtonPressed()
        {
            // Both bounds checks match the interactable states of the buttons, so a call at either
            // end of the list does nothing.
            if (_currentStepIndex > 0)
                SetCurrentStep(_currentStepIndex - 1);
        }

        public void StepForwardButtonPressed()
        {
            if (_currentStepIndex < _checklist.Steps.Count - 1)
                SetCurrentStep(_currentStepIndex + 1);
        }

        private void SetStepChangeButtonInteractableStates()
        {
            // True only on the last step for a host in adhoc mode. With 5 steps, index 4 gives
            // true and index 3 gives false. In that case the forward button is replaced by the
            // add-next button.
            bool lastAdhoc = _currentStepIndex == _checklist.Steps.Count - 1 && _isHost && _checklistsManager.IsAdhocCreationMode;

            _stepBackButton.interactable = _currentStepIndex > 0;
            _stepForwardButton.interactable = _currentStepIndex < _checklist.Steps.Count - 1;

            //If it is an adhoc addition replace the forward button with the add new step button
            _stepForwardButton.gameObject.SetActive(!lastAdhoc);
            _addNextStepButton.gameObject.SetActive(lastAdhoc);
        }

        #endregion Step Navigation

        #region Step Interface Mode

        public void OnStepDetailsPanelButtonPressed()
        {
            SetStepInterfaceMode(StepInterfaceMode.Details);
        }

        public void OnStepCommentsPanelButtonPressed()
        {
            SetStepInterfaceMode(StepInterfaceMode.Comments);
        }

        public void OnStepPartsPanelButtonPressed()
        {
            SetStepInterfaceMode(StepInterfaceMode.Parts);
        }

        /// <summary>
        /// Afterwards, exactly one sub-panel and its tab graphic are active.
        /// </summary>
        private void SetStepInterfaceMode(StepInterfaceMode interfaceMode)
        {
            _currentInterfaceMode = interfaceMode;

            _stepDetailsPanel.SetActive(interfaceMode == StepInterfaceMode.Details);
            _stepCommentsPanel.SetActive(interfaceMode == StepInterfaceMode.Comments);
            _stepPartsPanel.SetActive(interfaceMode == StepInterfaceMode.Parts);

            FixPanelTabGraphics();
        }

        private void FixPanelTabGraphics()
        {
            _stepDetailsPanel.TabGraphic.SetActive(_currentInterfaceMode == StepInterfaceMode.Details);
            _stepCommentsPanel.TabGraphic.SetActive(_currentInterfaceMode == StepInterfaceMode.Comments);
            _stepPartsPanel.TabGraphic.SetActive(_currentInterfaceMode == StepInterfaceMode.Parts);
        }

        #endregion Step Interface Mode

        #region Forced Checklist Data Update

        public void ForceStepDescriptionWrite()
        {
            // Copies the text currently in the details sub-panel to the step. Does nothing for
            // clients or before any step has been displayed.
            if (_currentStep != null && _isHost)
            {
                _currentStep.SetDescription(_stepDetailsPanel.DescriptionInputText);
            }
        }

        public void ForceStepCommentWrite()
        {
            if (_currentStep != null && _isHost)
            {
                // Same rule as the description write, using the comments sub-panel text.
                _currentStep.SetComment(_stepCommentsPanel.CommentText);
            }
        }

        public void CommentUploadCompleted(Guid commentGUID)
        {
            // Only records the GUID. Update attaches it on the next frame to whichever step is
            // current then.
            _updateStepNextFrame = true;
            _uploadedCommentGUID = commentGUID;
        }

        #endregion Forced Checklist Data Update

        #region Dictation Panel

        public void CancelDictation()
        {

            _dictationPanel.ClosePanel();
        }

        #endregion Dictation Panel

        #endregion External Functions
    }
}
