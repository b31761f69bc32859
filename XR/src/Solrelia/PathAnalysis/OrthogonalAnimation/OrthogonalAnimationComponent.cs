/*
 * Moves a component back and forth along a straight segment between a recorded start and end
 * position, using a coroutine that lerps by elapsed time over a target duration. Setup runs as
 * StartAnimationSetup, then SetStartPosition (which creates a ghost clone), then SetEndPosition
 * (which sets the duration, draws a line and starts a looping speed-ghost preview), then
 * FinishSetup, which snapshots the values that ResetToPreviousValues restores. If the object is
 * grouped, Initialise adds a sibling component to each other group member. The master forwards
 * most calls to these siblings, and the siblings defer manipulation state to the master.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Tallafen.Guides;
using Tallafen.Guides.Ghosts;
using Tallafen.ProductionLayout;
using Solrelia.Minimap;

using DalvoNia;

using UnityEngine;

using XR;
using XR.General;
using XR.Utility;

namespace Solrelia.PathAnalysis.OrthogonalAnimation
{
    public class OrthogonalAnimationComponent : MonoBehaviour
    {
        /// <summary>
        /// Receives animation progress as a fraction of the target time: 0 from SkipToStart, 1 from
        /// SkipToEnd, and _timeElapsed / TargetTime each Animate frame, which can slightly exceed 1
        /// on the final non-looping frame (e.g. 0.52 / 0.5 = 1.04).
        /// </summary>
        public System.Action<float> OnTimeElapsedUpdated;

        private OrthogonalAnimationManager _manager;
        private ComponentInstance _componentInstance;
        private OutlineExt _outlineEffect;
        private GhostVisuals _ghostVisuals;
        private Transform _ghostSpeedTransform;
        private LineRenderer _lineRenderer;

        public ComponentInstance LinkedComponent { get => _componentInstance; }
        public Sprite LinkedComponentThumbnail { get => _componentInstance.CADFile.ImageSprite; }
        public string LinkedComponentName { get => _componentInstance.CADFile.Name; }

        public bool StartOnPathStart { get; private set; }

        /// <summary>
        /// Unity's Vector3 equality allows tiny floating-point differences, so a position reached
        /// by lerping still counts as equal.
        /// </summary>
        public bool IsCurrentPositionStartPosition { get => transform.position == _startPosition; }
        public bool IsCurrentPositionOriginalPosition { get => transform.position == _previousPosition; }

        public Vector3 StartPosition { get => _startPosition; }
        public Vector3 EndPosition { get => _endPosition; }
        public float TargetTime { get => _targetTime; }

        public bool ShouldLoop { get; private set; }

        public bool FinishedSetup { get; private set; }

        /// <summary>
        /// Only a master built by Initialise fills this list; a sibling keeps the empty list from
        /// the field initialiser, so siblings never forward to further siblings.
        /// </summary>
        public bool HasControlledGroupSiblings { get => _controlledGroupSiblings != null && _controlledGroupSiblings.Count > 0; }
        public bool IsSibling { get => _masterSibling != null; }
        public List<OrthogonalAnimationComponent> GroupedSiblings { get => _controlledGroupSiblings; }
        public OrthogonalAnimationComponent MasterSibling { get => _masterSibling; }
        public bool IsBeingManipulated
        {
            get
            {
                //If this is a sibling always return the manipulation status from its master
                if (_masterSibling != null)
                {
                    return _masterSibling.IsBeingManipulated;
                }

                return _isBeingManipulated;
            }
        }
        #region Position Variables
        /// <summary>
        /// Position before setup began; ResetPositionStartSelectMode returns the object here.
        /// </summary>
        private Vector3 _previousPosition;
        private Vector3 _startPosition;
        private Vector3 _endPosition;
        #endregion

        /// <summary>
        /// Captured in SetStartPosition and reapplied in PlayAnimation, so playback uses the
        /// rotation the object had at the start point.
        /// </summary>
        private Quaternion _animationRotation;

        /// <summary>
        /// Seconds for one pass from start to end; SetSpeed recomputes it as distance divided by
        /// speed.
        /// </summary>
        private float _targetTime = 0.5f;

        private bool _moving;
        private bool _isBeingManipulated;

        private bool _showSpeedGhost;

        /// <summary>
        /// Shared by the Animate and ShowSpeedGhost coroutines, and by the skip methods, so any of
        /// them can move the other's progress.
        /// </summary>
        private float _timeElapsed;

        private List<OrthogonalAnimationComponent> _controlledGroupSiblings = new List<OrthogonalAnimationComponent>();
        private OrthogonalAnimationComponent _masterSibling;

        /// <summary>
        /// Snapshot taken by FinishSetup so an edit can be undone with ResetToPreviousValues.
        /// </summary>
        private struct EditComponentSavedValues
        {
            public Vector3 StartPosition;
            public Vector3 EndPosition;
            public float TargetTime;
        }

        private EditComponentSavedValues _editValues;

        /// <summary>
        /// Entry point for a master; BaseInitialise must run first because EstablishGroupSiblings
        /// uses _manager and _ghostSpeedTransform to build the siblings.
        /// </summary>
        public void Initialise(OrthogonalAnimationManager manager, ComponentInstance linkedComponent, Transform speedGhost)
        {
            BaseInitialise(manager, linkedComponent, speedGhost);
            EstablishGroupSiblings();
        }

        /// <summary>
        /// Shared setup for masters and siblings: subscribes to tracking-state changes (removed
        /// again in OnDestroy) and defaults looping and start-on-path to true.
        /// </summary>
        private void BaseInitialise(OrthogonalAnimationManager manager, ComponentInstance linkedComponent, Transform speedGhost)
        {
            _manager = manager;
            _componentInstance = linkedComponent;
            _outlineEffect = _componentInstance.MeshNodeVM.Outline;
            _previousPosition = transform.position;
            StartOnPathStart = true;
            ShouldLoop = true;

            FinishedSetup = false;

            BaseComponentManager.Instance.ComponentInstanceIsTrackingStateChanged += OnComponentInstanceIsTrackingStateChanged;

            _editValues = new EditComponentSavedValues();

            _ghostSpeedTransform = speedGhost;
        }

        /// <summary>
        /// Skips EstablishGroupSiblings, so a sibling controls no group of its own and reports
        /// manipulation through masterSibling.
        /// </summary>
        private void InitialiseAsSibling(OrthogonalAnimationManager manager, ComponentInstance linkedComponent, OrthogonalAnimationComponent masterSibling, Transform speedGhost)
        {
            BaseInitialise(manager, linkedComponent, speedGhost);

            _masterSibling = masterSibling;
        }

        /// <summary>
        /// A master destroys its sibling components along with itself, and each instance destroys
        /// its own ghost clone object.
        /// </summary>
        private void OnDestroy()
        {
            if (_manager.ActiveOrthogonalAnimations.Contains(this))
            {
                _manager.ActiveOrthogonalAnimations.Remove(this);
            }

            BaseComponentManager.Instance.ComponentInstanceIsTrackingStateChanged -= OnComponentInstanceIsTrackingStateChanged;

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent groupComponent in _controlledGroupSiblings)
                {
                    GameObject.Destroy(groupComponent);
                }
            }

            _controlledGroupSiblings.Clear();

            if (_ghostVisuals != null)
            {
                GameObject.Destroy(_ghostVisuals.gameObject);
            }
        }


        /// <summary>
        /// Each frame lerps using the elapsed time before adding deltaTime, e.g. target 4 s at
        /// elapsed 1 s gives the point a quarter of the way along. Once elapsed passes the target,
        /// looping snaps back to the start and restarts at 0; otherwise _moving is cleared and the
        /// loop exits after this frame.
        /// </summary>
        private IEnumerator Animate()
        {
            while (_moving)
            {
                var pos = Vector3.Lerp(_startPosition, _endPosition, _timeElapsed / _targetTime);
                _timeElapsed += Time.deltaTime;

                transform.position = pos;

                if (_timeElapsed > _targetTime && ShouldLoop)
                {
                    _timeElapsed = 0;
                    transform.position = _startPosition;
                }
                else if (_timeElapsed > _targetTime && !ShouldLoop)
                {
                    _moving = false;
                }

                _componentInstance.UpdateTransform();

                // Only the master asks the minimap to redraw, one frame later.
                if (!IsSibling)
                {
                    MinimapManager.Instance.UpdateMapRenderAfterFrames(1);
                }

                UpdateSlider();

                yield return null;
            }
        }

        /// <summary>
        /// Same lerp as Animate, but it moves the speed-ghost preview instead of the component and
        /// always loops until DestroySpeedGhost clears the flag.
        /// </summary>
        private IEnumerator ShowSpeedGhost()
        {
            while (_showSpeedGhost)
            {
                var pos = Vector3.Lerp(_startPosition, _endPosition, _timeElapsed / _targetTime);
                _timeElapsed += Time.deltaTime;


                _ghostSpeedTransform.position = pos;

                if (_timeElapsed > _targetTime)
                {
                    _timeElapsed = 0;
                    _ghostSpeedTransform.position = _startPosition;
                }

                yield return null;
            }
        }

        /// <summary>
        /// The event fires for every component, so this filters to the linked one. A sibling routes
        /// the change through its master, so the whole group enters or leaves manipulation
        /// together.
        /// </summary>
        public void OnComponentInstanceIsTrackingStateChanged(ComponentInstance component, bool isTracking)
        {
            if (component == _componentInstance)
            {
                if (IsSibling)
                {
                    _masterSibling.SetIsBeingManipulated(isTracking);
                }
                else
                {
                    SetIsBeingManipulated(isTracking);
                }
            }
        }

        /// <summary>
        /// Starting manipulation clears _moving, so a running Animate loop exits on its next check.
        /// The manager is notified for this instance and again for each sibling as the call
        /// recurses.
        /// </summary>
        public void SetIsBeingManipulated(bool isBeingManipulated)
        {
            _isBeingManipulated = isBeingManipulated;

            ComponentMoved();

            if (_isBeingManipulated)
            {
                _moving = false;
            }

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent groupComponent in _controlledGroupSiblings)
                {
                    groupComponent.SetIsBeingManipulated(isBeingManipulated);
                }
            }
        }

        /// <summary>
        /// Selection turns on a cyan, width-5 outline for this component and each sibling.
        /// </summary>
        public void SetComponentSelected(bool selected)
        {
            if (selected)
            {
                _outlineEffect.OutlineColor = Color.cyan;
                _outlineEffect.OutlineWidth = 5f;
                ActiveOutlineEffects.Add(_componentInstance.MeshNodeVM, true);
            }
            else
            {
                ActiveOutlineEffects.Remove(_componentInstance.MeshNodeVM, true);
            }

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent groupComponent in _controlledGroupSiblings)
                {
                    groupComponent.SetComponentSelected(selected);
                }
            }
        }

        /// <summary>
        /// Records the current position as both the restore point and the initial start.
        /// </summary>
        public void StartAnimationSetup()
        {
            _previousPosition = transform.position;
            _startPosition = transform.position;

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent groupComponent in _controlledGroupSiblings)
                {
                    groupComponent.StartAnimationSetup();
                }
            }
        }

        /// <summary>
        /// Rotation is captured here for later playback. The ghost clone made here is later moved
        /// by SetEndPosition and DestroySpeedGhost.
        /// </summary>
        public void SetStartPosition()
        {
            _startPosition = transform.position;
            _animationRotation = transform.rotation;

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent groupComponent in _controlledGroupSiblings)
                {
                    groupComponent.SetStartPosition();
                }
            }

            CreateGhostClone();
        }

        /// <summary>
        /// Requires SetStartPosition first, because it moves _ghostVisuals and computes the speed
        /// from _startPosition. The end is stored before SetSpeed because the duration needs both
        /// points; at the default 0.5 units/s, a 2-unit path gives a 4 s target time.
        /// </summary>
        public void SetEndPosition()
        {
            _endPosition = transform.position;

            SetSpeed(0.5f);

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent groupComponent in _controlledGroupSiblings)
                {
                    groupComponent.SetEndPosition();
                }
            }

            _ghostVisuals.transform.position = _endPosition;

            // The object snaps back to the start while the ghost stays at the end, so both ends of
            // the path are visible.
            ResetPositionEndSelectMode();

            //Create a line renderer between start and end position
            _lineRenderer = gameObject.AddComponent<LineRenderer>();
            _lineRenderer.startWidth = 0.01f;
            _lineRenderer.endWidth = 0.01f;
            _lineRenderer.material = BaseGlobalMaterialsManager.Instance.GhostCloneMat;
            _lineRenderer.SetPositions(new Vector3[2] { _startPosition, _endPosition });

            // Starts the looping preview of the chosen speed; FinishSetup or DestroySpeedGhost
            // stops it.
            _ghostSpeedTransform.gameObject.SetActive(true);
            _showSpeedGhost = true;
            StartCoroutine(ShowSpeedGhost());
        }

        /// <summary>
        /// Duration is distance / speed, e.g. 1.5 units at 0.5 gives 3 s. A speed of 0 yields
        /// positive infinity through float division and raises no exception.
        /// </summary>
        public void SetSpeed(float translateSpeed)
        {
            var dist = Vector3.Distance(_startPosition, _endPosition);
            _targetTime = dist / translateSpeed;

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent groupComponent in _controlledGroupSiblings)
                {
                    groupComponent.SetSpeed(translateSpeed);
                }
            }
        }

        /// <summary>
        /// Only stores the flag and passes it to siblings; this class never reads it.
        /// </summary>
        public void SetOnPathStart(bool startOnPath)
        {
            StartOnPathStart = startOnPath;

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent groupComponent in _controlledGroupSiblings)
                {
                    groupComponent.SetOnPathStart(startOnPath);
                }
            }
        }

        /// <summary>
        /// Snapshot values are taken before the ghosts are torn down. After this call,
        /// ResetToPreviousValues restores this state.
        /// </summary>
        public void FinishSetup()
        {
            _editValues.StartPosition = _startPosition;
            _editValues.EndPosition = _endPosition;
            _editValues.TargetTime = _targetTime;


            DestroyGhostClone();
            DestroySpeedGhost();

            FinishedSetup = true;

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent groupComponent in _controlledGroupSiblings)
                {
                    groupComponent.FinishSetup();
                }
            }
        }

        /// <summary>
        /// Restores only the stored values; the transform, ghost and line are not moved.
        /// </summary>
        public void ResetToPreviousValues()
        {
            _startPosition = _editValues.StartPosition;
            _endPosition = _editValues.EndPosition;
            _targetTime = _editValues.TargetTime;

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent groupComponent in _controlledGroupSiblings)
                {
                    groupComponent.ResetToPreviousValues();
                }
            }
        }

        /// <summary>
        /// Siblings are reset before this instance updates its transform and notifies the manager.
        /// </summary>
        public void ResetPositionStartSelectMode()
        {
            transform.position = _previousPosition;

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent groupComponent in _controlledGroupSiblings)
                {
                    groupComponent.ResetPositionStartSelectMode();
                }
            }
            _componentInstance.UpdateTransform();

            ComponentMoved();
        }

        /// <summary>
        /// Used after the end is picked, to return the object to the start point.
        /// </summary>
        public void ResetPositionEndSelectMode()
        {
            transform.position = _startPosition;

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent groupComponent in _controlledGroupSiblings)
                {
                    groupComponent.ResetPositionEndSelectMode();
                }
            }
            _componentInstance.UpdateTransform();

            ComponentMoved();
        }


        #region Animation Details
        /// <summary>
        /// The guard prevents a second Animate coroutine when one is already running or the object
        /// is being held. Each sibling checks its own flags separately.
        /// </summary>
        public void PlayAnimation()
        {
            if (!_moving && !_isBeingManipulated)
            {
                _moving = true;
                transform.rotation = _animationRotation;
                StartCoroutine(Animate());
            }

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent groupComponent in _controlledGroupSiblings)
                {
                    groupComponent.PlayAnimation();
                }
            }
        }

        /// <summary>
        /// Clearing the flag lets Animate exit on its next frame while keeping position and elapsed
        /// time, so a later PlayAnimation resumes from there.
        /// </summary>
        public void PauseAnimation()
        {
            _moving = false;

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent groupComponent in _controlledGroupSiblings)
                {
                    groupComponent.PauseAnimation();
                }
            }
        }

        /// <summary>
        /// Stops playback, rewinds to the start and reports progress 0 to listeners.
        /// </summary>
        public void SkipToStart()
        {
            _moving = false;
            transform.position = _startPosition;
            _timeElapsed = 0;

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent groupComponent in _controlledGroupSiblings)
                {
                    groupComponent.SkipToStart();
                }
            }

            _componentInstance.UpdateTransform();

            MinimapManager.Instance.UpdateMapRender();

            if (OnTimeElapsedUpdated != null)
            {
                OnTimeElapsedUpdated(0);
            }
        }

        /// <summary>
        /// Setting elapsed to the target time reports full progress; a later PlayAnimation with
        /// looping restarts from the start on its first frame.
        /// </summary>
        public void SkipToEnd()
        {
            _moving = false;
            transform.position = _endPosition;
            _timeElapsed = _targetTime;

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent groupComponent in _controlledGroupSiblings)
                {
                    groupComponent.SkipToEnd();
                }
            }

            _componentInstance.UpdateTransform();

            MinimapManager.Instance.UpdateMapRender();

            if (OnTimeElapsedUpdated != null)
            {
                OnTimeElapsedUpdated(1);
            }
        }

        /// <summary>
        /// Value is a fraction of the path, e.g. target 4 s with value 0.25 sets elapsed to 1 s.
        /// Lerp clamps the position to the segment, but elapsed is not clamped, and
        /// OnTimeElapsedUpdated is not raised here.
        /// </summary>
        public void SkipToSpecifiedValue(float value)
        {
            _moving = false;
            _timeElapsed = _targetTime * value;
            transform.position = Vector3.Lerp(_startPosition, _endPosition, _timeElapsed / _targetTime);

            _componentInstance.UpdateTransform();

            MinimapManager.Instance.UpdateMapRender();

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent groupComponent in _controlledGroupSiblings)
                {
                    groupComponent.SkipToSpecifiedValue(value);
                }
            }
        }

        public void SetLooping(bool shouldLoop)
        {
            ShouldLoop = shouldLoop;

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent groupComponent in _controlledGroupSiblings)
                {
                    groupComponent.SetLooping(shouldLoop);
                }
            }
        }

        /// <summary>
        /// Calls the siblings' CreateGhostClone directly, since they have no siblings of their own
        /// to forward to.
        /// </summary>
        public void CreateGhosts()
        {
            CreateGhostClone();

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent groupComponent in _controlledGroupSiblings)
                {
                    groupComponent.CreateGhostClone();
                }
            }
        }

        public void DestroyGhosts()
        {
            DestroyGhostClone();

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent groupComponent in _controlledGroupSiblings)
                {
                    groupComponent.DestroyGhostClone();
                }
            }
        }
        #endregion
        /// <summary>
        /// Does nothing if a ghost already exists. Otherwise it duplicates this object with the
        /// ghost material under the same parent, strips its outlines and disables its colliders so
        /// the clone is display-only.
        /// </summary>
        public void CreateGhostClone()
        {
            if (_ghostVisuals == null)
            {
                //create ghost visuals
                var clone = ObjectDuplicator.DuplicateObject(gameObject, true, BaseGlobalMaterialsManager.Instance.GhostCloneMat);

                clone.transform.parent = transform.parent;

                //Set layer down the parent
                clone.SetLayerRecursively(LayerMask.NameToLayer("CADModel"), new List<Transform> { _componentInstance.BoundingBox.transform });

                clone.name = string.Format("Orthogonal Animation GHOST: ({0})", gameObject.name);

                ActiveOutlineEffects.KillOutlinesOnObject(clone.transform);
                _ghostVisuals = clone.AddComponent<GhostVisuals>();
                _ghostVisuals.Initialise(transform, _ghostVisuals.transform, false);
                _ghostVisuals.SetAllCollidersActiveState(false);
                _ghostVisuals.EnableVisuals(transform, _ghostVisuals.transform);
            }
        }

        public void DestroyGhostClone()
        {
            if (_ghostVisuals != null)
            {
                _ghostVisuals.DisableVisuals();
                GameObject.Destroy(_ghostVisuals.gameObject);
                _ghostVisuals = null;
            }
        }

        /// <summary>
        /// Returns the ghost clone to the start (if it still exists), stops the preview coroutine,
        /// resets the shared elapsed time and removes the line renderer for this instance and each
        /// sibling.
        /// </summary>
        public void DestroySpeedGhost()
        {
            if (_ghostVisuals != null)
            {
                _ghostVisuals.transform.position = _startPosition;
            }

            _showSpeedGhost = false;
            _ghostSpeedTransform.gameObject.SetActive(false);
            _timeElapsed = 0;

            GameObject.Destroy(_lineRenderer);
            _lineRenderer = null;

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent groupComponent in _controlledGroupSiblings)
                {
                    groupComponent.DestroySpeedGhost();
                }
            }
        }


        /// <summary>
        /// Reports progress as a 0-to-1 fraction of the target time to the subscriber.
        /// </summary>
        public void UpdateSlider()
        {
            if (OnTimeElapsedUpdated != null)
            {
                OnTimeElapsedUpdated(_timeElapsed / TargetTime);
            }
        }

        #region Group Components
        /// <summary>
        /// Finds the other members of this object's group through GroupingManager. Each one gets a
        /// new sibling component with its own copy of the speed-ghost transform, tied back to this
        /// master. Without a GroupedComponent, the list stays empty.
        /// </summary>
        private void EstablishGroupSiblings()
        {
            _controlledGroupSiblings = new List<OrthogonalAnimationComponent>();
            var groupComponentInstances = new List<ComponentInstance>();

            GroupedComponent groupedComponent = GetComponent<GroupedComponent>();

            if (groupedComponent != null)
            {
                foreach (var groupedSiblingComponent in GroupingManager.Instance.GetGroupedCollection(groupedComponent.GroupedIndex))
                {

                    if (groupedSiblingComponent.gameObject != gameObject)
                    {
                        groupComponentInstances.Add(groupedSiblingComponent.ComponentInstance);
                    }
                }
            }

            foreach (ComponentInstance instance in groupComponentInstances)
            {
                //Add Control logic
                var control = instance.gameObject.AddComponent<OrthogonalAnimationComponent>();
                var newGhost = GameObject.Instantiate(_ghostSpeedTransform);

                control.InitialiseAsSibling(_manager, instance, this, newGhost);

                _controlledGroupSiblings.Add(control);
            }
        }
        #endregion

        /// <summary>
        /// Every reset and manipulation change reports through this single call to the manager.
        /// </summary>
        private void ComponentMoved()
        {
            _manager.NotifyComponentMoved(this);
        }
    }
}
