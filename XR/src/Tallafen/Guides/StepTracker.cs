/*
 * StepTracker is a plain singleton class that holds the current step id and moves through the
 * steps kept by GuideDataManager. A move sets Direction, hides snap comments, fires OnUnloadStep,
 * changes CurrentStep and fires OnLoadStep. The constructor wires these events to UnloadStep and
 * LoadStep, which tell every registered IStepMonitor about the step being left or entered.
 * Initialise must be given a data manager before steps can move: NextStep, PreviousStep and
 * SkipFailedStep return early while it is null, but ChangeCurrentTask, GoToStep and Reset read it
 * directly. LoadStep also rewires the next-step button and schedules LateLoadStep after a delay.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Tallafen.Guides.AutoPlayback;
using UnityEngine;
using Tallafen.Guides.UI;
using UnityEngine.Events;
using XR.Animation;
using XR.Utility;

namespace Tallafen.Guides
{
    /// <summary>
    /// Holds the state of the guide and handles guide logic.
    /// </summary>
    public class StepTracker
    {
        // Public Events
        public Action OnUnloadStep;
        /// <summary>
        /// Public actions, so other code can add handlers that run alongside the LoadStep and
        /// UnloadStep handlers subscribed in the constructor.
        /// </summary>
        public Action OnLoadStep;

        // Private Fields
        GuidesManager _guidesManager;
        GuideDataManager _dataManager;
        
        // Public Static Properties
        public static StepTracker Instance { get; private set; }

        // Public Properties
        public Guid CurrentStep { get; private set; }
        public Guid CurrentTask => _dataManager.GetTaskId(CurrentStep);
        public bool IsFirstStep { get { return CurrentStep == FirstStepID; } }

        public bool IsFinalStep
        {
            get
            {
                // Compares against the last entry of the flat Steps list, while FinalStepID reads
                // the last step of the last task instead.
                return CurrentStep == _dataManager.Steps[_dataManager.Steps.Count - 1];
            }
        }

        public Guid NextStepId => _dataManager.GetNextStep(CurrentStep);

        public Guid PreviousStepId => _dataManager.GetPreviousStep(CurrentStep);

        public List<Guid> PreviousSteps => _dataManager.GetPreviousSteps(CurrentStep);

        public List<Guid> FutureSteps => _dataManager.GetFutureSteps(CurrentStep);

        public Guid FinalStepID
        {
            get
            {
                int taskIndex = _dataManager.Tasks.Count - 1;
                // For example, with 3 tasks where the last has 4 steps, this returns
                // Tasks[2].Steps[3].
                int stepIndex = _dataManager.Tasks[taskIndex].Steps.Count - 1;
                return _dataManager.Tasks[taskIndex].Steps[stepIndex].StepID;
            }
        }

        public Guid FirstStepID => _dataManager.Tasks[0].Steps[0].StepID;

        public int CurrentTaskIndex { get { return _dataManager.GetTaskIndex(CurrentTask); } }

        public int CurrentStepIndex { get { return _dataManager.GetStepIndex(CurrentStep); } }

        public int StepsInCurrentTask { get { return _dataManager.GetStepsInTask(_dataManager.GetTaskId(CurrentStep)).Count; } }

        public int TasksInGuide => _dataManager.Tasks.Count;

        public StepChangeType Direction { get; private set; }


        // Private Fields
        private List<IStepMonitor> _stepMonitors = new List<IStepMonitor>();


        // Constructors
        public StepTracker()
        {
            // Each new StepTracker replaces Instance.
            Instance = this;
            _guidesManager = GuidesManager.Instance;
            Direction = StepChangeType.Forward;
            OnLoadStep += LoadStep;
            OnUnloadStep += UnloadStep;
        }

        ~StepTracker()
        {
            OnLoadStep -= LoadStep;
            OnUnloadStep -= UnloadStep;

            StopMonitoring(AutoPlaybackManager.Instance);
        }

        public void Initialise(GuideDataManager dataManager)
        {
            _dataManager = dataManager;
            // The guide must hold at least one task with at least one step, because indexing
            // [0][0] has no fallback.
            CurrentStep = _dataManager.Tasks[0].Steps[0].StepID;
        }

        public void SkipFailedStep()
        {
            if (_dataManager == null) return;
            Direction = StepChangeType.Forward;
            
            GuideSnapCommentManager.Instance.Hide();
            // The failure is reported to ProgressTracker before the unload, so it applies to the
            // step being left.
            GuidesManager.Instance.ProgressTracker.RequirementFailed(true);

            OnUnloadStep.Invoke();

            // At the last step the current step is unloaded but nothing new is loaded, and only an
            // error is logged.
            if (_dataManager.GetNextStep(CurrentStep) != Guid.Empty)
            {
                CurrentStep = _dataManager.GetNextStep(CurrentStep);

                OnLoadStep.Invoke();
            }

            else
                Debug.LogError("There is no next step!");
        }

        public void NextStep()
        {
            if (_dataManager == null) return;
            Direction = StepChangeType.Forward;

            // Completion is checked first, so StepComplete below reflects the step's current
            // state.
            _guidesManager.ProgressTracker.CheckStepComplete();

            GuideSnapCommentManager.Instance.Hide();

            // Three outcomes: complete and not failed advances; incomplete below Level4 shows the
            // Incomplete panel; any remaining case skips only at exactly Level4. For example, a
            // complete but failed step at Level2 matches none of the actions and nothing happens.
            if (_guidesManager.ProgressTracker.StepComplete &&
                !_guidesManager.ProgressTracker.CurrentStepFailed)
            {
                OnUnloadStep.Invoke();

                // At the last step this unloads without loading a next step, so the final step is
                // left with no step loaded.
                if (_dataManager.GetNextStep(CurrentStep) != Guid.Empty)
                {
                    CurrentStep = _dataManager.GetNextStep(CurrentStep);

                    OnLoadStep.Invoke();
                }
            }

            else if (!_guidesManager.ProgressTracker.StepComplete &&
                     DifficultyManager.Instance.Difficulty < GuideDifficulty.Level4)
            {
                ProgressPanel.Instance.ShowPanel(ProgressPanel.MessageType.Incomplete);
            }

            else if (!_guidesManager.ProgressTracker.StepComplete ||
                     _guidesManager.ProgressTracker.CurrentStepFailed)
            {
                if (DifficultyManager.Instance.Difficulty == GuideDifficulty.Level4)
                {
                    SkipFailedStep();
                }
            }
        }

        public enum StepChangeType
        {
            Forward,
            Back,
            ChangeTask
        }

        public void ChangeDirection(StepChangeType direction)
        {
            Direction = direction;
        }

        public void PreviousStep()
        {
            if (_dataManager == null) return;
            Direction = StepChangeType.Back;
            
            GuideSnapCommentManager.Instance.Hide();

            OnUnloadStep.Invoke();

            // At the first step this unloads without reloading anything.
            if (_dataManager.GetPreviousStep(CurrentStep) != Guid.Empty)
            {
                CurrentStep = _dataManager.GetPreviousStep(CurrentStep);

                OnLoadStep.Invoke();
            }
        }

        /// <summary>
        /// Moves to the first step of the task at taskNumber.
        /// </summary>
        public void ChangeCurrentTask(int taskNumber)
        {
            Direction = StepChangeType.ChangeTask;
            GuideSnapCommentManager.Instance.Hide();

            OnUnloadStep.Invoke();
            // taskNumber is a zero-based index into Tasks and is not range-checked, and the task
            // must have at least one step.
            CurrentStep = _dataManager.Tasks[taskNumber].Steps[0].StepID;
            OnLoadStep.Invoke();
        }

        /// <summary>
        /// Moves to a specific step.
        /// </summary>
        public void GoToStep(Guid stepId)
        {
            // Uses ChangeTask as the direction even when the target step is in the same task, and
            // stepId is not checked against the guide.
            Direction = StepChangeType.ChangeTask;
            GuideSnapCommentManager.Instance.Hide();

            OnUnloadStep.Invoke();

            CurrentStep = stepId;

            OnLoadStep.Invoke();
        }

        public void Reset()
        {
            // Only moves CurrentStep and fires neither event, so monitors are not told about the
            // change.
            CurrentStep = _dataManager.Tasks[0].Steps[0].StepID;
        }
        
        public void StartMonitoring(IStepMonitor stepMonitor)
        {
            // List.Add allows duplicates, so a monitor registered twice is notified twice.
            _stepMonitors.Add(stepMonitor);
        }
        
        public void StopMonitoring(IStepMonitor stepMonitor)
        {
            // List.Remove drops only the first matching entry.
            _stepMonitors.Remove(stepMonitor);
        }
        
        public bool StepIsBefore(Guid step1, Guid step2)
        {
            // step1 is considered 'before' step2 if it's one of step2's 'previous steps'
            var previousSteps = _dataManager.GetPreviousSteps(step2);
            return previousSteps.Contains(step1);
        }

        public bool StepIsAfter(Guid step1, Guid step2)
        {
            return _dataManager.StepIsAfter(step1, step2);
        }

        public List<Guid> GetPreviousStepsInTask(Guid stepId)
        {
            // Filters the task's steps in task order. For example, with steps [A, B, C] and stepId
            // C, the result is [A, B] when both are among C's previous steps.
            List<Guid> steps = _dataManager.GetStepsInTask(_dataManager.GetTaskId(stepId));
            List<Guid> previousSteps = new List<Guid>();

            foreach (Guid step in steps)
            {
                if (StepIsBefore(step, stepId)) previousSteps.Add(step);
            }

            return previousSteps;
        }

        public string GetTaskAndStepStringFromStepId(Guid stepId)
        {
            Guid task = _dataManager.GetTaskId(stepId);
            // Adding 1 turns the zero-based indices into display numbers, so task index 0 reads as
            // "Task 1".
            int taskIndex = _dataManager.GetTaskIndex(task) + 1;
            int stepIndex = _dataManager.GetStepIndex(stepId) + 1;
            return $"Task {taskIndex}, Step {stepIndex}";
        }

        // Private Methods
        private void LoadStep()
        {
            // Iterates over a copy, so a monitor can register or unregister during the
            // notification without breaking enumeration.
            foreach (IStepMonitor stepMonitor in _stepMonitors.ToArray()) { stepMonitor.LoadAStep(CurrentStep); }

            // In auto playback mode the next-step button is not rewired.
            if (!AutoPlaybackManager.Instance.IsAutoPlaybackMode)
            {
                if (IsFinalStep)
                {
                    // On the final step the button ends the guide instead, and it is active only
                    // in operator mode.
                    GuidesUI.StepPanel.SetNextStepButtonFunction(GuidesUI.Instance.ShowGuideCompletePanel,
                        "End Guide", active: _guidesManager.IsOperatorMode);
                }
                else
                {
                    GuidesUI.StepPanel.SetNextStepButtonFunction(NextStep, "Next Step");
                }
            }

            // LateLoadStep runs after the 0.5 delay, once the monitors have loaded the step.
            UnityHelpers.DelayAsync(LateLoadStep, 0.5f);
        }

        private void UnloadStep()
        {
            // CurrentStep has not changed yet, so monitors receive the step being left.
            foreach (IStepMonitor stepMonitor in _stepMonitors.ToArray()) { stepMonitor.UnloadAStep(CurrentStep); }
        }

        /// <summary>
        /// Actions which (because of the complicated way StepTracker works) need to be delayed.
        /// </summary>
        private void LateLoadStep()
        {
            // Animations are rewound only when animation models are visible.
            if (GuideModelsManager.Instance.VisibleAnimationModels.Count > 0)
                BaseAnimationManager.Instance.InterfacePanel.SetAllToBeginning();
            
            //If Select mode is on by default, but we're not asking for selections this step, turn it off
            if (GuidesGrabBehaviour.Instance.SelectModeEnabled &&
                _guidesManager.ProgressTracker.SelectionsThisStep.Count == 0)
            {
                GuidesGrabBehaviour.Instance.SetSelectModeActive(false);
            }
        }
    }
}
