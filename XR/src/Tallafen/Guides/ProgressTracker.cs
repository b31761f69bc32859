/*
 * Tracks what the learner must do on the current guide step and records which steps were failed.
 * Ghosts, tool activators and selections are registered through the Add methods as a step loads.
 * CheckStepComplete then tests them against the current difficulty, and RequirementFailed records
 * or clears a failure for StepTracker's current step and mirrors it to the outline panel. The
 * per-step lists and flags are cleared whenever StepTracker raises OnUnloadStep. The failure
 * dictionary lives across steps until DisplayFailures turns it into a GuideReport for the end
 * panel.
 */
using Tallafen.Guides.AutoPlayback;
using Tallafen.Guides.UI;
using System.Collections.Generic;
using System;
using System.Collections.ObjectModel;
using UnityEngine;

namespace Tallafen.Guides
{
    public class ProgressTracker
    {
        GuidesManager _guidesManager;
        StepTracker _stepTracker;

        /// <summary>
        /// Failure record per step id. Entries survive step changes and are removed only when a
        /// step later passes, so what remains is what DisplayFailures grades.
        /// </summary>
        Dictionary<Guid, StepAnalytics> _stepFailures;

        public bool StepComplete { get; private set; }
        public bool CurrentStepFailed { get; private set; }
        /// <summary>
        /// These wrap the live lists, so a view taken earlier still reflects later adds and the
        /// clear on step unload.
        /// </summary>
        public ReadOnlyCollection<IGuideSelectable> SelectionsThisStep => _selectionsThisStep.AsReadOnly();
        public ReadOnlyCollection<GuidesGhost> GhostsThisStep => _ghostsThisStep.AsReadOnly();
        public ReadOnlyCollection<ToolActivator> ToolActivatorsThisStep => _activatorsThisStep.AsReadOnly();

        List<GuidesGhost> _ghostsThisStep = new List<GuidesGhost>();
        List<ToolActivator> _activatorsThisStep = new List<ToolActivator>();
        List<IGuideSelectable> _selectionsThisStep = new List<IGuideSelectable>();

        /// <summary>
        /// Counts Normal ghosts that are no longer active, which is read as hit; non-Normal ghosts
        /// are never counted. Example: three Normal ghosts with one still active gives 2.
        /// </summary>
        public int GhostsHitThisStep
        {
            get
            {
                int total = 0;
                foreach (GuidesGhost ghost in GhostsThisStep)
                {
                    if (ghost.GhostType == GhostType.Normal)
                    {
                        if (!ghost.IsCurrentlyActive)
                        {
                            total++;
                        }
                    }
                }
                return total;
            }
        }
        /// <summary>
        /// A selection counts as hit once it can no longer be selected, whether or not it is
        /// required.
        /// </summary>
        public int SelectionsHitThisStep
        {
            get
            {
                int total = 0;
                foreach (IGuideSelectable selectableGhost in _selectionsThisStep)
                {
                    if (!selectableGhost.CanBeSelected)
                    {
                        total++;
                    }
                }
                return total;
            }
        }
        public int ToolActivatorsHitThisStep
        {
            get
            {
                int total = 0;
                foreach (ToolActivator activator in _activatorsThisStep)
                {
                    if (activator.HasBeenActivated)
                    {
                        total++;
                    }
                }
                return total;
            }
        }
        /// <summary>
        /// Takes the GuidesManager and StepTracker singletons at construction, so both must exist
        /// before a tracker is created; the OnUnloadStep subscription is what resets per-step
        /// state.
        /// </summary>
        public ProgressTracker()
        {
            _guidesManager = GuidesManager.Instance;
            _stepTracker = StepTracker.Instance;

            StepComplete = false;

            _stepFailures = new Dictionary<Guid, StepAnalytics>();

            _stepTracker.OnUnloadStep += NewStep;
        }

        ~ProgressTracker()
        {
           _stepTracker.OnUnloadStep -= NewStep;
        }

        /// <summary>
        /// Re-evaluates completion. A step already complete and not failed is left alone, while a
        /// failed one is re-checked and its failed flag cleared.
        /// </summary>
        public void CheckStepComplete()
        {
            if (this.StepComplete && !CurrentStepFailed)
            {
                return;
            }

            // Author mode treats every step as complete without looking at requirements.
            if (_guidesManager.IsAuthorMode)
            {
                this.StepComplete = true;
                return;
            }


            CurrentStepFailed = false;

            // Start as complete and let any unmet requirement below clear it.
            StepComplete = true;

            foreach (GuidesGhost ghost in _ghostsThisStep)
            {
                // Above Level1 the loop keeps going after finding an active ghost; below Level2 it
                // returns at once, skipping the remaining lists. Either way StepComplete stays
                // false, so the passing call at the end is not reached.
                if (ghost.IsCurrentlyActive && DifficultyManager.Instance.Difficulty > GuideDifficulty.Level1)
                    StepComplete = false;
                //If active on guided or self paced "DO THIS NOW!"
                else if (ghost.IsCurrentlyActive && DifficultyManager.Instance.Difficulty < GuideDifficulty.Level2)
                {
                    StepComplete = false;
                    return;
                }
            }

            foreach (ToolActivator activator in _activatorsThisStep)
            {
                if (!activator.HasBeenActivated && DifficultyManager.Instance.Difficulty > GuideDifficulty.Level1)
                    StepComplete = false;
                //If active on the other 2 modes, "DO THIS NOW!"
                else if (!activator.HasBeenActivated && DifficultyManager.Instance.Difficulty < GuideDifficulty.Level2)
                {
                    StepComplete = false;
                    return;
                }
            }

            // Only selections marked required count, and one is unmet while it can still be
            // selected.
            foreach (IGuideSelectable selection in _selectionsThisStep)
            {
                if (selection.SelectionRequired && selection.CanBeSelected && DifficultyManager.Instance.Difficulty > GuideDifficulty.Level1)
                    StepComplete = false;
                //If active on the other 2 modes, "DO THIS NOW!"
                else if (selection.SelectionRequired && selection.CanBeSelected && DifficultyManager.Instance.Difficulty < GuideDifficulty.Level2)
                {
                    StepComplete = false;
                    return;
                }
            }

            // CurrentStepFailed was cleared above, so this runs whenever every requirement is met,
            // dropping any stored failure for the step and resetting the outline panel marks.
            if (!CurrentStepFailed && StepComplete)
                RequirementFailed(false);


        }

        /// <summary>
        /// Ghosts are added without a duplicate check, unlike selections, so a ghost added twice is
        /// counted twice; in auto-playback mode each is also handed to AutoPlaybackManager.
        /// </summary>
        public void AddToGhostsThisStep(GuidesGhost ghost)
        {
            _ghostsThisStep.Add(ghost);

            if (AutoPlaybackManager.Instance.IsAutoPlaybackMode)
                AutoPlaybackManager.Instance.AddToActionsThisStep(ghost);
        }

        public void RemoveFromGhostsThisStep(GuidesGhost ghost)
        {
            _ghostsThisStep.Remove(ghost);
        }

        public void AddToToolActivatorsThisStep(ToolActivator activator)
        {
            _activatorsThisStep.Add(activator);

            if (AutoPlaybackManager.Instance.IsAutoPlaybackMode)
                AutoPlaybackManager.Instance.AddToActionsThisStep(activator);
        }

        
        
        /// <summary>
        /// A selection is stored only once, but in auto-playback mode it is forwarded to
        /// AutoPlaybackManager on every call.
        /// </summary>
        public void AddToSelectionRequirementsThisStep(IGuideSelectable objectToSelect)
        {
            if (!_selectionsThisStep.Contains(objectToSelect))
                _selectionsThisStep.Add(objectToSelect);

            // The select-mode toggle is shown only to a learner, not in author or auto-playback
            // mode.
            if (!_guidesManager.IsAuthorMode && !AutoPlaybackManager.Instance.IsAutoPlaybackMode)
                GuidesUI.StepPanel.SetSelectModeToggleActive(true);

            if (AutoPlaybackManager.Instance.IsAutoPlaybackMode)
                AutoPlaybackManager.Instance.AddToActionsThisStep(objectToSelect);
        }

        /// <summary>
        /// Sets the flag directly, bypassing the requirement checks in CheckStepComplete.
        /// </summary>
        public void SetStepComplete(bool complete)
        {
            StepComplete = complete;
            return; 
        }

        /// <summary>
        /// Records a failure (isFailed true) or a pass for StepTracker's current step. Example: a
        /// critical step failed twice gets an entry with CriticalFailCount 1, then 2; a later call
        /// with false removes the entry.
        /// </summary>
        public void RequirementFailed(bool isFailed)
        {
            CurrentStepFailed = isFailed;

            bool alreadyExists = false;
            StepAnalytics failure = new StepAnalytics();

            if (_stepFailures.ContainsKey(_stepTracker.CurrentStep))
            {
                StepAnalytics stored = _stepFailures[_stepTracker.CurrentStep];
                alreadyExists = true;

                if (CurrentStepFailed)
                {
                    stored.Failed = CurrentStepFailed;

                    // Whether the step is critical decides which counter goes up.
                    if (_guidesManager.DataManager.StepIsCritical(stored.StepId))
                        stored.CriticalFailCount++;
                    else
                        stored.MinorFailCount++;

                    // StepAnalytics is a struct, so stored is a copy and must be written back for
                    // the new counts to stick.
                    _stepFailures[_stepTracker.CurrentStep] = stored;
                }
                else
                {
                    // On a pass the stored entry is kept in failure so its key can be removed
                    // below.
                    failure = stored;
                }
            }

            if (!alreadyExists && CurrentStepFailed)
            {
                StepAnalytics newStep = new StepAnalytics(_stepTracker.CurrentStep);

                if (_guidesManager.DataManager.StepIsCritical(_stepTracker.CurrentStep))
                    newStep.CriticalFailCount++;
                else
                    newStep.MinorFailCount++;

                _stepFailures.Add(newStep.StepId, newStep);
            }

            // A pass drops the step's entry, so a step that is eventually passed leaves no failure
            // in the report.
            if (!CurrentStepFailed)
                _stepFailures.Remove(failure.StepId);

            // The task mark is set from this step's flag alone.
            GuidesUI.OutlinePanel.IsStepFailed(_stepTracker.CurrentTaskIndex, _stepTracker.CurrentStepIndex, CurrentStepFailed);
            GuidesUI.OutlinePanel.IsTaskFailed(_stepTracker.CurrentTaskIndex, this.CurrentStepFailed);
        }

        /// <summary>
        /// Generates a window summary that displays the grade to the user.
        /// </summary>
        public void DisplayFailures()
        {
           // The report is built from the remaining failures, the total step count and the pass
           // rate from DataManager.
           GuideReport report = new GuideReport(_stepFailures, _guidesManager.DataManager.Steps.Count, _guidesManager.DataManager.PassRate);

            // At Level1 or above, any recorded failure also opens the outline panel, where failed
            // steps were marked.
            if (DifficultyManager.Instance.Difficulty >= GuideDifficulty.Level1)
            {
                    if (report.TotalMinorFailures > 0 || report.TotalCriticalFailures > 0)
                    {
                        GuidesUI.OutlinePanel.SetOutlinePanelActive(true);
                    }
            }

            GuidesUI.GuideEndPanel.DisplayGradingArea(report.Summary, report.Report, report.Failed);
            return;
        }


        /// <summary>
        /// Collects this step's non-Normal ghosts that are the target ghost of an assembly node or
        /// group belonging to the given assembly.
        /// </summary>
        public List<GuidesGhost> GetOtherAutomoversInAssembly(GuideAssembly assembly)
        {

            List<GuidesGhost> ghosts = new List<GuidesGhost>();

            foreach (GuidesGhost ghost in _ghostsThisStep)
            {

                if (ghost.Parent.IsAssemblyNode && 
                    ghost.Parent.AsAssemblyNode.ParentAssembly == assembly)
                {
                    if (ghost.Parent.TargetGhost == ghost
                        && ghost.GhostType != GhostType.Normal)
                    {
                        ghosts.Add(ghost);
                    }
                }
                else if (ghost.Parent.IsGroup && 
                    ghost.Parent.AsGroup.ParentAssembly == assembly)
                {
                    if (ghost.Parent.TargetGhost == ghost
                        && ghost.GhostType != GhostType.Normal)
                    {
                        ghosts.Add(ghost);
                    }
                }

            }

            return ghosts;
        }

        /// <summary>
        /// Counts with the same test as GetOtherAutomoversInAssembly and returns true only for two
        /// or more matches; one match gives false.
        /// </summary>
        public bool MultipleAutomoversOnStep(GuideAssembly assembly)
        {
            int otherAutomovers = 0;

            foreach (GuidesGhost ghost in GhostsThisStep)
            {

                if (ghost.Parent.IsAssemblyNode &&
                    ghost.Parent.AsAssemblyNode.ParentAssembly == assembly)
                {
                    if (ghost.Parent.TargetGhost == ghost
                        && ghost.GhostType != GhostType.Normal)
                    {
                        otherAutomovers++;
                    }
                }
                else if (ghost.Parent.IsGroup &&
                    ghost.Parent.AsGroup.ParentAssembly == assembly)
                {
                    if (ghost.Parent.TargetGhost == ghost
                        && ghost.GhostType != GhostType.Normal)
                    {
                        otherAutomovers++;
                    }
                }

            }

            return otherAutomovers > 1;
        }

        /// <summary>
        /// Handler for OnUnloadStep: clears the per-step lists and flags, leaving _stepFailures
        /// intact.
        /// </summary>
        void NewStep()
        {
            _ghostsThisStep.Clear();
            _activatorsThisStep.Clear();
            _selectionsThisStep.Clear();

            StepComplete = false;
            CurrentStepFailed = false;
        }

        /// <summary>
        /// Drops all recorded failures by replacing the dictionary.
        /// </summary>
        void Refresh()
        {
            _stepFailures = new Dictionary<Guid, StepAnalytics>();
        }
    }

    /// <summary>
    /// Failure counts for one step. The constructor marks it failed, while a default value has
    /// Failed false and zero counts.
    /// </summary>
    public struct StepAnalytics
    {
        public int MinorFailCount;
        public int CriticalFailCount;
        public Guid StepId;
        public bool Failed;

        public StepAnalytics(Guid stepId)
        {
            this.StepId = stepId;
            MinorFailCount = 0;
            CriticalFailCount = 0;
            Failed = true;
        }
    }
}
