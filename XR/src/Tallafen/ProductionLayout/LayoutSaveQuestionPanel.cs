/*
 * Asks whether to save the current experience before continuing. Show fills in the title and name
 * labels and the time label. It also shows a warning when path analysis holds unsaved recordings
 * or deletions. The three save choices each close the panel before invoking the callback stored by
 * Show. Cancel only closes the panel and invokes nothing, so the caller gets no signal for that
 * choice.
 */
using System;
using TMPro;
using UnityEngine;
using XR.External;
using XR.Utility;
using XRServer;

namespace Tallafen.ProductionLayout
{
    public class LayoutSaveQuestionPanel : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _titleBarText;

        [Header("Experience Name")]
        [SerializeField] private TextMeshProUGUI _layoutNameHintText;
        [SerializeField] private TextMeshProUGUI _layoutNameText;

        [Header("Time Saved")]
        [SerializeField] private TextMeshProUGUI _layoutTimeSavedHintText;
        [SerializeField] private TextMeshProUGUI _layoutTimeSavedText;

        [Header("Unsaved Path Analysis Warning")]
        [SerializeField] private GameObject _unsavedPathAnalysisWarningPanel;
        [SerializeField] private TextMeshProUGUI _unsavedPathAnalysisWarningBodyText;

        private Action _saveAsNewCallback;
        private Action _saveOverwriteCallback;
        private Action _doNotSaveCallback;

        public void Show(string experienceType, LayoutSaveInfo saveInfo,
            Action SaveAsNewCallback, Action SaveOverwriteCallback, Action DoNotSaveCallback)
        {
            _titleBarText.text = string.Format("Save {0}?", experienceType);

            _saveAsNewCallback = SaveAsNewCallback;
            _saveOverwriteCallback = SaveOverwriteCallback;
            _doNotSaveCallback = DoNotSaveCallback;

            _layoutNameHintText.text = string.Format("Current {0}:", experienceType);
            _layoutNameText.text = saveInfo.ExperienceName;
            // The same time field serves both cases; only the hint changes between last save time
            // and open time.
            _layoutTimeSavedHintText.text = saveInfo.HasBeenSaved ? "Last Saved:" : "Time Opened:";
            SetTimeLastSavedText(saveInfo.LastModificationTime);
            UpdateUnsavedPathAnalysisWarningVisibility();

            gameObject.EnsureActive();
        }

        private void SetTimeLastSavedText(DateTime lastSavedTime)
        {
            // ToLocalTime treats a value of unspecified kind as UTC, and leaves a value that is
            // already local unchanged.
            _layoutTimeSavedText.text = lastSavedTime.ToLocalTime().ToString("dd MMM yyyy HH:mm:ss");
        }

        private void UpdateUnsavedPathAnalysisWarningVisibility()
        {
            // The path analysis manager may be absent, in which case the warning simply stays
            // hidden.
            var pathAnalysisManager = Solrelia.PathAnalysis.PathAnalysisManager.Instance;
            bool shouldBeVisible = false;

            if (pathAnalysisManager != null && pathAnalysisManager.HasUnsavedChanges)
            {
                // Recordings and deletions are counted together for the wording: a total of 1
                // gives "has" and "this change", while a total of 3 gives "have" and "these
                // changes".
                int totalAmount = pathAnalysisManager.UnsavedPathRecordingsCount + pathAnalysisManager.UnsavedDeletionsCount;
                string participle = totalAmount == 1 ? "has" : "have";
                string noun = totalAmount == 1 ? "this change" : "these changes";
                _unsavedPathAnalysisWarningBodyText.text = pathAnalysisManager.GetUnsavedContentString() +
                        $" {participle} not been saved to a Layout\nSave the Layout to retain {noun}";
                shouldBeVisible = true;
            }

            // The panel is always set, so a warning left from an earlier Show is hidden when
            // nothing is unsaved.
            _unsavedPathAnalysisWarningPanel.gameObject.SetActive(shouldBeVisible);
        }

        public void OnSaveAsNewButtonPressed()
        {
            gameObject.DeactivateParentHierarchy();
            _saveAsNewCallback.Invoke();
        }

        public void OnSaveOverwriteButtonPressed()
        {
            gameObject.DeactivateParentHierarchy();
            _saveOverwriteCallback.Invoke();
        }

        public void OnDoNotSaveButtonPressed()
        {
            gameObject.DeactivateParentHierarchy();
            _doNotSaveCallback.Invoke();
        }

        public void OnCancelButtonPressed()
        {
            gameObject.DeactivateParentHierarchy();
        }
    }
}
