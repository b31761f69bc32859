/*
 * Drives the overview panel for recorded path analyses, showing one analysis either as a listing
 * of tracked objects or as its recorded video, or showing several analyses side by side with
 * coloured rows and duration markers. The scrubbing slider's 0 to 1 value is the shared playback
 * position. MonitorPlayback advances it while playing, and SetDisplayProgress and
 * GetVideoTimeForPathProgress turn it into path-display time and video time through the current
 * longest definition. Two private state enums, PlaybackState and OverviewState, decide which
 * subpages, buttons and video player calls are active. Display methods that read the manager
 * references rely on Initialise having run, and DisplayPathAnalysisDefinitionDetails calls it
 * itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Video;
using UnityEngine.UI;
using XR.External;
using XR.General;
using XR.Utility;

namespace Solrelia.PathAnalysis.UI
{
    /// <summary>
    /// Unity component whose public methods are called by the panel and by button events, and whose
    /// OnEnable and OnDestroy resync the video player and remove the handlers that Initialise
    /// subscribes.
    /// </summary>
    public class PathAnalysisOverviewInterface : MonoBehaviour
    {
        #region - Constants -

        //--------------------------------------------------------------------------------------------------------------

        private const string ERROR_MESSAGE_NAME_EMPTY = "The name must not be empty, please enter a name";
        /// <summary>
        /// Both messages are shown through the panel's error panel by CheckNameValidity, which then
        /// returns false so the caller keeps the old name or skips saving.
        /// </summary>
        private const string ERROR_MESSAGE_NAME_NOT_UNIQUE = "This name has already been used for a Path Analysis, please use a different name";

        /// <summary>
        /// Used when a video's resolution has a zero or negative side; 16/9 gives about 1.778.
        /// </summary>
        private const float DEFAULT_ASPECT_RATIO = 16.0f / 9.0f;

        /// <summary>
        /// Colours are given to multiple-path rows by index, so with five entries a sixth
        /// definition (index 5) falls back to blue and matches the first row.
        /// </summary>
        private readonly List<Color> DEFAULT_COLORS_LIST = new List<Color>()
        {
            Color.blue, Color.red, Color.yellow, Color.green, Color.magenta
        };

        #endregion

        #region - Serialized Variables -

        //--------------------------------------------------------------------------------------------------------------

        [SerializeField]
        private ButtonBehaviour _saveButton;

        /// <summary>
        /// Its ValueEditAccepted event is routed to OnNameChangeApplied, and its CanEdit follows
        /// _reviewingRecordingAfterCreation through UpdateSaveElementsAvailability.
        /// </summary>
        [SerializeField]
        private InputFieldEditGroup _nameEditGroup;

        [SerializeField]
        private TextMeshProUGUI _elapsedTimeText;

        /// <summary>
        /// Exactly one of these two subpages is active, chosen by SetOverviewState according to
        /// whether the state is MultiplePathsOverview.
        /// </summary>
        [Header("Path Analysis Overview Subpages")]

        [SerializeField]
        private GameObject _pathPlaybackSubpage;

        [SerializeField]
        private GameObject _multiplePathsSubpage;

        [Header("Multiple Paths Overview Page")]

        [SerializeField]
        private PathAnalysisDefinitionDetailsRow _pathDisplayRowPrefab;

        [SerializeField]
        private Transform _pathDisplayRowParent;

        [SerializeField]
        private Button _showHideAvatarsButton;

        [SerializeField]
        private Image _showHideAvatarsButtonImage;

        [SerializeField]
        private Sprite _showAvatarsSprite;

        [SerializeField]
        private Sprite _hideAvatarsSprite;

        [SerializeField]
        private Button _showHidePathLinesButton;

        [SerializeField]
        private Image _showHidePathLinesButtonImage;

        [SerializeField]
        private Sprite _showPathLinesSprite;

        [SerializeField]
        private Sprite _hidePathLinesSprite;

        /// <summary>
        /// One indicator is created per definition row and sized by that definition's share of the
        /// longest definition's elapsed time.
        /// </summary>
        [SerializeField]
        private PathAnalysisPlaybackDurationIndicator _playbackDurationIndicatorPrefab;

        [SerializeField]
        private RectTransform _playbackProgressIndicatorsContainer;

        [Header("Path Video Related UI")]

        [SerializeField]
        private VideoPlayer _videoPlayer;

        [SerializeField]
        private AudioSource _audioSource;

        /// <summary>
        /// Its ratio is set from each shown video's resolution, and its object is hidden while the
        /// video selection view is open.
        /// </summary>
        [SerializeField]
        private AspectRatioFitter _aspectRatioFitter;

        /// <summary>
        /// Covers the video area while playback is not running and is hidden once Playing starts in
        /// the video view.
        /// </summary>
        [SerializeField]
        private Image _defaultImage;

        [SerializeField]
        private Transform _videoContainer;

        [SerializeField]
        private ProgressPanelViewModel _videoProgressPanel;

        [SerializeField]
        private Button _videoOptionsButton;

        [Header("Change View Type Button")]

        [SerializeField]
        private Transform _changeViewTypeButtonContainer;

        [SerializeField]
        private Image _changeViewTypeButtonImage;

        [SerializeField]
        private Sprite _viewPathVideoSprite;

        [SerializeField]
        private Sprite _viewPathListingsSprite;

        [SerializeField]
        private TooltipBehaviour _changeViewTypeButtonTooltip;

        [Header("Mute/Unmute Button")]

        [SerializeField]
        private Button _muteUnmuteButton;

        [SerializeField]
        private Image _muteUnmuteButtonIconImage;

        [SerializeField]
        private Sprite _muteSprite;

        [SerializeField]
        private Sprite _unmuteSprite;

        [Header("Paths Listing")]

        [SerializeField]
        private Transform _pathListingRowParent;

        [SerializeField]
        private Transform _objectDetailsArea;

        [SerializeField]
        private PathOverviewObjectDetailsRow _objectDetailsRowPrefab;

        [Header("Video Selection Page")]

        [SerializeField]
        private Transform _videoSelectionViewButtonContainer;

        [SerializeField]
        private GameObject _videoSelectionView;

        [SerializeField]
        private Transform _videoSelectionRowParent;

        [SerializeField]
        private PathAnalysisVideoSelectionRow _videoSelectionRowPrefab;

        [Header("Playback Area")]

        [SerializeField]
        private Image _playPauseButtonIconImage;

        [SerializeField]
        private Sprite _playSprite;

        [SerializeField]
        private Sprite _pauseSprite;

        /// <summary>
        /// The slider value is the single playback position, a 0 to 1 fraction converted to seconds
        /// through the longest definition; other code reads it rather than keeping its own clock.
        /// </summary>
        [SerializeField]
        private Slider _playbackScrubbingSlider;

        [SerializeField]
        private TextMeshProUGUI _currentScrubbingTimeText;

        #endregion

        #region - Variables -

        //--------------------------------------------------------------------------------------------------------------

        public Button VideoOptionsButton => _videoOptionsButton;
        public Transform VideoSelectionButtonContainer => _videoSelectionViewButtonContainer;

        /// <summary>
        /// In the single-analysis view this is the displayed definition, and in the multiple view
        /// it is the definition with the greatest total elapsed time.
        /// </summary>
        public PathAnalysisDefinition CurrentPathAnalysisDefinition => _currentLongestPathAnalysisDefinition;
        public List<PathAnalysisDefinition> CurrentPathAnalysisDefinitions => _currentPathAnalysisDefinitions;

        public bool IsInMultiplePathOverview => _currentOverviewState == OverviewState.MultiplePathsOverview;

        public double PathDuration => _currentLongestPathAnalysisDefinition.GetTotalElapsedTime();
        /// <summary>
        /// This is the slider fraction from 0 to 1, not a time in seconds.
        /// </summary>
        public float PathProgress => _playbackScrubbingSlider.value;
        public bool CurrentlyShowingPathAvatars => _currentlyShowingPathAvatars;
        public bool CurrentlyShowingPathLines => _currentlyShowingPathLines;

        private PathAnalysisDefinition _currentLongestPathAnalysisDefinition;
        private List<PathAnalysisDefinition> _currentPathAnalysisDefinitions;
        /// <summary>
        /// True while a freshly made recording is shown; it controls the save button, whether the
        /// name can be edited, and CanSave.
        /// </summary>
        private bool _reviewingRecordingAfterCreation;

        private bool CanSave => _reviewingRecordingAfterCreation;

        /// <summary>
        /// Starts as Paused, so an early SetPlaybackState(Paused) call returns at once without
        /// touching the video player.
        /// </summary>
        private PlaybackState _currentPlaybackState = PlaybackState.Paused;
        /// <summary>
        /// Defaults to PlaybackListings as the first enum member, so a first
        /// SetOverviewState(PlaybackListings) returns early and leaves the subpages as they are in
        /// the scene.
        /// </summary>
        private OverviewState _currentOverviewState;

        /// <summary>
        /// Holds the running MonitorPlayback so only one runs at a time. It is started on the
        /// display manager, so deactivating this panel's GameObject does not stop it.
        /// </summary>
        private Coroutine _monitorPlaybackCoroutine;

        private PathAnalysisManager _manager;
        private PathAnalysisPanel _panel;
        private PathDisplayManager _displayManager;

        /// <summary>
        /// Pools of rows that are reused between displays, with any rows left over deactivated
        /// rather than destroyed.
        /// </summary>
        private List<PathOverviewObjectDetailsRow> _instantiatedObjectDetailsRows = new List<PathOverviewObjectDetailsRow>();
        private List<PathAnalysisVideoSelectionRow> _instantiatedVideoSelectionRows = new List<PathAnalysisVideoSelectionRow>();
        /// <summary>
        /// ClearMultiplePathOverview sets this list to null, which is why SetOverviewState and the
        /// clear method null-check it.
        /// </summary>
        private List<PathAnalysisDefinitionDetailsRow> _instantiatedDefinitionDetailsRows = new List<PathAnalysisDefinitionDetailsRow>();

        private bool _hasInitialised;
        private bool _pathVideoIsMuted;
        /// <summary>
        /// Set by the prepareCompleted handler and polled by EnableVideoUI, which resets it to
        /// false before each Prepare.
        /// </summary>
        private bool _videoIsPrepared;

        /// <summary>
        /// Both toggles start on, and DisplayMultiplePathAnalysisInstances turns them back on
        /// before building rows.
        /// </summary>
        private bool _currentlyShowingPathAvatars = true;
        private bool _currentlyShowingPathLines = true;

        /// <summary>
        /// Scrubbing is entered while the slider is dragged; any state other than Playing ends the
        /// MonitorPlayback loop.
        /// </summary>
        private enum PlaybackState
        {
            Playing,
            Paused,
            Scrubbing
        }

        /// <summary>
        /// The first three are views inside the single-analysis subpage, and MultiplePathsOverview
        /// swaps to the other subpage.
        /// </summary>
        private enum OverviewState
        {
            PlaybackListings,
            PlaybackVideo,
            VideoSelection,
            MultiplePathsOverview
        }

        /// <summary>
        /// Converts the slider fraction into seconds of the current definition, and gives 0 when no
        /// definition is loaded.
        /// </summary>
        private float CurrentPlaybackTime
        {
            get
            {
                return _currentLongestPathAnalysisDefinition == null ? 
                    0 : (float) _currentLongestPathAnalysisDefinition.GetTimeFromProgress01(_playbackScrubbingSlider.value);
            }
        }

        /// <summary>
        /// Feeds the left half of the "current / total" time text in UpdatePlaybackDisplayElements.
        /// </summary>
        private string CurrentPlaybackTimeString => UnityHelpers.GetTimeDisplayString(CurrentPlaybackTime);

        /// <summary>
        /// Each tooltip names the view the change-view button will switch to, not the view
        /// currently shown.
        /// </summary>
        private string _viewPathListingsTooltipText = "View Path Listings";
        private string _viewPathVideoTooltipText = "View Recorded Video";

        #endregion

        #region - Setup -

        //--------------------------------------------------------------------------------------------------------------

        public void Initialise()
        {
            
            // The guard keeps handlers from being subscribed twice, since every call to
            // DisplayPathAnalysisDefinitionDetails calls Initialise again.
            if (!_hasInitialised)
            {
                _manager = PathAnalysisManager.Instance;
                _panel = _manager.Panel;
                _displayManager = PathDisplayManager.Instance;

                _nameEditGroup.ValueEditAccepted += OnNameChangeApplied;

                // No definition is loaded yet at this point, so the save button starts hidden.
                UpdateSaveElementsAvailability();

                // The prepareCompleted callback only raises _videoIsPrepared, which EnableVideoUI
                // waits on.
                _videoPlayer.prepareCompleted += WaitForVideoPrepared;

                _hasInitialised = true;
            }
        }

        private void OnDestroy()
        {
            // Removes the handlers added in Initialise so the name group and video player stop
            // calling into a destroyed component.
            _nameEditGroup.ValueEditAccepted -= OnNameChangeApplied;
            _videoPlayer.prepareCompleted -= WaitForVideoPrepared;
        }

        private void OnEnable()
        {
            // When we re-enable the panel after pausing it's activity, make sure the playback is correct.
            if (_currentOverviewState == OverviewState.PlaybackVideo && _currentPlaybackState == PlaybackState.Playing)
            {
                // A disabled video player does not advance, so on re-enable playback restarts and
                // its time is moved back in line with the slider.
                _videoPlayer.Play();
                UpdatePathVideoProgress();
            }
        }

        public void DisplayCompletedRecording(PathRecorderGroup group)
        {
            // Set before the details are shown so the UpdateSaveElementsAvailability call at the
            // end of that method shows the save button and unlocks the name.
            _reviewingRecordingAfterCreation = true;

            DisplayPathAnalysisDefinitionDetails(group.GetDefinition(true), true);
        }

        public void DisplayPathAnalysisInstance(PathAnalysisDefinition definition, bool postRecordingVideo)
        {
            // Cleared first so the details call hides the save elements; the post-recording branch
            // below sets it again.
            _reviewingRecordingAfterCreation = false;

            DisplayPathAnalysisDefinitionDetails(definition, false);

            if (postRecordingVideo)
            {
                // This means we are viewing a new recording with a video in it
                _reviewingRecordingAfterCreation = true;

                // The save elements are refreshed again only while the manager reports a
                // post-recording video capture; otherwise they keep the hidden state from the
                // details call.
                if (_manager.IsCapturingPostRecordingVideo)
                {
                    UpdateSaveElementsAvailability();
                }

                // The name is shown again and locked even though the review flag is now true, so
                // it cannot be renamed in this flow.
                _nameEditGroup.Text = _currentLongestPathAnalysisDefinition.Name;
                _nameEditGroup.CanEdit = false;

                // Pausing and rewinding first gives PlayAtEndOfFrame a clean start from zero.
                SetPlaybackToStart();

                StartCoroutine(PlayAtEndOfFrame());
            }
        }

        public void DisplayMultiplePathAnalysisInstances(List<PathAnalysisDefinition> definitions)
        {
            // Switching state first shows the multiple-paths subpage before the rows are rebuilt.
            SetOverviewState(OverviewState.MultiplePathsOverview);

            // Destroys every row object under the parent; the duration indicators live in a
            // different container and are removed by ClearMultiplePathOverview instead.
            foreach (Transform child in _pathDisplayRowParent.transform)
            {
                Destroy(child.gameObject);
            }

            // Each handler flips its toggle and applies it to the active displays, so both end up
            // shown.
            if (!_currentlyShowingPathAvatars)
            {
                OnShowHideAvatarsButtonPressed();
            }

            if (!_currentlyShowingPathLines)
            {
                OnShowHidePathLinesButtonPressed();
            }

            _instantiatedDefinitionDetailsRows = new List<PathAnalysisDefinitionDetailsRow>();

            _currentPathAnalysisDefinitions = definitions;

            for (int i = 0; i < definitions.Count; i++)
            {
                var definition = definitions[i];
                var color = i < DEFAULT_COLORS_LIST.Count ? DEFAULT_COLORS_LIST[i] : Color.blue;

                var pathDetailsRow = Instantiate(_pathDisplayRowPrefab, _pathDisplayRowParent);
                // Displays are built before the colouring loop below, which goes through each
                // path's CurrentPathDisplay.
                PathDisplayManager.Instance.DisplayMultiplePaths(definition.Paths, definition.RecordingPlatform);
                pathDetailsRow.SetLinkedInstance(definition);
                pathDetailsRow.UpdatePathDisplayColor(color);
                
                foreach (var path in definition.Paths)
                {
                    path.CurrentPathDisplay.SetPathVisualsColor(color);
                }

                _instantiatedDefinitionDetailsRows.Add(pathDetailsRow);
            }

            // The longest definition must be known before the indicators are placed, since each
            // one divides by its elapsed time.
            FindLongestPathAnalysisDefinition();

            foreach (var detailsRow in _instantiatedDefinitionDetailsRows)
            {
                var definition = detailsRow.LinkedAnalysis;
                
                var durationIndicator = Instantiate(_playbackDurationIndicatorPrefab, _playbackProgressIndicatorsContainer);
                // For example, a 60 second definition against a longest of 120 seconds gives 0.5,
                // and the longest definition itself gives 1.0.
                durationIndicator.PositionIndicator(_playbackProgressIndicatorsContainer.rect, 
                    definition.GetTotalElapsedTime() / _currentLongestPathAnalysisDefinition.GetTotalElapsedTime());
                durationIndicator.SetIndicatorColor(detailsRow.CurrentColor);
                
                detailsRow.LinkedDurationIndicator = durationIndicator;
            }
            
            // The multiple view plays no video, so the mute button is hidden while the avatar and
            // line toggles are shown.
            _muteUnmuteButton.gameObject.SetActive(false);
            _showHideAvatarsButton.gameObject.SetActive(true);
            _showHidePathLinesButton.gameObject.SetActive(true);
            
            SetPlaybackToStart();
            
            UpdatePlaybackDisplayElements();
        }

        /// <summary>
        /// Uses a strict greater-than, so among equally long definitions the first one wins. If the
        /// list is empty or every total is zero, the field keeps its earlier value. The definitions
        /// list must be set first.
        /// </summary>
        private void FindLongestPathAnalysisDefinition()
        {
            double currentHighestTime = 0;
            foreach (var definition in _currentPathAnalysisDefinitions)
            {
                if (definition.GetTotalElapsedTime() > currentHighestTime)
                {
                    currentHighestTime = definition.GetTotalElapsedTime();
                    _currentLongestPathAnalysisDefinition = definition;
                }
            }
        }

        /// <summary>
        /// Rebuilds the displays for the rows kept from the earlier
        /// DisplayMultiplePathAnalysisInstances call, reapplying each row's colour. It searches for
        /// the longest definition again because a single-analysis view may have replaced it.
        /// </summary>
        public void ReturnToMultiplePathOverview()
        {
            SetOverviewState(OverviewState.MultiplePathsOverview);
            FindLongestPathAnalysisDefinition();
            
            foreach (var detailsRow in _instantiatedDefinitionDetailsRows)
            {
                var definition = detailsRow.LinkedAnalysis;
                
                PathDisplayManager.Instance.DisplayMultiplePaths(definition.Paths, definition.RecordingPlatform);
                
                foreach (var path in definition.Paths)
                {
                    path.CurrentPathDisplay.SetPathVisualsColor(detailsRow.CurrentColor);
                }
                
                detailsRow.UpdatePathVisibility();
            }

            _showHideAvatarsButton.gameObject.SetActive(true);
            _showHidePathLinesButton.gameObject.SetActive(true);
            
            SetPlaybackToStart();
            
            UpdatePlaybackDisplayElements();
        }

        public void SetPlaybackToStart()
        {
            // Pausing before rewinding makes the MonitorPlayback loop stop at its next check
            // instead of writing its own time over the reset slider.
            SetPlaybackState(PlaybackState.Paused);
            _playbackScrubbingSlider.value = 0;
        }

        private IEnumerator PlayAtEndOfFrame()
        {
            // Yielding null resumes on the next frame, so Playing is set only after this frame's
            // display calls have finished.
            yield return null;
            
            SetPlaybackState(PlaybackState.Playing);
        }

        public void DisplayPathVideo(PathVideo pathVideo)
        {
            // StartCoroutine runs EnableVideoUI at once up to its first yield, so it still sees
            // the old state. From PlaybackListings it switches to the video view itself, and from
            // VideoSelection the switch is made by the SetOverviewState call that follows.
            StartCoroutine(EnableVideoUI(pathVideo));
            SetOverviewState(OverviewState.PlaybackVideo);
        }
        
        private void DisplayPathAnalysisDefinitionDetails(PathAnalysisDefinition definition, bool viewingNewRecording)
        {
            // Makes sure the manager, panel and display manager references exist before they are
            // used.
            Initialise();

            // Displays are created here so DisplayPaths can reach each path's CurrentPathDisplay.
            _displayManager.DisplayMultiplePaths(definition.Paths, definition.RecordingPlatform);

            _currentLongestPathAnalysisDefinition = definition;

            // Update the name and elapsed time
            _nameEditGroup.Text = _currentLongestPathAnalysisDefinition.Name;
            _nameEditGroup.SetInputFieldToDisplayText();

            DisplayPaths(definition.Paths);

            _elapsedTimeText.text = _currentLongestPathAnalysisDefinition.GetElapsedTimeString();

            // Only the slider is rewound; the playback state is left as it was.
            _playbackScrubbingSlider.value = 0;

            // The video options button is offered only for existing analyses and only to the host.
            _videoOptionsButton.gameObject.SetActive(!viewingNewRecording && _manager.IsHost);

            // Double check video information in case the video is not downloaded
            List<PathVideo> videos = definition.PathVideos;
            PathVideo bestVideo = null;
            // The first stored video is used as the default one to show.
            if (videos != null && (videos.Count > 0))
            {
                bestVideo = videos[0];
            }

            // Listings is set first, and EnableVideoUI then moves to the video view when a video
            // is available.
            SetOverviewState(OverviewState.PlaybackListings);
            // A video captured for the next recording takes priority over stored videos. A
            // temporary PathVideo carries only the capture resolution for the aspect ratio, and
            // the player's url is set after the coroutine's first part has run.
            if (_manager.CaptureVideoNextRecording && !string.IsNullOrEmpty(_manager.CurrentVideoRecordingFilePath))
            {
                // The flag is consumed here so later displays do not reuse this capture.
                _manager.CaptureVideoNextRecording = false;
                PathVideo tempPathVideo = new PathVideo();
                tempPathVideo.VideoResolution = new Vector2Int(_manager.CurrentVideoCaptureManager.RecordingWidth, _manager.CurrentVideoCaptureManager.RecordingHeight);
                StartCoroutine(EnableVideoUI(tempPathVideo));
                _videoPlayer.url = _manager.CurrentVideoRecordingFilePath;
                _defaultImage.gameObject.SetActive(true);
                _videoPlayer.Pause();
            }
            else
            {
                // An empty GUID means there is no stored video to load, so the video controls are
                // hidden.
                if (bestVideo != null && bestVideo.PathVideoGUID != Guid.Empty)
                {
                    StartCoroutine(EnableVideoUI(bestVideo));
                    // Selection rows are built only when there is more than one video. Pooled rows
                    // are reused, and videos with an empty GUID get no row.
                    if (videos.Count > 1)
                    {
                        int currentRowIndex = 0;
                        if (_instantiatedVideoSelectionRows == null)
                        {
                            _instantiatedVideoSelectionRows = new List<PathAnalysisVideoSelectionRow>();
                        }
                        
                        foreach (var video in videos)
                        {
                            if (video.PathVideoGUID != Guid.Empty)
                            {
                                if (currentRowIndex >= _instantiatedVideoSelectionRows.Count)
                                {
                                    // instantiate new row
                                    _instantiatedVideoSelectionRows.Add(Instantiate(_videoSelectionRowPrefab, _videoSelectionRowParent));
                                }
                            
                                _instantiatedVideoSelectionRows[currentRowIndex].SetLinkedInstance(video, this);
                                _instantiatedVideoSelectionRows[currentRowIndex].gameObject.SetActive(true);

                                currentRowIndex++;
                            }

                            if (currentRowIndex < _instantiatedVideoSelectionRows.Count)
                            {
                                // Disable unused rows that were used in earlier instances
                                for (int i = currentRowIndex; i < _instantiatedVideoSelectionRows.Count; i++)
                                {
                                    _instantiatedVideoSelectionRows[i].gameObject.SetActive(false);
                                }
                            }
                        }
                    }
                }
                else
                {
                    DisableVideoUI();
                }
            }

            // Refreshes the play icon and time text and the save button for the newly loaded
            // definition.
            UpdatePlaybackDisplayElements();
            UpdateSaveElementsAvailability();
        }

        /// <summary>
        /// Shows the video controls, sets the aspect ratio, then, for a stored video, downloads it
        /// if needed, prepares the player and seeks it to the slider position, honouring the
        /// current playback state.
        /// </summary>
        private IEnumerator EnableVideoUI(PathVideo pathVideo)
        {
            _changeViewTypeButtonContainer.gameObject.SetActive(true);
            
            // When we change the path analysis, we need to make sure the video player updates correctly even when hidden.
            if (_currentOverviewState != OverviewState.PlaybackVideo)
            {
                // The toggle only moves from PlaybackListings to PlaybackVideo; in any other state
                // it does nothing.
                OnChangeViewTypeButtonPressed();
            }
            else
            {
                CorrectVideoPlayerState();
            }

            // The selection button appears only when the definition holds more than one video.
            _videoSelectionViewButtonContainer.gameObject.SetActive(_currentLongestPathAnalysisDefinition.PathVideos != null && 
                                                                    _currentLongestPathAnalysisDefinition.PathVideos.Count > 1);
            
            // Every new video starts unmuted, with the icon and volume reset to match.
            _muteUnmuteButton.gameObject.SetActive(true);
            _muteUnmuteButtonIconImage.sprite = _muteSprite;
            _audioSource.volume = 1f;
            _pathVideoIsMuted = false;
            
            _videoContainer.gameObject.SetActive(true);
            _videoPlayer.gameObject.SetActive(true);
            
            if (_currentPlaybackState != PlaybackState.Playing)
            {
                _defaultImage.gameObject.SetActive(true);
            }

            var videoAspectRatio = pathVideo.VideoResolution;
            // For example, a 1920×1080 video gives 1920/1080 ≈ 1.778, while a zero height would
            // give a division by zero, so the default is used instead.
            if (videoAspectRatio.x <= 0 || videoAspectRatio.y <= 0)
            {
                _aspectRatioFitter.aspectRatio = DEFAULT_ASPECT_RATIO;
            }
            else
            {
                _aspectRatioFitter.aspectRatio = ((float) videoAspectRatio.x / videoAspectRatio.y);
            }
            
            
            if (pathVideo.PathVideoGUID != Guid.Empty)
            {
                var pathVideoFilePath = _manager.GetFilePathForPathVideo(pathVideo);

                // The download is waited on only when the file is not already on disk.
                if (!System.IO.File.Exists(pathVideoFilePath))
                {
                    yield return StartCoroutine(ManageVideoDownload(pathVideo));
                }
                
                _videoPlayer.url = pathVideoFilePath;

                _videoPlayer.gameObject.SetActive(true);
                
                // Cleared before Prepare so a true value left from a previous video is not taken
                // as this one being ready.
                _videoIsPrepared = false;

                _videoPlayer.Stop();
                
                _videoPlayer.Prepare();
                
                // Walkthrough videos can be huge, so we need to wait a couple frames before the prepared callback is made
                if (GetVideoTimeForPathProgress() >= _currentLongestPathAnalysisDefinition.GetTotalElapsedTime())
                {
                    yield return WaitFrames(5);
                }
                else
                {
                    // Polls once per frame until WaitForVideoPrepared raises the flag.
                    while (!_videoIsPrepared)
                        yield return null;
                }

                // The seek happens after preparation so the player can take the time derived from
                // the slider.
                _videoPlayer.time = GetVideoTimeForPathProgress();
                
                if (_currentPlaybackState == PlaybackState.Playing)
                {
                    _videoPlayer.Play();
                }
                else
                {
                    // Starting and then pausing straight away leaves the player paused at the time
                    // just set.
                    _videoPlayer.Play();
                    _videoPlayer.Pause();
                }
            }
        }

        private IEnumerator WaitFrames(int numberOfFrames)
        {
            // Each step waits for the end of the current frame, so five steps span five rendered
            // frames.
            for (int i = 0; i < numberOfFrames; i++)
                yield return new WaitForEndOfFrame();
        }

        private void WaitForVideoPrepared(VideoPlayer source)
        {
            _videoIsPrepared = true;
        }

        /// <summary>
        /// Hides every video control and brings back the object listings area in its place.
        /// </summary>
        private void DisableVideoUI()
        {
            _changeViewTypeButtonContainer.gameObject.SetActive(false);
            _videoSelectionViewButtonContainer.gameObject.SetActive(false);
            _muteUnmuteButton.gameObject.SetActive(false);
            _videoContainer.gameObject.SetActive(false);
            _objectDetailsArea.gameObject.SetActive(true);
        }
        
        /// <summary>
        /// Corrects video player state. When disabled, the video player won't play or update it's progress, so this function
        /// allows us to play the video and update the progress when enabled and the panel is set to play.
        /// </summary>
        private void CorrectVideoPlayerState()
        {
            // Pausing first puts the player in a known state, and it is restarted and resynced
            // only when the panel is Playing.
            _videoPlayer.Pause();
            if (_currentPlaybackState == PlaybackState.Playing)
            {
                _videoPlayer.Play();
                UpdatePathVideoProgress();
            }
        }
        
        private IEnumerator ManageVideoDownload(PathVideo pathVideo)
        {
            // The progress panel is shown at zero and then jumps to full once the download
            // finishes; no progress is reported in between.
            _videoProgressPanel.ShowProgress("Downloading Video...", null, true);

            // Set the progress bar to 0
            _videoProgressPanel.SetProgress(0f, true);
            
            if (!System.IO.File.Exists(System.IO.Path.Combine(Managers.Get<FileCacheManager>().CachePath, _manager.GetFilePathForPathVideo(pathVideo))))
            {
                // The download coroutine runs on the manager, and yielding on it makes this
                // coroutine wait until it finishes.
                yield return (_manager.StartCoroutine(_manager.DownloadPathVideo(pathVideo)));
            }
            
            _videoPlayer.gameObject.SetActive(true);
            
            _videoProgressPanel.SetProgress(1f, true);
            
            // The file is checked again after the download; if it is still missing, an error is
            // shown and the video controls are hidden.
            if (System.IO.File.Exists(_manager.GetFilePathForPathVideo(pathVideo)))
            {
                if (_currentPlaybackState == PlaybackState.Playing)
                {
                    UpdatePathVideoProgress();
                    _defaultImage.gameObject.SetActive(false);
                    _videoPlayer.Play();
                }
            }
            else
            {
                _panel.ErrorPanel.ShowError("Video Download Error", "The Video for this Path Analysis could not be downloaded at this time.", true);
                DisableVideoUI();
            }
        }

        #endregion

        #region - Internal UI -

        //--------------------------------------------------------------------------------------------------------------

        public void ExitOverview()
        {
            // Hides the host and multiple-view buttons, then clears; because Clear nulls the
            // definition, the save button ends up hidden.
            _videoOptionsButton.gameObject.SetActive(false);
            _showHideAvatarsButton.gameObject.SetActive(false);
            _showHidePathLinesButton.gameObject.SetActive(false);
            
            Clear();

            UpdateSaveElementsAvailability();
        }

        private void Clear()
        {
            _currentLongestPathAnalysisDefinition = null;
            // Removes every path display and pauses, which also ends the MonitorPlayback loop at
            // its next check.
            _displayManager.ClearAllDisplays();
            SetPlaybackState(PlaybackState.Paused);
        }

        /// <summary>
        /// Destroys the duration indicators and drops the row list; the row objects themselves are
        /// destroyed at the start of the next DisplayMultiplePathAnalysisInstances call.
        /// </summary>
        public void ClearMultiplePathOverview()
        {
            _currentPathAnalysisDefinitions = null;
            if (_instantiatedDefinitionDetailsRows != null)
            {
                foreach (var detailsRow in _instantiatedDefinitionDetailsRows)
                {
                    if (detailsRow.LinkedDurationIndicator != null)
                    {
                        Destroy(detailsRow.LinkedDurationIndicator.gameObject);
                    }
                }
            }

            _instantiatedDefinitionDetailsRows = null;
        }

        private void UpdateSaveElementsAvailability()
        {
            // The save button is shown only with a loaded definition and a fresh recording, and
            // both its interactable state and name editing follow the same flag.
            _saveButton.gameObject.SetActive(_currentLongestPathAnalysisDefinition != null && _reviewingRecordingAfterCreation);
            _saveButton.interactable = CanSave;
            _nameEditGroup.CanEdit = _reviewingRecordingAfterCreation;
        }
        
        /// <summary>
        /// Hand paths are attached to the user path's display instead of getting rows of their own.
        /// For example, paths User, LeftHand, RightHand and one other object give two rows, User
        /// and the other object, while both hand displays go to the user display. If several paths
        /// share a type, the last one is kept.
        /// </summary>
        public void DisplayPaths(List<Path> paths)
        {
            if (_instantiatedObjectDetailsRows == null)
            {
                _instantiatedObjectDetailsRows = new List<PathOverviewObjectDetailsRow>();
            }

            Path leftHandPath = null;
            Path rightHandPath = null;
            Path userPath = null;

            int currentRowIndex = 0;

            foreach (var path in paths)
            {
                switch (path.TrackedObjectType)
                {
                    case TrackedObjectType.User:
                        userPath = path;
                        break;
                    case TrackedObjectType.RightHand:
                        rightHandPath = path;
                        break;
                    case TrackedObjectType.LeftHand:
                        leftHandPath = path;
                        break;
                }
            }

            if (userPath != null)
            {
                var additionalDisplays = new List<PathDisplay>();
                if (leftHandPath != null)
                {
                    additionalDisplays.Add(leftHandPath.CurrentPathDisplay);
                }

                if (rightHandPath != null)
                {
                    additionalDisplays.Add(rightHandPath.CurrentPathDisplay);
                }
                
                userPath.CurrentPathDisplay.ManageAdditionalDisplays(additionalDisplays);
            }

            foreach (var path in paths)
            {
                // Only non-hand paths fill the pooled rows, in list order, and a new row is
                // created only when the pool runs out.
                if (path.TrackedObjectType != TrackedObjectType.RightHand && 
                    path.TrackedObjectType != TrackedObjectType.LeftHand)
                {
                    if (currentRowIndex >= _instantiatedObjectDetailsRows.Count)
                    {
                        // instantiate new row
                        _instantiatedObjectDetailsRows.Add(Instantiate(_objectDetailsRowPrefab, _pathListingRowParent));
                    }
                    
                    _instantiatedObjectDetailsRows[currentRowIndex].SetLinkedContent(path);
                    _instantiatedObjectDetailsRows[currentRowIndex].gameObject.SetActive(true);

                    currentRowIndex++;
                }
            }

            // Rows left over from a longer earlier list are deactivated rather than destroyed.
            if (currentRowIndex < _instantiatedObjectDetailsRows.Count)
            {
                // Disable unused rows that were used in earlier instances
                for (int i = currentRowIndex; i < _instantiatedObjectDetailsRows.Count; i++)
                {
                    _instantiatedObjectDetailsRows[i].gameObject.SetActive(false);
                }
            }
        }
        #endregion

        #region - Saving/Validation -

        //--------------------------------------------------------------------------------------------------------------
        
        /// <summary>
        /// Checks that a given name is valid for use with a new Path Analysis, and displays an error if it is not
        /// </summary>
        /// <param name="nameForChecklist">The name to checked for validity</param>
        /// <returns>True if the new name is acceptable and has no errors</returns>
        public bool CheckNameValidity(string nameForChecklist)
        {
            // If this video has been saved, it was not made fresh, and the name validity must have already been checked
            if (_manager.IsCapturingPostRecordingVideo)
            {
                return true;
            }

            // Uniqueness is checked before emptiness, but the empty check is reported first, so an
            // empty name always shows the empty-name message.
            var nameIsUnique = _manager.CheckNewInstanceNameIsUnique(nameForChecklist);

            if (string.IsNullOrEmpty(nameForChecklist))
            {
                _panel.ErrorPanel.ShowError("Invalid Name", ERROR_MESSAGE_NAME_EMPTY, true);
                return false;
            }
            else if (!nameIsUnique)
            {
                _panel.ErrorPanel.ShowError("Invalid Name", ERROR_MESSAGE_NAME_NOT_UNIQUE, true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Attempts to save the Path Analysis to the layout. First checks the name to make sure it is unique and acceptable.
        /// </summary>
        /// <param name="afterRequestAction">Action which continues alongside the request - called after the callback functions
        /// to prevent unexpected behaviour as opposed to if this was another action.</param>
        private void RequestSaveToLayout(Action afterRequestAction = null)
        {
            // If the name fails, neither the save nor afterRequestAction happens. Otherwise the
            // action runs as soon as SavePathAnalysisDefinitionToLayout returns, whether or not
            // the completion callback has run yet.
            if (CheckNameValidity(_nameEditGroup.Text))
            {
                // Autosave can be used, because if this is a newly created recording it will have been saved previously
                _manager.SavePathAnalysisDefinitionToLayout(_currentLongestPathAnalysisDefinition,
                    () =>
                    {
                        SaveCompleteCallback();
                    });

                if (afterRequestAction != null)
                {
                    afterRequestAction();
                }
            }
        }

        private void SaveCompleteCallback()
        {
            // Tells the panel a new recording is saved, then clears the recorder group so it is
            // not saved again.
            _panel.OnNewRecordingSaved();
            
            // Clear the active PathRecorderGroup, as it has now been saved
            PathRecordingManager.Instance.ClearCurrentRecorderGroup();
        }

        public void PageBackRequested(string questionText, Action backAction)
        {
            // The first callback saves and then runs backAction through RequestSaveToLayout, so an
            // invalid name blocks going back. The second callback goes back without saving.
            _panel.QuestionDialog.Show(questionText, QuestionDialogViewModel.Buttons.All,
                () =>
                {
                    RequestSaveToLayout(backAction);
                },
                () =>
                {
                    backAction();
                });
        }

        #endregion
        
        #region - Playback Handling -

        //--------------------------------------------------------------------------------------------------------------

        private void SetPlaybackState(PlaybackState state)
        {
            // Repeated requests for the same state are ignored, so no Play or Pause is sent twice
            // and no second monitor is started.
            if (state == _currentPlaybackState)
            {
                return;
            }

            _currentPlaybackState = state;

            switch (state)
            {
                case PlaybackState.Playing:
                    if (_monitorPlaybackCoroutine == null)
                    {
                        // A new monitor is started only if none is running; MonitorPlayback clears
                        // this field when its loop ends.
                        _monitorPlaybackCoroutine = _displayManager.StartCoroutine(MonitorPlayback());
                    }

                    // The video player is driven only in the video view; in other views only the
                    // path displays advance.
                    if (_currentOverviewState == OverviewState.PlaybackVideo)
                    {
                        _videoPlayer.Play();
                        _defaultImage.gameObject.SetActive(false);
                        UpdatePathVideoProgress();
                    }
                    break;
                case PlaybackState.Paused:
                    if (_currentOverviewState == OverviewState.PlaybackVideo)
                    {
                        _videoPlayer.Pause();
                    }
                    break;
                case PlaybackState.Scrubbing:
                    break;
            }

            // Every state change refreshes the play/pause icon and the time text.
            UpdatePlaybackDisplayElements();
        }

        private void SetOverviewState(OverviewState state)
        {
            // Repeated requests are ignored, so the visibility toggles and CorrectVideoPlayerState
            // run only on an actual change.
            if (state == _currentOverviewState)
            {
                return;
            }

            _currentOverviewState = state;
            
            _pathPlaybackSubpage.gameObject.SetActive(_currentOverviewState != OverviewState.MultiplePathsOverview);
            _multiplePathsSubpage.gameObject.SetActive(_currentOverviewState == OverviewState.MultiplePathsOverview);

            // The video container is visible in every state except PlaybackListings, and the
            // listings area only in PlaybackListings.
            _videoContainer.gameObject.SetActive(_currentOverviewState != OverviewState.PlaybackListings);
            _objectDetailsArea.gameObject.SetActive(_currentOverviewState == OverviewState.PlaybackListings);
            _videoSelectionView.SetActive(_currentOverviewState == OverviewState.VideoSelection);

            if (_currentOverviewState == OverviewState.MultiplePathsOverview)
            {
                _muteUnmuteButton.gameObject.SetActive(false);
            }

            // Duration indicators are visible only in the multiple-paths view.
            if (_instantiatedDefinitionDetailsRows != null)
            {
                foreach (var detailsRow in _instantiatedDefinitionDetailsRows)
                {
                    if (detailsRow.LinkedDurationIndicator != null)
                    {
                        detailsRow.LinkedDurationIndicator.gameObject.SetActive(_currentOverviewState == OverviewState.MultiplePathsOverview);
                    }
                }
            }

            switch (state)
            {
                case OverviewState.PlaybackListings:
                    _changeViewTypeButtonImage.sprite = _viewPathVideoSprite;
                    break;
                case OverviewState.PlaybackVideo:
                    _changeViewTypeButtonImage.sprite = _viewPathListingsSprite;
                    _aspectRatioFitter.gameObject.SetActive(true);
                    CorrectVideoPlayerState();
                    break;
                case OverviewState.VideoSelection:
                    _aspectRatioFitter.gameObject.SetActive(false);
                    // The selection button is hidden while the selection view itself is open.
                    _videoSelectionViewButtonContainer.gameObject.SetActive(false);
                    break;
            }
            UpdateChangeViewButtonTooltip();
        }

        /// <summary>
        /// Advances a local clock that starts from the slider's time by Time.deltaTime each frame
        /// and maps it back to a fraction. For example, starting at 30 seconds with a 0.02 second
        /// frame gives 30.02 on the next pass. The slider is set without notify, so
        /// OnScrubbingSliderValueChanged is not triggered and the display is updated directly
        /// instead.
        /// </summary>
        private IEnumerator MonitorPlayback()
        {
            //Duration has to be local because it can change with Recredit.
            float currentTime = CurrentPlaybackTime;
            
            while (_currentPlaybackState == PlaybackState.Playing && _currentLongestPathAnalysisDefinition != null)
            {
                var progress01 = _currentLongestPathAnalysisDefinition.GetProgress01FromTime(currentTime);
                
                _playbackScrubbingSlider.SetValueWithoutNotify(progress01);
                SetDisplayProgress(_playbackScrubbingSlider.value);

                // Reaching the end pauses, and the loop condition then ends the loop after the
                // next frame.
                if (progress01 >= 1f)
                {
                    SetPlaybackState(PlaybackState.Paused);
                }

                yield return null;

                currentTime += Time.deltaTime;
            }
            
            UpdatePlaybackDisplayElements();

            // Cleared so the next switch to Playing starts a fresh monitor.
            _monitorPlaybackCoroutine = null;
        }

        private void UpdatePlaybackDisplayElements()
        {
            _playPauseButtonIconImage.sprite = _currentPlaybackState == PlaybackState.Playing ? _pauseSprite : _playSprite;
                
            if (_currentLongestPathAnalysisDefinition != null)
            {
                // The text reads "current / total", with the total from the current definition,
                // and is left unchanged when no definition is loaded.
                _currentScrubbingTimeText.text = $"{CurrentPlaybackTimeString} / {_currentLongestPathAnalysisDefinition.GetElapsedTimeString()}";
            }
        }

        private void SetDisplayProgress(float progress01)
        {
            // The fraction is turned into seconds of the longest definition, and every active
            // display is moved to that time.
            var timeFromProgress = _currentLongestPathAnalysisDefinition.GetTimeFromProgress01(progress01);
            
            _displayManager.SetAllDisplaysProgress(timeFromProgress);
            
            UpdatePlaybackDisplayElements();
        }

        private void UpdatePathVideoProgress()
        {
            // The player cannot seek before it is ready, so the seek is deferred to a coroutine
            // that waits for canSetTime.
            if (!_videoPlayer.canSetTime)
            {
                StartCoroutine(SetVideoPlayerTimeWhenPossible());
                return;
            }
            
            _videoPlayer.time = GetVideoTimeForPathProgress();
        }

        private IEnumerator SetVideoPlayerTimeWhenPossible()
        {
            yield return new WaitUntil(() => _videoPlayer.canSetTime);
            
            _videoPlayer.time = GetVideoTimeForPathProgress();
        }
        
        /// <returns>Time in seconds to display the video</returns>
        private double GetVideoTimeForPathProgress()
        {
            // 0.175 is a fudge number that helps to cover up instances where the video content may be up to a frame ahead of the path data
            return _currentLongestPathAnalysisDefinition.GetTimeFromProgress01(_playbackScrubbingSlider.value) + 0.175f;
        }
        
        #endregion

        #region - UI Control -

        //--------------------------------------------------------------------------------------------------------------
        
        private void UpdateChangeViewButtonTooltip()
        {
            // VideoSelection returns without refreshing, while MultiplePathsOverview keeps the old
            // text but still reaches the refresh below.
            switch (_currentOverviewState)
            {
                case OverviewState.PlaybackVideo:
                    _changeViewTypeButtonTooltip.SetTooltip(_viewPathListingsTooltipText, "");
                    break;
                case OverviewState.PlaybackListings:
                    _changeViewTypeButtonTooltip.SetTooltip(_viewPathVideoTooltipText, "");
                    break;
                case OverviewState.VideoSelection:
                    return;
            }
            
            // Deactivating and then reactivating the tooltip object makes its enable logic run
            // again with the new text.
            _changeViewTypeButtonTooltip.gameObject.SetActive(false);
            _changeViewTypeButtonTooltip.gameObject.SetActive(true);
        }

        /// <summary>
        /// Applies only to displays whose visuals are visible and that are avatar related; their
        /// lines stay shown only while both toggles are on, and their ghosts follow the avatar
        /// toggle.
        /// </summary>
        private void UpdatePathAvatarsVisibility(bool currentlyShowingPathAvatars)
        {
            _currentlyShowingPathAvatars = currentlyShowingPathAvatars;
            _showHideAvatarsButtonImage.sprite =
                _currentlyShowingPathAvatars ? _hideAvatarsSprite : _showAvatarsSprite;

            foreach (var pathDisplay in PathDisplayManager.Instance.ActivePathDisplays)
            {
                if (pathDisplay.PathVisualsVisible && pathDisplay.TrackedObjectIsAvatarRelated)
                {
                    var shouldBeVisible = _currentlyShowingPathAvatars && _currentlyShowingPathLines;
                    pathDisplay.SetPathVisualsVisibility(shouldBeVisible, false);
                    pathDisplay.SetPathGhostVisibility(_currentlyShowingPathAvatars);
                }
            }
        }

        /// <summary>
        /// Avatar-related displays are skipped while avatars are hidden, so turning lines on does
        /// not bring back the lines of hidden avatars.
        /// </summary>
        private void UpdatePathLinesVisibility(bool currentlyShowingPathLines)
        {
            _currentlyShowingPathLines = currentlyShowingPathLines;
            _showHidePathLinesButtonImage.sprite =
                _currentlyShowingPathLines ? _hidePathLinesSprite : _showPathLinesSprite;

            foreach (var pathDisplay in PathDisplayManager.Instance.ActivePathDisplays)
            {
                if (pathDisplay.PathVisualsVisible)
                {
                    if (pathDisplay.TrackedObjectIsAvatarRelated && !_currentlyShowingPathAvatars)
                        continue;
                    
                    pathDisplay.SetPathVisualsVisibility(_currentlyShowingPathLines, false);
                }
            }
        }

        private void SetPathVideoIsMuted(bool muted)
        {
            _pathVideoIsMuted = muted;
            // The icon shows the action the button will take next: unmute while muted, mute while
            // sound is on.
            _muteUnmuteButtonIconImage.sprite = _pathVideoIsMuted ? _unmuteSprite : _muteSprite;
            _audioSource.volume = _pathVideoIsMuted ? 0 : 1;

        }

        #endregion

        #region - Button Responses -

        //--------------------------------------------------------------------------------------------------------------

        public void OnSaveButtonPressed()
        {
            // Commits any pending edit in the name field before the save reads
            // _nameEditGroup.Text.
            _nameEditGroup.OnAcceptEditButtonPressed();
            
            RequestSaveToLayout();
        }

        public void OnNameChangeApplied(string newValue)
        {
            // An invalid name leaves the definition's name unchanged and puts the field back to
            // its text from before the edit.
            if (CheckNameValidity(newValue))
            {
                _currentLongestPathAnalysisDefinition.Name = newValue;
            }
            else
            {
                _nameEditGroup.Text = _nameEditGroup.TextBeforeEdit;
                return;
            }
        }

        public void OnPlayPauseButtonPressed()
        {
            if (_currentPlaybackState == PlaybackState.Playing)
            {
                SetPlaybackState(PlaybackState.Paused);
            }
            else
            {
                // Pressing play at the end rewinds to zero first, and in the video view the player
                // is rewound too.
                if (_playbackScrubbingSlider.value >= 1)
                {
                    _playbackScrubbingSlider.value = 0;
                    
                    if (_currentOverviewState == OverviewState.PlaybackVideo)
                    {
                        _videoPlayer.time = 0;
                    }
                }
                
                SetPlaybackState(PlaybackState.Playing);
            }
        }

        public void OnVideoSelectionPageButtonPressed()
        {
            SetOverviewState(OverviewState.VideoSelection);
        }

        public void OnVideoOptionsButtonPressed()
        {
            _manager.Panel.ShowVideoOptionsPanel();
        }

        public void OnScrubbingSliderValueChanged(float progress)
        {
            // The path displays follow the slider straight away, while the video is paused and
            // resynced only in the video view; playback state is not changed here.
            SetDisplayProgress(progress);
            _videoPlayer.Pause();
            if (_currentOverviewState == OverviewState.PlaybackVideo)
            {
                UpdatePathVideoProgress();
            }
        }

        public void OnScrubbingSliderBeginDrag()
        {
            // Scrubbing is not Playing, so a running monitor stops and leaves the slider to the
            // user.
            SetPlaybackState(PlaybackState.Scrubbing);
        }

        public void OnScrubbingSliderEndDrag()
        {
            // Playback stays paused after a drag and does not resume on its own.
            SetPlaybackState(PlaybackState.Paused);
        }

        public void OnChangeViewTypeButtonPressed()
        {
            // Only switches between listings and video; the selection and multiple-paths states
            // are left unchanged.
            switch (_currentOverviewState)
            {
                case OverviewState.PlaybackListings:
                    SetOverviewState(OverviewState.PlaybackVideo);
                    break;
                case OverviewState.PlaybackVideo:
                    SetOverviewState(OverviewState.PlaybackListings);
                    break;
            }
        }

        public void OnMuteUnmuteButtonPressed()
        {
            SetPathVideoIsMuted(!_pathVideoIsMuted);
        }

        public void OnShowHideAvatarsButtonPressed()
        {
            UpdatePathAvatarsVisibility(!_currentlyShowingPathAvatars);
        }

        public void OnShowHidePathLinesButtonPressed()
        {
            UpdatePathLinesVisibility(!_currentlyShowingPathLines);
        }
        #endregion
    }
}
