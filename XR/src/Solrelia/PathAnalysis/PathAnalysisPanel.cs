/*
 * Drives the path analysis menu as a small state machine. SetInterfaceState activates only the
 * page that matches the current InterfaceState, with the overview page serving both
 * RecordingCompleted and PathOverview, and it also sets the title and back-button visibility.
 * OnPageBackButtonPressed routes back navigation for each state. Initialise must run first: it
 * stores the two managers and the LayoutBehaviour singleton, subscribes to their events and opens
 * mode selection. Recording start and stop events then move the panel between the start,
 * in-progress and completed pages, while host status gates the recording buttons and a
 * manipulation-mode dropdown keeps its own toggles and LayoutBehaviour's linked toggles in step.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using Tallafen.ProductionLayout;
using XR.External;
using XR.General;
using UnityEngine.UI;
using Solrelia.PathAnalysis.UI;
using Tallafen.ProductionLayout.ComponentManipulationAnalysis;
using Solrelia.PathAnalysis.OrthogonalAnimation;

namespace Solrelia.PathAnalysis
{
    /// <summary>
    /// Inherits from BasePanelBehaviour, and overrides its DestroyPanel and its menu-override
    /// handler.
    /// </summary>
    public class PathAnalysisPanel : BasePanelBehaviour
    {
        [Header("Path Analysis Specific Fields")]
        [SerializeField] private TextMeshProUGUI _pageTitleText;
        [SerializeField] private GameObject _pageBackButton;

        [Header("Select Mode Page")]
        [SerializeField] private GameObject _selectModePage;
        /// <summary>
        /// Each entry is set to the inverse of host status in OnHostStatusChanged, so these show
        /// only for non-hosts; a null array is skipped.
        /// </summary>
        [SerializeField] private GameObject[] _notHostBlockingPanels;
        /// <summary>
        /// This button and the next two are made interactable only while the local user is host.
        /// </summary>
        [SerializeField] private ButtonBehaviour _recordNewButton;
        [SerializeField] private ButtonBehaviour _recordCMAButton;
        [SerializeField] private ButtonBehaviour _componentAnimationsButton;

        [Header("UI Pages")]
        [SerializeField] private PathAnalysisPageStartRecording _startRecordingPage;
        [SerializeField] private PathAnalysisPageMonitorRecording _recordingInProgressPage;
        [SerializeField] private PathAnalysisInstanceSelection _instanceSelectionPage;
        [SerializeField] private PathAnalysisOverviewInterface _pathOverviewPage;
        [SerializeField] private PathAnalysisCMAModeInterface _cmaPage;
        [SerializeField] private PathAnalysisOrthogAnimModeInterface _orthogAnimPage;
        [SerializeField] private PathAnalysisOrthogAnimControlInterface _orthogControlPage;

        [Header("Overlay Panels")]
        [SerializeField] private QuestionDialogViewModel _questionDialog;
        /// <summary>
        /// A separate dialog from _questionDialog, used only by DisplayUnsavedContentWarning.
        /// </summary>
        [SerializeField] private QuestionDialogViewModel _unsavedRecordingsWarningQDVM;
        [SerializeField] private MessagePanelViewModel _messagePanel;
        [SerializeField] private ProgressPanelViewModel _progressPanel;
        [SerializeField] private ErrorPanelViewModel _errorPanel;
        /// <summary>
        /// Active exactly while LayoutBehaviour reports tabletop mode, through
        /// OnTabletopModeChanged.
        /// </summary>
        [SerializeField] private GameObject _inTableTopModeBlockingPanel;
        [SerializeField] private PathAnalysisVideoRecordingBlockingPanel _currentlyRecordingVideoBlockingPanel;
        [SerializeField] private PathAnalysisPageVideoOptions _videoOptionsPanel;
        [SerializeField] private PathAnalysisColorPickerPanel _colorPickerPanel;
        /// <summary>
        /// Shown on the in-progress page only when at least one orthogonal animation is active.
        /// </summary>
        [SerializeField] private GameObject _animationsViewButton;

        [Header("Manipulation Mode Toggles")]
        [SerializeField] private GameObject _manipulationModeDropdownParent;
        [SerializeField] private Toggle _manipulationModeToggle;
        [SerializeField] private Image _manipulationModeImage;
        [SerializeField] private TextMeshProUGUI _manipulationModeText;
        [SerializeField] private Sprite _grabModeSprite;
        [SerializeField] private Sprite _manipulationBoxModeSprite;
        [SerializeField] private Toggle _grabModeToggle;
        [SerializeField] private Toggle _manipulationBoxModeToggle;

        [Header("Manipulation Dropdown Backings")]
        [SerializeField] private RectTransform _manipulationDropdownBackingImageRectTransform;
        [SerializeField] private RectTransform _manipulationDropdownSelectableBackingRectTransform;

        /// <summary>
        /// Starting at Undefined means the first SetInterfaceState call does not run ExitOverview
        /// on the overview page.
        /// </summary>
        private InterfaceState _currentInterfaceState = InterfaceState.Undefined;

        private PathAnalysisManager _manager;
        private PathRecordingManager _recordingManager;
        private LayoutBehaviour _layoutBehaviour;
        /// <summary>
        /// The last mode passed to ChangeGrabSelectionMode; OnManipulationButtonPressed reapplies
        /// it when the main toggle flips. It holds the enum's default value until the first
        /// selection.
        /// </summary>
        private PathAnalysisManager.ManipulationSelectionMode _currentlySelectedManipulationMode;

        /// <summary>
        /// Guards Initialise so the event subscriptions below are added only once.
        /// </summary>
        private bool _hasInitialised;
        /// <summary>
        /// Height in UI units given to both dropdown backings when the manipulation-box option is
        /// hidden; the width is left unchanged.
        /// </summary>
        private const int MANIPULATION_DRODPDOWN_EXCLUDING_MANIP_BOX_HEIGHT = 145;


        // Accessors

        public InterfaceState CurrentInterfaceState { get => _currentInterfaceState; }
        public QuestionDialogViewModel QuestionDialog { get => _questionDialog; }
        public MessagePanelViewModel MessagePanel { get => _messagePanel; }
        public ProgressPanelViewModel ProgressPanel { get => _progressPanel; }
        public ErrorPanelViewModel ErrorPanel { get => _errorPanel; }
        public PathAnalysisCMAModeInterface CMAPage { get => _cmaPage; }
        public PathAnalysisOverviewInterface OverviewPage { get => _pathOverviewPage; }
        public PathAnalysisPageVideoOptions VideoOptionsPanel { get => _videoOptionsPanel; }
        public PathAnalysisColorPickerPanel ColorPickerPanel { get => _colorPickerPanel; }

        // Lifetime

        public void Initialise(PathAnalysisManager pathAnalysisManager, PathRecordingManager recordingManager)
        {
            // Later calls are ignored completely, including any different manager arguments.
            if (!_hasInitialised)
            {
                InitialisePanel();

                _manager = pathAnalysisManager;

                _recordingManager = recordingManager;

                // DestroyPanel unsubscribes only when this is non-null, which is only after
                // Initialise has run.
                _layoutBehaviour = LayoutBehaviour.Instance;

                // These two events drive the page changes for recording: started goes to the
                // in-progress page, and stopped goes to either the completed or the start page.
                _recordingManager.RecorderGroupStarted += OnRecordingGroupStarted;
                _recordingManager.RecorderGroupStopped += OnRecordingGroupStopped;

                // Applied once with the current value before subscribing, so the buttons and
                // blocking panels match host status immediately. A non-host is sent to mode
                // selection here, which needs _manager to be set already.
                OnHostStatusChanged(_manager.IsHost);
                _manager.HostStatusChanged += OnHostStatusChanged;
                _manager.LayoutSaveCompleted += OnLayoutSaveCompleted;

                _layoutBehaviour.OnTabletopModeChanged += OnTabletopModeChanged;
                _layoutBehaviour.OnGrabTogglePressed += GrabSelectionMode;
                _layoutBehaviour.OnManipulationBoxTogglePressed += ManipulationBoxSelectionMode;
                // Sizes the dropdown from the preference once; later preference changes are not
                // reapplied by this class.
                SetupManipulationToggleDropdown();
                // Syncs the tabletop blocking panel with the current mode, because the
                // subscription above only reacts to later changes.
                OnTabletopModeChanged(_layoutBehaviour.IsTableTop);

                _startRecordingPage.Initialise();
                _recordingInProgressPage.Initialise();
                _instanceSelectionPage.Initialise();
                _pathOverviewPage.Initialise();
                _videoOptionsPanel.Initialise();

                // Mode selection is always the starting page after initialisation.
                DisplayModeSelection();

                _hasInitialised = true;
            }
        }

        public override void DestroyPanel()
        {
            // The null check covers a panel that is destroyed before Initialise ran.
            if(_layoutBehaviour != null )
            {
                _layoutBehaviour.OnTabletopModeChanged -= OnTabletopModeChanged;
                _layoutBehaviour.OnGrabTogglePressed -= GrabSelectionMode;
                _layoutBehaviour.OnManipulationBoxTogglePressed -= ManipulationBoxSelectionMode;
            }

            base.DestroyPanel();
        }

        // Change Content

        private void DisplayModeSelection()
        {
            SetInterfaceState(InterfaceState.SelectMode);
        }

        /// <summary>
        /// Used after a cancelled recording; the start page picks its own view instead of being
        /// forced to the default or the CMA-linked view.
        /// </summary>
        private void DisplayCorrectStartRecordingInterface()
        {
            SetInterfaceState(InterfaceState.StartRecording);
            _startRecordingPage.DisplayCorrectInterface();
        }

        /// <summary>
        /// Shows the start page in its default form; the CMA variant below differs only in asking
        /// the page for the linked-CMA view.
        /// </summary>
        public void DisplayStartRecordingInterface()
        {
            SetInterfaceState(InterfaceState.StartRecording);
            _startRecordingPage.DisplayDefault();
        }

        public void DisplayStartRecordingInterfaceForCMAMode()
        {
            SetInterfaceState(InterfaceState.StartRecording);
            _startRecordingPage.DisplayWithLinkedCMA();
        }

        private void DisplayRecordingInProgressInterface(PathRecorderGroup recorderGroup)
        {
            SetInterfaceState(InterfaceState.RecordingInProgress);
            // Tells the monitor page whether this recording belongs to a CMA session.
            _recordingInProgressPage.MonitorRecorderGroup(recorderGroup, _manager.CurrentlyManagingCMARecording);

            List<OrthogonalAnimationComponent> activeOrthogAnimations = OrthogonalAnimationManager.Instance.ActiveOrthogonalAnimations;

            // The animations button is active only for a non-null, non-empty list.
            _animationsViewButton.SetActive(activeOrthogAnimations != null && activeOrthogAnimations.Count > 0);
        }

        public void DisplayRecordingCompletedInterface(PathRecorderGroup recorderGroup)
        {
            // The completed page is shown only when there is no video capture manager or it has
            // stopped recording; a null group also leaves the current page unchanged.
            if (_manager.CurrentVideoCaptureManager == null || _manager.CurrentVideoCaptureManager.IsRecording == false)
            {
                if (recorderGroup != null)
                {
                    SetInterfaceState(InterfaceState.RecordingCompleted);
                    _pathOverviewPage.DisplayCompletedRecording(recorderGroup);
                }
            }
        }

        private void DisplayInstanceSelection()
        {
            SetInterfaceState(InterfaceState.SelectPathAnalysisInstance);
            // Rebuilds the list from the manager on each call, which OnLayoutSaveCompleted relies
            // on to refresh it.
            _instanceSelectionPage.DisplayInstanceSelection(_manager.GetInstanceDefinitionsToList(), false);
        }

        public void DisplayPathAnalysisOverview(PathAnalysisDefinition pathDefinition, bool postRecordingVideo)
        {
            SetInterfaceState(InterfaceState.PathOverview);
            // postRecordingVideo is forwarded to the page; SetInterfaceState has just left the
            // manager's capture flag alone because the new state is PathOverview.
            _pathOverviewPage.DisplayPathAnalysisInstance(pathDefinition, postRecordingVideo);
        }

        public void DisplayMultiplePathAnalysisOverviews(List<PathAnalysisDefinition> pathDefinitions)
        {
            SetInterfaceState(InterfaceState.PathOverview);
            _pathOverviewPage.DisplayMultiplePathAnalysisInstances(pathDefinitions);
        }

        public void ReturnToMultiplePathOverview()
        {
            // Re-entering PathOverview from PathOverview still runs ExitOverview in
            // SetInterfaceState before the page returns to its list.
            SetInterfaceState(InterfaceState.PathOverview);
            _pathOverviewPage.ReturnToMultiplePathOverview();
        }

        public void ShowVideoOptionsPanel()
        {
            // An overlay only; the interface state and the active page do not change.
            _videoOptionsPanel.Show();
        }

        public void SetCurrentlyRecordingVideoBlockingPanelActive(bool active)
        {
            // The blocking panel's visibility and its progress and duration readouts are
            // controlled separately by these three methods.
            _currentlyRecordingVideoBlockingPanel.gameObject.SetActive(active);
        }

        public void SetCurrentlyRecordingVideoBlockingPanelProgress(float progress)
        {
            _currentlyRecordingVideoBlockingPanel.UpdateProgress(progress);
        }

        public void SetCurrentlyRecordingVideoBlockingPanelDuration(double duration)
        {
            _currentlyRecordingVideoBlockingPanel.UpdateDuration(duration);
        }

        /// <summary>
        /// Passed as the confirm callback to the overview page's PageBackRequested. It drops the
        /// current recorder group and any video capture manager, then returns either into the CMA
        /// flow through the manager or to mode selection.
        /// </summary>
        public void BackFromNewRecordingAction()
        {
            _recordingManager.ClearCurrentRecorderGroup();

            if (_manager.CurrentVideoCaptureManager != null)
            {
                _manager.DestroyCurrentVideoCaptureManager();
            }

            if (_manager.CurrentlyManagingCMARecording)
            {
                _manager.BackFromCompletedCMARecording();
            }
            else
            {
                DisplayModeSelection();
            }
        }

        public void DisplayCMAInterface()
        {
            SetInterfaceState(InterfaceState.CMASetUp);
        }

        public void DisplayOrthogonalAnimationInterface()
        {
            SetInterfaceState(InterfaceState.OrthogAnimSetup);
        }

        public void DisplayOrthogonalControlsInterface()
        {
            // The control page sits outside SetInterfaceState, so state changes never hide it; it
            // is activated before Initialise and DisplayAnimations are called on it.
            _orthogControlPage.gameObject.SetActive(true);

            _orthogControlPage.Initialise();
            _orthogControlPage.DisplayAnimations();
        }

        public void CloseOrthogonalControlsInterface()
        {
            // Clears the animation manager's component before the control page is hidden.
            OrthogonalAnimationManager.Instance.ClearComponent();

            _orthogControlPage.gameObject.SetActive(false);
        }

        /// <summary>
        /// Central page switch: it tears down the old overview if needed, resets the capture flag,
        /// hides the manipulation dropdown, shows one page, sets the title and finally decides
        /// back-button visibility. Every Display method goes through here.
        /// </summary>
        public void SetInterfaceState(InterfaceState newInterfaceState)
        {
            InterfaceState oldInterfaceState = _currentInterfaceState;

            // Leaving either state that uses the overview page calls ExitOverview first, including
            // PathOverview to PathOverview transitions.
            if (oldInterfaceState == InterfaceState.PathOverview || oldInterfaceState == InterfaceState.RecordingCompleted)
            {
                _pathOverviewPage.ExitOverview();
            }

            // Any state other than PathOverview clears the post-recording capture flag, so the
            // save-video prompt in OnPageBackButtonPressed applies only while the panel stays in
            // PathOverview.
            if (newInterfaceState != InterfaceState.PathOverview)
            {
                _manager.IsCapturingPostRecordingVideo = false;
            }

            // Hidden by default; only RecordingInProgress during a CMA recording and CMASetUp show
            // it again below.
            SetGrabModeToggleVisibility(false);

            _currentInterfaceState = newInterfaceState;

            // States without a page, such as Undefined or NoHostSelectedPath, leave every page
            // hidden.
            _selectModePage.SetActive(newInterfaceState == InterfaceState.SelectMode);
            _instanceSelectionPage.gameObject.SetActive(newInterfaceState == InterfaceState.SelectPathAnalysisInstance);
            _startRecordingPage.gameObject.SetActive(newInterfaceState == InterfaceState.StartRecording);
            _recordingInProgressPage.gameObject.SetActive(newInterfaceState == InterfaceState.RecordingInProgress);
            _pathOverviewPage.gameObject.SetActive(newInterfaceState == InterfaceState.RecordingCompleted || newInterfaceState == InterfaceState.PathOverview);
            _cmaPage.gameObject.SetActive(newInterfaceState == InterfaceState.CMASetUp);
            _orthogAnimPage.gameObject.SetActive(newInterfaceState == InterfaceState.OrthogAnimSetup);

            _pageBackButton.SetActive(true);
            // This flag, not the SetActive(true) above, decides the back button's final
            // visibility. It is false for SelectMode, RecordingInProgress and CMASetUp and true
            // for every other state.
            bool showAlternativeVideoPanel = true;

            switch (newInterfaceState)
            {
                case InterfaceState.SelectMode:
                    {
                        _pageTitleText.text = "Select Mode";

                        showAlternativeVideoPanel = false;
                        break;
                    }
                case InterfaceState.SelectPathAnalysisInstance:
                    {
                        _pageTitleText.text = "Select Instance";

                        // A non-null definitions list means a multiple-path overview was loaded,
                        // and it is cleared on entering this state and RecordingCompleted.
                        if (_pathOverviewPage.CurrentPathAnalysisDefinitions != null)
                        {
                            _pathOverviewPage.ClearMultiplePathOverview();
                        }
                        break;
                    }
                case InterfaceState.StartRecording:
                    {
                        _pageTitleText.text = "Start Recording";

                        // When both the record-video and alternative-view toggles are on,
                        // re-applies the alternative view on entering the start page.
                        if (_startRecordingPage.RecordVideoToggleValue && _videoOptionsPanel.AlternativeViewToggleValue)
                        {
                            _videoOptionsPanel.OnAlternativeViewToggleValueChanged(true);
                        }
                        break;
                    }
                case InterfaceState.RecordingInProgress:
                    {
                        _pageTitleText.text = "Recording in Progress";

                        showAlternativeVideoPanel = false;

                        // The dropdown reappears only while a CMA recording is in progress.
                        if (_manager.CurrentlyManagingCMARecording == true)
                        {
                            SetGrabModeToggleVisibility(true);
                        }

                        break;
                    }
                case InterfaceState.RecordingCompleted:
                    {
                        _pageTitleText.text = "Review Recorded Path";

                        if (_pathOverviewPage.CurrentPathAnalysisDefinitions != null)
                        {
                            _pathOverviewPage.ClearMultiplePathOverview();
                        }
                        break;
                    }
                case InterfaceState.PathOverview:
                    {
                        _pageTitleText.text = "Path Analysis";
                        break;
                    }
                case InterfaceState.CMASetUp:
                    {
                        _pageTitleText.text = "Component Motion Analysis";

                        showAlternativeVideoPanel = false;

                        SetGrabModeToggleVisibility(true);

                        break;
                    }
                case InterfaceState.OrthogAnimSetup:
                    {
                        _pageTitleText.text = "Component Animations";
                        break;
                    }
            }

            _pageBackButton.SetActive(showAlternativeVideoPanel);
        }

        public void OnPageBackButtonPressed()
        {
            // SelectMode, RecordingInProgress and NoHostSelectedPath do nothing here; the back
            // button is already hidden for the first two.
            switch (_currentInterfaceState)
            {
                case InterfaceState.SelectMode:
                    {
                        break;
                    }
                case InterfaceState.SelectPathAnalysisInstance:
                    {
                        DisplayModeSelection();
                        break;
                    }
                case InterfaceState.StartRecording:
                    {
                        // Hides the alternative view indicator, if one exists, before leaving the
                        // start page.
                        if(_videoOptionsPanel.CurrentAlternativeViewIndicator != null)
                        {
                            _videoOptionsPanel.CurrentAlternativeViewIndicator.gameObject.SetActive(false);
                        }
                        // In CMA mode, the CMA page is shown first and then the manager is told
                        // about the back action.
                        if (_manager.CMAModeActive == true)
                        {
                            DisplayCMAInterface();
                            _manager.BackFromCMAStartRecordingRequested();
                        }
                        else
                        {
                            DisplayModeSelection();
                        }
                        break;
                    }
                case InterfaceState.RecordingInProgress:
                    {
                        break;
                    }
                case InterfaceState.RecordingCompleted:
                    {
                        // The overview page asks whether to save and runs
                        // BackFromNewRecordingAction as its callback.
                        _pathOverviewPage.PageBackRequested("Do you want this Path Analysis to be saved to this Layout?", BackFromNewRecordingAction);
                        break;
                    }
                case InterfaceState.PathOverview:
                    {
                        // Three outcomes. A pending post-recording video prompts before discarding
                        // it. A single path opened from a multiple-path list returns to that list.
                        // Anything else returns to instance selection.
                        if (_manager.IsCapturingPostRecordingVideo)
                        {
                            _pathOverviewPage.PageBackRequested("Do you want the newly recorded Video to be saved?", BackFromNewRecordingAction);
                        }
                        else if (_pathOverviewPage.CurrentPathAnalysisDefinitions != null && _pathOverviewPage.IsInMultiplePathOverview == false)
                        {
                            ReturnToMultiplePathOverview();
                        }
                        else
                        {
                            DisplayInstanceSelection();
                        }

                        break;
                    }
                case InterfaceState.CMASetUp:
                    {
                        // The CMA and animation pages handle their own back navigation.
                        _cmaPage.PageBackRequested();
                        break;
                    }
                case InterfaceState.OrthogAnimSetup:
                    {
                        _orthogAnimPage.PageBackPressed();
                        break;
                    }
                case InterfaceState.NoHostSelectedPath:
                    {
                        break;
                    }
            }
        }

        /// <summary>
        /// The next SetInterfaceState call overwrites this text, but it never resets the colour set
        /// below.
        /// </summary>
        public void SetPanelTitleText(string title)
        {
            _pageTitleText.text = title;
        }

        public void SetPanelTitleColor(Color color)
        {
            _pageTitleText.color = color;
        }

        /// <summary>
        /// Warns that recordings persist only with a layout save, then routes the same way as
        /// BackFromNewRecordingAction without clearing the recorder group.
        /// </summary>
        public void OnNewRecordingSaved()
        {
            _messagePanel.ShowMessage(
                "Recording Save Requested",
                "Path Analysis Recordings are saved when their related Layout is saved. Please save the Layout to ensure this recording is retained.");

            if (_manager.CurrentlyManagingCMARecording)
            {
                _manager.BackFromCompletedCMARecording();
            }
            else
            {
                DisplayModeSelection();
            }
        }

        public void DisplayUnsavedContentWarning(System.Action warningDismissedCallback)
        {
            int unsavedPathRecordings = _manager.UnsavedPathRecordingsCount;
            int unsavedDeletions = _manager.UnsavedDeletionsCount;
            // The phrase is singular only when the total is exactly 1. For example, 1 recording
            // and 0 deletions gives "this change is", while 1 and 1, or 0 and 0, gives "these
            // changes are".
            string changesPhrase = unsavedPathRecordings + unsavedDeletions == 1 ? "this change is" : "these changes are";
            string message = "You are attempting to change presenter, but have " + _manager.GetUnsavedContentString() + "\nSave the current Layout to ensure " + changesPhrase +  " retained";

            // Offers only a Yes button, and warningDismissedCallback is passed as its callback.
            _unsavedRecordingsWarningQDVM.Show(
                message,
                QuestionDialogViewModel.Buttons.Yes,
                warningDismissedCallback,
                null,
                null);
        }

        public void EnterCMAOverrideMode()
        {
            // The CMA page is reset to its initial view before the state switch makes it visible.
            _cmaPage.DisplayInitialView();
            DisplayCMAInterface();
        }

        public void ExitCMAOverrideMode()
        {
            // Leaving either override mode always lands on mode selection.
            DisplayModeSelection();
        }

        public void EnterOrthogonalAnimationMode() 
        {
            // Same pattern as EnterCMAOverrideMode: reset the view, then switch the state.
            _orthogAnimPage.DisplayInitialView();
            DisplayOrthogonalAnimationInterface();
        }

        public void ExitOrthogonalAnimationMode() 
        {
            DisplayModeSelection();
        }

        private void OnTabletopModeChanged(bool isTabletopMode)
        {
            _inTableTopModeBlockingPanel.SetActive(isTabletopMode);
        }

        private void SetupManipulationToggleDropdown()
        {
            // The box toggle follows the preference. When the toggle is hidden, both backings keep
            // their width and take the constant height.
            _manipulationBoxModeToggle.gameObject.SetActive(PreferenceManager.Instance.ShowManipulationBox);
            if (!PreferenceManager.Instance.ShowManipulationBox)
            {
                _manipulationDropdownBackingImageRectTransform.sizeDelta =
                new Vector2(_manipulationDropdownBackingImageRectTransform.sizeDelta.x, MANIPULATION_DRODPDOWN_EXCLUDING_MANIP_BOX_HEIGHT);
                _manipulationDropdownSelectableBackingRectTransform.sizeDelta =
                   new Vector2(_manipulationDropdownSelectableBackingRectTransform.sizeDelta.x, MANIPULATION_DRODPDOWN_EXCLUDING_MANIP_BOX_HEIGHT);
            }
        }

        // Find license if needed before attempting specified action.
        public void CheckLicenseBeforeAction(System.Action onLicenseConfirmed)
        {
            // The progress message is set before the license request, which receives the progress
            // and error panels.
            _progressPanel.SetMessage("Acquiring Time and Motion License...");
            // onLicenseConfirmed runs only on success; on failure the current page stays as it is.
            _manager.TMLicenseManager.TryGetTimeAndMotionLicense((bool successful) => { if (successful) onLicenseConfirmed(); }, _progressPanel, _errorPanel);
        }


        public void OnRecordNewPathButtonPressed()
        {
            // Both record and review go through the license check before their page opens.
            CheckLicenseBeforeAction(() => { DisplayStartRecordingInterface(); });
        }

        public void OnReviewPathsButtonPressed()
        {
            CheckLicenseBeforeAction(() => { DisplayInstanceSelection(); });
        }

        public void OnEnterComponentManipulationAnalysisModeButtonPressed()
        {
            // Only asks the CMA manager to enter its mode; this method does not change the panel
            // state.
            ComponentManipulationAnalysisManager.Instance.TryEnterCMAMode();
        }

        public void OnEnterOrthogonalAnimationModeButtonPressed()
        {
            OrthogonalAnimationManager.Instance.TryEnterOrthogonalAnimationMode();
        }


        public void OnManipulationButtonPressed(bool isOn)
        {
            // The main toggle reapplies the last mode with its new on or off value.
            ChangeGrabSelectionMode(_currentlySelectedManipulationMode, isOn);
        }

        /// <summary>
        /// On selects grab mode. Off only resets the grab toggle and the main toggle without
        /// notification, leaving the stored mode and LayoutBehaviour's linked toggles as they are.
        /// </summary>
        public void GrabSelectionMode(bool isOn)
        {
            if (isOn)
            {
                ChangeGrabSelectionMode(PathAnalysisManager.ManipulationSelectionMode.Grab);
            }
            else
            {
                _grabModeToggle.SetIsOnWithoutNotify(false);
                _grabModeToggle.interactable = true;
                _manipulationModeToggle.SetIsOnWithoutNotify(false);
            }
        }

        /// <summary>
        /// Mirrors GrabSelectionMode for the manipulation-box option.
        /// </summary>
        public void ManipulationBoxSelectionMode(bool isOn)
        {
            if (isOn)
            {
                ChangeGrabSelectionMode(PathAnalysisManager.ManipulationSelectionMode.ManipulationBox);
            }
            else
            {
                _manipulationBoxModeToggle.SetIsOnWithoutNotify(false);
                _manipulationBoxModeToggle.interactable = true;
                _manipulationModeToggle.SetIsOnWithoutNotify(false);
            }
        }

        /// <summary>
        /// Keeps three sets of state in step: the panel's mode toggles, LayoutBehaviour's linked
        /// toggles, and the label and sprite. For example, with Grab and on, grab is on and not
        /// interactable while box is off and interactable; with Grab and off, both are off and both
        /// are interactable.
        /// </summary>
        private void ChangeGrabSelectionMode(PathAnalysisManager.ManipulationSelectionMode grabSelectionMode, bool manipulationButtonOn = true)
        {
            // The non-short-circuit & gives the same result as && on these bools.
            _grabModeToggle.SetIsOnWithoutNotify(grabSelectionMode == PathAnalysisManager.ManipulationSelectionMode.Grab & manipulationButtonOn);
            _manipulationBoxModeToggle.SetIsOnWithoutNotify(grabSelectionMode == PathAnalysisManager.ManipulationSelectionMode.ManipulationBox & manipulationButtonOn);

            // While manipulations are off the interactable toggle is the one currently in use
            _grabModeToggle.interactable = grabSelectionMode != PathAnalysisManager.ManipulationSelectionMode.Grab || manipulationButtonOn == false;
            _manipulationBoxModeToggle.interactable = grabSelectionMode != PathAnalysisManager.ManipulationSelectionMode.ManipulationBox || manipulationButtonOn == false;

            switch (grabSelectionMode)
            {
                case PathAnalysisManager.ManipulationSelectionMode.Grab:
                    {
                        // Turns off the other mode's linked toggle, sets the chosen one to the
                        // button state, and then updates the sprite and label.
                        if (_layoutBehaviour.ManipulationBoxModeToggle.LinkedToggle != null)
                        {
                            _layoutBehaviour.ManipulationBoxModeToggle.LinkedToggle.isOn = false;
                        }

                        if (_layoutBehaviour.GrabModeToggle != null)
                        {
                            _layoutBehaviour.GrabModeToggle.LinkedToggle.isOn = manipulationButtonOn;
                        }

                        _manipulationModeImage.sprite = _grabModeSprite;
                        _manipulationModeText.text = "Grab";
                        break;
                    }
                case PathAnalysisManager.ManipulationSelectionMode.ManipulationBox:
                    {
                        if (_layoutBehaviour.GrabModeToggle != null)
                        {
                            _layoutBehaviour.GrabModeToggle.LinkedToggle.isOn = false;
                        }

                        if (_layoutBehaviour.ManipulationBoxModeToggle != null)
                        {
                            _layoutBehaviour.ManipulationBoxModeToggle.LinkedToggle.isOn = manipulationButtonOn;
                        }

                        _manipulationModeImage.sprite = _manipulationBoxModeSprite;
                        _manipulationModeText.text = "Box";
                        break;
                    }
                default:
                    {
                        // An unhandled mode only logs; the toggles and the stored mode are still
                        // updated after the switch.
                        Debug.LogWarning("GrabSelectionMode: " + grabSelectionMode.ToString() + " not currently handled in ChangeGrabSelectionMode.");
                        break;
                    }
            }

            // Set without notification so the toggle's value-changed event is not raised again.
            _manipulationModeToggle.SetIsOnWithoutNotify(manipulationButtonOn);

            _currentlySelectedManipulationMode = grabSelectionMode;
        }

        public void SetGrabModeToggleVisibility(bool visible)
        {
            // Calling gameObject on a GameObject returns that same object.
            _manipulationModeDropdownParent.gameObject.SetActive(visible);
        }

        // Event Responses

        private void OnRecordingGroupStarted(PathRecorderGroup group)
        {
            DisplayRecordingInProgressInterface(group);
        }

        /// <summary>
        /// A cancelled recording returns to the start page in whatever form that page picks;
        /// otherwise the completed view is attempted.
        /// </summary>
        private void OnRecordingGroupStopped(PathRecorderGroup group, bool isCancelled)
        {
            if (isCancelled)
            {
                DisplayCorrectStartRecordingInterface();
            }
            else
            {
                DisplayRecordingCompletedInterface(group);
            }
        }

        private void OnHostStatusChanged(bool isHost)
        {
            _recordNewButton.interactable = isHost;
            _recordCMAButton.interactable = isHost;
            _componentAnimationsButton.interactable = isHost;

            // Becoming host while on PathOverview enables the video options button; losing host
            // does not hide it here, although the panel then leaves PathOverview below.
            if(isHost && _currentInterfaceState == InterfaceState.PathOverview)
            {
                _pathOverviewPage.VideoOptionsButton.gameObject.SetActive(isHost);
            }

            if (_notHostBlockingPanels != null)
            {
                foreach (GameObject panel in _notHostBlockingPanels)
                {
                    panel.SetActive(!isHost);
                }
            }

            // The delete-mode UI on the instance page is refreshed on every host change.
            _instanceSelectionPage.UpdateDeleteModeUI();

            // A non-host is sent back to mode selection from any state, including mid-recording
            // pages.
            if (isHost == false)
            {
                DisplayModeSelection();
            }
        }

        public void OnLayoutSaveCompleted()
        {
            // After a layout save, the instance list is rebuilt only if it is the visible page.
            if(_currentInterfaceState == InterfaceState.SelectPathAnalysisInstance)
            {
                DisplayInstanceSelection();
            }
        }

        protected override void OnInteractionMenuOverrideStateChanged(InteractionMenuOverrideState newMenuOverrideState)
        {
            // None lifts the temporary block; Hybrid and Tabletop lift it and also show the panel;
            // any other state changes nothing.
            switch (newMenuOverrideState)
            {
                case InteractionMenuOverrideState.None:
                    {
                        SetPanelTemporaryBlockStatus(false);
                        break;
                    }
                case InteractionMenuOverrideState.Hybrid:
                case InteractionMenuOverrideState.Tabletop:
                    {
                        SetPanelTemporaryBlockStatus(false);
                        SetPanelIsShowing(true);
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }
    }
}
