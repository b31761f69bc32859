/*
 * Runs path analysis recording in the scene: Initialise wires a panel, a recording manager and a
 * display manager together and subscribes to presenter, menu-mode and recorder-group events. A
 * recording starts straight away, after a countdown coroutine, or on the first component
 * manipulation. While one is pending or running, undo, teleport and the tabletop toggle are
 * switched off. Optional video capture runs alongside, either live or as a replay of a finished
 * path with the rest of the UI hidden, and on save the file is read into a PathVideo. Definitions
 * are kept as a loaded baseline, a list of new recordings and a list of GUIDs to delete.
 * GetDefinitionsToSaveToLayout merges them by GUID and uploads pending video bytes, and
 * NotifyLayoutSaveCompleted turns the merged result into the new baseline.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Tallafen.ProductionLayout;
using Tallafen.ProductionLayout.ComponentManipulationAnalysis;
using Solrelia.InteractionMenu;
using Solrelia.Panels;
using Solrelia.PathAnalysis.OrthogonalAnimation;
using UnityEngine;
using XR.External;
using XR.General;
using XR.RoomTransition;
using XR.Utility;

namespace Solrelia.PathAnalysis
{
    /// <summary>
    /// MonoBehaviour exposed through the static Instance, which EnsureInstance sets. Initialise
    /// runs its body only once; OnMenuModeChanged ignores calls until that body has finished.
    /// </summary>
    public class PathAnalysisManager : MonoBehaviour
    {
        public static string XML_FILENAME = "pathAnalysis.xml";
        /// <summary>
        /// PlayerPrefs key read and written by RecorderPollRate.
        /// </summary>
        public static string PREF_KEY_RECORDER_POLL_RATE = "PathAnalysisRecorderPollRate";
        /// <summary>
        /// Appended directly after the video GUID to build the cached file name in
        /// GetFilePathForPathVideo.
        /// </summary>
        public static string PATH_VIDEO_FILE_SUFFIX = "PA-Video.mp4";

        public static string DEFAULT_PATH_ANALYSIS_NAME = "Path";
        public static string DEFAULT_PATH_VIDEO_HEAD_VIEW_NAME = "Head View";
        public static string DEFAULT_PATH_VIDEO_EXTERNAL_VIEW_NAME = "External View";

        public static Color DEFAULT_PATH_COLOR = new Color(0.38f, 0.843f, 1f);

        public enum ManipulationSelectionMode
        {
            Grab,
            ManipulationBox,
        }

        /// <summary>
        /// Passed as the duration to RecordVideo for live recordings; post-recording videos use the
        /// overview page's path duration instead.
        /// </summary>
        public const int MAXIMUM_PATH_VIDEO_RECORDING_TIME = 150;
        public const int PATH_VIDEO_RECORDING_TIMEOUT_TIME = 30;
        /// <summary>
        /// Seconds that video capture keeps running after the recorder group stops, applied through
        /// WaitForSeconds in StopRecordingAfterDelay.
        /// </summary>
        public const float PATH_RECORDING_VIDEO_DELAY = .175f;

        public enum PathVideoType
        {
            HeadView,
            ExternalView
        }

        /// <summary>
        /// Set only by EnsureInstance, so the most recent caller becomes the instance.
        /// </summary>
        public static PathAnalysisManager Instance { get; private set; }

        [SerializeField]
        private PathAnalysisPanel _pathPanel;

        [SerializeField]
        private PathRecordingManager _recordingManager;

        [SerializeField]
        private PathDisplayManager _displayManager;

        /// <summary>
        /// Baseline definitions from the loaded layout, replaced by
        /// SetInitialPathAnalysisDefinitions and by NotifyLayoutSaveCompleted.
        /// </summary>
        private List<PathAnalysisDefinition> _layoutInitialPathAnalysisDefs = new List<PathAnalysisDefinition>();
        /// <summary>
        /// Recordings saved since the last layout save; a definition here overrides a baseline
        /// definition with the same GUID when the lists are merged.
        /// </summary>
        private List<PathAnalysisDefinition> _newPathAnalysisDefsToSave = new List<PathAnalysisDefinition>();
        /// <summary>
        /// GUIDs of baseline definitions to leave out of the merged list; cleared after a layout
        /// save.
        /// </summary>
        private List<Guid> _layoutInitialPathAnalysisGuidsToDelete = new List<Guid>();

        private ComponentManipulationAnalysisManager _cmaManager;
        private OrthogonalAnimationManager _orthogAnimManager;

        private TimeAndMotionLicenseManager _tmLicenseManager;

        /// <summary>
        /// Created by StartRecordingVideoCapture. When it is non-null at save time,
        /// SavePathAnalysisDefinitionToLayout attaches the recorded file to the definition.
        /// </summary>
        private VideoCaptureManager _currentVideoCaptureManager;

        /// <summary>
        /// Non-null only while the countdown coroutine is pending. It is cleared when the countdown
        /// ends or is cancelled, and it blocks a second countdown from starting.
        /// </summary>
        private Coroutine _startRecordingAfterDelayCoroutine;

        /// <summary>
        /// Set when the user acknowledges the unsaved-recordings warning, and reset whenever this
        /// client becomes host again.
        /// </summary>
        private bool _changeHostUnsavedRecordingsWarningHasShown;

        /// <summary>
        /// True from RequestCMAPathAnalysis until the user backs out or CMA mode ends. It decides
        /// whether starting a recording moves the CMA state and whether CMA completion stops the
        /// recording.
        /// </summary>
        private bool _currentlyManagingCMARecording;
        public PathAnalysisPanel Panel => _pathPanel;

        /// <summary>
        /// Starts true, so if the first presenter-state call reports false, the current recorder
        /// group and unsaved recordings are cleared.
        /// </summary>
        private bool _isHost = true;
        public bool IsHost => _isHost;

        public TimeAndMotionLicenseManager TMLicenseManager => _tmLicenseManager;

        private bool _hasInitialised;

        public bool HasUnsavedChanges => UnsavedPathRecordingsCount > 0 || UnsavedDeletionsCount > 0;

        public bool HasStartRecordingAfterDelayCountdown => _startRecordingAfterDelayCoroutine != null;

        /// <summary>
        /// Waiting for a manipulation is not stored separately; it is read from the recording
        /// manager's reaction mode, which StartNewRecordingAfterComponentManipulation sets and
        /// CancelWaitForManipulation resets.
        /// </summary>
        public bool IsWaitingForManipulationBeforeRecordingStart => _recordingManager.NewTrackerReactionMode == NewTrackerReactionMode.StartOnFirstComponent;

        /// <summary>
        /// False when no CMA manager has been linked yet.
        /// </summary>
        public bool CMAModeActive => _cmaManager != null && _cmaManager.InCMAMode;

        public bool CurrentlyManagingCMARecording => _currentlyManagingCMARecording;

        private bool _captureVideoNextRecording;
        public bool CaptureVideoNextRecording { get => _captureVideoNextRecording; set => _captureVideoNextRecording = value; }

        private bool _isInPostRecordingVideoMode;
        /// <summary>
        /// Marks that a replay video is being made. SetPostRecordingVideoFilePath checks it before
        /// acting, and saving a definition clears it.
        /// </summary>
        public bool IsCapturingPostRecordingVideo { get => _isInPostRecordingVideoMode; set => _isInPostRecordingVideoMode = value; }


        private bool _captureAudioInVideoRecordings = true;
        public bool CaptureAudioInVideoRecordings { get => _captureAudioInVideoRecordings; set => _captureAudioInVideoRecordings = value; }

        /// <summary>
        /// Chooses the camera used by StartRecordingVideoCapture and how the saved PathVideo is
        /// typed and named.
        /// </summary>
        private PathVideoType _nextRecordingVideoType;
        public PathVideoType NextRecordingVideoType { get => _nextRecordingVideoType; set => _nextRecordingVideoType = value; }

        private string _currentVideoRecordingFilePath;
        public string CurrentVideoRecordingFilePath { get => _currentVideoRecordingFilePath; set => _currentVideoRecordingFilePath = value; }

        private Camera _currentAlternativeViewCamera;
        public Camera CurrentAlternativeViewCamera { get => _currentAlternativeViewCamera; set => _currentAlternativeViewCamera = value; }

        /// <summary>
        /// Transition state captured before video capture forces transitions off; it is restored
        /// after the video file is produced or the replay setup is torn down.
        /// </summary>
        private bool _transitioningValueBeforeRecordingVideo;
        public bool TransitioningValueBeforeRecordingVideo => _transitioningValueBeforeRecordingVideo;

        /// <summary>
        /// Derived only from the panel's interface state, not from the recording manager.
        /// </summary>
        public bool IsRecordingInProgress
        {
            get
            {
                return _pathPanel.CurrentInterfaceState == InterfaceState.RecordingInProgress;
            }
        }

        /// <summary>
        /// Both counts treat a null list as zero, so HasUnsavedChanges stays valid even before the
        /// lists are recreated.
        /// </summary>
        public int UnsavedPathRecordingsCount => _newPathAnalysisDefsToSave == null ? 0 : _newPathAnalysisDefsToSave.Count;
        public int UnsavedDeletionsCount => _layoutInitialPathAnalysisGuidsToDelete == null ? 0 : _layoutInitialPathAnalysisGuidsToDelete.Count;

        public bool ChangeHostUnsavedRecordingsWarningHasShown => _changeHostUnsavedRecordingsWarningHasShown;

        /// <summary>
        /// Persisted in PlayerPrefs, so the value survives sessions; it reads 0.5 when nothing has
        /// been stored.
        /// </summary>
        public float RecorderPollRate
        {
            get
            {
                return PlayerPrefs.GetFloat(PREF_KEY_RECORDER_POLL_RATE, 0.5f);
            }
            set
            {
                PlayerPrefs.SetFloat(PREF_KEY_RECORDER_POLL_RATE, value);
            }
        }

        public VideoCaptureManager CurrentVideoCaptureManager
        {
            get
            {
                return _currentVideoCaptureManager;
            }
            set
            {
                _currentVideoCaptureManager = value;
            }
        }

        /// <summary>
        /// Raised on every presenter-state notification, including ones that do not change the host
        /// flag.
        /// </summary>
        public Action<bool> HostStatusChanged;

        /// <summary>
        /// Raised by NotifyLayoutSaveCompleted after the baseline has been rebuilt.
        /// </summary>
        public Action LayoutSaveCompleted;

        public void EnsureInstance()
        {
            Instance = this;
        }

        /// <summary>
        /// Order matters here: the current presenter state is applied before subscribing,
        /// sub-managers are initialised before the panel that receives the recording manager, and
        /// monitoring restrictions are lifted last.
        /// </summary>
        public void Initialise()
        {
            if (!_hasInitialised)
            {
                EnsureInstance();

                _tmLicenseManager = TimeAndMotionLicenseManager.Instance;
                // Without a network client the host flag keeps its default of true.
                if (BaseNetworkClientMain.Instance != null)
                {
                    OnPresenterStateChanged(BaseNetworkClientMain.Instance.IsPresenter);
                    BaseNetworkClientMain.Instance.OnPresenterStateChange += OnPresenterStateChanged;
                }

                _displayManager.Initialise();
                _recordingManager.Initialise(this);
                _recordingManager.RecorderGroupStarted += OnRecorderGroupStarted;
                _recordingManager.RecorderGroupStopped += OnRecorderGroupStopped;
                _pathPanel.Initialise(this, _recordingManager);

                // The panel starts hidden; availability is set separately below.
                _pathPanel.SetPanelIsShowing(false);

                InteractionMenuManager.Instance.MenuModeChanged += OnMenuModeChanged;
                // This direct call returns early because _hasInitialised is still false, so the
                // next line sets the first availability from the licence alone.
                OnMenuModeChanged(InteractionMenuManager.Instance.InteractionMenuMode);
                _pathPanel.SetPanelIsAvailable(_tmLicenseManager.TimeAndMotionLicenseAvailable);

                // Puts undo (outside CMA mode), teleport and the tabletop toggle back into their
                // unrestricted state.
                SetRecordingIsMonitoring(false);

                _hasInitialised = true;
            }
        }

        /// <summary>
        /// Applies the CMA manager's current mode at once, then follows later mode and state
        /// changes through events.
        /// </summary>
        public void SetLinkedCMAManager(ComponentManipulationAnalysisManager cmaManager)
        {
            _cmaManager = cmaManager;

            OnCMAModeStatusChanged(cmaManager.InCMAMode);
            _cmaManager.InCMAModeStatusChanged += OnCMAModeStatusChanged;

            _cmaManager.CurrentCMAStateChanged += OnCurrentCMAStateChanged;
        }

        /// <summary>
        /// Same pattern as the CMA link: apply the current orthogonal animation mode, then
        /// subscribe for changes.
        /// </summary>
        public void SetLinkedOrthogonalAnimationManager(OrthogonalAnimationManager orthogAnimManager)
        {
            _orthogAnimManager = orthogAnimManager;

            OnOrthogonalAnimationModeStatusChanged(orthogAnimManager.InOrthogonalAnimationMode);
            _orthogAnimManager.InOrthogonalAnimateModeStatusChanged += OnOrthogonalAnimationModeStatusChanged;
        }

        /// <summary>
        /// Lifts recording restrictions and destroys the panel through Deactivate before removing
        /// this object's remaining event subscriptions.
        /// </summary>
        private void OnDestroy()
        {
            Deactivate();

            _recordingManager.RecorderGroupStarted -= OnRecorderGroupStarted;

            if (_cmaManager != null)
            {
                _cmaManager.InCMAModeStatusChanged -= OnCMAModeStatusChanged;

                _cmaManager.CurrentCMAStateChanged -= OnCurrentCMAStateChanged;
            }

            // The alternative-view indicator is a separate GameObject, so it is destroyed
            // explicitly here.
            if (_pathPanel.VideoOptionsPanel.CurrentAlternativeViewIndicator != null)
            {
                Destroy(_pathPanel.VideoOptionsPanel.CurrentAlternativeViewIndicator.gameObject);
            }

            // Null checks let teardown go ahead when the network client or menu manager no longer
            // exists.
            if (BaseNetworkClientMain.Instance != null)
            {
                BaseNetworkClientMain.Instance.OnPresenterStateChange -= OnPresenterStateChanged;
            }

            if (InteractionMenuManager.Instance != null)
            {
                InteractionMenuManager.Instance.MenuModeChanged -= OnMenuModeChanged;
            }
        }

        /// <summary>
        /// Lifts monitoring restrictions, stops reacting to menu mode changes and destroys the
        /// panel; the other event subscriptions stay in place.
        /// </summary>
        public void Deactivate()
        {
            SetRecordingIsMonitoring(false);
            InteractionMenuManager.Instance.MenuModeChanged -= OnMenuModeChanged;
            _pathPanel.DestroyPanel();
        }

        /// <summary>
        /// Used directly and at the end of the countdown. The head tracker exists before the
        /// reaction mode switches to RecordAny and recorders are ensured for the trackers.
        /// </summary>
        public void StartNewUserTransformRecording()
        {
            EnsureUserHeadTransformTracker();

            _recordingManager.SetNewTrackerReactionMode(NewTrackerReactionMode.RecordAny);
            _recordingManager.EnsureTransformTrackersHaveRecorders();

            // During a CMA-managed recording the CMA flow moves to ManipulatingComponent together
            // with the recording.
            if (_currentlyManagingCMARecording)
            {
                _cmaManager.SetCurrentState(CMAState.ManipulatingComponent);
            }

            // Orthogonal animations start together with the recording when that manager is linked.
            if (_orthogAnimManager != null)
            {
                _orthogAnimManager.StartAnimations();
            }
        }

        /// <summary>
        /// Only one countdown can run; a second call logs an error and is ignored, keeping the
        /// first call's callbacks.
        /// </summary>
        public void StartNewRecordingAfterDelay(float delaySeconds, Action<float> countdownTimerChangedCallback, Action countdownCompleteCallback)
        {
            if (_startRecordingAfterDelayCoroutine != null)
            {
                Debug.LogError("Already waiting for Recording to Start, returning");
                return;
            }

            // For the length of the countdown the reaction mode is StoreInList, and restrictions
            // already apply through SetRecordingIsMonitoring(true).
            _recordingManager.SetNewTrackerReactionMode(NewTrackerReactionMode.StoreInList);
            SetRecordingIsMonitoring(true);

            _startRecordingAfterDelayCoroutine = StartCoroutine(StartRecordingAfterTime(delaySeconds, countdownTimerChangedCallback, countdownCompleteCallback));
        }

        /// <summary>
        /// Sets the StartOnFirstComponent mode, which IsWaitingForManipulationBeforeRecordingStart
        /// reports. The head tracker is ensured and restrictions apply while waiting.
        /// </summary>
        public void StartNewRecordingAfterComponentManipulation()
        {
            _recordingManager.SetNewTrackerReactionMode(NewTrackerReactionMode.StartOnFirstComponent);
            EnsureUserHeadTransformTracker();

            SetRecordingIsMonitoring(true);

            if (_currentlyManagingCMARecording)
            {
                _cmaManager.SetCurrentState(CMAState.ManipulatingComponent);
            }
        }

        /// <summary>
        /// postRecordingVideo true records a replay of the overview's path for its duration; false
        /// records live for up to MAXIMUM_PATH_VIDEO_RECORDING_TIME. The capture manager's filename
        /// event later restores state and stores the file path.
        /// </summary>
        public void StartRecordingVideoCapture(bool postRecordingVideo)
        {
            double recordingDuration = postRecordingVideo ? _pathPanel.OverviewPage.PathDuration : MAXIMUM_PATH_VIDEO_RECORDING_TIME;

            // Live head-view capture leaves transitions alone, while replays and external views
            // save the current state and force transitions off.
            if (postRecordingVideo || _nextRecordingVideoType == PathVideoType.ExternalView)
            {
                _transitioningValueBeforeRecordingVideo = TransitionInterfaceManager.Instance.TransitioningActive;
                TransitionInterfaceManager.Instance.OnTransitionModeChangedOverride(false);
            }

            if(_nextRecordingVideoType == PathVideoType.HeadView)
            {
                if (postRecordingVideo)
                {
                    // get user ghost head camera
                    Camera userHeadCamera = null;
                    // If several user paths are displayed, the loop keeps the head camera of the
                    // last one found.
                    foreach (var pathDisplay in _displayManager.ActivePathDisplays)
                    {
                        if(pathDisplay.PathToDisplay.TrackedObjectType == TrackedObjectType.User)
                        {
                            userHeadCamera = pathDisplay.UserGhostVisuals.HeadCamera;
                        }
                    }

                    // With no user path displayed, the replay falls back to the null camera
                    // argument used for live head-view capture.
                    if(userHeadCamera != null)
                    {
                        _currentVideoCaptureManager = ApplicationManager.Instance.MediaCaptureManager.RecordVideo(recordingDuration, 30.0, CaptureAudioInVideoRecordings, userHeadCamera);
                    }
                    else
                    {
                        _currentVideoCaptureManager = ApplicationManager.Instance.MediaCaptureManager.RecordVideo(recordingDuration, 30.0, CaptureAudioInVideoRecordings, null);
                    }
                }
                else
                {
                    _currentVideoCaptureManager = ApplicationManager.Instance.MediaCaptureManager.RecordVideo(recordingDuration, 30.0, CaptureAudioInVideoRecordings, null);
                }
            }
            else
            {
                // External views use whichever alternative camera was last assigned; the same
                // camera's position is stored on the PathVideo at save time.
                _currentVideoCaptureManager = ApplicationManager.Instance.MediaCaptureManager.RecordVideo(recordingDuration, 30.0, CaptureAudioInVideoRecordings, _currentAlternativeViewCamera);
            }
             
            // Unloading the layout destroys the capture object; DestroyCurrentVideoCaptureManager
            // removes this subscription when it runs.
            ProductionLayoutManager.Instance.LayoutUnloadAction += DestroyCurrentVideoCaptureManager;

            // Live and replay captures need different handling of the finished file, so each gets
            // its own filename callback.
            if (!postRecordingVideo)
            {
                _currentVideoCaptureManager.OnVideoRecordedWithFilename += SetVideoFilePath;
            }
            else
            {
                _currentVideoCaptureManager.OnVideoRecordedWithFilename += SetPostRecordingVideoFilePath;
                StartCoroutine(UpdateBlockingPanelProgress());
            }

            StartCoroutine(MonitorVideoRecording(_currentVideoCaptureManager));
        }


        /// <summary>
        /// Sets the blocking panel's duration once, then copies the overview's path progress every
        /// frame until DisablePostRecordingVideoSetup clears _currentlyRecordingPostRecordingVideo.
        /// </summary>
        private IEnumerator UpdateBlockingPanelProgress()
        {
            double recordingDuration = _pathPanel.OverviewPage.PathDuration;

            _pathPanel.SetCurrentlyRecordingVideoBlockingPanelDuration(recordingDuration);

            while (_currentlyRecordingPostRecordingVideo)
            {
                _pathPanel.SetCurrentlyRecordingVideoBlockingPanelProgress(_pathPanel.OverviewPage.PathProgress);
                yield return null;
            }
        }

        /// <summary>
        /// Restores transitions only for external-view capture, because live head-view capture
        /// never changed them.
        /// </summary>
        private void SetVideoFilePath(string filepath)
        {
            _currentVideoRecordingFilePath = filepath;

            if (_nextRecordingVideoType == PathVideoType.ExternalView)
            {
                TransitionInterfaceManager.Instance.OnTransitionModeChangedOverride(_transitioningValueBeforeRecordingVideo);
            }
        }

        /// <summary>
        /// Displays whose path visuals were visible before replay setup hid them; filled by
        /// EnablePostRecordingVideoSetup and read by both restore paths.
        /// </summary>
        private List<PathDisplay> _pathDisplaysHiddenForPostRecordingVideo;
        private void SetPostRecordingVideoFilePath(string filepath)
        {
            // Check that post recording video mode is still active, as SetVideoFilePath can be called from recording completed/cancelled etc.
            if (!_isInPostRecordingVideoMode)
            {
                return;
            }

            _currentVideoRecordingFilePath = filepath;
            // Stops the capture and restores gestures, menus, panels and display visibility before
            // the overview is redrawn.
            DisablePostRecordingVideoSetup();

            // Redraws the overview in post-recording mode, then hides its video option and
            // selection buttons.
            DisplayPathAnalysisDefinitionOverview(_pathPanel.OverviewPage.CurrentPathAnalysisDefinition, true);

            _pathPanel.OverviewPage.VideoOptionsButton.gameObject.SetActive(false);
            _pathPanel.OverviewPage.VideoSelectionButtonContainer.gameObject.SetActive(false);

            BaseGestureManager.Instance.SetActive(true);
            InteractionMenuManager.Instance.SetInteractionMenuActiveState(true);
            InteractionMenuManager.Instance.SetPanelsDisplayActiveState(true);
            PanelsManager.Instance.ShowSelectedPanels(_panelsMinimisedForPostRecordingVideo);

            TransitionInterfaceManager.Instance.OnTransitionModeChangedOverride(_transitioningValueBeforeRecordingVideo);

            foreach(var pathDisplay in _displayManager.ActivePathDisplays)
            {
                if (pathDisplay.NeedsParentConstraintInPostRecordingVideo)
                {
                    pathDisplay.DetachParentConstraint();
                }
                // Each display first gets its own PathVisualsVisible setting back; the next loop
                // then forces visuals on for every display that setup hid.
                pathDisplay.SetPathVisualsVisibility(pathDisplay.PathVisualsVisible, true);
                pathDisplay.SetVisibility(true);
            }

            foreach (var pathDisplay in _pathDisplaysHiddenForPostRecordingVideo)
            {
                pathDisplay.SetPathVisualsVisibility(true, true);
            }
        }

        /// <summary>
        /// Loop condition for UpdateBlockingPanelProgress; set by EnablePostRecordingVideoSetup and
        /// cleared by DisablePostRecordingVideoSetup.
        /// </summary>
        private bool _currentlyRecordingPostRecordingVideo;
        /// <summary>
        /// Panels that MinimiseAvailablePanels reports it minimised, with the path panel excluded,
        /// so that exactly these can be shown again.
        /// </summary>
        private List<BasePanelBehaviour> _panelsMinimisedForPostRecordingVideo;
        /// <summary>
        /// Prepares a replay capture. It disables gestures and the interaction menu and minimises
        /// every panel except the path panel. It shows the blocking panel at zero progress and sets
        /// the capture and post-recording flags. It then hides every active path display,
        /// remembering which had visible path visuals.
        /// </summary>
        public void EnablePostRecordingVideoSetup()
        {
            BaseGestureManager.Instance.SetActive(false);
            InteractionMenuManager.Instance.SetInteractionMenuActiveState(false);
            InteractionMenuManager.Instance.SetPanelsDisplayActiveState(false);
            _panelsMinimisedForPostRecordingVideo = PanelsManager.Instance.MinimiseAvailablePanels(new List<BasePanelBehaviour>() { _pathPanel});

            _pathPanel.SetCurrentlyRecordingVideoBlockingPanelActive(true);
            _pathPanel.SetCurrentlyRecordingVideoBlockingPanelProgress(0f);

            DisplayPathAnalysisDefinitionOverview(_pathPanel.OverviewPage.CurrentPathAnalysisDefinition, true);

            _captureVideoNextRecording = true;
            _isInPostRecordingVideoMode = true;

            _currentlyRecordingPostRecordingVideo = true;

            List<PathDisplay> pathDisplaysHidden = new List<PathDisplay>();

            foreach (var pathDisplay in _displayManager.ActivePathDisplays)
            {
                // Displays that need it are attached through a parent constraint for the replay
                // and detached again when the setup is undone.
                if (pathDisplay.NeedsParentConstraintInPostRecordingVideo)
                {
                    pathDisplay.AttachParentConstraint();
                }
                if (pathDisplay.PathVisualsVisible)
                {
                    pathDisplaysHidden.Add(pathDisplay);
                    pathDisplay.SetPathVisualsVisibility(false, true);
                }
                pathDisplay.SetVisibility(false);
            }

            _pathDisplaysHiddenForPostRecordingVideo = pathDisplaysHidden;
        }

        /// <summary>
        /// Uses _currentVideoCaptureManager and _pathDisplaysHiddenForPostRecordingVideo without
        /// null checks, so both must be set before this runs. It undoes
        /// EnablePostRecordingVideoSetup and restores the transition state saved when capture
        /// started.
        /// </summary>
        public void DisablePostRecordingVideoSetup()
        {
            _currentVideoCaptureManager.StopRecordingVideo();
            // Clearing this flag ends the UpdateBlockingPanelProgress loop on its next frame.
            _currentlyRecordingPostRecordingVideo = false;

            BaseGestureManager.Instance.SetActive(true);
            InteractionMenuManager.Instance.SetInteractionMenuActiveState(true);
            InteractionMenuManager.Instance.SetPanelsDisplayActiveState(true);
            PanelsManager.Instance.ShowSelectedPanels(_panelsMinimisedForPostRecordingVideo);

            _pathPanel.SetCurrentlyRecordingVideoBlockingPanelActive(false);

            foreach (var pathDisplay in _displayManager.ActivePathDisplays)
            {
                if (pathDisplay.NeedsParentConstraintInPostRecordingVideo)
                {
                    pathDisplay.DetachParentConstraint();
                }

                pathDisplay.SetPathVisualsVisibility(pathDisplay.PathVisualsVisible, true);
                pathDisplay.SetVisibility(true);
            }

            foreach (var pathDisplay in _pathDisplaysHiddenForPostRecordingVideo)
            {
                pathDisplay.SetPathVisualsVisibility(true, true);
            }

            TransitionInterfaceManager.Instance.OnTransitionModeChangedOverride(_transitioningValueBeforeRecordingVideo);
        }

        /// <summary>
        /// The file sits in the cache folder, named with the video GUID followed directly by
        /// PATH_VIDEO_FILE_SUFFIX.
        /// </summary>
        public string GetFilePathForPathVideo(PathVideo pathVideo)
        {
            return System.IO.Path.Combine(Managers.Get<FileCacheManager>().CachePath, $"{pathVideo.PathVideoGUID}{PATH_VIDEO_FILE_SUFFIX}");
        }

        /// <summary>
        /// Displays the "recording is in progress" panel while video capture is in progress
        /// </summary>
        private IEnumerator MonitorVideoRecording(VideoCaptureManager videoCaptureManager)
        {
            // When capture is running, it waits until capture stops or progress reaches 1.0. It
            // then shows "Processing video..." if a capture was requested and waits until capture
            // stops. When capture was not running at the start, it goes straight to the error
            // check.
            if (videoCaptureManager.IsRecording)
            {
                while (videoCaptureManager.IsRecording && videoCaptureManager.Progress < 1.0)
                {
                    yield return null;
                }

                if (CaptureVideoNextRecording)
                {
                    _pathPanel.ProgressPanel.ShowProgress("Processing video...", null, true);
                    _pathPanel.ProgressPanel.SetProgress(0, true);
                }

                while (videoCaptureManager.IsRecording)
                {
                    yield return null;
                }
            }

            // On error the capture object is destroyed and the error is shown, but the completed
            // interface below is still displayed.
            if(videoCaptureManager.RecordingError)
            {
                Destroy(videoCaptureManager.gameObject);
                _pathPanel.ErrorPanel.ShowError("Recording Error", videoCaptureManager.RecordingErrorMessage, true);
            }

            _pathPanel.DisplayRecordingCompletedInterface(PathRecordingManager.Instance.CurrentGroup);
            _pathPanel.ProgressPanel.SetProgress(1, true);
        }

        /// <summary>
        /// Does nothing when no countdown is pending. Otherwise it stops the coroutine before its
        /// completion callback can fire and lifts the restrictions.
        /// </summary>
        public void CancelRecordAfterDelayCountdown()
        {
            if (_startRecordingAfterDelayCoroutine != null)
            {
                StopCoroutine(_startRecordingAfterDelayCoroutine);
                _startRecordingAfterDelayCoroutine = null;
                SetRecordingIsMonitoring(false);
            }
        }

        /// <summary>
        /// Acts only while waiting for a first manipulation, resetting the reaction mode to None
        /// and lifting the restrictions.
        /// </summary>
        public void CancelWaitForManipulation()
        {
            if (IsWaitingForManipulationBeforeRecordingStart)
            {
                _recordingManager.SetNewTrackerReactionMode(NewTrackerReactionMode.None);
                SetRecordingIsMonitoring(false);
            }
        }

        /// <summary>
        /// true applies the recording restrictions and false lifts them. Undo is toggled only
        /// outside CMA mode; teleport and the tabletop toggle are always set.
        /// </summary>
        private void SetRecordingIsMonitoring(bool monitoringRecording)
        {
            if (!CMAModeActive)
            {
                SetUndoManagerAvailable(!monitoringRecording);
            }

            // Teleportation (within scenery) whilst recording messes up path analysis
            PlayerManager.Instance.TeleportIsAllowed = !monitoringRecording;

            // Tabletop mode doesn't work well with Path Analysis
            MenuRowLayoutManage.Instance.SetTabletopViewToggleInteractable(!monitoringRecording);
        }

        /// <summary>
        /// Recorder group start and stop drive the same restrictions as the manual start and cancel
        /// paths.
        /// </summary>
        private void OnRecorderGroupStarted(PathRecorderGroup newGroup)
        {
            SetRecordingIsMonitoring(true);
        }

        /// <summary>
        /// The cancellation flag does not change the outcome here; restrictions are lifted either
        /// way.
        /// </summary>
        private void OnRecorderGroupStopped(PathRecorderGroup newGroup, bool isCancellation)
        {
            SetRecordingIsMonitoring(false);
        }

        public void SetUndoManagerAvailable(bool isAvailable)
        {
            // When enabling undo, ignoring active-state changes is switched off first, so the
            // SetState(true) call that follows takes effect.
            if (isAvailable)
            {
                UndoManager.Instance.SetIsIgnoringActiveStateChanges(false);
                UndoManager.Instance.SetState(true);
            }
            else
            {
                // These need to be called in this order because VERY OFTEN, the PathAnalysisTransformTrackers 
                // move the user's head across rooms, stopping their SetActive(true) calls from doing anything.
                UndoManager.Instance.SetState(false);
                UndoManager.Instance.SetIsIgnoringActiveStateChanges(true);
            }
        }

        /// <summary>
        /// Stops the current recorder group, then has the orthogonal animation manager return all
        /// animations to their start.
        /// </summary>
        public void StopRecorderGroup(bool isCancellation = false)
        {
            _recordingManager.StopCurrentRecorderGroup(isCancellation);

            if (_orthogAnimManager != null)
            {
                _orthogAnimManager.AllAnimationsToStart();
            }
        }

        /// <summary>
        /// Only new recordings are dropped; queued deletions of baseline definitions remain
        /// pending.
        /// </summary>
        public void ClearUnsavedRecordings()
        {
            Debug.LogWarning("Clearing Unsaved Path Recordings");
            _newPathAnalysisDefsToSave.Clear();
        }

        /// <summary>
        /// The countdown callback gets the remaining seconds each frame and the last value can be
        /// slightly below zero; a delay of zero or less starts recording on the next frame.
        /// </summary>
        private IEnumerator StartRecordingAfterTime(float time, Action<float> countdownTimerChangedCallback, Action countdownCompleteCallback)
        {
            float startRecordingCountdownTime = time;

            // A zero or negative delay still waits one frame, so recording never starts inside the
            // call that began the countdown.
            if (startRecordingCountdownTime <= 0)
            {
                yield return null;
            }

            while (startRecordingCountdownTime > 0)
            {
                startRecordingCountdownTime -= Time.deltaTime;

                countdownTimerChangedCallback(startRecordingCountdownTime);

                yield return null;
            }

            StartNewUserTransformRecording();

            // The field is cleared before the completion callback, so the callback sees
            // HasStartRecordingAfterDelayCountdown as false.
            _startRecordingAfterDelayCoroutine = null;
            countdownCompleteCallback();
        }

        /// <summary>
        /// Looks on the head pointer transform and adds a tracker initialised as
        /// TrackedObjectType.User only when none exists, so repeated starts reuse the same tracker.
        /// </summary>
        private PathAnalysisTransformTracker EnsureUserHeadTransformTracker()
        {            
            Transform headTransform = BaseGazeManager.Instance.FPSPointerManagerTransform;
            var tracker = headTransform.gameObject.GetComponent<PathAnalysisTransformTracker>();
            if (tracker == null)
            {
                tracker = headTransform.gameObject.AddComponent<PathAnalysisTransformTracker>();
                tracker.Initialise(TrackedObjectType.User);
            }

            return tracker;
        }

        /// <summary>
        /// Removes its own layout-unload subscription first, then destroys the capture object only
        /// if one exists.
        /// </summary>
        public void DestroyCurrentVideoCaptureManager()
        {
            ProductionLayoutManager.Instance.LayoutUnloadAction -= DestroyCurrentVideoCaptureManager;
            if (_currentVideoCaptureManager != null)
            {
                Destroy(_currentVideoCaptureManager.gameObject);
            }
        }

        // CMA

        public void RequestCMAPathAnalysis()
        {
            // Shows the CMA start-recording interface and marks the next recording as managed by
            // the CMA flow.
            _pathPanel.DisplayStartRecordingInterfaceForCMAMode();
            SetManagingCMARecordingState(true);
        }

        /// <summary>
        /// Tells the CMA manager the user left before recording, and stops managing the CMA
        /// recording.
        /// </summary>
        public void BackFromCMAStartRecordingRequested()
        {
            _cmaManager.UserBackedOutOfPathAnalysisStartRecording();
            SetManagingCMARecordingState(false);
        }

        /// <summary>
        /// Returns the panel to the CMA interface, tells the CMA manager, and stops managing the
        /// CMA recording.
        /// </summary>
        public void BackFromCompletedCMARecording()
        {
            _pathPanel.DisplayCMAInterface();
            _cmaManager.UserBackedOutFromCompletedCMARecording();
            SetManagingCMARecordingState(false);
        }

        private void SetManagingCMARecordingState(bool isManagingCMARecording)
        {
            _currentlyManagingCMARecording = isManagingCMARecording;
        }

        /// <summary>
        /// Reacts only to successful completion of a CMA-managed recording, and only when the CMA
        /// manager asks for recording to end on completion. When video is being captured, stopping
        /// goes through the delayed coroutine.
        /// </summary>
        public void OnCurrentCMAStateChanged(CMAState newState)
        {
            if (newState == CMAState.ManipulationSuccessfullyComplete && _currentlyManagingCMARecording)
            {
                if (!_cmaManager.EndPathAnalysisRecordingOnCMACompletion)
                {
                    return;
                }

                if (CaptureVideoNextRecording)
                {
                    StartCoroutine(StopRecordingAfterDelay());
                    return;
                }

                StopRecorderGroup();
            }
        }

        /// <summary>
        /// The recorder group stops at once, and video capture runs PATH_RECORDING_VIDEO_DELAY,
        /// 0.175 seconds, longer before it is stopped.
        /// </summary>
        private IEnumerator StopRecordingAfterDelay()
        {
            StopRecorderGroup();
            yield return new WaitForSeconds(PATH_RECORDING_VIDEO_DELAY);
            CurrentVideoCaptureManager.StopRecordingVideo();
        }
        public void DisplayPathAnalysisDefinitionOverview(PathAnalysisDefinition definition, bool postRecordingVideo)
        {
            _pathPanel.DisplayPathAnalysisOverview(definition, postRecordingVideo);
        }

        public void DisplayMultiplePathAnalysisDefinitionsOverview(List<PathAnalysisDefinition> definitions)
        {
            _pathPanel.DisplayMultiplePathAnalysisOverviews(definitions);
        }

        /// <summary>
        /// A definition still in the unsaved list is simply removed from it; any other definition
        /// has its GUID queued, which GetDefinitionsToSaveToLayout then skips.
        /// </summary>
        public void DeletePathAnalysisDefinition(PathAnalysisDefinition definition)
        {
            if (_newPathAnalysisDefsToSave.Contains(definition))
            {
                Debug.LogWarning("Definition with name " + definition.Name + " found in newPathAnalysisDefsToSave, removing");
                _newPathAnalysisDefsToSave.Remove(definition);
            } else {
                _layoutInitialPathAnalysisGuidsToDelete.Add(definition.GUID);
            }
        }

        /// <summary>
        /// The panel is available only in the three single-user modes, and only with a time and
        /// motion licence; every other mode makes it unavailable.
        /// </summary>
        private void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            if(!_hasInitialised)
            {
                return;
            }

            bool available = false;

            switch (newMenuMode)
            {
                case InteractionMenuMode.SingleUserLayouts:
                case InteractionMenuMode.SingleUserCleanMode:
                case InteractionMenuMode.SingleUserFocusMode:
                    available = true;
                    break;
            }

            _pathPanel.SetPanelIsAvailable(available && _tmLicenseManager.TimeAndMotionLicenseAvailable);
        }

        /// <summary>
        /// Keeps the passed list itself as the baseline, without a copy, and calls
        /// InitialiseFromXML on each definition.
        /// </summary>
        public void SetInitialPathAnalysisDefinitions(List<PathAnalysisDefinition> originalDefinitions)
        {
            Debug.LogWarning("Loaded Layout contained some Path Analysis Definition data, PathAnalysisManager is storing a reference to these objects");
            _layoutInitialPathAnalysisDefs = originalDefinitions;

            foreach (PathAnalysisDefinition definition in _layoutInitialPathAnalysisDefs)
            {
                definition.InitialiseFromXML();
            }
        }

        /// <summary>
        /// Leaves post-recording mode, gives the definition a GUID if it has none, and stamps the
        /// UTC time and the Desktop platform. It attaches any captured video, adds the definition
        /// to the unsaved list and runs the merge, which uploads pending video bytes. onComplete
        /// may be null.
        /// </summary>
        public void SavePathAnalysisDefinitionToLayout(PathAnalysisDefinition definition, Action onComplete)
        {
            _isInPostRecordingVideoMode = false;

            if (definition.GUID == Guid.Empty)
            {
                definition.GUID = Guid.NewGuid();
                Debug.LogWarning("Generated new GUID for Path Analysis definition - " + definition.GUID);
            }

            definition.LastModifiedTimeUTC = DateTime.UtcNow;

            definition.RecordingPlatform = XRServer.DevicePlatform.Desktop;

            if (_currentVideoCaptureManager != null)
            {
                // Reads the whole file at the path stored by the filename callback into memory;
                // the bytes stay on the PathVideo until the merge uploads them.
                byte[] videoBytes = System.IO.File.ReadAllBytes(_currentVideoRecordingFilePath);

                PathVideo pathVideo = new PathVideo();
                pathVideo.VideoResolution = new Vector2Int(_currentVideoCaptureManager.RecordingWidth, _currentVideoCaptureManager.RecordingHeight);

                pathVideo.Type = _nextRecordingVideoType;

                pathVideo.VideoBytes = videoBytes;

                List<string> pathVideoNames = new List<string>();

                if (definition.PathVideos != null)
                {
                    // Head-view names are left out, so only external-view names count when picking
                    // the next free name.
                    pathVideoNames = definition.PathVideos.Where(o => o.Name != DEFAULT_PATH_VIDEO_HEAD_VIEW_NAME).Select(o => o.Name).ToList();
                }

                // A head-view video always gets the fixed head-view name. An external view gets
                // the name that GetNextAvailableName derives from "External View" and the existing
                // external names.
                if(pathVideo.Type == PathVideoType.HeadView)
                {
                    pathVideo.Name = DEFAULT_PATH_VIDEO_HEAD_VIEW_NAME;
                }
                else
                {
                    pathVideo.Name = UnityHelpers.GetNextAvailableName(DEFAULT_PATH_VIDEO_EXTERNAL_VIEW_NAME, pathVideoNames);
                }

                if(pathVideo.Type == PathVideoType.ExternalView)
                {
                    pathVideo.ExternalViewPosition = _currentAlternativeViewCamera.transform.position;
                }

                if (definition.PathVideos != null)
                {
                    definition.PathVideos.Add(pathVideo);
                }
                else
                {
                    definition.PathVideos = new List<PathVideo>()
                    {
                        pathVideo
                    };
                }

                // Unity's overloaded null check treats the destroyed capture object as null once
                // destruction completes, so later saves skip this block unless a new capture
                // starts.
                Destroy(_currentVideoCaptureManager.gameObject);
            }

            if (_newPathAnalysisDefsToSave == null)
            {
                _newPathAnalysisDefsToSave = new List<PathAnalysisDefinition>();
            }
            _newPathAnalysisDefsToSave.Add(definition);

            // Called for its side effect: video bytes of unsaved definitions are uploaded and
            // replaced with their returned GUIDs.
            GetDefinitionsToSaveToLayout();

            if (onComplete != null)
            {
                onComplete();
            }
        }

        public IEnumerator DownloadPathVideo(PathVideo pathVideo)
        {
            // Downloads into the cache path that GetFilePathForPathVideo gives; the coroutine ends
            // once the task completes, whether it succeeded or failed.
            Task task = WebClientManager.Instance.DownloadNonProcMediaAsync(pathVideo.PathVideoGUID, GetFilePathForPathVideo(pathVideo), null);

            yield return new WaitUntil(() => task.IsCompleted);
        }

        public List<PathAnalysisDefinition> GetInstanceDefinitionsToList()
        {
            return GetDefinitionsToSaveToLayout();
        }

        /// <summary>
        /// Merges by GUID. For example, a baseline of A and B with B queued for deletion and new
        /// definitions A' and C gives A' (replacing A) and C. Video bytes of new definitions are
        /// uploaded here, so each call can do network work.
        /// </summary>
        public List<PathAnalysisDefinition> GetDefinitionsToSaveToLayout()
        {
            Dictionary<Guid, PathAnalysisDefinition> pathAnalysisDefinitions = new Dictionary<Guid, PathAnalysisDefinition>();

            // Add initial definitions first (honouring any deletions)
            foreach (PathAnalysisDefinition definition in _layoutInitialPathAnalysisDefs)
            {
                if (_layoutInitialPathAnalysisGuidsToDelete.Contains(definition.GUID))
                {
                    Debug.LogWarning($"Skipping path analysis def with name {definition.Name}, as it has been marked for deletion");
                    continue;
                }
                // Dictionary.Add throws on a repeated key, so baseline GUIDs must be unique.
                pathAnalysisDefinitions.Add(definition.GUID, definition);
            }

            // Add new definitions, overwriting (i.e. new versions of) any with the same GUID
            foreach (PathAnalysisDefinition definition in _newPathAnalysisDefsToSave)
            {
                if(definition.PathVideos != null && definition.PathVideos.Count > 0)
                {
                    var videosSnapshot = definition.PathVideos;
                    // Iterates a copy, because a failed upload removes the video from the
                    // definition's own list inside the loop.
                    foreach (var pathVideo in videosSnapshot.ToList())
                    {
                        if(pathVideo.VideoBytes == null)
                        {
                            continue;
                        }

                        // Upload path video bytes, store the returned guid on the path video and drop its bytes
                        (Guid uploadedFileID, string errorMessage) uploadResult = Task.Run(() => WebClientManager.Instance.ExportNonProcMediaAsync(pathVideo.VideoBytes, "PathAnalysisVideo")).Result;

                        Guid uploadedFileID = uploadResult.uploadedFileID;
                        string errorMessage = uploadResult.errorMessage;

                        // A failed upload shows an error and removes that video from the
                        // definition, which is still kept.
                        if (!string.IsNullOrEmpty(errorMessage))
                        {
                            InteractionMenuManager.Instance.ErrorDisplayInterface.ShowError("Video Upload Error", $"Error occurred while trying to upload video: {errorMessage}", true);
                            definition.PathVideos.Remove(pathVideo);
                            continue;
                        }

                        pathVideo.PathVideoGUID = uploadedFileID;

                        // Dropping the bytes after a successful upload means later merges skip
                        // this video rather than upload it again.
                        pathVideo.VideoBytes = null;
                    }
                }

                // A new definition with a baseline GUID replaces that entry; otherwise it is
                // added.
                if (pathAnalysisDefinitions.ContainsKey(definition.GUID))
                {
                    pathAnalysisDefinitions[definition.GUID] = definition;
                }
                else
                {
                    pathAnalysisDefinitions.Add(definition.GUID, definition);
                }
            }

            return pathAnalysisDefinitions.Values.ToList();
        }

        public List<PathAnalysisDefinition> EnsureDefinitionsContainGlobalPositions(List<PathAnalysisDefinition> definitions)
        {
            // We may encounter documents written before the global position XML element was introduced (transition from Alpha v16 to v17)
            // In these cases, we're assuming the position defaults to 0,0,0 in Unity XML code when it's missing.

            foreach (var definition in definitions)
            {
                // Recomputes every node whose global position is exactly zero, from its local
                // position. The definitions are changed in place and the same list is returned.
                foreach (var path in definition.Paths)
                {
                    var trackedObjType = path.TrackedObjectType;
                    foreach (var node in path.Nodes)
                    {
                        if(node.GlobalPosition == Vector3.zero)
                        {
                            if(trackedObjType == TrackedObjectType.Component)
                            {
                                // Component paths also have the linked component's offset removed.
                                node.GlobalPosition = GetGlobalPositionForPathNode(node.Position, path.LinkedComponentInstance);
                            }
                            else
                            {
                                node.GlobalPosition = GetGlobalPositionForPathNode(node.Position);
                            }
                        }
                    }
                }
            }

            return definitions;
        }

        /// <summary>
        /// Subtracts the component's first-child local position when a component is given, then the
        /// scenery offset, then divides by the CAD unit scale. For example, (2,0,4) with a child at
        /// (1,0,0), an offset of (0,0,1) and a scale of 0.001 gives (1000,0,3000). The component
        /// needs at least one child.
        /// </summary>
        private Vector3 GetGlobalPositionForPathNode(Vector3 PANodePos, ComponentInstance comp = null)
        {
            // remove the component position (we still want the offset accounted for) if found
            // Account for the component transform rather than the tracker pathAnalysis transform!
            if (comp != null)
            {
                Vector3 compPos = comp.transform.GetChild(0).localPosition;
                PANodePos -= compPos;
            }

            // remove the Scenery Offset
            PANodePos -= BaseComponentManager.Instance.SceneryOffset;

            // remove unit scale
            PANodePos /= ApplicationManager.Instance.CurrentBaseCADFile.UnitScale;

            return PANodePos;
        }

        public void NotifyLayoutSaveCompleted()
        {
            // The merge must run before the lists are reset, so new versions and deletions become
            // part of the new baseline.
            _layoutInitialPathAnalysisDefs = GetDefinitionsToSaveToLayout();
            _newPathAnalysisDefsToSave = new List<PathAnalysisDefinition>();
            _layoutInitialPathAnalysisGuidsToDelete = new List<Guid>();

            if (LayoutSaveCompleted != null)
            {
                LayoutSaveCompleted();
            }
        }

        public bool CheckDefinitionIsSavedToLayout(PathAnalysisDefinition definition)
        {
            // Compares object references. A definition saved with
            // SavePathAnalysisDefinitionToLayout is not found until NotifyLayoutSaveCompleted has
            // merged it into the baseline.
            return _layoutInitialPathAnalysisDefs.Contains(definition);
        }

        /// <summary>
        /// Case-insensitive through ToLower; null or empty input is compared as an empty string. It
        /// checks against the merged list, so calling it can also trigger pending video uploads.
        /// </summary>
        public bool CheckNewInstanceNameIsUnique(string newInstanceName)
        {
            if (!string.IsNullOrEmpty(newInstanceName))
            {
                newInstanceName = newInstanceName.ToLower();
            }
            else
            {
                newInstanceName = "";
            }

            foreach (PathAnalysisDefinition definition in GetDefinitionsToSaveToLayout())
            {
                if (newInstanceName == definition.Name.ToLower())
                {
                    // This name is already in use, cannot continue
                    return false;
                }
            }

            return true;
        }

        private void OnCMAModeStatusChanged(bool inCMAMode)
        {
            if (inCMAMode)
            {
                _pathPanel.EnterCMAOverrideMode();
            }
            else
            {
                // Leaving CMA mode also ends any CMA-managed recording state before the panel
                // leaves its override mode.
                SetManagingCMARecordingState(false);
                _pathPanel.ExitCMAOverrideMode();
            }
        }

        private void OnOrthogonalAnimationModeStatusChanged(bool inOrthogAnimMode)
        {
            if (inOrthogAnimMode)
            {
                _pathPanel.EnterOrthogonalAnimationMode();
            }
            else
            {
                _pathPanel.ExitOrthogonalAnimationMode();
            }
        }

        /// <summary>
        /// Builds text such as "2 unsaved Path Analysis recordings and 1 unsaved Path Analysis
        /// deletion", using the singular when a count is one. It returns an empty string when both
        /// counts are zero.
        /// </summary>
        public string GetUnsavedContentString()
        {
            StringBuilder builder = new StringBuilder();

            int numRecordings = UnsavedPathRecordingsCount;
            int numDeletions = UnsavedDeletionsCount;
            if (numRecordings > 0)
            {
                string recordingsPlural = numRecordings == 1 ? "" : "s";
                string recordingsClause = $"{numRecordings} unsaved Path Analysis recording{recordingsPlural}";
                builder.Append(recordingsClause);
            }
            if (numDeletions > 0)
            {
                string deletionsPlural = numDeletions == 1 ? "" : "s";
                string deletionsClause = $"{numDeletions} unsaved Path Analysis deletion{deletionsPlural}";

                if (builder.Length > 0)
                {
                    builder.Append(" and ");
                }

                builder.Append(deletionsClause);
            }

            return builder.ToString();
        }

        private void OnPresenterStateChanged(bool isHost)
        {
            if (_isHost && !isHost)
            {
                // This could happen in the following situations:
                // 1. User has recording(s) waiting to be saved, and is warned about local loss of unsaved recording(s) due to host change
                //      - Had they decided not to warn of this, this code will at least clear the unsaved recordings so they're never saved if someone else re-enters as presenter
                // 2. User does not have unsaved recording(s), but has recording running when they change to non-host, messing up TT/Head tracker counts on any recordings started afterwards
                _recordingManager.ClearCurrentRecorderGroup();
                ClearUnsavedRecordings();
            }

            // The host flag is updated only after the cleanup above, so the check compares the old
            // and new states.
            _isHost = isHost;

            if (HostStatusChanged != null)
            {
                HostStatusChanged(isHost);
            }

            // Becoming host re-arms the warning, so it can show again the next time host is about
            // to change.
            if (isHost)
            {
                _changeHostUnsavedRecordingsWarningHasShown = false;
            }
        }

        /// <summary>
        /// Logs an error on every call, but shows the panel only until the user acknowledges it,
        /// through the callback that sets the flag.
        /// </summary>
        public void ShowChangeHostUnsavedRecordingsWarning()
        {
            Debug.LogError("Change Host Requested, but there are unsaved path analysis recordings");
            if (!_changeHostUnsavedRecordingsWarningHasShown)
            {
                _pathPanel.DisplayUnsavedContentWarning(() => _changeHostUnsavedRecordingsWarningHasShown = true);
            }
        }
    }
}
