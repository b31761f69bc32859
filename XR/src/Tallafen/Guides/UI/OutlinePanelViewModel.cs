/*
 * Builds the guide's outline as one text block from the GuidesManager's tasks and their steps.
 * Tasks are numbered from 1 and steps as "task.step". Failures are recorded in two sets by
 * zero-based index, either from IsStepFailed and IsTaskFailed or cleared when a guide starts. Any
 * change rebuilds the whole text.
 */
using System.Collections.Generic;
using System.Text;

using TMPro;

using UnityEngine;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// The outline of the guide: its tasks and their steps, with the ones the operator failed marked.
    /// </summary>
    public class OutlinePanelViewModel : MonoBehaviour
    {
        private const string FailedMark = " (failed)";

        [SerializeField] private GameObject _panelObj;
        [SerializeField] private TextMeshProUGUI _outlineText;

        private readonly HashSet<int> _failedTasks = new HashSet<int>();
        /// <summary>
        /// Keys are zero-based (task, step) index pairs; the displayed numbers add one to each.
        /// </summary>
        private readonly HashSet<(int, int)> _failedSteps = new HashSet<(int, int)>();

        public void SetOutlinePanelActive(bool active)
        {
            if (_panelObj) { _panelObj.SetActive(active); }
        }

        public void InitialiseOnGuideStart()
        {
            // Clearing the sets keeps indices from an earlier guide from marking rows of the new
            // one.
            _failedTasks.Clear();
            _failedSteps.Clear();
            RefreshOutlinePanel();
        }

        public void UpdateTasks()
        {
            RefreshOutlinePanel();
        }

        public void IsStepFailed(int taskIndex, int stepIndex, bool failed)
        {
            // HashSet Add and Remove accept repeats and absent keys, so reporting the same state
            // twice is harmless.
            if (failed) { _failedSteps.Add((taskIndex, stepIndex)); }
            else { _failedSteps.Remove((taskIndex, stepIndex)); }
            RefreshOutlinePanel();
        }

        public void IsTaskFailed(int taskIndex, bool failed)
        {
            if (failed) { _failedTasks.Add(taskIndex); }
            else { _failedTasks.Remove(taskIndex); }
            RefreshOutlinePanel();
        }

        public void RefreshOutlinePanel()
        {
            GuidesManager guidesManager = GuidesManager.Instance;
            // Without the text field or the guide data, nothing is drawn, but the failure sets are
            // kept, so a later refresh shows them.
            if (_outlineText == null || guidesManager == null || guidesManager.DataManager == null) { return; }

            StringBuilder outline = new StringBuilder();
            var tasks = guidesManager.DataManager.Tasks;
            for (int t = 0; t < tasks.Count; t++)
            {
                outline.Append(t + 1).Append(". ").Append(tasks[t].Description);
                if (_failedTasks.Contains(t)) { outline.Append(FailedMark); }
                outline.AppendLine();
                for (int s = 0; s < tasks[t].Steps.Count; s++)
                {
                    // For task index 1, step index 0 and description "Fit", this writes "    2.1
                    // Fit", followed by " (failed)" if (1, 0) is in the set.
                    outline.Append("    ").Append(t + 1).Append('.').Append(s + 1).Append(' ').Append(tasks[t].Steps[s].Description);
                    if (_failedSteps.Contains((t, s))) { outline.Append(FailedMark); }
                    outline.AppendLine();
                }
            }
            _outlineText.text = outline.ToString();
        }
    }
}
