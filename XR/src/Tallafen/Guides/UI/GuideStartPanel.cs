using System;

using Tallafen.Guides.AutoPlayback;
using TMPro;

using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// The panel shown before a guide starts, where the user picks the mode and level and starts the
    /// guide: it also reports loading progress and errors while the guide's models and media load.
    /// </summary>
    public class GuideStartPanel : MonoBehaviour
    {
        public static GuideStartPanel Instance { get; private set; }

        [Header("Panel Object")]
        [SerializeField] GameObject _panelObj;

        [Header("Start")]
        [SerializeField] TMP_Dropdown _modeDropdown;
        [SerializeField] TMP_Dropdown _levelDropdown;
        [SerializeField] Button _startButton;

        [Header("Progress")]
        [SerializeField] GameObject _progressPanel;
        [SerializeField] TextMeshProUGUI _progressText;

        [Header("Error")]
        [SerializeField] GameObject _errorPanel;
        [SerializeField] TextMeshProUGUI _errorTitle;
        [SerializeField] TextMeshProUGUI _errorMessage;
        [SerializeField] Button _errorCloseButton;

        private Action _onErrorClosed;

        public void SetStartPanelActive(bool active)
        {
            if (_panelObj) { _panelObj.SetActive(active); }
        }

        /// <summary>
        /// The start button: the guide starts in the chosen mode at the chosen level. Level0 plays
        /// itself, so auto-playback is turned on first.
        /// </summary>
        public void StartGuideClicked()
        {
            var level = (GuideDifficulty)_levelDropdown.value;
            if (level == GuideDifficulty.Level0) { AutoPlaybackManager.Instance.SetAutoPlaybackModeOn(true); }
            GuidesManager.Instance.StartGuide((GuidesManager.Mode)_modeDropdown.value, level);
        }

        public void ShowLoadingProgressPanel(string message)
        {
            if (_progressPanel) { _progressPanel.SetActive(true); }
            UpdateProgressPanel(message);
        }

        public void UpdateProgressPanel(string message)
        {
            if (_progressText) { _progressText.text = message; }
        }

        public void HideProgressPanel()
        {
            if (_progressPanel) { _progressPanel.SetActive(false); }
        }

        /// <summary>
        /// Shows an error; the callback, if any, runs when the user closes it.
        /// </summary>
        public void ShowErrorPanel(string title, string message, Action onClosed = null)
        {
            Debug.LogError(title + " " + message);
            _onErrorClosed = onClosed;
            if (_errorTitle) { _errorTitle.text = title; }
            if (_errorMessage) { _errorMessage.text = message; }
            if (_errorPanel) { _errorPanel.SetActive(true); }
            else { CloseErrorPanel(); }
        }

        public void CloseErrorPanel()
        {
            if (_errorPanel) { _errorPanel.SetActive(false); }
            Action onClosed = _onErrorClosed;
            _onErrorClosed = null;
            onClosed?.Invoke();
        }

        private void Awake()
        {
            Instance = this;
            if (_errorCloseButton) { _errorCloseButton.onClick.AddListener(CloseErrorPanel); }
            if (_startButton) { _startButton.onClick.AddListener(StartGuideClicked); }
        }
    }
}
