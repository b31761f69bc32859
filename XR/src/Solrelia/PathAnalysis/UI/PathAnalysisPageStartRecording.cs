/*
 * Collects the settings for the next path recording and starts it in one of three ways:
 * immediately, after a delay countdown, or after a component has been manipulated. Each start
 * button records which way was chosen and copies the video toggle into the manager. Without video
 * the recording starts at once. With video a confirmation dialog is shown; its Yes callback
 * replays the stored choice, and its Cancel switches video off. Poll rate and CMA-completion
 * settings are written to their managers as the controls change. The countdown display and the
 * waiting-for-manipulation panel are refreshed from manager state through callbacks and an event
 * subscribed in Initialise.
 */
using Tallafen.ProductionLayout.ComponentManipulationAnalysis;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;
using XR.External;
using XR.General;
using XR.Utility;

namespace Solrelia.PathAnalysis.UI
{
    /// <summary>
    /// This Page in the <see cref="PathAnalysisPanel"/> is shown to make the settings for starting recordings
    /// </summary>
    public class PathAnalysisPageStartRecording : MonoBehaviour
    {
        /// <summary>
        /// Remembers which start button was used, so the choice is still known when the
        /// confirmation dialog answers later.
        /// </summary>
        private enum RecordingType
        {
            Immediate,
            Delay,
            ModelMove,
        }


        [Header("Standard Elements")]
        [SerializeField]
        private DiscreteIncrementSlider _pollRateSlider;
        [SerializeField]
        private TextMeshProUGUI _pollRateSliderValueText;

        [Header("Linked to Path Analysis Video Recording")]
        [SerializeField]
        private UnityEngine.UI.Toggle _recordVideoDuringAnalysisToggle;
        [SerializeField]
        private QuestionDialogViewModel _recordVideoConfirmationDialog;
        [SerializeField]
        private ButtonBehaviour _videoOptionsButton;

        [Header("Linked to CMA Content")]
        [SerializeField]
        private GameObject _cmaContentContainer;
        [SerializeField]
        private UnityEngine.UI.Toggle _endRecordingOnCMACompletionToggle;

        [Header("Countdown Timer")]
        [SerializeField]
        private GameObject _countdownTimerContainer;
        [SerializeField]
        private TextMeshProUGUI _countdownTitleText;
        [SerializeField]
        private UnityEngine.UI.Image _countdownFillImage;
        [SerializeField]
        private TextMeshProUGUI _countdownTimeText;

        [Header("Wait for Manipulation Blocking Panel")]
        [SerializeField]
        private GameObject _waitingForManipulationBlockingPanel;

        private RecordingType _nextRecordingType;
        private PathAnalysisManager _manager;
        private PathRecordingManager _recordingManager;
        private ComponentManipulationAnalysisManager _cmaManager;

        /// <summary>
        /// Last value reported by the countdown callback; the display reads this field rather than
        /// asking the manager.
        /// </summary>
        private float _countdownRemainingTime;
        private float _recordingDelay;
        /// <summary>
        /// Decides whether DisplayCorrectInterface reapplies DisplayWithLinkedCMA or
        /// DisplayDefault.
        /// </summary>
        private bool _cmaModeLinked;
        private bool _hasInitialised;

        #region Public Functions
        public bool RecordVideoToggleValue => _recordVideoDuringAnalysisToggle.isOn;

        /// <summary>
        /// The body runs only once, and it must run before any handler because every handler uses
        /// the cached managers. The slider snaps to the step nearest the manager's stored poll
        /// rate. The CMA toggle is synced only when a CMA manager exists.
        /// </summary>
        public void Initialise()
        {
            if (_hasInitialised)
                return;

            _manager = PathAnalysisManager.Instance;
            _recordingManager = PathRecordingManager.Instance;
            _cmaManager = ComponentManipulationAnalysisManager.Instance;

            _pollRateSlider.SetValueToNearestPossibleIncrement(_manager.RecorderPollRate, true);

            _videoOptionsButton.interactable = _recordVideoDuringAnalysisToggle.isOn;

            if (_cmaManager != null)
                _endRecordingOnCMACompletionToggle.isOn = _cmaManager.EndPathAnalysisRecordingOnCMACompletion;

            UpdateCountdownTimerDisplay();

            _recordingManager.NewTrackerReactionModeEntered += OnNewTrackerReactionModeEntered;
            // Invoked once after subscribing so the blocking panel matches the current state
            // instead of waiting for the next mode change.
            OnNewTrackerReactionModeEntered(_recordingManager.NewTrackerReactionMode);

            _hasInitialised = true;
        }
        public void DisplayCorrectInterface()
        {
            if (_cmaModeLinked)
                DisplayWithLinkedCMA();
            else
                DisplayDefault();
        }
        public void DisplayDefault()
        {
            _cmaModeLinked = false;
            _cmaContentContainer.SetActive(false);
        }
        public void DisplayWithLinkedCMA()
        {
            _cmaModeLinked = true;
            _cmaContentContainer.SetActive(true);
        }
        #endregion

        #region Event Handlers
        public void OnStartRecordingButtonPressed()
        {
            _nextRecordingType = RecordingType.Immediate;

            _manager.CaptureVideoNextRecording = _recordVideoDuringAnalysisToggle.isOn;
            if (_manager.CaptureVideoNextRecording)
                PrepareManagerForRecording();
            else //no video is required, start recording straight away
                StartRecording();
        }
        public void OnStartRecordingAfterModelMoveButtonPressed()
        {
            _nextRecordingType = RecordingType.ModelMove;

            _manager.CaptureVideoNextRecording = _recordVideoDuringAnalysisToggle.isOn;
            if (_manager.CaptureVideoNextRecording)
                PrepareManagerForRecording();
            else //no video is required, start recording
                StartRecordingAfterModelMove();
        }
        public void OnStartRecordingAfterDelayButtonPressed(float secondsDelay)
        {
            _nextRecordingType = RecordingType.Delay;

            // Stored before the dialog may be shown, because StartRecordingAfterDelay reads this
            // value later, from the dialog's Yes callback.
            _recordingDelay = secondsDelay;

            _manager.CaptureVideoNextRecording = _recordVideoDuringAnalysisToggle.isOn;
            if (_manager.CaptureVideoNextRecording)
                PrepareManagerForRecording();
            else //no video is required, start countdown
                StartRecordingAfterDelay();
        }

        public void OnPollRateIncrementSliderValueChanged()
        {
            float rate = _pollRateSlider.Value;

            // Only a rate of exactly 1 uses the singular: 1 gives "Sample every 1 second", 0.5
            // gives "Sample every 0.5 seconds".
            string timingString = rate == 1 ? "second" : "seconds";
            _pollRateSliderValueText.text = $"Sample every {rate} {timingString}";

            _manager.RecorderPollRate = rate;
        }
        public void OnEndRecordingOnCMACompletionToggleValueChanged(bool isOn)
        {
            // With no CMA manager present, the toggle change is ignored.
            if (_cmaManager != null)
                _cmaManager.EndPathAnalysisRecordingOnCMACompletion = isOn;
        }
        public void OnRecordVideoDuringAnalysisToggleValueChanged(bool isOn)
        {
            _videoOptionsButton.interactable = isOn;

            // The alternative view indicator follows the toggle only when an indicator exists.
            if (_manager.Panel.VideoOptionsPanel.CurrentAlternativeViewIndicator != null)
                _manager.Panel.VideoOptionsPanel.CurrentAlternativeViewIndicator.gameObject.SetActive(isOn);
        }
        public void OnVideoOptionsButtonPressed()
        {
            _manager.Panel.ShowVideoOptionsPanel();
        }

        public void OnCancelCountdownButtonPressed()
        {
            _manager.CancelRecordAfterDelayCountdown();
            // Refreshing after the cancel hides the countdown container, provided the manager no
            // longer reports an active countdown.
            UpdateCountdownTimerDisplay();
        }
        public void OnCancelWaitForManipulationButtonPressed()
        {
            _manager.CancelWaitForManipulation();
        }
        #endregion

        #region Private Functions
        private void StartRecording() => _manager.StartNewUserTransformRecording();
        private void StartRecordingAfterModelMove() => _manager.StartNewRecordingAfterComponentManipulation();
        private void StartRecordingAfterDelay()
        {
            // The manager runs the countdown itself and reports back through the two callbacks,
            // which keep the countdown display current.
            _manager.StartNewRecordingAfterDelay(_recordingDelay, OnCountdownTimerChanged, OnCountdownComplete);
            _countdownTitleText.text = $"Starting Recording after\n{_recordingDelay} second delay...";
        }

        /// <summary>
        /// Whatever mode is entered, the panel's visibility comes from the manager's waiting flag,
        /// not from the mode value itself.
        /// </summary>
        private void OnNewTrackerReactionModeEntered(NewTrackerReactionMode newMode) => _waitingForManipulationBlockingPanel.SetActive(_manager.IsWaitingForManipulationBeforeRecordingStart);
        #endregion

        #region Video Confirmation Dialog
        private void StartRecordingWithVideo()
        {
            // Runs only from the dialog's Yes button. It starts the recording in the way stored by
            // whichever start button opened the dialog.
            switch (_nextRecordingType)
            {
                case RecordingType.Immediate:
                    StartRecording();
                    break;
                case RecordingType.Delay:
                    StartRecordingAfterDelay();
                    break;
                case RecordingType.ModelMove:
                    StartRecordingAfterModelMove();
                    break;
            }
        }
        private void CancelRecordingVideo()
        {
            // Turning the toggle off and clearing both video flags means no video is captured. The
            // recording the user chose is not started.
            _recordVideoDuringAnalysisToggle.isOn = false;

            _manager.CaptureVideoNextRecording = false;
            _manager.IsCapturingPostRecordingVideo = false;
        }

        private void PrepareManagerForRecording()
        {
            // Nothing starts here; the recording begins only in StartRecordingWithVideo, after the
            // user answers Yes.
            _recordVideoConfirmationDialog.Show($"Paths will be limited to {PathAnalysisManager.MAXIMUM_PATH_VIDEO_RECORDING_TIME} seconds when recording a video", QuestionDialogViewModel.Buttons.YesCancel, StartRecordingWithVideo, cancelCallback: CancelRecordingVideo);
        }
        #endregion

        #region Countdown Timer
        private void OnCountdownTimerChanged(float remainingTime)
        {
            _countdownRemainingTime = remainingTime;
            UpdateCountdownTimerDisplay();
        }
        private void OnCountdownComplete()
        {
            UpdateCountdownTimerDisplay();
        }
        private void UpdateCountdownTimerDisplay()
        {
            // The container is shown only while the manager reports a delay countdown.
            bool isCountingDownAfterDelay = _manager.HasStartRecordingAfterDelayCountdown;

            _countdownTimerContainer.SetActive(isCountingDownAfterDelay);
            if (isCountingDownAfterDelay)
            {
                // Example: with 2.3 seconds left, the text shows 3 (rounded up) and the fill is 1
                // - 0.3 = 0.7. Within each second the fill grows from near 0 towards 1, and it
                // drops back just after each whole second passes.
                int remainingSeconds = (int)Mathf.Ceil(_countdownRemainingTime);
                _countdownTimeText.text = remainingSeconds.ToString();

                float elapsedSeconds = _countdownRemainingTime % 1;
                _countdownFillImage.fillAmount = 1 - elapsedSeconds;
            }
        }
        #endregion

    }
}
