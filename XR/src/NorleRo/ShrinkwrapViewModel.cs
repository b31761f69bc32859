/*
 * Receives a loaded shrinkwrap definition, resolves its scene objects and then toggles them once.
 * Because the definition's visibility flag starts as true, that first toggle hides the internal
 * objects. ToggleShrinkwrapVisibility does nothing until a definition has been shown. CallUrl runs
 * a coroutine that shows a progress bar, waits for an async web call and reports failure in the
 * error panel.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XR.External;
using XR.General;

namespace NorleRo
{
    public class ShrinkwrapViewModel : MonoBehaviour
    {
        [SerializeField]
        private ProgressPanelViewModel progressPanel;


        [SerializeField]
        private ErrorPanelViewModel errorPanel;

        private ShrinkwrapDefinition _shrinkwrapDef;

        public void ShowShrinkwrapView(string zipFileName, ShrinkwrapDefinition shrinkwrapDef)
        {
            _shrinkwrapDef = shrinkwrapDef;
            _shrinkwrapDef.InitializeReferences();
            _shrinkwrapDef.ToggleInternalObjectsVisibility();
        }

        public void ToggleShrinkwrapVisibility()
        {
            if (_shrinkwrapDef != null)
            {
                _shrinkwrapDef.ToggleInternalObjectsVisibility();
            }
        }
        

        private void CallUrl(string url)
        {
            StartCoroutine(BackgroundWebCall(url));
        }

        private IEnumerator BackgroundWebCall(string url)
        {
            // Display the busy indicator
            progressPanel.ShowProgress("Calling the Web service. Please wait...", null, true);

            bool result = false;
            
            try
            {
                // OK: Off up to the Web to call it
                var task = WebClientManager.Instance.MakeDirectCallAsync(url);

                // Polls once per frame until the task finishes, so reading Result afterwards does
                // not block the main thread.
                yield return new WaitUntil(() => task.IsCompleted);

                result = task.Result;
            }
            finally
            {
                // Done with the busy bar
                progressPanel.SetProgress(1, true);
            }

            // Show an error to the user if it failed (has their own close button)
            if (!result)
            {
                // Shown only after the progress bar has been closed in the finally block.
                errorPanel.ShowError("Shrinkwrap", "The Web call could not be made at this time.", true);
            }
        }
    }
}
