/*
 * Shows progress through a path video. UpdateDuration stores the total length and displays it, and
 * UpdateProgress turns a progress fraction into an elapsed time against that length.
 * UpdateDuration must be called first; until then the duration is 0 and every elapsed time shows
 * as 0.
 */
using TMPro;
using UnityEngine;
using XR.General;
using XR.Utility;

namespace Solrelia.PathAnalysis.UI
{
    public class PathAnalysisVideoRecordingBlockingPanel : MonoBehaviour
    {
        [SerializeField]
        private ProgressPanelViewModel _progressbar;
        [SerializeField]
        private TextMeshProUGUI _elapsedTimeText;
        [SerializeField]
        private TextMeshProUGUI _videoDurationText;

        private double _pathVideoDuration;

        public void UpdateProgress(float progress)
        {
            double elapsedTime = progress * _pathVideoDuration;

            _progressbar.SetProgress(progress);
            _elapsedTimeText.text = UnityHelpers.GetTimeDisplayString(elapsedTime);
        }

        public void UpdateDuration(double duration)
        {
            _pathVideoDuration = duration;

            _videoDurationText.text = UnityHelpers.GetTimeDisplayString(_pathVideoDuration);
        }
    }
}
