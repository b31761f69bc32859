/*
 * Overlay UI for loading a point cloud. A slider sets how many points are skipped while reading,
 * and the start button hides the overlay and passes the read manager's file container and
 * decimation value to LayoutBehaviour for loading. It also forwards messages to the error and
 * progress panels, and its progress methods are virtual so a subclass can redirect them. Start
 * needs PointCloudManager.Instance to exist, and Instance points to the most recently awakened
 * PointCloudUI.
 */
using Tallafen.ProductionLayout;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.General;

namespace Solrelia.PointClouds
{
    public class PointCloudUI : MonoBehaviour
    {
        [SerializeField] private CanvasGroup _fileReadOptionsGroup = null;
        [SerializeField] private GameObject _pointCloudOverlayPanel = null;
        [SerializeField] private Button _loadPointCloudButton = null;
        [SerializeField] private ErrorPanelViewModel _errorPanel = null;
        [SerializeField] protected ProgressPanelViewModel _progressPanel = null;

        [Header("Color Compression")]
        [SerializeField] private TextMeshProUGUI _colorCompressionText = null;
        [SerializeField] private Slider _colorCompressionSlider = null;

        [Header("Point Decimation")]
        [SerializeField] private TextMeshProUGUI _readingOneInXText = null;
        [SerializeField] private Slider _readingOneInXSlider = null;

        /// <summary>
        /// Holds the instance that was current when this one awoke, so OnDestroy can hand Instance
        /// back to it.
        /// </summary>
        private PointCloudUI _layoutsUI = null;
        private PointCloudManager _manager = null;
        private PointCloudReadManager _readManager;

        public static PointCloudUI Instance { get; private set; }
        public bool IsActive { get; private set; }

        public void SetPointCloudOverlayPanelActive(bool active)
        {
            IsActive = active;
            // Showing the overlay also brings back the start button, which OnStartButtonPressed
            // hides.
            if (active)
                SetStartButtonActive(true);
            _pointCloudOverlayPanel.SetActive(active);
        }

        public void ShowError(string errorName, string errorMessage)
        {
            // The read options stop responding to input while an error is on screen.
            SetFileReadOptionsGroupInteractable(false);
            _errorPanel.ShowError(errorName, errorMessage);
        }

        public virtual void SetProgressPanelMessage(string message)
        {
            _progressPanel.SetMessage(message);
        }

        public virtual void ShowProgressPanel(string progressMessage)
        {
            _progressPanel.ShowProgress(progressMessage);
        }

        public virtual void SetProgressPanelProgress(float progress)
        {
            _progressPanel.SetProgress(progress);
        }

        public void SetFileReadOptionsGroupInteractable(bool interactable)
        {
            _fileReadOptionsGroup.interactable = interactable;
        }

        public void SetStartButtonActive(bool active)
        {
            _loadPointCloudButton.gameObject.SetActive(active);
        }

        public virtual void OnStartButtonPressed()
        {
            SetStartButtonActive(false);
            SetPointCloudOverlayPanelActive(false);

            uint readOneInEveryX = PointCloudReadManager.Instance.ReadOneLineInEveryX;
            LayoutBehaviour.Instance.LoadPointCloud(PointCloudReadManager.Instance.PTSFileContainer, readOneInEveryX);
        }

        public void OnExitButtonPressed()
        {
            SetPointCloudOverlayPanelActive(false);
        }

        public void OnReadOneInXSliderValueChanged()
        {
            // The cast truncates the slider value: 4.7 becomes 4, the label reads "Read 1/4 of all
            // Points", and the read manager receives 4.
            uint readOneInEveryX = (uint)_readingOneInXSlider.value;
            _readingOneInXText.text = GetReadOneInXString(readOneInEveryX);
            _readManager.SetReadOneLineInEveryX(readOneInEveryX);
        }

        private string GetReadOneInXString(uint readOneLineInEveryX)
        {
            return string.Format("Read 1/{0} of all Points", readOneLineInEveryX);
        }

        private void Awake()
        {
            if (Instance != null)
                _layoutsUI = Instance;
            Instance = this;
        }

        private void Start()
        {
            _manager = PointCloudManager.Instance;
            _readManager = _manager.PointCloudReadManager;

            // The slider's starting value is pushed to the read manager, so reading uses it even
            // if the slider is never moved.
            _readManager.SetReadOneLineInEveryX((uint)_readingOneInXSlider.value);
            _readingOneInXText.gameObject.SetActive(true);
            _readingOneInXText.text = GetReadOneInXString((uint)_readingOneInXSlider.value);
            // Only the slider value is cast to int before it is divided by the float maxValue, so
            // a value of 3 with a maximum of 4 shows 0.75.
            _colorCompressionText.text = string.Format("Color compression: {0}", (int)_colorCompressionSlider.value / _colorCompressionSlider.maxValue);
        }

        private void OnDestroy()
        {
            if (_layoutsUI != null)
            {
                // When this object is destroyed, Instance is set back to the earlier instance,
                // whichever object Instance points to at that moment.
                Instance = _layoutsUI;
            }
        }
    }
}
