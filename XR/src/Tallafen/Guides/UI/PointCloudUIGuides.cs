/*
 * Point-cloud interface for guides that passes progress messages and values straight to its
 * progress panel with the non-recursive activation options. The start button keeps the base
 * behaviour unchanged.
 */
using UnityEngine;

namespace Tallafen.Guides.UI
{
    public class PointCloudUIGuides : Solrelia.PointClouds.PointCloudUI
    {
        public override void OnStartButtonPressed()
        {
            base.OnStartButtonPressed();
        }

        public override void SetProgressPanelMessage(string message)
        {
            _progressPanel.SetMessage(message);
        }

        public override void ShowProgressPanel(string progressMessage)
        {
            _progressPanel.ShowProgress(progressMessage, null, false);
        }

        public override void SetProgressPanelProgress(float progress)
        {
            _progressPanel.SetProgress(progress, forceActiveRecursively: false);
        }
        
    }
}
