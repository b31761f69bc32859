using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// Panel that reads out a message when an error has occurred upon exiting a step. If the yes or no button are 
    /// clicked, the corresponding local method is called.
    /// </summary>
    public class ProgressPanel : MonoBehaviour
    {
        [SerializeField] private GameObject _panelObject;
        [SerializeField] private TextMeshProUGUI _message;
        [SerializeField] private Button _yesButton;
        [SerializeField] private Button _noButton;
        
        public enum MessageType { Incomplete, Failed }
        private MessageType _errorMessage = MessageType.Incomplete;
        
        private StepTracker _stepTracker;
        
        public static ProgressPanel Instance { get; private set; }
        
        private const string STEP_INCOMPLETE_TEXT = "You have not completed all actions on the current step. Are you " +
                                              "sure you would like to continue?";
        
        private const string STEP_FAILED_TEXT = "You did not successfully complete this step. Would you like to try the" +
                                                " step again?";

        /// <summary>
        /// Shows the progress panel, and sets the message from the given MessageType param. If not VR, this changes 
        /// the layout of the step panel as well.
        /// </summary>
        /// <param name="message">Can be either "Incomplete" or "Failed"</param>
        public void ShowPanel(MessageType message)
        {
            // The message type is stored so the yes and no buttons can act on it.
            _errorMessage = message;
            _message.text = message == MessageType.Incomplete ? STEP_INCOMPLETE_TEXT : STEP_FAILED_TEXT;
            SetPanelActiveState(true);
            
            if (!PlatformHandler.IsVR)
            {
                // On desktop the step panel is hidden while the prompt is open, and either answer
                // shows it again.
                GuidesUI.StepPanel.SetStepPanelActive(false);
            }
        }
        
        /// <summary>
        /// Depending on the error type, this method can either save the progress upon continuing, skip the failed
        /// step, or restart this step.
        /// </summary>
        private void YesClicked()
        {
            if (_errorMessage == MessageType.Incomplete)
            {
                // Incomplete plus yes means the user continues anyway; Failed plus yes means the
                // step is retried.
                ContinueStepOnPrompt(true);
            }
            else if (_errorMessage == MessageType.Failed)
            {
                RestartStepOnPrompt(true);
            }
            
            if (!PlatformHandler.IsVR)
            {
                GuidesUI.StepPanel.SetStepPanelActive(true);
            }
        }

        /// <summary>
        /// Depending on the error type, this method can either don't save the progress upon continuing, don't skip
        /// the failed step, or don't restart this step.
        /// </summary>
        private void NoClicked()
        {
            // "No" swaps the outcomes: for Incomplete it restarts the step, and for Failed it
            // moves on.
            if (_errorMessage == MessageType.Incomplete)
            {
                RestartStepOnPrompt(true);
            }
            else if (_errorMessage == MessageType.Failed)
            {
                ContinueStepOnPrompt(true);
            }
            
            if (!PlatformHandler.IsVR)
            {
                GuidesUI.StepPanel.SetStepPanelActive(true);
            }
        }
        
        private void ContinueStepOnPrompt(bool yes)
        {
            SetPanelActiveState(false);
            
            if (yes)
            {
                GuidesManager.Instance.ProgressTracker.SetStepComplete(true);
                
                // The step is passed over in whichever direction the user was moving; going
                // forward uses SkipFailedStep rather than NextStep.
                if (_stepTracker.Direction == StepTracker.StepChangeType.Forward)
                {
                    _stepTracker.SkipFailedStep();
                }
                else
                {
                    _stepTracker.PreviousStep();
                }

            }
        }

        /// <summary>
        /// Every caller passes true, so it always reloads the current step; the else branch behaves
        /// like ContinueStepOnPrompt but moves forward with NextStep.
        /// </summary>
        private void RestartStepOnPrompt(bool yes)
        {
            SetPanelActiveState(false);
            
            if (yes)
            {
                _stepTracker.GoToStep(_stepTracker.CurrentStep);
            }
            else
            {
                // The step is marked complete before moving, so moving on does not bring up this
                // prompt again.
                GuidesManager.Instance.ProgressTracker.SetStepComplete(true);
                
                if (_stepTracker.Direction == StepTracker.StepChangeType.Forward)
                {
                    _stepTracker.NextStep();
                    
                }
                else
                {
                    _stepTracker.PreviousStep();
                }
            }
        }

        private void SetPanelActiveState(bool active) => _panelObject.SetActive(active);

        #region unity methods
        
        private void Awake()
        {
            // The last instance to wake becomes the singleton.
            Instance = this;

            SetPanelActiveState(false);

            _yesButton.onClick.AddListener(() => YesClicked());
            
            _noButton.onClick.AddListener(() => NoClicked());
        }

        private void Start()
        {
            // The tracker is cached in Start, so a yes or no click before Start would find it
            // null.
            _stepTracker = StepTracker.Instance;
        }
        
        #endregion
    }
}
