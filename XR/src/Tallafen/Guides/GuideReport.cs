using System;
using System.Collections.Generic;
using System.Text;

namespace Tallafen.Guides
{
    /// <summary>
    /// Builds the end-of-guide failure report and summary from the analytics of failed steps.
    /// </summary>
    public class GuideReport
    {
        /// <summary>
        /// Full failure report
        /// </summary>
        public string Report => _failReport.ToString();
        StringBuilder _failReport;

        /// <summary>
        /// Succinct completion summary
        /// </summary>
        public string Summary => _summary.ToString();
        StringBuilder _summary;

        const string FAILURE = "failure";
        const string FAILURES = "failures";

        public int TotalMinorFailures { get; }
        public int TotalCriticalFailures { get; }

        public bool Failed { get; }

        /// <summary>
        /// Creates a guide report from the given step analytics report
        /// </summary>
        /// <param name="stepFailures"> Collection of analytics for steps that failed </param>
        /// <param name="stepsInGuide"> The number of steps in the guide </param>
        public GuideReport(Dictionary<Guid, StepAnalytics> stepFailures, int stepsInGuide, int passRate)
        {
            _failReport = new StringBuilder();
            _summary = new StringBuilder();

            TotalMinorFailures = 0;
            TotalCriticalFailures = 0;

            if (stepFailures.Count > 0)
            {
                foreach (var failure in stepFailures)
                {
                    var analytics = failure.Value;

                    var stepIsCritical = GuidesManager.Instance.DataManager.StepIsCritical(analytics.StepId);
                    var taskId = GuidesManager.Instance.DataManager.GetTaskId(analytics.StepId);
                    // Indices are zero based and shown one based, so index 0 reads as Task 1.
                    var taskNumber = GuidesManager.Instance.DataManager.GetTaskIndex(taskId) + 1;
                    var stepNumber = GuidesManager.Instance.DataManager.GetStepIndex(analytics.StepId) + 1;

                    _failReport.AppendFormat("You failed Task {0}, Step {1}:", taskNumber, stepNumber);
                    // The leading newline puts the quoted step description on its own line after
                    // the heading.
                    _failReport.AppendLine("\n'" + GuidesManager.Instance.DataManager.GetStepDescription(analytics.StepId) + "'");

                    if (stepIsCritical)
                        _failReport.AppendLine("This step was critical.");

                    TotalMinorFailures += analytics.MinorFailCount;
                    TotalCriticalFailures += analytics.CriticalFailCount;
                }

                _summary.AppendFormat("You had {0} critical {1} and {2} minor {3}.",
                    TotalCriticalFailures, TotalCriticalFailures == 1 ? FAILURE : FAILURES, TotalMinorFailures, TotalMinorFailures == 1 ? FAILURE : FAILURES);
                _summary.AppendLine("\nAny failed steps are highlighted in the outline panel.");
                _summary.AppendLine("\nYou may select a step using the outline panel to attempt it again.");
            }
            else
            {
                _failReport.Append("You passed every step of the guide!");
                _summary.AppendLine("You had 0 critical failures and 0 minor failures.");
            }

            Failed = true;

            // Steps passed without a minor failure, as a percentage of steps; 3 minor failures in 10 steps
            // gives 70. Zero steps gives minus infinity, or NaN with no failures.
            var stepPassRate = (1f - (float)TotalMinorFailures / stepsInGuide) * 100;

            // Passing needs a rate above passRate and no critical failures; every other case
            // leaves Failed true. The lower the rate, the lower the level advised.
            if (stepPassRate > passRate)
            {
                if (TotalCriticalFailures == 0)
                {
                    _summary.AppendLine("You successfully completed this guide.");
                    Failed = false;
                }
            }
            else if (stepPassRate < passRate * 0.4f)
            {
                _summary.AppendLine("If available, try again at training level 0 (AutoPlayback).");
            }
            else if (stepPassRate < passRate * 0.5f)
            {
                _summary.AppendLine("Try again at training level 1.");
            }
            else if (stepPassRate < passRate * 0.6f)
            {
                _summary.AppendLine("Try again at a lower training level.");
            }
            else if (stepPassRate < passRate * 0.8f)
            {
                _summary.AppendLine("Try again at this level.");
            }
        }
    }
}
