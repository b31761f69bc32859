/*
 * Shows the end-of-guide panel with a pass or fail message, a grading summary and optional failure
 * details. Start wires the restart and exit buttons and hides the panel. Opening the panel asks
 * the progress tracker to display failures and fills in the guide name, while the grading text
 * arrives separately through DisplayGradingArea. Every visible change forces an immediate layout
 * rebuild of the listed rects.
 */
using TMPro;

using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides.UI
{
    public class GuideEndPanel : MonoBehaviour
    {
        private const string FailedMessage = "Unfortunately, you failed the guide.";
        private const string PassedMessage = "Well done!";

        [Header("Panel Object")]
        [SerializeField] GameObject _panelObj;

        [Header("Rect Transforms for Layout Rebuilding")]
        [SerializeField] RectTransform[] _rects;

        [Header("Guide Info")]
        [SerializeField] TextMeshProUGUI _guideTitle;

        [Header("Main Text")]
        [SerializeField] TextMeshProUGUI _passFailMessage;

        [Header("Grading Text")]
        [SerializeField] TextMeshProUGUI _summaryTextArea;
        [SerializeField] TextMeshProUGUI _detailsTextArea;

        [Header("Buttons")]
        [SerializeField] Button _restartButton;
        [SerializeField] Button _exitButton;

        [Header("GradingAreas")]
        [SerializeField] GameObject _gradingArea;
        [SerializeField] GameObject _detailsArea;

        #region PUBLIC METHODS

        public void SetGuideCompletePanelActive(bool active)
        {
            if (active)
            {
                // These run only when opening; closing skips them and just rebuilds and hides.
                GuidesManager.Instance.ProgressTracker.DisplayFailures();
                _guideTitle.text = GuidesManager.Instance.DataManager.GuideName;
            }
            // The layout is rebuilt before the panel object is toggled, so on opening the rects
            // are already sized for the new text.
            RebuildLayout();
            _panelObj.SetActive(active);
        }

        public void DisplayGradingArea(string summary, string details, bool guideFailed)
        {
            if (guideFailed)
            {
                _passFailMessage.text = FailedMessage;
            }
            else
            {
                _passFailMessage.text = PassedMessage;
            }

            _summaryTextArea.text = summary;
            _detailsTextArea.text = details;
            _gradingArea.SetActive(true);
            RebuildLayout();
        }

        public void ToggleFailureDetails(bool enabled)
        {
            _detailsArea.SetActive(enabled);
            RebuildLayout();
        }

        private void RebuildLayout()
        {
            // Rebuilds each rect in array order. An empty array rebuilds nothing.
            foreach(RectTransform rt in _rects)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
            }
        }

        #endregion

        #region UNITY METHODS

        private void Start()
        {
            // Restart returns to the guide start panel and exit leaves guides. The listeners are
            // added once in Start and are never removed.
            _restartButton.onClick.AddListener(() =>
            {
                GuidesUI.Instance.ShowGuideStartPanel();
            });
            _exitButton.onClick.AddListener(() =>
            {
                GuidesManager.Instance.ExitGuides();
            });

            // The panel starts hidden, so the calls to the progress tracker and the data manager
            // are skipped here.
            SetGuideCompletePanelActive(false);
        }

        #endregion
    }
}
