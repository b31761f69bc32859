using System;
using System.Collections;
using System.Collections.Generic;
using Solrelia.PathAnalysis;
using UnityEngine;

namespace Tallafen.ProductionLayout.ComponentManipulationAnalysis
{
    /// <summary>
    /// Drives component manipulation analysis: tracks the selected analysis targets, the CMA state
    /// machine and CMA mode entry and exit, and raises events so panels can follow each change.
    /// </summary>
    public class ComponentManipulationAnalysisManager : MonoBehaviour
    {
        [SerializeField]
        private float _targetOutlineWidth = 5f;
        [SerializeField]
        private Color _targetOutlineColor = Color.cyan;
        [SerializeField]
        private Color _targetOutlineUnmovedColor = Color.red;
        [SerializeField]
        private Color _targetOutlineMovedColor = Color.green;

        /// <summary>
        /// Set by EnsureInstance rather than Awake, so it is null until the panel has called
        /// EnsureInstance or Initialise.
        /// </summary>
        public static ComponentManipulationAnalysisManager Instance { get; private set; }
        /// <summary>
        /// Missing key reads as 1, so ending path analysis on CMA completion defaults to on.
        /// </summary>
        public static string PREF_KEY_END_PA_ON_CMA_COMPLETE = "EndPathAnalysisOnCMACompletion";
        
        private List<AnalysisTargetComponent> _currentAnalysisTargets = new List<AnalysisTargetComponent>();
        public List<AnalysisTargetComponent> CurrentAnalysisTargets
        {
            get
            {
                return _currentAnalysisTargets;
            }
        }

        private InteractionMenuManager _interactionMenuManager;
        private PathAnalysisManager _paManager;
        private TimeAndMotionLicenseManager _tmLicenseManager;

        private CMAState _currentState;
        private bool _validAnalysisTargets;
        
        private bool _inCMAMode;
        public bool InCMAMode { get { return _inCMAMode; } }

        private bool _hasInitialised;

        public Action<bool> InCMAModeStatusChanged;
        public Action<CMAState> CurrentCMAStateChanged;
        public Action<List<AnalysisTargetComponent>> CurrentAnalysisTargetComponentsChanged;
        public Action<AnalysisTargetComponent> CurrentAnalysisTargetComponentHasMoved;
        public Action<bool> ValidAnalysisTargetComponentsStateChanged;
        public CMAState CurrentCMAState { get { return _currentState; } }

        public bool EndPathAnalysisRecordingOnCMACompletion 
        {
            get
            {
                // Any stored value other than 1 reads as false, not only 0.
                if(PlayerPrefs.GetInt(PREF_KEY_END_PA_ON_CMA_COMPLETE, 1) == 1)
                { 
                    return true;
                }

                return false;
            }
            set
            {
                PlayerPrefs.SetInt(PREF_KEY_END_PA_ON_CMA_COMPLETE, (value == true ? 1 : 0));
            }
        }

        public float TargetOutlineWidth { get { return _targetOutlineWidth; } }
        public Color TargetOutlineColor { get { return _targetOutlineColor; } }
        public Color TargetOutlineUnmovedColor { get { return _targetOutlineUnmovedColor; } }
        public Color TargetOutlineMovedColor { get { return _targetOutlineMovedColor; } }

        /// <summary>
        /// Called by the ComponentManipulationAnalysisPanel when the panel awakes to ensure that the component manipulation analysis manager instance exists and can be used by other scripts
        /// </summary>
        public void EnsureInstance()
        {
            Instance = this;
        }
        /// <summary>
        /// Should be called by the ComponentManipulationAnalysisPanel after ensuring the instance exist
        /// </summary>
        public void Initialise()
        {
            // Guarded so repeated panel calls do not fetch the singletons again or relink the path
            // analysis manager.
            if (!_hasInitialised)
            {
                EnsureInstance();

                _interactionMenuManager = InteractionMenuManager.Instance;
                _tmLicenseManager = TimeAndMotionLicenseManager.Instance;
                _paManager = PathAnalysisManager.Instance;
                // Links this manager into path analysis so path analysis can report back, for
                // example when the user backs out.
                _paManager.SetLinkedCMAManager(this);
                
                _hasInitialised = true;
            }
        }
        /// <summary>
        /// Called by the ComponentManipulationAnalysisPanel when the panel is destroyed
        /// </summary>
        public void OnDestroy()
        {
            ExitCMAMode();
        }

        /// <summary>
        /// Begins the analysis of a component alteration, which tracks start and end states of transforms or detail state on Analysis Target Components
        /// Should only be called when the application is in Layout - Object Select and Create mode.
        /// </summary>
        public void TryEnterCMAMode()
        {
            // The TM license is checked before entering CMA mode.
            _tmLicenseManager.CheckLicenseBeforeAction(EnterCMAMode, _interactionMenuManager.ProgressIndicatorInterface, _interactionMenuManager.ErrorDisplayInterface);
        }

        /// <summary>
        /// Runs only as the callback of a passed Time and Motion license check.
        /// </summary>
        private void EnterCMAMode()
        {
            _inCMAMode = true;

            _paManager.Panel.SetGrabModeToggleVisibility(true);

            //Ensure that the layout is set to Table Bottom if it is Table Top, to stop issues with the rotation of anything being selected when in Table Top.
            if (LayoutBehaviour.Instance.IsTableTop)
            {
                LayoutBehaviour.Instance.TableView(false);
            }

            // Clears any active layout action toggle so no other tool stays live while in CMA
            // mode.
            _interactionMenuManager.TurnOffAllInInteractionToggleGroup(InteractionMenuLayoutManager.Instance.LayoutActiveActionToggleGroupKey);

            _interactionMenuManager.SetInteractionMenuModeOverride(InteractionMenuOverrideState.LayoutComponentManipulationAnalysis);

            // Undo stays off for the whole of CMA mode; ExitCMAMode is the only place that turns
            // it back on.
            _paManager.SetUndoManagerAvailable(false);
            UndoManager.Instance.SetIsIgnoringMoveActions(true); // This is to stop the ability to undo the CMA component move (which use the move manipulation actions) from being added to the undo action queue.

            if(InCMAModeStatusChanged != null)
            {
                InCMAModeStatusChanged.Invoke(_inCMAMode);
            }
        }

        /// <summary>
        /// Exits the CMA mode, and deinitialises any Analysis Target Components.  This ends the CMA process if it is in motion.
        /// </summary>
        public void ExitCMAMode()
        {
            // Makes exit idempotent, so OnDestroy can call it even if CMA mode was never entered.
            if(!_inCMAMode)
            {
                return;
            }
            
            _inCMAMode = false;

            _paManager.Panel.SetGrabModeToggleVisibility(false);
            Debug.LogWarning("Should check whether the user is able to leave CMA mode");


            // Interaction Mode Override
            InteractionMenuManager.Instance.SetInteractionMenuModeOverride(InteractionMenuOverrideState.None);

            // Part select is turned off before the targets are deinitialised, so no new target can
            // be added during teardown.
            SetLayoutPartSelectEnabled(false);
            DeinitialiseAnalysisTargetComponents();

            _paManager.SetUndoManagerAvailable(true);
            UndoManager.Instance.SetIsIgnoringMoveActions(false);

            if (InCMAModeStatusChanged != null)
            {
                InCMAModeStatusChanged.Invoke(_inCMAMode);
            }

            // One frame delay lets the scene settle after targets are deinitialised before the
            // minimap redraws.
            Solrelia.Minimap.MinimapManager.Instance.UpdateMapRenderAfterFrames(1);
        }

        /// <summary>
        /// Begins or ends the part selection mode, where valid components in the current Layout than can be selected.
        /// </summary>
        /// <param name="enabled"></param>
        public void SetLayoutPartSelectEnabled(bool enabled)
        {
            LayoutBehaviour.Instance.ComponentManipulationAnalysisPartSelect(enabled);
            // Disabling does not change state; only enabling moves to SelectComponent.
            if (enabled)
            {
                SetCurrentState(CMAState.SelectComponent);
            }
        }

        /// <summary>
        /// Called when a valid part is selected during part selection
        /// </summary>
        /// <param name="component"></param>
        public void ComponentPartSelected(ComponentInstance component)
        {
            // Reuses an existing AnalysisTargetComponent on the part, so one is added and
            // initialised only on first selection.
            AnalysisTargetComponent analysisTargetComponent = component.GetComponent<AnalysisTargetComponent>();
            if (analysisTargetComponent == null)
            {
                analysisTargetComponent = component.gameObject.AddComponent<AnalysisTargetComponent>();
                analysisTargetComponent.Initialise(this, component);
            }

            // Selecting a part that is already a target toggles it off, so the list never holds
            // duplicates.
            if (_currentAnalysisTargets.Contains(analysisTargetComponent))
            {
                analysisTargetComponent.SetIsCurrentTarget(false);
                analysisTargetComponent.Deinitialise();

                AlterCurrentAnalysisTargets(analysisTargetComponent, false);
            }
            else
            {
                analysisTargetComponent.SetIsCurrentTarget(true);

                AlterCurrentAnalysisTargets(analysisTargetComponent, true);
            }
            
            // Valid means at least one target is selected; the event fires only when that flips
            // between empty and non-empty.
            var hasValidAnalysisTargets = (_currentAnalysisTargets.Count == 0) ? false : true;

            if (hasValidAnalysisTargets != _validAnalysisTargets)
            {
                _validAnalysisTargets = hasValidAnalysisTargets;

                if(ValidAnalysisTargetComponentsStateChanged != null)
                {
                    ValidAnalysisTargetComponentsStateChanged.Invoke(_validAnalysisTargets);
                }
            }
        }

        public void ReturnToEditStartPositionMode()
        {
            if (_currentAnalysisTargets.Count != 0)
            {
                foreach(AnalysisTargetComponent analysisTarget in _currentAnalysisTargets)
                {
                    // Passes true, where RestartCurrentAttempt passes false, so start restoring
                    // differs between editing start positions and restarting an attempt.
                    analysisTarget.SetToStart(true);
                }
            }
            
            SetCurrentState(CMAState.SetStartPosition);
        }


        /// <summary>
        /// Used to check for analysis target movement.
        /// </summary>
        /// <param name="target"></param>
        public void NotifyAnalysisTargetHasMoved(AnalysisTargetComponent target)
        {
            // Moves of components that are not current targets are ignored.
            if (_currentAnalysisTargets.Contains(target))
            {
                if (CurrentAnalysisTargetComponentHasMoved != null)
                {
                    CurrentAnalysisTargetComponentHasMoved.Invoke(target);
                }

                // The first move after ReadyToMoveToEnd starts manipulation; later moves check for
                // completion.
                switch (_currentState)
                {
                    case CMAState.ReadyToMoveToEnd:
                        SetCurrentState(CMAState.ManipulatingComponent);
                        break;

                    case CMAState.ManipulatingComponent:
                        //Check if all analysis targets are at a final position and rotation
                        if (AllTargetsAtEndPositionAndRotation())
                        {
                            // Completion is announced at end of frame, so listeners see the final
                            // moved state before the state change.
                            SetMotionAnalysisSuccessfullyCompleted();
                        }
                        break;
                }
            }
        }

        public void ClearCurrentAnalysisTargets()
        {
            if (_currentAnalysisTargets.Count != 0)
            {
                foreach (AnalysisTargetComponent analysisTarget in _currentAnalysisTargets)
                {
                    analysisTarget.SetIsCurrentTarget(false);
                    analysisTarget.Deinitialise();
                }

                _currentAnalysisTargets.Clear();
                if (CurrentAnalysisTargetComponentsChanged != null)
                {
                    CurrentAnalysisTargetComponentsChanged.Invoke(_currentAnalysisTargets);
                }

                // Only reached when the list was non-empty, so the event fires just on a real
                // change from valid to invalid.
                _validAnalysisTargets = false;

                if (ValidAnalysisTargetComponentsStateChanged != null)
                {
                    ValidAnalysisTargetComponentsStateChanged.Invoke(_validAnalysisTargets);
                }
            }

            // Always returns to SelectComponent, even when the list was already empty.
            SetCurrentState(CMAState.SelectComponent);
        }

        /// <summary>
        /// Used to set all current Analysis Target Components to their end values.
        /// </summary>
        public void ResetAnalysisTargetsPositions()
        {
            // Does nothing on an empty target list, and logs an error.
            if (_currentAnalysisTargets.Count == 0)
            {
                Debug.LogError("ResetAnalysisTargetPosition was called, but no Analysis Targets found");
                return;
            }

            foreach (AnalysisTargetComponent analysisTarget in _currentAnalysisTargets)
            {
                analysisTarget.SetToEnd();
            }
        }

        /// <summary>
        /// Called after the user has set the start positions of Analysis Targets
        /// Captures start position values on Analysis Target Components
        /// Makes the process progress to the next state - Ready To Move To End State
        /// </summary>
        public void ConfirmAnalysisTargetsStartPositions()
        {
            if (_currentAnalysisTargets.Count == 0)
            {
                Debug.LogError("ConfirmAnalysisTargetsStartPositions was called, but no Analysis Targets found");
                return;
            }

            // Closes the manipulation box before start values are captured, so it cannot change a
            // start value after capture.
            Solrelia.ModelManipulation.ManipulationManager.Instance.ManipulationHandler.DisableManipulationBox(null);

            foreach (AnalysisTargetComponent analysisTarget in _currentAnalysisTargets)
            {
                analysisTarget.CaptureAnalysisStartValues();
            }

            SetCurrentState(CMAState.ReadyToMoveToEnd);
        }

        private void SetMotionAnalysisSuccessfullyCompleted()
        {
            StartCoroutine(AnnounceMotionAnalysisCompletionAfterFrameDelay());
        }

        private IEnumerator AnnounceMotionAnalysisCompletionAfterFrameDelay()
        {
            yield return new WaitForEndOfFrame();
            SetCurrentState(CMAState.ManipulationSuccessfullyComplete);
        }

        /// <summary>
        /// Moves to waiting for path analysis options confirmation and requests a path analysis for CMA.
        /// Only valid when ready to move to the end state.
        /// </summary>
        public void UsePathAnalysisRequested()
        {
            // Only allowed from ReadyToMoveToEnd; the state is set before the request so path
            // analysis sees the waiting state.
            if (_currentState != CMAState.ReadyToMoveToEnd)
            {
                Debug.LogError(string.Format("Use Path Analysis requested when current CMA state is {0}, returning", _currentState));
                return;
            }
            SetCurrentState(CMAState.WaitingForPathAnalysisOptionsConfirmation);

            _paManager.RequestCMAPathAnalysis();
        }

        public void UserBackedOutOfPathAnalysisStartRecording()
        {
            RestartCurrentAttempt();
        }

        public void UserBackedOutFromCompletedCMARecording()
        {
            RestartCurrentAttempt();
        }

        public void RestartCurrentAttempt()
        {
            // Any state after start positions are confirmed resets targets to start and returns to
            // ReadyToMoveToEnd, whichever of movement and path analysis finished first.
            switch (_currentState)//this logic works for either condition; the user completes movement (then finishes path analysis) or user finishes path analysis (then complete movement)
            {
                case CMAState.ReadyToMoveToEnd:
                case CMAState.WaitingForPathAnalysisOptionsConfirmation:
                case CMAState.ManipulatingComponent:
                case CMAState.ManipulationSuccessfullyComplete:
                    if (_currentAnalysisTargets.Count != 0)
                    {
                        foreach (AnalysisTargetComponent analysisTarget in _currentAnalysisTargets)
                        {
                            analysisTarget.SetToStart(false);
                        }
                    }

                    SetCurrentState(CMAState.ReadyToMoveToEnd);
                    break;
                // SelectComponent and SetStartPosition fall here, because no start values are
                // confirmed yet.
                default:
                    Debug.LogError(string.Format("Restart Current Attempt requested when current CMA state is {0}, returning", _currentState));
                    break;
            }
        }

        public void ReportAnalysisTargetDestruction(AnalysisTargetComponent analysisTarget)
        {
        }

        /// <summary>
        /// Unlike ClearCurrentAnalysisTargets, this does not clear the current target flag and does
        /// not change state.
        /// </summary>
        private void DeinitialiseAnalysisTargetComponents()
        {
            if (_currentAnalysisTargets.Count != 0)
            {
                foreach (AnalysisTargetComponent analysisTarget in _currentAnalysisTargets)
                {
                    analysisTarget.Deinitialise();
                }

                _currentAnalysisTargets.Clear();
                if (CurrentAnalysisTargetComponentsChanged != null)
                {
                    CurrentAnalysisTargetComponentsChanged.Invoke(_currentAnalysisTargets);
                }

                _validAnalysisTargets = false;

                if (ValidAnalysisTargetComponentsStateChanged != null)
                {
                    ValidAnalysisTargetComponentsStateChanged.Invoke(_validAnalysisTargets);
                }
            }
        }

        public void SetCurrentState(CMAState newState) 
        {
            // Setting the same state again is a no-op, so targets, grab mode and listeners are not
            // updated twice.
            if (newState == _currentState)
            {
                return;
            }
            _currentState = newState;

            if (_currentAnalysisTargets.Count > 0)
            {
                foreach (var analysisTarget in _currentAnalysisTargets)
                {
                    // Ghost visuals are refreshed before listeners hear of the change, so they see
                    // the new state.
                    analysisTarget.UpdateGhostVisualsActiveState();
                }
            }

            // Grab mode is forced on whenever the user is expected to move targets.
            if(_currentState == CMAState.SetStartPosition || _currentState == CMAState.ReadyToMoveToEnd)
            {
                Solrelia.InteractionMenu.MenuRowLayoutManipulate.Instance.SetGrabModeToggleState(true);
            }

            if (CurrentCMAStateChanged != null)
            {
                CurrentCMAStateChanged.Invoke(_currentState);
            }
        }

        /// <summary>
        /// Returns true for an empty list; NotifyAnalysisTargetHasMoved only calls it when a target
        /// exists.
        /// </summary>
        public bool AllTargetsAtEndPositionAndRotation()
        {
            var allAtEnd = true;
            for (int i = 0; i < _currentAnalysisTargets.Count; i++)
            {
                if(_currentAnalysisTargets[i].IsAtEndPositionAndRotation == false)
                {
                    allAtEnd = false;
                    break;
                }
            }

            return allAtEnd;
        }

        /// <summary>
        /// Returns false for an empty list.
        /// </summary>
        public bool AnyTargetsAtEndPositionAndRotation()
        {
            var anyAtEnd = false;
            for (int i = 0; i < _currentAnalysisTargets.Count; i++)
            {
                if (_currentAnalysisTargets[i].IsAtEndPositionAndRotation == true)
                {
                    anyAtEnd = true;
                    break;
                }
            }

            return anyAtEnd;
        }

        private void AlterCurrentAnalysisTargets(AnalysisTargetComponent analysisTargetComponent, bool addition)
        {
            if (addition)
            {
                _currentAnalysisTargets.Add(analysisTargetComponent);
            }
            else
            {
                _currentAnalysisTargets.Remove(analysisTargetComponent);
            }
            if (CurrentAnalysisTargetComponentsChanged != null)
            {
                CurrentAnalysisTargetComponentsChanged.Invoke(_currentAnalysisTargets);
            }
        }
    }
}
