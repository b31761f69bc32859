/*
 * Options panel for recording a video of the current path analysis, either from the head view or
 * from an alternative camera placed in the scene. The two toggles set the video type on the
 * manager. The alternative view indicator is created once and is then shown, hidden or moved.
 * Initialise must run before any handler, because every handler uses the cached manager.
 */
using Solrelia.PathAnalysis;
using UnityEngine;
using UnityEngine.UI;

public class PathAnalysisPageVideoOptions : MonoBehaviour
{
    [SerializeField]
    private Toggle _headViewToggle = null;
    [SerializeField]
    private Toggle _alternativeViewToggle = null;
    [SerializeField]
    private ButtonBehaviour _selectCameraViewButton = null;
    [SerializeField]
    private Button _recordVideoButton = null;
    [SerializeField]
    private AlternativeVideoViewIndicator _alternativeViewCameraPrefab = null;

    private PathAnalysisManager _manager = null;
    private AlternativeVideoViewIndicator _currentAlternativeViewIndicator = null;

    private bool _hasInitialised = false;

    public AlternativeVideoViewIndicator CurrentAlternativeViewIndicator { get { return _currentAlternativeViewIndicator; } }
    public bool AlternativeViewToggleValue { get { return _alternativeViewToggle.isOn; } }

    public void Initialise()
    {
        if (_hasInitialised == false)
        {
            _manager = PathAnalysisManager.Instance;
            _hasInitialised = true;
        }
    }

    public void Show()
    {
        gameObject.SetActive(true);

        // When the alternative toggle is on, the indicator is shown again. If no indicator exists
        // yet, one is created and placed at the user's head.
        if (_alternativeViewToggle.isOn == true)
        {
            if (_currentAlternativeViewIndicator != null)
                _currentAlternativeViewIndicator.gameObject.SetActive(true);
            else
                OnSelectCameraViewButtonPressed();
        }

        // The record button is hidden while the interface state is StartRecording. Camera
        // selection stays disabled in head view mode.
        _recordVideoButton.gameObject.SetActive(!(PathAnalysisManager.Instance.Panel.CurrentInterfaceState == InterfaceState.StartRecording));

        if (_headViewToggle.isOn == true)
        {
            _selectCameraViewButton.interactable = false;
        }
    }

    public void OnHeadViewToggleValueChange(bool isOn)
    {
        // Only the switch-on event is handled, so the off event from the other toggle changes
        // nothing. Head view disables camera selection and hides the indicator without destroying
        // it.
        if (isOn == true)
        {
            _selectCameraViewButton.interactable = false;
            _manager.NextRecordingVideoType = PathAnalysisManager.PathVideoType.HeadView;
            if (_currentAlternativeViewIndicator != null)
                _currentAlternativeViewIndicator.gameObject.SetActive(false);
        }
    }

    public void OnAlternativeViewToggleValueChanged(bool isOn)
    {
        if (isOn == true)
        {
            _selectCameraViewButton.interactable = true;
            _manager.NextRecordingVideoType = PathAnalysisManager.PathVideoType.ExternalView;
            if (_currentAlternativeViewIndicator != null)
                _currentAlternativeViewIndicator.gameObject.SetActive(true);
            else
                OnSelectCameraViewButtonPressed();
        }
    }

    public void OnSelectCameraViewButtonPressed()
    {
        // The indicator is instantiated once under the manager and then reused. Each press moves
        // it to the head position, aligns its camera container with the current first-person
        // camera rotation, and gives its camera to the manager.
        if (_currentAlternativeViewIndicator == null)
            _currentAlternativeViewIndicator = Instantiate(_alternativeViewCameraPrefab, PathAnalysisManager.Instance.transform);
        else
            _currentAlternativeViewIndicator.gameObject.SetActive(true);

        _currentAlternativeViewIndicator.transform.position = PlayerManager.Instance.GetPosition(PlayerPositioningType.HeadPosition);
        _currentAlternativeViewIndicator.CameraContainer.transform.rotation = XR.General.BaseGazeManager.Instance.FPSCamera.transform.rotation;

        _manager.CurrentAlternativeViewCamera = _currentAlternativeViewIndicator.Camera;
    }

    public void OnRecordVideoButtonPressed()
    {
        // Paths longer than 150 seconds ask for confirmation first, with RecordVideo as the dialog
        // callback. For example, a 200 second path shows the question, while a 120 second path
        // records at once.
        if (_manager.Panel.OverviewPage.PathDuration > 150d)
        {
            _manager.Panel.QuestionDialog.Show(
                $"Note this Video may be large and take longer to upload as the Path is over {150.ToString()} seconds long",
                QuestionDialogViewModel.Buttons.YesCancel,
                RecordVideo);
        }
        else
        {
            RecordVideo();
        }
    }
    public void RecordVideo()
    {
        // Only head view is limited to one video per definition: an existing head view video
        // blocks a new head view recording.
        if (_headViewToggle.isOn == true && _manager.Panel.OverviewPage.CurrentPathAnalysisDefinition.PathVideos != null)
        {
            foreach (var pathVideo in _manager.Panel.OverviewPage.CurrentPathAnalysisDefinition.PathVideos)
            {
                if (pathVideo.Type == PathAnalysisManager.PathVideoType.HeadView)
                {
                    _manager.Panel.ErrorPanel.ShowError("Invalid Video Type", "The current path already has a head view video recording.");
                    return;
                }
            }
        }
        // Closes this panel first, then prepares the post-recording setup before capture starts.
        OnCloseButtonPressed();
        _manager.EnablePostRecordingVideoSetup();
        _manager.StartRecordingVideoCapture(true);
    }

    public void OnCancelRecordingVideoButtonPressed()
    {
        _manager.CaptureVideoNextRecording = false;
        _manager.IsCapturingPostRecordingVideo = false;
        _manager.DisablePostRecordingVideoSetup();
        _manager.Panel.OverviewPage.SetPlaybackToStart();
    }

    public void OnMuteUnmuteMicrophoneButtonPressed()
    {
        _manager.CaptureAudioInVideoRecordings = !_manager.CaptureAudioInVideoRecordings;
    }

    public void OnCloseButtonPressed()
    {
        // While the interface state is StartRecording, the indicator is left visible.
        if (_currentAlternativeViewIndicator != null && _manager.Panel.CurrentInterfaceState != InterfaceState.StartRecording)
            _currentAlternativeViewIndicator.gameObject.SetActive(false);
        this.gameObject.SetActive(false);
    }
}
