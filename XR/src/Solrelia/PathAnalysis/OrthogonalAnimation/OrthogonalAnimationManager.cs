/*
 * Runs a mode where layout components get animations whose start and end positions are set by
 * manipulation handles. It is a MonoBehaviour singleton that holds the component being set up or
 * controlled and moves through a state sequence: select component, start position, end position,
 * other settings, confirmation. Each change is announced through the public Action events so UI
 * listeners can follow. Initialise must run before anything else, because it fetches the license,
 * menu and path-analysis singletons and creates the list of finished animations. A component
 * picked but never completed is destroyed when it is deselected or cancelled. Playback methods act
 * either on every finished animation or on the current one only.
 */
using Tallafen.ProductionLayout;
using System;
using System.Collections.Generic;
using Solrelia.InteractionMenu;
using Solrelia.Minimap;
using UnityEngine;

namespace Solrelia.PathAnalysis.OrthogonalAnimation
{
    public class OrthogonalAnimationManager : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Initialise rather than Awake, so it stays null until Initialise has run; the
        /// rows and the control interface read the manager through it.
        /// </summary>
        public static OrthogonalAnimationManager Instance { get; private set; }
        /// <summary>
        /// True in every state except NotInOrthogAnimMode.
        /// </summary>
        public bool InOrthogonalAnimationMode => _currentState != OrthogAnimState.NotInOrthogAnimMode;
        public OrthogAnimState OrthogonalAnimationState => _currentState;
        public OrthogonalAnimationComponent CurrentComponent => _currentComponent;
        /// <summary>
        /// Returns the live list rather than a copy, so callers see later additions and removals.
        /// Only components passed through CompleteAnimationSetup are in it.
        /// </summary>
        public List<OrthogonalAnimationComponent> ActiveOrthogonalAnimations => _activeOrthogonalAnimations;

        [SerializeField]
        private OrthogonalAnimationManipulationHandler _manipulationHandler;
        [SerializeField]
        private Transform _ghostSpeedTransformPrefab;

        /// <summary>
        /// The bool is true only when the picked component already had an animation and was not
        /// reached from the edit list. Clearing and exiting always pass false.
        /// </summary>
        public Action<OrthogonalAnimationComponent, bool> CurrentOrthogonalAnimationEditTargetChanged;
        /// <summary>
        /// Raised with a component by ComponentToAnimateSelected and with null by ClearComponent.
        /// </summary>
        public Action<OrthogonalAnimationComponent> CurrentOrthogonalAnimationControlTargetChanged;
        public Action<bool> InOrthogonalAnimateModeStatusChanged;

        public Action<bool> ValidOrthogonalAnimationTargetComponentStateChanged;
        public Action<OrthogAnimState> CurrentOrthogonalAnimationStateChanged;
        public Action<OrthogonalAnimationComponent> CurrentComponentPositionMoved;
        public Action ComponentDeleted;

        private TimeAndMotionLicenseManager _tmLicenseManager;
        private InteractionMenuManager _interactionMenuManager;
        private PathAnalysisManager _paManager;
        /// <summary>
        /// The shared target of most methods below. Many of them dereference it without a null
        /// check, so the state flow must have selected a component before they are called.
        /// </summary>
        private OrthogonalAnimationComponent _currentComponent;
        private List<OrthogonalAnimationComponent> _activeOrthogonalAnimations;
        private OrthogAnimState _currentState = OrthogAnimState.NotInOrthogAnimMode;
        private bool _hasInitialised;
        /// <summary>
        /// Decides whether cancelling keeps the component, which is only deselected, or destroys it
        /// as a new, unfinished one.
        /// </summary>
        private bool _editingExistingComponent;
        /// <summary>
        /// Set when a part is picked in Edit state, so BackToSelectComponent returns to Edit; it is
        /// cleared by BackToSelectComponent and CompleteAnimationSetup.
        /// </summary>
        private bool _editingFromList;

        public void Initialise()
        {
            // The guard makes repeat calls harmless; without it a second call would replace the
            // list and lose every finished animation.
            if (!_hasInitialised)
            {
                Instance = this;
                _tmLicenseManager = TimeAndMotionLicenseManager.Instance;
                _interactionMenuManager = InteractionMenuManager.Instance;
                _paManager = PathAnalysisManager.Instance;
                // Registers with path analysis so it can reach this manager back.
                _paManager.SetLinkedOrthogonalAnimationManager(this);
                _hasInitialised = true;
                _activeOrthogonalAnimations = new List<OrthogonalAnimationComponent>();
            }
        }

        private void OnDestroy()
        {
            // Relies on the early return in ExitOrthogonalAnimationMode when the mode was never
            // entered.
            ExitOrthogonalAnimationMode();
        }

        public void TryEnterOrthogonalAnimationMode()
        {
            // EnterOrthogonalAnimationMode is handed to the license check as its action, together
            // with the menu's progress and error displays.
            _tmLicenseManager.CheckLicenseBeforeAction(EnterOrthogonalAnimationMode, _interactionMenuManager.ProgressIndicatorInterface, _interactionMenuManager.ErrorDisplayInterface);
        }

        private void EnterOrthogonalAnimationMode()
        {
            // Table-top view is switched off before the menu override and undo settings change.
            if (LayoutBehaviour.Instance.IsTableTop)
            {
                LayoutBehaviour.Instance.TableView(false);
            }

            _interactionMenuManager.TurnOffAllInInteractionToggleGroup(InteractionMenuLayoutManager.Instance.LayoutActiveActionToggleGroupKey);
            _interactionMenuManager.SetInteractionMenuModeOverride(InteractionMenuOverrideState.LayoutComponentManipulationAnalysis);
            // Undo is disabled and move actions are ignored while in the mode;
            // ExitOrthogonalAnimationMode restores both.
            _paManager.SetUndoManagerAvailable(false);
            UndoManager.Instance.SetIsIgnoringMoveActions(true);

            InOrthogonalAnimateModeStatusChanged?.Invoke(true);
        }

        public void ExitOrthogonalAnimationMode()
        {
            // This guard makes exit safe to call more than once, including from OnDestroy.
            if (_currentState == OrthogAnimState.NotInOrthogAnimMode)
            {
                return;
            }

            // Done first so CurrentOrthogonalAnimationStateChanged reports NotInOrthogAnimMode
            // before the other exit events fire.
            SetCurrentState(OrthogAnimState.NotInOrthogAnimMode);
            _currentState = OrthogAnimState.NotInOrthogAnimMode;

            Debug.LogWarning("Should check whether the user is able to leave Orthogonal Animation mode");

            InteractionMenuManager.Instance.SetInteractionMenuModeOverride(InteractionMenuOverrideState.None);
            // Passing false only turns off part selection; the state is changed only when
            // enabling.
            SetLayoutPartSelectEnabled(false);

            // The current component is deselected directly instead of through ClearComponent, so
            // ResetToPreviousValues is not called on exit.
            if (_currentComponent != null)
            {
                _currentComponent.SetComponentSelected(false);
            }

            _currentComponent = null;
            CurrentOrthogonalAnimationEditTargetChanged?.Invoke(_currentComponent, false);
            ValidOrthogonalAnimationTargetComponentStateChanged?.Invoke(_currentComponent != null);
            _paManager.SetUndoManagerAvailable(true);
            UndoManager.Instance.SetIsIgnoringMoveActions(false);

            InOrthogonalAnimateModeStatusChanged?.Invoke(false);
            // The minimap redraws one frame later, after the scene has settled.
            MinimapManager.Instance.UpdateMapRenderAfterFrames(1);
        }

        public void SetLayoutPartSelectEnabled(bool enabled)
        {
            LayoutBehaviour.Instance.OrthogonalAnimationMovePartSelect(enabled);

            if (enabled)
            {
                // Enabling part selection always moves the flow to SelectComponent.
                SetCurrentState(OrthogAnimState.SelectComponent);
            }
        }

        /// <summary>
        /// Handles a picked layout part. A part without an animation gets a new
        /// OrthogonalAnimationComponent and its own speed ghost from the prefab. A sibling is
        /// redirected to its master. Picking the current component again deselects it; otherwise
        /// the previous one is swapped out. Any component left that way without finished setup is
        /// destroyed. Example: pick new part A, then new part B: A is not in the active list, so it
        /// is discarded and B becomes current. Picking A twice instead discards A and leaves
        /// nothing selected.
        /// </summary>
        public void ComponentPartSelected(ComponentInstance component)
        {
            OrthogonalAnimationComponent orthogonalComponent = component.GetComponent<OrthogonalAnimationComponent>();
            // Worked out before the sibling redirect, so it describes the part actually picked,
            // not its master.
            _editingExistingComponent = orthogonalComponent != null;

            if (!_editingExistingComponent)
            {
                orthogonalComponent = component.gameObject.AddComponent<OrthogonalAnimationComponent>();
                Transform speedGhost = Instantiate(_ghostSpeedTransformPrefab);
                orthogonalComponent.Initialise(this, component, speedGhost);
            }

            if (orthogonalComponent.IsSibling)
            {
                orthogonalComponent = orthogonalComponent.MasterSibling;
            }

            // A second pick of the same component acts as a toggle off.
            if (orthogonalComponent == _currentComponent)
            {
                orthogonalComponent.SetComponentSelected(false);
                _currentComponent = null;
                DiscardIfUnfinished(orthogonalComponent);
            }
            else
            {
                if (_currentComponent != null)
                {
                    _currentComponent.SetComponentSelected(false);
                    DiscardIfUnfinished(_currentComponent);
                }

                orthogonalComponent.SetComponentSelected(true);
                _currentComponent = orthogonalComponent;
            }

            // Picks made in Edit state come through a list row, and are recorded so the back step
            // returns to the list.
            if (_currentState == OrthogAnimState.Edit)
            {
                _editingFromList = true;
            }

            CurrentOrthogonalAnimationEditTargetChanged?.Invoke(_currentComponent, _editingExistingComponent && !_editingFromList);
            ValidOrthogonalAnimationTargetComponentStateChanged?.Invoke(_currentComponent != null);
        }

        /// <summary>
        /// Sets the playback target only; it neither changes selection visuals nor the state.
        /// </summary>
        public void ComponentToAnimateSelected(OrthogonalAnimationComponent component)
        {
            _currentComponent = component;
            CurrentOrthogonalAnimationControlTargetChanged?.Invoke(_currentComponent);
        }

        public void NotifyComponentMoved(OrthogonalAnimationComponent component)
        {
            // Moves of components other than the current one are not reported.
            if (_currentComponent == component)
            {
                CurrentComponentPositionMoved?.Invoke(component);
            }
        }

        /// <summary>
        /// A current component is cleared first so listeners see the selection drop before it goes.
        /// Destroy on a Component removes only that component, leaving the part's game object in
        /// place.
        /// </summary>
        public void DestroyComponent(OrthogonalAnimationComponent component)
        {
            if (_currentComponent == component)
            {
                ClearComponent();
            }

            if (_activeOrthogonalAnimations.Contains(component))
            {
                _activeOrthogonalAnimations.Remove(component);
            }

            Destroy(component);

            ComponentDeleted?.Invoke();
        }

        /// <summary>
        /// Sets the current state of Orthogonal Animation Creation
        /// </summary>
        public void SetCurrentState(OrthogAnimState newState)
        {
            // Re-entering the same state runs no side effects and raises no event.
            if (newState == _currentState)
            {
                return;
            }

            switch (newState)
            {
                case OrthogAnimState.SetStartPosition:
                    // Needs a non-null current component.
                    _currentComponent.StartAnimationSetup();
                    break;
                case OrthogAnimState.SelectEndPosition:
                    // Entering end selection turns off the grab and manipulation-box toggles,
                    // switches the menu override and wraps the model in the manipulation box.
                    MenuRowLayoutManipulate rowLayoutManipulate = MenuRowLayoutManipulate.Instance;
                    rowLayoutManipulate.SetGrabModeToggleState(false);
                    rowLayoutManipulate.SetManipBoxToggleState(false);
                    InteractionMenuManager.Instance.SetInteractionMenuModeOverride(InteractionMenuOverrideState.ComponentAnimationSetup);
                    BeginEncapsulateModel();
                    break;
            }

            // Assigned after the side effects, so listeners of the event already see them applied.
            _currentState = newState;
            CurrentOrthogonalAnimationStateChanged?.Invoke(_currentState);
        }

        public void ConfirmOrthogonalAnimationStartPosition()
        {
            _currentComponent.SetStartPosition();
            SetCurrentState(OrthogAnimState.SelectEndPosition);
        }

        public void ConfirmOrthogonalAnimationEndPosition()
        {
            _currentComponent.SetEndPosition();
            // The manipulation box is removed before moving to OtherSettings.
            EndEncapsulateModel();
            SetCurrentState(OrthogAnimState.OtherSettings);
        }

        public void ResetComponentPositionStartMode()
        {
            _currentComponent.ResetPositionStartSelectMode();
        }

        public void SetComponentSpeed(float speed)
        {
            _currentComponent.SetSpeed(speed);
        }

        public void SetComponentToStartOnPathStart(bool startOnPath)
        {
            _currentComponent.SetOnPathStart(startOnPath);
        }

        public void ResetComponentPositionEndMode()
        {
            _currentComponent.ResetPositionEndSelectMode();
            // The box is rebuilt around the reset position, and the grabbed-handle record is
            // cleared so all three axes show again.
            EndEncapsulateModel();
            BeginEncapsulateModel();
            _manipulationHandler.ResetHandleGrabbed();
        }

        public void CompleteAnimationSetup()
        {
            // Being in this list is what later stops DiscardIfUnfinished from destroying the
            // component.
            if (!_activeOrthogonalAnimations.Contains(_currentComponent))
            {
                _activeOrthogonalAnimations.Add(_currentComponent);
            }
            _currentComponent.FinishSetup();
            ClearComponent();
            // Both edit flags are reset so the next selection starts fresh.
            _editingExistingComponent = false;
            _editingFromList = false;
            InteractionMenuManager.Instance.SetInteractionMenuModeOverride(InteractionMenuOverrideState.LayoutComponentManipulationAnalysis);
            SetCurrentState(OrthogAnimState.EndConfirmationMode);
        }

        /// <summary>
        /// Cancels setup of the current component: the box and ghosts are removed, a component that
        /// already had an animation is only deselected and a new one is destroyed, then the flow
        /// returns to selection or to Edit.
        /// </summary>
        public void ClearSelectedComponent()
        {
            EndEncapsulateModel();
            _currentComponent.DestroyGhosts();
            _currentComponent.DestroySpeedGhost();

            if (_editingExistingComponent)
            {
                ClearComponent();
            }
            else
            {
                // DestroyComponent also clears the current component, since this is it.
                DestroyComponent(_currentComponent);
            }

            BackToSelectComponent();
        }

        public void BackToModeSelect()
        {
            SetCurrentState(OrthogAnimState.InitialSelection);
        }

        public void BackToSelectComponent()
        {
            if (_editingFromList)
            {
                // The state is set while the flag is still true; clearing it afterwards keeps the
                // next back step on SelectComponent.
                SetCurrentState(OrthogAnimState.Edit);
                _editingFromList = false;
            }
            else
            {
                SetCurrentState(OrthogAnimState.SelectComponent);
            }
        }

        public void BackToStartSelect()
        {
            // The box is removed and the menu override restored before returning to start
            // selection.
            EndEncapsulateModel();
            _currentComponent.ResetPositionStartSelectMode();
            _currentComponent.DestroyGhosts();
            InteractionMenuManager.Instance.SetInteractionMenuModeOverride(InteractionMenuOverrideState.LayoutComponentManipulationAnalysis);
            SetCurrentState(OrthogAnimState.SetStartPosition);
        }

        public void BackToEndSelect()
        {
            _currentComponent.ResetPositionEndSelectMode();
            _currentComponent.DestroySpeedGhost();
            // Entering SelectEndPosition rebuilds the box and menu override itself, unless the
            // state is already SelectEndPosition.
            SetCurrentState(OrthogAnimState.SelectEndPosition);
        }

        /// <summary>
        /// Every finished animation is rewound, but only those with StartOnPathStart are played.
        /// Example: three active animations, one flagged, all three sit at their start and one
        /// runs.
        /// </summary>
        public void StartAnimations()
        {
            foreach (OrthogonalAnimationComponent component in _activeOrthogonalAnimations)
            {
                component.SkipToStart();

                if (component.StartOnPathStart)
                {
                    component.PlayAnimation();
                }
            }
        }

        public void PlayAllAnimations()
        {
            foreach (OrthogonalAnimationComponent component in _activeOrthogonalAnimations)
            {
                component.PlayAnimation();
            }
        }

        public void PauseAllAnimations()
        {
            foreach (OrthogonalAnimationComponent component in _activeOrthogonalAnimations)
            {
                component.PauseAnimation();
            }
        }

        public void AllAnimationsToStart()
        {
            foreach (OrthogonalAnimationComponent component in _activeOrthogonalAnimations)
            {
                component.SkipToStart();
            }
        }

        public void AllAnimationsToEnd()
        {
            foreach (OrthogonalAnimationComponent component in _activeOrthogonalAnimations)
            {
                component.SkipToEnd();
            }
        }

        /// <summary>
        /// This method and the ones after it that act on the current animation throw if no
        /// component is current.
        /// </summary>
        public void PlayCurrentAnimation()
        {
            _currentComponent.PlayAnimation();
        }

        public void PauseCurrentAnimation()
        {
            _currentComponent.PauseAnimation();
        }

        public void CurrentAnimationToStart()
        {
            _currentComponent.SkipToStart();
        }

        public void CurrentAnimationToEnd()
        {
            _currentComponent.SkipToEnd();
        }

        public void CurrentAnimationSkipToSpecifiedTime(float value)
        {
            _currentComponent.SkipToSpecifiedValue(value);
        }

        public void CurrentAnimationLoopToggled(bool shouldLoop)
        {
            _currentComponent.SetLooping(shouldLoop);
        }

        /// <summary>
        /// Null-safe. Only components with FinishedSetup get ResetToPreviousValues. The state is
        /// left unchanged.
        /// </summary>
        public void ClearComponent()
        {
            if (_currentComponent != null)
            {
                if (_currentComponent.FinishedSetup)
                {
                    _currentComponent.ResetToPreviousValues();
                }

                _currentComponent.SetComponentSelected(false);
                _currentComponent = null;
                CurrentOrthogonalAnimationEditTargetChanged?.Invoke(_currentComponent, false);
                CurrentOrthogonalAnimationControlTargetChanged?.Invoke(_currentComponent);
                ValidOrthogonalAnimationTargetComponentStateChanged?.Invoke(_currentComponent != null);
            }
        }

        /// <summary>
        /// Gathers the linked parts of the current component and of all grouped siblings, so one
        /// manipulation box moves them together; otherwise only the current part is wrapped.
        /// </summary>
        private void BeginEncapsulateModel()
        {
            IManipulatable[] manipulatables;

            if (_currentComponent.HasControlledGroupSiblings)
            {
                List<ComponentInstance> componentParents = new List<ComponentInstance>();

                componentParents.Add(_currentComponent.LinkedComponent);

                foreach (OrthogonalAnimationComponent sibling in _currentComponent.GroupedSiblings)
                {
                    componentParents.Add(sibling.LinkedComponent);
                }

                manipulatables = componentParents.ToArray();
            }
            else
            {
                manipulatables = new IManipulatable[] { _currentComponent.LinkedComponent };
            }

            _manipulationHandler.EncapsulateModel(true, manipulatables);
        }

        private void EndEncapsulateModel()
        {
            // Disabling the box also clears the handler's record of the grabbed handle.
            _manipulationHandler.DisableManipulationBox();
        }

        /// <summary>
        /// Unfinished means not in the active list. Such a component has its ghosts removed before
        /// it is destroyed; null is ignored.
        /// </summary>
        private void DiscardIfUnfinished(OrthogonalAnimationComponent component)
        {
            if (component != null && !_activeOrthogonalAnimations.Contains(component))
            {
                component.DestroyGhosts();
                component.DestroySpeedGhost();
                DestroyComponent(component);
            }
        }
    }
}
