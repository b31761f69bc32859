/*
 * Authoring panel for a step's playback position. It shows either a preview of the saved camera
 * pose with Overwrite and delete buttons, or a prompt to set a position. As a step monitor it
 * refreshes this state whenever a step loads, and it hides itself outside author mode. Setting a
 * position saves the main camera's current pose through AutoPlaybackManager, then renders the
 * preview camera.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Tallafen.Guides.UI;

namespace Tallafen.Guides.AutoPlayback
{
    public class AutoPlaybackPanel : GuidesBasePanel, IStepMonitor
    {
        [SerializeField]
        private AutoPlaybackManager _playbackManager;

        [Header("Rects for LayoutUpdate")]
        [SerializeField]
        private RectTransform[] _rects;

        [Header("AutoPlayback Panel")]
        [SerializeField]
        private GameObject _panelObject;

        [Header("Camera Preview")]
        [SerializeField]
        private GameObject _previewImageObject;
        [SerializeField]
        private RawImage _cameraPreviewImage;

        [Header("Text")]
        [SerializeField]
        private TextMeshProUGUI _panelText;

        [Header("Buttons")]
        [SerializeField]
        private Button _deleteButton;
        [SerializeField]
        private Button _takeSnapshotButton;
        [SerializeField]
        private TextMeshProUGUI _snapShotButtonText;

        private const string _positionSetText = "Preview: ";
        private const string _noPositionSetText = "No playback position has been set.";

        public RawImage PlaybackCameraPreviewImage => _cameraPreviewImage;

        /// <summary>
        /// When the panel is shown, it checks again whether the current step has a position and
        /// rebuilds the layout of the listed rects at once. On non-VR platforms the title bar's
        /// auto-position button is hidden on every call, whether the panel is showing or hiding.
        /// </summary>
        public override void SetPanelIsShowing(bool enabled)
        {
            gameObject.SetActive(enabled);
            // _isShowing mirrors the showing state and is kept in step with SetActive.
            _isShowing = enabled;

            if(enabled)
            {
                SetPreviewImageActiveState(AutoPlaybackManager.Instance.PositionSetThisStep);
                ForceUpdateLayout();
            }

            if(!PlatformHandler.IsVR)
                _panelTitleBar.SetAutoPositionButtonActive(false);
        }

        /// <summary>
        /// The preview camera renders before the image is shown, so the texture holds the current
        /// pose.
        /// </summary>
        public void SetPreviewImageActiveState(bool active)
        {
            if(active)
                _playbackManager.RenderAutoPlaybackCam();
            
            _previewImageObject.SetActive(active);
            _panelText.SetText(active ? _positionSetText : _noPositionSetText);
            _deleteButton.gameObject.SetActive(active);
            _snapShotButtonText.SetText(active ? "Overwrite" : "Set Position");
        }

        /// <summary>
        /// Only switches the panel to its no-position state; the position stored in the data
        /// manager is not touched here.
        /// </summary>
        public void DeleteButtonPressed()
        {
            SetPreviewImageActiveState(false);
        }

        public void SetPositionButtonPressed()
        {
            // set data
            AutoPlaybackManager.Instance.SaveAutoPlaybackPosition(Camera.main.transform.position, Camera.main.transform.eulerAngles);
            // set image
            SetPreviewImageActiveState(true);
        }

        /// <summary>
        /// Runs on each step load while the panel is registered with StepTracker.
        /// </summary>
        public void LoadAStep(System.Guid stepId)
        {
            SetPreviewImageActiveState(AutoPlaybackManager.Instance.PositionSetThisStep);

            if(!GuidesManager.Instance.IsAuthorMode)
                SetPanelIsShowing(false);
        }

        public void UnloadAStep(System.Guid stepId)
        {

        }

        private void ForceUpdateLayout()
        {
            foreach(RectTransform rect in _rects)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
            }
        }
        
        protected override void Awake()
        {
            base.Awake();
            // Initialise runs right after the base Awake has finished.
            Initialise();
        }

        private void Start()
        {
            // The panel starts hidden, and it receives step loads only after this registration.
            SetPanelIsShowing(false);
            StepTracker.Instance.StartMonitoring(this);
        }

        protected override void OnDestroy()
        {
            StepTracker.Instance.StopMonitoring(this);
            base.OnDestroy();
        }
    }
}
