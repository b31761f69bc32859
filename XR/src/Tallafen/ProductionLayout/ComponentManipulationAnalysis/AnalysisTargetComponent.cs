/*
 * Tracks one layout component during a manipulation analysis. It records the pose the component
 * has when initialised as its end pose, can also capture a separate start pose, and moves the
 * component between the two while a translucent ghost clone marks the end pose. A master target is
 * set up through Initialise. It adds and drives an instance of this class on every other member of
 * its group, and most of its public operations recurse into those siblings. Siblings defer
 * IsCurrentTarget, IsBeingManipulated and the end-pose check to the master. Leaving the analysis
 * mode tears everything down. When the tracked component is released while being manipulated, a
 * check one frame later tests whether it overlaps its ghost and, if so, snaps it home.
 */
using Tallafen.Guides.Ghosts;
using Solrelia.ModelManipulation;
using Solrelia.PathAnalysis;
using System.Collections;
using System.Collections.Generic;
using DalvoNia;
using UnityEngine;
using Solrelia.PathAnalysis.UI;
using XR.General;
using XR.Utility;

namespace Tallafen.ProductionLayout.ComponentManipulationAnalysis
{
    public class AnalysisTargetComponent : MonoBehaviour
    {
        private ComponentManipulationAnalysisManager _manager;
        private ComponentInstance _componentInstance;

        /// <summary>
        /// Stays false until CaptureAnalysisStartValues runs. SetToStart only moves the component
        /// while this is true.
        /// </summary>
        private bool _analysisStartValuesCaptured = false;
        private Vector3 _analysisStartPosition;
        private Vector3 _analysisStartRotation;

        /// <summary>
        /// The end pose is the transform pose at the moment BaseInitialise runs, so the component
        /// must already sit in its final layout position then.
        /// </summary>
        private Vector3 _endPosition;
        private Vector3 _endRotation;
        private bool _rotationIsRequired;
        private OutlineExt _outlineEffect;
        private GhostVisuals _ghostVisuals;
        private bool _isCurrentTarget;
        private bool _isBeingManipulated;
        /// <summary>
        /// Holds the layout type saved at initialisation. The component is forced to Movable while
        /// it is the current target, and this value is restored when it stops being the target.
        /// </summary>
        private LayoutComponent.ComponentType _originalLayoutComponentType = LayoutComponent.ComponentType.Movable;
        /// <summary>
        /// Only a master owns a list. InitialiseAsMainTargetGroupedSibling sets it to null, which
        /// is why HasControlledGroupSiblings also checks for null.
        /// </summary>
        private List<AnalysisTargetComponent> _controlledGroupSiblings = new List<AnalysisTargetComponent>();
        /// <summary>
        /// A non-null value marks this instance as a sibling. Several properties below then answer
        /// from the master instead of from local fields.
        /// </summary>
        private AnalysisTargetComponent _linkedMasterSiblingComponent;
        /// <summary>
        /// Local copy of the state, used only for the outline colour and the display row. Ghost and
        /// grab logic read _manager.CurrentCMAState instead.
        /// </summary>
        private CMAState _currentState = CMAState.SelectComponent;
        private PathAnalysisTransformTracker _paTransformTracker;
        private PathAnalysisTargetDetailsRow _linkedDisplayRowEntry;

        public ComponentInstance LinkedComponent => _componentInstance;
        public PathAnalysisTargetDetailsRow LinkedDisplayRow => _linkedDisplayRowEntry;
        public bool IsCurrentTarget => _linkedMasterSiblingComponent != null ? _linkedMasterSiblingComponent.IsCurrentTarget : _isCurrentTarget;

        /// <summary>
        /// Siblings can never be grabbed, because they move with their master. A master cannot be
        /// grabbed once manipulation has succeeded or while path analysis options await
        /// confirmation. In every other state it can be grabbed only if it is the current target.
        /// </summary>
        public bool CanBeGrabbed
        {
            get
            {
                if (_linkedMasterSiblingComponent != null)
                {
                    return false;
                }

                switch (_manager.CurrentCMAState)
                {
                    case CMAState.ManipulationSuccessfullyComplete:
                    case CMAState.WaitingForPathAnalysisOptionsConfirmation:
                        return false;

                    default:
                        return IsCurrentTarget;

                }
            }
        }

        public bool IsBeingManipulated => _linkedMasterSiblingComponent != null ? _linkedMasterSiblingComponent.IsBeingManipulated : _isBeingManipulated;

        private bool ShouldPerformGhostSnapLogic => _manager.CurrentCMAState == CMAState.ManipulatingComponent;

        /// <summary>
        /// Unity's Vector3 equality tolerates tiny float differences, so a pose written back by
        /// SetToEnd still counts as being at the end.
        /// </summary>
        private bool IsAtEndPosition => this.transform.position == _endPosition;

        private bool IsAtEndRotation => this.transform.eulerAngles == _endRotation;

        public bool IsAtEndPositionAndRotation => _linkedMasterSiblingComponent != null ? _linkedMasterSiblingComponent.IsAtEndPositionAndRotation : IsAtEndPosition && IsAtEndRotation;

        public bool RotationIsRequired 
        { 
            get => _rotationIsRequired; 
            set => _rotationIsRequired = value; 
        }

        public string Name => _componentInstance.CADFile.Name;

        public bool IsMasterComponent => _linkedMasterSiblingComponent == null;

        public bool HasControlledGroupSiblings => _controlledGroupSiblings != null && _controlledGroupSiblings.Count > 0;

        /// <summary>
        /// Shared setup for masters and siblings. It takes the current pose as the end pose, clears
        /// any captured start pose, and creates the ghost through UpdateGhostVisualsActiveState.
        /// </summary>
        private void BaseInitialise(ComponentManipulationAnalysisManager manager, ComponentInstance linkedComponent)
        {
            _manager = manager;
            _componentInstance = linkedComponent;
            _manager.InCMAModeStatusChanged += OnInCMAModeStatusChanged;
            _outlineEffect = _componentInstance.MeshNodeVM.Outline;
            _endPosition = this.transform.position;
            _endRotation = this.transform.eulerAngles;
            _analysisStartValuesCaptured = false;
            UpdateGhostVisualsActiveState();
        }

        /// <summary>
        /// Master path. BaseInitialise runs before EstablishGroupSiblings so that _manager is
        /// already set when it is handed to each sibling. Only masters listen for tracking-state
        /// changes.
        /// </summary>
        public void Initialise(ComponentManipulationAnalysisManager manager, ComponentInstance linkedComponent)
        {
            _linkedMasterSiblingComponent = null;
            BaseInitialise(manager, linkedComponent);
            BaseComponentManager.Instance.ComponentInstanceIsTrackingStateChanged += OnComponentInstanceIsTrackingStateChanged;

            // Selectable and non-moving physics need to be temporarily disabled while CMA is in progress, as they interfere with the ghost raytracing
            _originalLayoutComponentType = _componentInstance.LinkedLayoutData.Type;

            EstablishGroupSiblings();
        }

        /// <summary>
        /// Sibling path. It does not subscribe to tracking changes and owns no siblings, so
        /// manipulation state always comes from the master.
        /// </summary>
        public void InitialiseAsMainTargetGroupedSibling(ComponentManipulationAnalysisManager manager, ComponentInstance linkedComponent, AnalysisTargetComponent masterSibling)
        {
            _linkedMasterSiblingComponent = masterSibling;
            _controlledGroupSiblings = null;

            BaseInitialise(manager, linkedComponent);
            _originalLayoutComponentType = _componentInstance.LinkedLayoutData.Type;
        }

        /// <summary>
        /// On deselection, a master first deinitialises its siblings, which destroys their
        /// instances. Then it restores the original layout type and snaps back to the end pose.
        /// Selection forces the Movable type and hides the bounding box. The branch tests
        /// IsCurrentTarget, so a sibling follows its master rather than the flag just set.
        /// </summary>
        public void SetIsCurrentTarget(bool isCurrentTarget)
        {
            Debug.LogWarning($"{this.transform.name} SetIsCurrentTarget = {isCurrentTarget}");
            _isCurrentTarget = isCurrentTarget;

            if (_isCurrentTarget == false && HasControlledGroupSiblings)
            {
                DeinitialiseGroupSiblings();
            }

            if (IsCurrentTarget)
            {
                // Make movable to work around components with non-movable physics
                _componentInstance.LinkedLayoutData.Type = LayoutComponent.ComponentType.Movable;

                _componentInstance.HideBoundingBox();
            }
            else
            {
                _componentInstance.LinkedLayoutData.Type = _originalLayoutComponentType;
                this.SetToEnd();
                _outlineEffect.OutlineColor = _manager.TargetOutlineColor;
            }

            UpdateGhostVisualsActiveState();
            UpdateOutlineEffect();
        }

        /// <summary>
        /// Collects every other member of this object's group, then adds a fresh instance of this
        /// class to each and links it to this master. An ungrouped object ends with an empty list.
        /// </summary>
        private void EstablishGroupSiblings()
        {
            _controlledGroupSiblings = new List<AnalysisTargetComponent>();

            var grouped = this.GetComponent<GroupedComponent>();
            var unmanagedSiblings = new List<ComponentInstance>();

            if (grouped != null)
            {
                foreach (var comp in GroupingManager.Instance.GetGroupedCollection(grouped.GroupedIndex))
                {
                    if (comp.gameObject != this.gameObject)
                    {
                        unmanagedSiblings.Add(comp.ComponentInstance);
                    }
                }
            }

            foreach (var comp in unmanagedSiblings)
            {
                var groupSiblingCompAnalysisTarget = comp.gameObject.AddComponent<AnalysisTargetComponent>();
                groupSiblingCompAnalysisTarget.InitialiseAsMainTargetGroupedSibling(_manager, comp, this);
                _controlledGroupSiblings.Add(groupSiblingCompAnalysisTarget);
            }
        }

        /// <summary>
        /// After each sibling deinitialises, the list is replaced by an empty one, so
        /// HasControlledGroupSiblings then reports false.
        /// </summary>
        private void DeinitialiseGroupSiblings()
        {
            if (HasControlledGroupSiblings)
            {
                foreach (var controlledSibling in _controlledGroupSiblings)
                {
                    controlledSibling.Deinitialise();
                }

                _controlledGroupSiblings = new List<AnalysisTargetComponent>();
            }
        }

        /// <summary>
        /// Records the current pose as the start pose for this instance and, recursively, for every
        /// sibling.
        /// </summary>
        public void CaptureAnalysisStartValues()
        {
            _analysisStartValuesCaptured = true;
            _analysisStartPosition = this.transform.position;
            _analysisStartRotation = this.transform.eulerAngles;

            if (HasControlledGroupSiblings)
            {
                foreach (var groupSibling in _controlledGroupSiblings)
                {
                    groupSibling.CaptureAnalysisStartValues();
                }
            }
        }

        /// <summary>
        /// Relinks only when the tracker differs, so repeated calls with the same tracker do not
        /// call SetLinkedCMATargetComponent again.
        /// </summary>
        public void SetLinkedPathAnalysisTransformTracker(PathAnalysisTransformTracker transformTracker)
        {
            if (_paTransformTracker != transformTracker)
            {
                _paTransformTracker = transformTracker;
                _paTransformTracker.SetLinkedCMATargetComponent(this);
            }
        }

        /// <summary>
        /// With clearStartValues true, the captured pose is used once. A second call finds no start
        /// values, logs a warning and only refreshes moved status. Siblings are reset regardless of
        /// whether this instance moved.
        /// </summary>
        public void SetToStart(bool clearStartValues)
        {
            if (_analysisStartValuesCaptured)
            {
                SetPositionAndRotation(_analysisStartPosition, _analysisStartRotation);

                if (clearStartValues)
                {
                    _analysisStartValuesCaptured = false;
                }
            }
            else
            {
                Debug.LogWarning("ResetToStart called on " + this.name + ", but no start values captured");
                UpdateMovedStatus();
            }

            if (HasControlledGroupSiblings)
            {
                foreach (var groupSibling in _controlledGroupSiblings)
                {
                    groupSibling.SetToStart(clearStartValues);
                }
            }
        }

        /// <summary>
        /// Stops any active manipulation of this component before writing the end pose, then
        /// repeats this for each sibling.
        /// </summary>
        public void SetToEnd()
        {
            ManipulationManager.Instance.IfManipulatingDisableManipulation(_componentInstance);
            SetPositionAndRotation(_endPosition, _endRotation);

            if (HasControlledGroupSiblings)
            {
                foreach (var groupSibling in _controlledGroupSiblings)
                {
                    groupSibling.SetToEnd();
                }
            }
        }

        /// <summary>
        /// Every pose change reports movement to the manager, the outline and the display row, and
        /// refreshes ghost visibility.
        /// </summary>
        private void SetPositionAndRotation(Vector3 position, Vector3 rotation)
        {
            this.transform.position = position;
            this.transform.eulerAngles = rotation;
            UpdateMovedStatus();
            UpdateGhostVisualsActiveState();
        }

        /// <summary>
        /// Unsubscribes first so that the SetToEnd and SetIsCurrentTarget calls below cannot
        /// trigger handlers again. For a sibling, removing the tracking handler it never added has
        /// no effect. Destroy(this) removes only this component; the ghost and the display row are
        /// destroyed separately.
        /// </summary>
        public void Deinitialise()
        {
            BaseComponentManager.Instance.ComponentInstanceIsTrackingStateChanged -= OnComponentInstanceIsTrackingStateChanged;
            _manager.InCMAModeStatusChanged -= OnInCMAModeStatusChanged;

            // Return the component to its end position
            this.SetToEnd();

            _outlineEffect.OutlineColor = _manager.TargetOutlineColor;
            _outlineEffect.UpdateMaterialProperties();

            this.SetIsCurrentTarget(false);

            DeinitialiseGroupSiblings();

            _manager.ReportAnalysisTargetDestruction(this);

            // Deconstruct the UI and self-destruct
            if (_ghostVisuals != null)
            {
                Destroy(_ghostVisuals.gameObject);
            }

            if (_linkedDisplayRowEntry != null)
            {
                Destroy(_linkedDisplayRowEntry.gameObject);
            }

            Destroy(this);
        }

        /// <summary>
        /// The event fires for any tracked component, so it is filtered to this instance's own
        /// component.
        /// </summary>
        public void OnComponentInstanceIsTrackingStateChanged(ComponentInstance component, bool isTracking)
        {
            if (component == _componentInstance)
            {
                this.SetIsBeingManipulated(isTracking);
            }
        }

        /// <summary>
        /// Leaving analysis mode deinitialises every subscribed instance, masters and siblings
        /// alike.
        /// </summary>
        private void OnInCMAModeStatusChanged(bool inCMAMode)
        {
            if (inCMAMode == false)
            {
                Deinitialise();
            }
        }

        /// <summary>
        /// A release is followed by a snap check only in the ManipulatingComponent state. The check
        /// runs in a coroutine because the ghost colliders are updated in this call.
        /// </summary>
        public void SetIsBeingManipulated(bool isBeingManipulated)
        {
            _isBeingManipulated = isBeingManipulated;
            UpdateMovedStatus();
            UpdateGhostVisualsActiveState();

            if (isBeingManipulated == false && ShouldPerformGhostSnapLogic)
            {
                // We need to wait a frame for the ghost collider to update on UpdateGhostVisualsActiveState
                StartCoroutine(CheckBoundsForSnapAfterFrame());
            }
        }

        /// <summary>
        /// Example: a master that is the current target, has moved off its end pose, and is in the
        /// ManipulatingComponent state shows both the ghost and the line. Back at the end pose, it
        /// shows neither. While it is being placed in SetStartPosition, the ghost shows even at the
        /// end pose, but without a line. showLine can only be true when showGhost is, so the line
        /// is touched only when the ghost is shown without a line.
        /// </summary>
        public void UpdateGhostVisualsActiveState()
        {
            EnsureGhostClone();

            var isPositioningStart = _manager.CurrentCMAState == CMAState.SetStartPosition && this.IsBeingManipulated;

            // Show only when is current target and either not already in end position or being positioned at the start
            var showGhost = this.IsCurrentTarget && (!this.IsAtEndPositionAndRotation || isPositioningStart);

            // In order to conserve visual clarity and avoid confusion, we only show the movement lines when in alignment state
            var showLine = showGhost && _manager.CurrentCMAState != CMAState.SetStartPosition && this.IsMasterComponent;

            _ghostVisuals.gameObject.SetActive(showGhost);

            if (showGhost)
            {
                _ghostVisuals.EnableVisuals(this.transform, _ghostVisuals.transform);
            }
            else
            {
                _ghostVisuals.DisableVisuals();
            }

            if (showGhost != showLine)
            {
                if (showLine)
                {
                    _ghostVisuals.EnableLine();
                }
                else
                {
                    _ghostVisuals.DisableLine();
                }
            }

            if (HasControlledGroupSiblings)
            {
                foreach (var groupSibling in _controlledGroupSiblings)
                {
                    groupSibling.UpdateGhostVisualsActiveState();
                }
            }
        }

        /// <summary>
        /// Registers the mesh with ActiveOutlineEffects while it is the current target and removes
        /// it otherwise, then repeats this for each sibling.
        /// </summary>
        public void UpdateOutlineEffect()
        {
            if (this.IsCurrentTarget)
            {
                ActiveOutlineEffects.Add(_componentInstance.MeshNodeVM, true);
                _outlineEffect.OutlineColor = _manager.TargetOutlineColor;
                _outlineEffect.OutlineWidth = _manager.TargetOutlineWidth;
            }
            else
            {
                ActiveOutlineEffects.Remove(_componentInstance.MeshNodeVM, true);
            }

            if (HasControlledGroupSiblings)
            {
                foreach (var groupSibling in _controlledGroupSiblings)
                {
                    groupSibling.UpdateOutlineEffect();
                }
            }
        }

        /// <summary>
        /// The ghost is created once and reused. It is parented beside the component and renamed,
        /// and its outlines are removed. Its colliders start disabled so that they take part only
        /// in the overlap test in WithinTargetGhostBounds.
        /// </summary>
        public void EnsureGhostClone()
        {
            if (_ghostVisuals == null)
            {
                var ghostClone = ObjectDuplicator.DuplicateObject(this.gameObject, true, BaseGlobalMaterialsManager.Instance.GhostCloneMat);

                ghostClone.transform.parent = this.transform.parent;

                ghostClone.SetLayerRecursively((LayerMask)LayerMask.NameToLayer("CADModel"), new List<Transform>() { _componentInstance.BoundingBox.transform });
                ghostClone.name = $"CMA GHOST: ({this.gameObject.name})";
                ActiveOutlineEffects.KillOutlinesOnObject(ghostClone.transform);

                _ghostVisuals = ghostClone.AddComponent<GhostVisuals>();
                _ghostVisuals.Initialise(this.transform, _ghostVisuals.transform, false);
                _ghostVisuals.SetAllCollidersActiveState(false);
            }
        }

        public void SetLinkedDisplayRowEntry(PathAnalysisTargetDetailsRow linkedDisplayRow)
        {
            _linkedDisplayRowEntry = linkedDisplayRow;
        }

        /// <summary>
        /// Repeated calls with the same state do nothing. Leaving SetStartPosition resets the
        /// outline to the target colour; entering it shows the moved or unmoved colour instead.
        /// </summary>
        public void SetCMAState(CMAState state)
        {
            if (_currentState == state)
            {
                return;
            }

            if (_currentState == CMAState.SetStartPosition)
            {
                _outlineEffect.OutlineColor = _manager.TargetOutlineColor;
            }

            _currentState = state;

            if (_currentState == CMAState.SetStartPosition)
            {
                SetOutlineMovedGraphicState();
            }

            if (_linkedDisplayRowEntry != null)
            {
                _linkedDisplayRowEntry.SetCMAState(_currentState);
            }
        }

        /// <summary>
        /// Waits for the end of the frame so the ghost's colliders reflect the update made in
        /// SetIsBeingManipulated before the overlap test runs.
        /// </summary>
        private IEnumerator CheckBoundsForSnapAfterFrame()
        {
            yield return new WaitForEndOfFrame();

            if (this.WithinTargetGhostBounds())
            {
                // The manipulation box is disabled after the snap so that the snapped pose set
                // here stands.
                this.SnapToGhost();
                // Turn off manipulation box with ignore snapping because we're setting the component position above
                ManipulationManager.Instance.ManipulationHandler.DisableManipulationBox(null);
            }
        }

        /// <summary>
        /// Ghost colliders are switched on only around the query. The box uses the component's
        /// world centre, half its Bounds as half-extents, and its current rotation. Only a hit
        /// whose parent GhostVisuals is this instance's own ghost counts.
        /// </summary>
        private bool WithinTargetGhostBounds()
        {
            var ghostOverlap = false;

            _ghostVisuals.SetAllCollidersActiveState(true);

            var hits = Physics.OverlapBox(_componentInstance.WorldCentre, _componentInstance.Bounds / 2f, this.transform.rotation);
            
            if (hits.Length > 0)
            {
                foreach (var hit in hits)
                {
                    var gHit = hit.GetComponentInParent<GhostVisuals>();

                    if (gHit && gHit == _ghostVisuals)
                    {
                         ghostOverlap = true;
                    }
                }
            }
            
            _ghostVisuals.SetAllCollidersActiveState(false);
            
            if (ghostOverlap)
            {
                // If rotation is required, then we only confirm if it is within the required rotation margin
                if (_rotationIsRequired)
                {
                    // When rotation matters, the pose must also be within 30 degrees of the ghost.
                    // For example, 20 degrees off passes, but 45 degrees off fails even if the
                    // shapes overlap.
                    return Quaternion.Angle(this.transform.rotation, _ghostVisuals.transform.rotation) < 30f;
                }

                return true;                
            }

            return false;
        }

        /// <summary>
        /// Snaps this instance and each sibling to the end pose, then removes the linked path
        /// analysis tracker if there is one.
        /// </summary>
        public void SnapToGhost()
        {
            SetToEnd();

            if (HasControlledGroupSiblings)
            {
                foreach (var groupSibling in _controlledGroupSiblings)
                {
                    groupSibling.SnapToGhost();
                }
            }

            if (_paTransformTracker != null)
            {
                _paTransformTracker.Remove();
            }
        }

        /// <summary>
        /// Reports the move to the manager, then refreshes the outline (only in SetStartPosition)
        /// and the display row with whether the component is at its end pose.
        /// </summary>
        private void UpdateMovedStatus()
        {
            _manager.NotifyAnalysisTargetHasMoved(this);

            if (_currentState == CMAState.SetStartPosition)
            {
                SetOutlineMovedGraphicState();
            }

            if (_linkedDisplayRowEntry != null)
            {
                _linkedDisplayRowEntry.UpdateMovedStatus(this.IsAtEndPositionAndRotation);
            }
        }

        private void SetOutlineMovedGraphicState()
        {
            // At the end pose the unmoved colour is used; anywhere else the moved colour is used.
            _outlineEffect.OutlineColor = this.IsAtEndPositionAndRotation ? _manager.TargetOutlineUnmovedColor : _manager.TargetOutlineMovedColor;
        }

        /// <summary>
        /// Also destroys the display row when the component is destroyed by other means.
        /// </summary>
        private void OnDestroy()
        {
            if (_linkedDisplayRowEntry != null)
            {
                Destroy(_linkedDisplayRowEntry.gameObject);
            }
        }
    }
}
