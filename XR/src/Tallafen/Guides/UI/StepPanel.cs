using Tallafen.Guides.AutoPlayback;
using Tallafen.Guides.Tether;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using XR.Animation;
using XR.External;
using XR.General;
using XR.Keyboard;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// Step panel HUD. Contains all buttons and text fields that are applicable to both VR and RE apps. The panel 
    /// updates dynamically based on whether the guide is in author, operator and operator test mode
    /// </summary>
    public class StepPanel : MonoBehaviour, IStepMonitor
    {
        [Header("UI Elements")]
        [SerializeField] private ErrorPanelViewModel _errorPanelVM;
        [SerializeField] private TMP_InputField _taskInputField;
        [SerializeField] private TMP_InputField _stepInputField;
        [SerializeField] private Toggle _stepIsCriticalToggle;
        
        [Header("UI Objects")]
        [SerializeField] private GameObject _stepPanelObj;
        [SerializeField] private GameObject _stepIsCriticalToggleObject;
        [SerializeField] private GameObject _stepIsCriticalToggleOutlineObject;
        [SerializeField] private GameObject _miscMenu;

        [Header("Title Bar/MiscMenu Buttons And Toggles")]
        [SerializeField] private Toggle _miscMenuToggle;
        [SerializeField] private Toggle _selectionModeToggle; 
        
        [SerializeField] private Button _settingsButton;
        [SerializeField] private Button _cameraViewButton;
        [SerializeField] private Button _authorOperatorModeToggle;
        [SerializeField] private Button _labelsButton;
        [SerializeField] private Button _outlineButton;

        [Header("Main Panel Buttons")] 
        [SerializeField] private Button _animationButton;
        [SerializeField] private Button _resetTetherButton; 
        [SerializeField] private Button _generateTetherButton;
        [SerializeField] private Button _exitButton;
        [SerializeField] private Button _previousStepButton;
        [SerializeField] private Button _nextStepButton;

        [Header("Text Fields")] 
        [SerializeField] private TextMeshProUGUI _stepIndicator;
        [SerializeField] private TextMeshProUGUI _taskIndicator;
        [SerializeField] private TextMeshProUGUI _taskDescription; 
        [SerializeField] private TextMeshProUGUI _stepString;
        [SerializeField] private TMP_Text _modeIndicator;
        [SerializeField] private TextMeshProUGUI _actionsText;

        [Header("VR Only")]
        [SerializeField] private GameObject _textAlignmentButtons;
        [SerializeField] private Button _toolsPanelButton;
        [SerializeField] private Button _toolsButton;
        [SerializeField] private Button _alignTextLeftButton;
        [SerializeField] private Button _alignTextRightButton;
        [SerializeField] private Button _alignTextCentreButton;
        [SerializeField] private Button _alignTextJustifiedButton;
        
        [Header("RE Only")]
        [SerializeField] private TextMeshProUGUI _nextStepButtonText;
        [SerializeField] private TextMeshProUGUI _selectModeToggleText;
        [SerializeField] private Button _autoPlaybackPanelButton;
        [SerializeField] private GameObject _outlinePanelToggleObject; 
        [SerializeField] private GameObject _nextPrevStepButtons;
        [SerializeField] private Button _saveButton;
        [SerializeField] private Button _saveAsNewButton;

        private GuidesManager _guidesManager;
        private StepTracker _stepTracker;
        private AnimatedModel _currentAnimationPlaying;
        private KeyboardViewModel _keyboard;
        
        private const string _selectModeOnText = "Leave Selection Mode";              
        private const string _selectModeOffText = "Enter Selection Mode";  
        
        private const string _noActionsRequiredText = "No actions required on this step.";

        private string _level4StepText => $"Step {_stepTracker.CurrentStepIndex + 1}";

        public void LoadAStep(System.Guid stepId) => WriteCurrentStep(stepId);

        /// <summary>
        /// Unloads the step that is currently loading. If the current mode is author mode, it saves the (potentially 
        /// new and updated) description
        /// of that step.
        /// </summary>
        /// <param name="stepId">The step to unload</param>
        public void UnloadAStep(System.Guid stepId)
        {
            // Author edits are written back before the panel moves on, so leaving a step never
            // loses typed text; in operator modes the fields are read-only and nothing is saved.
            if(_guidesManager.CurrentMode == GuidesManager.Mode.Author)
            {
                if (DifficultyManager.Instance.Difficulty != GuideDifficulty.Level4)
                {
                    _guidesManager.DataManager.SetStepDescription(_stepTracker.CurrentStep, _stepInputField.text);
                }
                _guidesManager.DataManager.SetTaskDescription(_stepTracker.CurrentStep, _taskInputField.text);
            }

            SetToolPanelButtonActive(false);
            SetSelectModeToggleActive(false);
        }

        /// <summary>
        /// Sets the step panel to active, and if not active, writes the current step before showing
        /// </summary>
        public void SetStepPanelActive(bool active)
        {
            if (active)
            {
                // The text is written before the panel is shown so it never appears with the
                // previous step's contents.
                WriteCurrentStep(_stepTracker.CurrentStep);
            }

            _stepPanelObj.SetActive(active);

            // On desktop the step buttons and outline toggle live outside the panel object and
            // must be toggled along with it.
            if (!PlatformHandler.IsVR)
            {
                _nextPrevStepButtons.SetActive(active);
                
                _outlinePanelToggleObject.SetActive(active);
            }
        }

        /// <summary>
        /// Writes the current step to text. This method dynamically configures the (task and step) input fields, 
        /// the critical step toggle, and the step panel buttons for:
        /// - Author mode
        /// - Operator mode
        /// - Operator test mode 
        /// - VR & RE platforms (through platform checks)
        /// </summary>
        public void WriteCurrentStep(System.Guid stepId)
        {
            // if the selection mode toggle is on and the user is in author mode, turn off select mode.
            if (_guidesManager.IsAuthorMode && GuidesGrabBehaviour.Instance.SelectModeEnabled)
            {
                // Passing false here also refreshes the desktop toggle label through
                // ToggleSelectionMode.
                ToggleSelectionMode(false);
            }

            // update the selection mode toggle to reflect the current state of the select mode enabled bool
            _selectionModeToggle.SetIsOnWithoutNotify(GuidesGrabBehaviour.Instance.SelectModeEnabled);
            
            // update the task indicator text
            _taskIndicator.text = $"Task {_stepTracker.CurrentTaskIndex + 1}";

            // update the step indicator text
            _stepIndicator.text = $"Step {_stepTracker.CurrentStepIndex + 1}";

            // update the task description
            _taskDescription.text = _taskInputField.text = _guidesManager.DataManager.GetTaskDescription(stepId);

            // update the text of the step description string
            _stepString.text = DifficultyManager.Instance.Difficulty == GuideDifficulty.Level4 ? _level4StepText 
                : _guidesManager.DataManager.GetStepDescription(stepId);

            // update the text in the input field
            _stepInputField.text = DifficultyManager.Instance.Difficulty == GuideDifficulty.Level4 ? _level4StepText 
                : _guidesManager.DataManager.GetStepDescription(stepId);

            // set the input fields to only be interactable in author mode
            _stepInputField.interactable = _guidesManager.CurrentMode == GuidesManager.Mode.Author;

            // Both fields follow the same rule: only author mode may edit them, and UnloadAStep
            // writes them back only in that mode.
            _taskInputField.interactable = _guidesManager.CurrentMode == GuidesManager.Mode.Author;

            // set the critical step toggle to only be visible in author mode
            _stepIsCriticalToggleObject.SetActive(_guidesManager.IsAuthorMode);

            // update the critical step toggle to reflect the criticality of the step
            _stepIsCriticalToggle.SetIsOnWithoutNotify(_guidesManager.DataManager.StepIsCritical(stepId));

            // VR and desktop have different button sets; each branch touches only the references
            // serialized for its platform, so the other platform's fields can stay unassigned.
            if (PlatformHandler.IsVR)
            {
                // set the alignment of the step string
                _stepString.alignment = _guidesManager.DataManager.GetStepAlignment(stepId);

                // if in author mode, hide the tools button
                _toolsButton.gameObject.SetActive(!_guidesManager.IsAuthorMode);

                // if in author mode and the option from the settings panel is on, show the text alignment buttons
                _textAlignmentButtons.SetActive(_guidesManager.IsAuthorMode 
                                               && GuidesSettings.Instance.ShowTextAlignmentOptions);

                // if in author or operator test mode, show the author/operator mode toggle button
                _authorOperatorModeToggle.gameObject.SetActive(_guidesManager.IsAuthorMode 
                                                               || _guidesManager.IsOperatorTestMode);

            }
            else // RE
            {
                // if in author mode, show the save button, else hide it
                _saveButton.gameObject.SetActive(_guidesManager.IsAuthorMode);

                // A protected guide keeps its save button visible but disabled, leaving "save as
                // new" as the route in author mode.
                _saveButton.interactable = !_guidesManager.DataManager.GuideProtected;
                
                // if in author mode, show the save as new button, else hide it
                _saveAsNewButton.gameObject.SetActive(_guidesManager.IsAuthorMode);

                // if in author mode, show the auto-playback panel button
                _autoPlaybackPanelButton.gameObject.SetActive(_guidesManager.IsAuthorMode);
                
                // if in author mode, hide the camera button
                _cameraViewButton.gameObject.SetActive(!_guidesManager.IsAuthorMode);
                
                // if in author mode or operator test mode, show the misc. menu toggle
                _miscMenuToggle.gameObject.SetActive(_guidesManager.IsAuthorMode || _guidesManager.IsOperatorTestMode);
            }

            // enable the previous step button when not on the first step
            _previousStepButton.GetComponent<ButtonBehaviour>().interactable = 
                ( ( !_stepTracker.IsFirstStep && !AutoPlaybackManager.Instance.IsAutoPlaybackMode ) );
            
            // set the mode indicator text to either Swap to Operator or Swap to Author mode
            _modeIndicator.text = _guidesManager.IsAuthorMode ? "Swap to Operator Mode" : "Swap to Author Mode";
            
            // if in author mode, hide the camera button
            _cameraViewButton.gameObject.SetActive(!_guidesManager.IsAuthorMode);

            // if the settings panel toggle is true, show the settings button
            _settingsButton.gameObject.SetActive(SettingsPanel.Instance.ShouldShowSettingsPanelButton);
            
            // if the labels panel toggle is true, show the labels button
            _labelsButton.gameObject.SetActive(PreferenceManager.Instance.GuidesLabelsEnabled && 
                                               LabelsPanel.Instance.ShowLabelPanelButton);

            // update the animation button
            SetAnimationButtonActive(GuideModelsManager.Instance.VisibleAnimationModels.Count > 0);
            
            // This runs without being awaited; the counts appear about 100 ms after the rest of
            // the step text.
            WriteActionsRequiredPanel();           
            
        }

        /// <summary>
        /// Writes the "actions required" string to text. This currently works only on a per-step basis, where any of 
        /// ghosts, selections, or tool activators are analysed for both if there are actions required, and how many of
        /// those actions are required.
        /// </summary>
        public async void WriteActionsRequiredPanel()
        {
            // add a delay before writing the actions required, to allow for the progress tracker to be initialised first
            await Task.Delay(100);

            // Each part starts with a separator, and the result is trimmed, so a single part never
            // shows a leading space or blank line. For example, with 1 of 3 selections on desktop
            // the text becomes "1/3 selections.".
            string actionString = "";
            var ghostsHit = _guidesManager.ProgressTracker.GhostsHitThisStep;
            // Only critical ghosts count toward the total shown, so a step that has only
            // non-critical ghosts shows no ghost line.
            var criticalGhosts = 0;

            // analyse how many ghosts on this step are critical
            foreach (var ghost in _guidesManager.ProgressTracker.GhostsThisStep)
            {
                if (ghost.IsRequired)
                {
                    criticalGhosts += 1;
                }
            }

            // get the number of correct selections
            var selectionsHit = _guidesManager.ProgressTracker.SelectionsHitThisStep;

            // get the number of possible selections on this step
            var selectionsForStep = _guidesManager.ProgressTracker.SelectionsThisStep.Count;

            // get the number of correct tool activators
            var toolActivatorsHit = _guidesManager.ProgressTracker.ToolActivatorsHitThisStep;

            // get the number of possible tool activators on this step
            var activatorsForStep = _guidesManager.ProgressTracker.ToolActivatorsThisStep.Count;

            // get the new line character depending on VR/RE
            var newLineChar = PlatformHandler.IsVR ? " " : "\n";
            
            // if there are ghosts, add the ghosts string to the action string
            if (criticalGhosts > 0)
            {
                // The numerator is every ghost hit this step, not only critical ones, so the
                // display can exceed the total, for example "3/2 ghosts.".
                actionString += $" {ghostsHit}/{criticalGhosts} ghosts.";                                     
            }

            // if there are selections, add the selection string to the action string
            if (selectionsForStep > 0)
            {
                // In VR parts are joined by a space on one line; on desktop each part gets its own
                // line.
                actionString += $"{newLineChar} {selectionsHit}/{selectionsForStep} selections."; 

            }

            // if there are tool activatiors, add the tool activatior string to the action string
            if (activatorsForStep > 0)
            {
                actionString += $"{newLineChar} {toolActivatorsHit}/{activatorsForStep} tools.";
            }

            // write the "no actions required" string if there are no actions required
            if (actionString == "")
            {
                // An empty string means no step had critical ghosts, selections or tool
                // activators.
                actionString = _noActionsRequiredText;
            }

            // This removes the separator that leads the first part.
            actionString = actionString.Trim();
                
            // write the action string to the text field.
            _actionsText.text = actionString;

        }

        /// <summary>
        /// Sets the step of the current critical step toggle from the critical toggle object
        /// </summary>
        /// <param name="isCritical">Whether the step is critical or not</param>
        public void SetStepAsCritical(bool isCritical)
        {
            // The step is looked up through StepTracker.Instance rather than the cached tracker,
            // so this works even before Start has run.
            _guidesManager.DataManager.SetStepCritical(StepTracker.Instance.CurrentStep, isCritical);

            _stepIsCriticalToggleOutlineObject.SetActive(isCritical);
        }

        /// <summary>
        /// VR only. Sets the tools button to active/inactive
        /// </summary>
        public void SetToolPanelButtonActive(bool active)
        {
            if (PlatformHandler.IsVR)
            {
                // The tools panel button is never shown in author mode, whatever is passed.
                _toolsPanelButton.gameObject.SetActive( active && !_guidesManager.IsAuthorMode );
            }
        }
           
        /// <summary>
        /// Sets the reset tether button to active/inactive
        /// </summary>
        public void SetResetTetherButtonActive(bool active)
        {
            _resetTetherButton.gameObject.SetActive(active);
        }

        /// <summary>
        /// Sets the generate tether button to active/inactive
        /// </summary>
        public void SetGenerateTetherButtonActive(bool active)
        {
            _generateTetherButton.gameObject.SetActive(active);
        }

        /// <summary>
        /// Shows the error panel. Allows for a callback action.
        /// </summary>
        /// <param name="title">The title of the error</param>
        /// <param name="message">The message on the error panel</param>
        /// <param name="onClose">The callback function for when the error panel closes</param>
        public void ShowErrorPanel(string title, string message, System.Action onClose = null)
        {
            _errorPanelVM.ShowError(title, message, true);
            
            if(onClose != null)
            {
                // A caller-supplied close action replaces the default one, so OnDeniedPermissions
                // fires only when no callback is given.
                _errorPanelVM.SetCloseAction(() => 
                {
                    onClose();
                });
            }
            else
            {
                _errorPanelVM.SetCloseAction(() =>
                {
                    GuidesManager.Instance.OnDeniedPermissions.Invoke();
                });
            }
        }

        /// <summary>
        /// The text argument is ignored; only the failure is recorded.
        /// </summary>
        public void ShowIncorrectActionPanel(string text)
        {
            // The failure is reported to the progress tracker, and no panel is opened here.
            GuidesManager.Instance.ProgressTracker.RequirementFailed(true);
        }

        /// <summary>
        /// Sets the visibility of the selection mode toggle, and updates the button text
        /// </summary>
        public void SetSelectModeToggleActive(bool active)
        {
            if (!PlatformHandler.IsVR)
            {
                // The label reads back the grab behaviour's actual state rather than the requested
                // one.
                _selectModeToggleText.text = GuidesGrabBehaviour.Instance.SelectModeEnabled ? _selectModeOnText 
                : _selectModeOffText;
            }

            // SetIsOnWithoutNotify avoids calling ToggleSelectionMode again through the toggle's
            // listener.
            _selectionModeToggle.SetIsOnWithoutNotify(GuidesGrabBehaviour.Instance.SelectModeEnabled);

            _selectionModeToggle.gameObject.SetActive(active);
        }
            
        /// <summary>
        /// Sets the animation button to active/inactive. If the button is inactive, it will become active if there
        /// are animations visible on the current step
        /// </summary>
        public void SetAnimationButtonActive(bool active)
        {
            if(active)
            {
                _animationButton.gameObject.SetActive(active);
            }
            else
            {
                // A false request is overridden while animation models are visible, so the button
                // hides only when none are.
                _animationButton.gameObject.SetActive(GuideModelsManager.Instance.VisibleAnimationModels.Count > 0);
            }
        }

        /// <summary>
        /// Toggles the misc. menu in the middle of the title bar
        /// </summary>
        public void ToggleMiscMenu(bool isOn)
        {
            _miscMenu.SetActive(isOn);

            // The toggle is synced without notify so its own callback does not call back into this
            // method.
            _miscMenuToggle.SetIsOnWithoutNotify(isOn);
        }

        /// <summary>
        /// RE only. Sets the next step button function [method] based on the current task.
        /// </summary>
        /// <param name="method">The method to subscribe to the OnClick event</param>
        /// <param name="buttonText">The text on the button after assigning the new method</param>
        public void SetNextStepButtonFunction(UnityAction method, string buttonText = "Next Step", 
            bool active = true)
        {
            // Removing every listener also removes the NextStep listener added in Start; the given
            // method becomes the only handler.
            _nextStepButton.onClick.RemoveAllListeners();
            _nextStepButton.onClick.AddListener(method);

            _nextStepButton.gameObject.SetActive(active);
            
            if (!PlatformHandler.IsVR)
            {
                _nextStepButtonText.SetText(buttonText);
            }
        }

        /// <summary>
        /// Enables/disables the prev/next buttons
        /// </summary>
        /// <param name="enabled"></param>
        public void SetStepButtonsEnabled(bool enabled)
        {
            // Disabling the component (rather than setting interactable) stops clicks on the step
            // buttons but leaves them visible.
            _previousStepButton.enabled = enabled;
            _nextStepButton.enabled = enabled;
            _authorOperatorModeToggle.interactable = enabled;
        }
        /// <summary>
        /// Toggle Selection Mode
        /// </summary>
        /// <param name="isOn"></param>
        public void ToggleSelectionMode(bool isOn)
        {
            GuidesGrabBehaviour.Instance.SetSelectModeActive(isOn);
            if (!PlatformHandler.IsVR)
            {
                _selectModeToggleText.text = GuidesGrabBehaviour.Instance.SelectModeEnabled ? _selectModeOnText 
                : _selectModeOffText;
            }
        }

        /// <summary>
        /// Shows camera system
        /// </summary>
        public void OnCameraButtonPressed()
        {
            CameraSystem.Instance.ShowCameraSystem();
        }

        /// <summary>
        /// Toggles mode.
        /// </summary>
        public void OnToggleModePressed()
        {
             // The toggle only switches between Operator and Author, so operator test mode goes to
             // Author.
             _guidesManager.SetCurrentMode(_guidesManager.IsAuthorMode ? GuidesManager.Mode.Operator : GuidesManager.Mode.Author, false);
        }

        /// <summary>
        /// will update the task and step descriptions, according to what has been typed in the input fields. This is
        /// called when the keyboard (through KeyboardBehaviour) is closed
        /// </summary>
        public void UpdateTaskAndStepDescriptions()
        {
            _guidesManager.DataManager.SetTaskDescription(_stepTracker.CurrentStep, _taskInputField.text);

            _guidesManager.DataManager.SetStepDescription(_stepTracker.CurrentStep, _stepInputField.text);

            // The display labels are copied from the inputs directly, not re-read from the data
            // manager.
            _stepString.text = _stepInputField.text;

            _taskDescription.text = _taskInputField.text;

            GuidesUI.OutlinePanel.UpdateTasks();

            // The layout is rebuilt at once so the panel resizes to fit the new step text in the
            // same frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_stepString.GetComponent<RectTransform>());

        }

        /// <summary>
        /// Generates a tether onto the first object in empty hand or first cloud/dot
        /// </summary>
        public void OnGenerateTetherButtonPressed()
        {
            TetherSphere.Instance.GenerateTether();
        }

        /// <summary>
        /// Resets the tether if it's on
        /// </summary>
        public void OnResetTetherButtonPressed()
        {
            TetherSphere.Instance.ResetTether();
        }

        /// <summary>
        /// Sets auto playback panel visible
        /// </summary>
        public void OnAutoPlaybackButtonPressed()
        {
            AutoPlaybackManager.Instance.SetAutoPlaybackPanelActiveState(true);
        }

        public void OnCommentsButtonPressed()
        {
            GuidesUI.CommentsPanel.ShowPanel();
        }
        /// <summary>
        /// Shows the labels panel
        /// </summary>
        public void OnLabelsButtonPressed()
        {
            GuidesUI.LabelsPanel.ShowPanel();
        }
        
        /// <summary>
        /// Shows the settings panel
        /// </summary>
        public void OnSettingsButtonPressed()
        {
            GuidesUI.SettingsPanel.ShowPanel();
        }
        
        /// <summary>
        /// Shows the quit panel
        /// </summary>
        public void OnQuitButtonPressed()
        {
            GuidesUI.QuitPanel.ShowPanel();
        }

        /// <summary>
        /// Called when an input field is clicked
        /// </summary>
        public void OnInputFieldClicked()
        {
        }

        /// <summary>
        /// [VR ONLY] Creates the button listeners used for:
        /// - Left/Center/Right/Justified text alignment buttons on step panel
        /// </summary> 
        private void AddButtonListeners()
        {
            if (PlatformHandler.IsVR)
            {
                _alignTextLeftButton.onClick.AddListener(() => AlignText(TextAlignmentOptions.Left));

                _alignTextCentreButton.onClick.AddListener(() => AlignText(TextAlignmentOptions.Center));

                _alignTextRightButton.onClick.AddListener(() => AlignText(TextAlignmentOptions.Right));

                _alignTextJustifiedButton.onClick.AddListener(() => AlignText(TextAlignmentOptions.Justified));
            }
        }

        /// <summary>
        /// Aligns the step string depending on the given alignment [VR ONLY]
        /// </summary>
        /// <param name="alignment">The new alignment of the step string</param>
        private void AlignText(TextAlignmentOptions alignment)
        {
            if (PlatformHandler.IsVR)
            {
                _stepString.alignment = alignment;
            }

            // The alignment is stored as its enum name, and on VR GetStepAlignment restores it in
            // WriteCurrentStep.
            _guidesManager.DataManager.SetStepAlignment(StepTracker.Instance.CurrentStep, alignment.ToString());
        }

        /// <summary>
        /// Subscribed to the OnKeyboardClosedEvent via the keyboard behaviour script, and overwrites the current
        /// step and task description with what's written in the input fields.
        /// </summary>
        private void OnInputFieldKeyboardClosed(KeyboardViewModel keyboard)
        {
            if (_guidesManager.IsAuthorMode)
            {
                _guidesManager.DataManager.SetStepDescription(_stepTracker.CurrentStep, _stepInputField.text);

                _guidesManager.DataManager.SetTaskDescription(_stepTracker.CurrentStep, _taskInputField.text);

                // The handler unsubscribes only in author mode; outside author mode it stays
                // subscribed.
                _keyboard.KeyboardClosed -= OnInputFieldKeyboardClosed;
            }
        }

        #region unity methods

        private void Start()
        {
            // The panel starts hidden. SetStepPanelActive(false) skips WriteCurrentStep, which
            // would need the tracker that is cached further down.
            SetStepPanelActive(false);

            ToggleMiscMenu(false);

            SetResetTetherButtonActive(false);

            SetGenerateTetherButtonActive(false);

            SetSelectModeToggleActive(false);

            // Select mode is forced off at start so the grab behaviour and the toggle label agree.
            ToggleSelectionMode(false);

            if (PlatformHandler.IsVR)
            {
                SetToolPanelButtonActive(false);
            }

            AddButtonListeners();

            // The singletons are cached here, so any method that uses these fields must not run
            // before Start.
            _guidesManager = GuidesManager.Instance;

            _stepTracker = StepTracker.Instance;

            // Registering starts LoadAStep and UnloadAStep callbacks for this panel; OnDestroy
            // undoes it.
            _stepTracker.StartMonitoring(this);

            _previousStepButton.onClick.AddListener(_stepTracker.PreviousStep);

            _nextStepButton.onClick.AddListener(_stepTracker.NextStep);
        }

        private void OnDestroy()
        {
            // Unregisters so the tracker does not call back into a destroyed panel.
            _stepTracker.StopMonitoring(this);

            _previousStepButton.onClick.RemoveAllListeners();

            _nextStepButton.onClick.RemoveAllListeners();
        }

        #endregion
    }
}
