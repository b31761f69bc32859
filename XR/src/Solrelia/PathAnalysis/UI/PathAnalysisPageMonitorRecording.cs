/*
 * Shows the live state of a path recording and lets the user finish or cancel it.
 * MonitorRecorderGroup stores the recorder group to watch, starts video capture if one was
 * requested, and attaches to or detaches from the CMA manager's state-change event. Update then
 * reads the group's elapsed time every frame. When video is being captured, Update also completes
 * the recording once the maximum video time is reached. During a CMA recording the complete button
 * is enabled only after the CMA state reports success. Initialise must run before
 * MonitorRecorderGroup, because the manager reference is set there.
 */
using Tallafen.ProductionLayout.ComponentManipulationAnalysis;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using XR.General;
using XR.RoomTransition;
using XR.Utility;

namespace Solrelia.PathAnalysis.UI
{
    /// <summary>
    /// This Page in the <see cref="PathAnalysisPanel"/> is shown while a recording is in progress
    /// </summary>
    public class PathAnalysisPageMonitorRecording : MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI _elapsedTimeText;
        [SerializeField]
        private ButtonBehaviour _completeButton;
        [SerializeField]
        private TextMeshProUGUI _maximumTimeText;

        /// <summary>
        /// Null until MonitorRecorderGroup is called; while it is null, Update shows a placeholder
        /// message instead of a time.
        /// </summary>
        private PathRecorderGroup _linkedRecorderGroup;
        private PathAnalysisManager _manager;

        private ComponentManipulationAnalysisManager _cmaManager;
        /// <summary>
        /// Guards against adding the handler twice and against removing a handler that was never
        /// added.
        /// </summary>
        private bool _subscribedToCMACompleteAction;
        private bool _hasInitialised;

        /// <summary>
        /// Only the first call caches the manager instance; later calls return early.
        /// </summary>
        public void Initialise()
        {
            if (_hasInitialised)
                return;

            _manager = PathAnalysisManager.Instance;
            _hasInitialised = true;
        }

        public void MonitorRecorderGroup(PathRecorderGroup groupToTrack, bool isCMARecording)
        {
            _linkedRecorderGroup = groupToTrack;

            //only show the maximum time text if recording a video
            _maximumTimeText.gameObject.SetActive(false);
            // The label is hidden before this check so that the limit text from an earlier video
            // recording is not left showing on a recording without video.
            if (_manager.CaptureVideoNextRecording)
                RecordVideoCapture();

            if (isCMARecording)
                SubscribeToCMAStateChangeAction();
            else
                UnsubscribeFromCMAStateChangeAction();

            UpdateVisuals();
        }

        private void RecordVideoCapture()
        {
            _maximumTimeText.gameObject.SetActive(true);
            string maxTimeString = UnityHelpers.GetTimeDisplayString(PathAnalysisManager.MAXIMUM_PATH_VIDEO_RECORDING_TIME);
            _maximumTimeText.SetText($"Maximum Time: {maxTimeString}");

            _manager.StartRecordingVideoCapture(false);
        }

        private void SubscribeToCMAStateChangeAction()
        {
            if (_cmaManager == null)
                _cmaManager = ComponentManipulationAnalysisManager.Instance;

            if (!_subscribedToCMACompleteAction)
            {
                _cmaManager.CurrentCMAStateChanged += OnCurrentCMAStateChanged;
                // Called once straight away so the button matches the CMA state that already held
                // before subscribing, not only later changes.
                OnCurrentCMAStateChanged(_cmaManager.CurrentCMAState);

                _subscribedToCMACompleteAction = true;
            }
        }
        private void UnsubscribeFromCMAStateChangeAction()
        {
            if (_subscribedToCMACompleteAction)
            {
                _cmaManager.CurrentCMAStateChanged -= OnCurrentCMAStateChanged;
                _subscribedToCMACompleteAction = false;
            }
        }

        /// <summary>
        /// Passing true cancels the group, while the complete handler stops it with no argument.
        /// Cancelling also restores the transition mode saved before an external-view video began
        /// and disposes of any capture manager; the complete path does neither.
        /// </summary>
        public void OnCancelRecordingButtonPressed()
        {
            _manager.StopRecorderGroup(true); //cancel recording

            if (_manager.NextRecordingVideoType == PathAnalysisManager.PathVideoType.ExternalView)
                TransitionInterfaceManager.Instance.OnTransitionModeChangedOverride(_manager.TransitioningValueBeforeRecordingVideo);

            if (_manager.CurrentVideoCaptureManager != null)
                _manager.DestroyCurrentVideoCaptureManager();
        }

        public void OnCompleteRecordingButtonPressed()
        {
            // When no video was requested, only the recorder group is stopped.
            if (_manager.CaptureVideoNextRecording)
                _manager.CurrentVideoCaptureManager.StopRecordingVideo();

            _manager.StopRecorderGroup();
        }

        public void OnCurrentCMAStateChanged(CMAState newState)
        {
            UpdateVisuals();
        }
        private void UpdateVisuals()
        {
            // During a CMA recording, finishing is allowed only once the manipulation has been
            // completed successfully; otherwise the user may finish at any time.
            if (_manager.CurrentlyManagingCMARecording)
                _completeButton.interactable = _cmaManager.CurrentCMAState == CMAState.ManipulationSuccessfullyComplete;
            else
                _completeButton.interactable = true;
        }

        private void Update()
        {
            if (_linkedRecorderGroup != null)
            {
                double elapsedTime = _linkedRecorderGroup.GetLatestElapsedTime();
                _elapsedTimeText.text = UnityHelpers.GetTimeDisplayString(elapsedTime);

                if (_manager.CaptureVideoNextRecording)
                {
                    // The check is >=, so reaching the limit exactly also ends the recording. It
                    // goes through the same path as the complete button, stopping the video before
                    // the recorder group.
                    if (elapsedTime >= PathAnalysisManager.MAXIMUM_PATH_VIDEO_RECORDING_TIME)
                        OnCompleteRecordingButtonPressed();
                }
            }
            else
                _elapsedTimeText.text = "No Path Recorders Active";
        }
    }
}
