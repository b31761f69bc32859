/*
 * Wraps the selected models in a box gizmo with handles for moving, rotating and sectioning them.
 * EncapsulateModel runs a coroutine that restores any previous selection, picks a root for the new
 * one (the item itself under a scenery assembly, otherwise a shared root object), sizes the box
 * and its handles, and turns sectioning back on. When a handle is grabbed, HandleManipulationBegun
 * records undo poses and start values; Update then passes the gaze pointer to TransformTarget
 * every frame until HandleManipulationEnded commits the undo, drops the model onto a surface where
 * one was found, and restores colliders and layers. Encapsulate and disable requests that arrive
 * while an encapsulation is running are queued in a single slot, so only the latest one runs
 * afterwards. The box pose is sent to a network listener during drags and when it is resized.
 */
using Tallafen.ProductionLayout;
using System.Collections;
using System.Collections.Generic;
using Solrelia.InteractionMenu;
using UnityEngine;
using XR.CADLoad;
using XR.General;
using XR.QuadTree;
using XR.Utility;

namespace Solrelia.ModelManipulation
{
    /// <summary>
    /// The handle arrays must be filled in the inspector with the counts their initialisers give,
    /// because SetHandleSizes writes fixed slots: four edges per rotate axis, eight corners for
    /// free rotation, two faces per position axis, and six sectioning handles with six matching
    /// planes.
    /// </summary>
    public class ManipulationHandler : MonoBehaviour
    {
        [SerializeField] protected GameObject _manipulationBoxVisuals; //The actual GameObject that holds the manipulationbox visuals
        /// <summary>
        /// Reparented on each encapsulation under the scenery item or the shared root; whatever it
        /// ends up under becomes _manipulationBoxRoot, the transform every drag actually moves.
        /// </summary>
        [SerializeField] protected Transform _manipulationBoxVisualsTransform; //The Transform of the manipulationbox visuals

        [Header("RotateX")]
        [SerializeField] private Transform[] RotateXHandles = new Transform[4];

        [Header("RotateY")]
        [SerializeField] private Transform[] RotateYHandles = new Transform[4];

        [Header("RotateZ")]
        [SerializeField] private Transform[] RotateZHandles = new Transform[4];

        [Header("FreeRotate")]
        [SerializeField] private Transform[] FreeRotateHandles = new Transform[8];

        [Header("OrthogonalPositionX")]
        [SerializeField] protected Transform[] OrthogonalPosXHandles = new Transform[2];

        [Header("OrthogonalPositionY")]
        [SerializeField] protected Transform[] OrthogonalPosYHandles = new Transform[2];

        [Header("OrthogonalPositionZ")]
        [SerializeField] protected Transform[] OrthogonalPosZHandles = new Transform[2];

        [Header("Sectioning")]
        [SerializeField] private Transform[] SectioningHandles = new Transform[6];

        [Header("Section Planes")]
        [SerializeField] private Transform[] SectionPlanes = new Transform[6];

        /// <summary>
        /// The plane currently being dragged or positioned, switched to the entry of SectionPlanes
        /// that matches the grabbed handle or the networked index.
        /// </summary>
        [SerializeField] private Transform SectionPlane;
        [SerializeField] private SectioningManager SectioningManager;

        [SerializeField] private GameObject FloorIndicator;
        /// <summary>
        /// Layers that the drop-to-surface raycasts may hit, both for the initial on-surface check
        /// and for the search every frame.
        /// </summary>
        [SerializeField] private LayerMask LayerMask;

        /// <summary>
        /// Ends of the section plane's travel: the max is the grabbed handle's position, the min is
        /// that point mirrored through the box centre.
        /// </summary>
        private Vector3 _maxSectioningPosition = Vector3.zero;
        private Vector3 _minSectioningPosition = Vector3.zero;

        private GestureManagerDesktop _gestureManager;
        private GazeManagerDesktop _gazeManager;

        [Header("BoundsBox")]
        [SerializeField] private Transform BoundsBox; //The box used to display the full bounds of the object and find it's lower center point

        [Header("Handles")]
        [Space]
        [Header("Box")]
        [SerializeField] private Transform BoxHandle;

        [Header("Sectioning Box")]
        [SerializeField] private GameObject SectioningBox;

        [Header("Sectioning Updater")]
        [SerializeField] private SectionBoxUpdater _sectionBoxUpdater;

        [Header("Layer Masks")]
        [SerializeField] private LayerMask _cadModelLayer;
        /// <summary>
        /// During position drags, CAD-layer colliders under the box root are moved to this layer
        /// and moved back to the CAD layer when the drag ends.
        /// </summary>
        [SerializeField] private LayerMask _ignoreRaycastLayer;

        /// <summary>
        /// Set on each encapsulation; when false no surface is searched, no floor indicator is
        /// shown and no drop happens at release.
        /// </summary>
        private bool _dropToFloorAvailable = true;

        private ManipulationHandle.HandleType _currentActiveHandleType;
        private ManipulationHandle.HandleType _previousActiveHandleType;
        /// <summary>
        /// Both pointer positions are points at _pointerDistance along the gaze; their difference
        /// is the hand movement added to the grab point.
        /// </summary>
        private Vector3 _initialPointerPosition;
        private Vector3 _currentPointerPosition;
        private Vector3 _initialGrabPoint;
        private Vector3 _currentGrabPoint;
        /// <summary>
        /// Box root position at the moment of grab, the base that position drags add their offset
        /// to.
        /// </summary>
        private Vector3 _initialStartPoint;

        /// <summary>
        /// World-space copy of the box's local right, up or forward taken at grab time, so the axis
        /// stays fixed while the box moves.
        /// </summary>
        private Vector3 _currentManipulationAxis;
        private Vector3 _oppositeCorner;
        private Vector3 _initialScale;
        private Vector3 _scaleDirection;

        /// <summary>
        /// Gaze distance at grab, kept constant for the whole drag so the pointer moves on a sphere
        /// around the gaze origin.
        /// </summary>
        private float _pointerDistance;

        /// <summary>
        /// Parallel to _currentManipulatablesParents: entry i of that array is the parent item i
        /// had before it was put under the shared root.
        /// </summary>
        private IManipulatable[] _currentManipulatables;
        private Transform[] _currentManipulatablesParents;
        /// <summary>
        /// Created once on first need and reused for every later non-scenery selection; it is never
        /// destroyed here.
        /// </summary>
        private GameObject _manipulatableRoot;

        public IManipulatable[] ActiveObjects { get { return _currentManipulatables; } }

        /// <summary>
        /// The visuals' parent after encapsulation; position, rotation and drops are all applied to
        /// this transform.
        /// </summary>
        protected Transform _manipulationBoxRoot;
        /// <summary>
        /// Surface normal of the last surface hit (or world up for the tagged case);
        /// PerformDropToSurfaceIndicator aligns the box to it.
        /// </summary>
        private Vector3 _dropToFloorUp = Vector3.up;
        private Vector3 _dropToFloorPoint = Vector3.zero;
        /// <summary>
        /// Footprint of the floor indicator; set from the padded box scale after a resize, and from
        /// two box axes while a surface is found.
        /// </summary>
        private Vector3 _floorIndicatorSize = Vector3.zero;
        /// <summary>
        /// Start and end of a 90-degree quick rotation, lerped in TransformTarget.
        /// </summary>
        private Quaternion _startRotation = Quaternion.identity;
        private Quaternion _targetRotation = Quaternion.identity;
        /// <summary>
        /// Lerp rate per second: _rotationTime gains deltaTime times 4, so a quick rotation reaches
        /// its target after about 0.25 seconds.
        /// </summary>
        private float _rotateSpeed = 4;

        /// <summary>
        /// Unpadded size from the last resize, before any tabletop division or minimum clamp;
        /// HasBoundsSizeChanged compares against it and clearing resets it to zero.
        /// </summary>
        private Vector3 _currentBoundingBoxSize = Vector3.zero;
        /// <summary>
        /// Offset from BoxHandle's centre to the bottom point of its collider; the per-frame
        /// surface search starts at BoxHandle.position plus this offset.
        /// </summary>
        private Vector3 _pointOnBoundsOffset = Vector3.zero;

        /// <summary>
        /// Added to each box dimension, divided by the view scale, so the box sits slightly outside
        /// the model.
        /// </summary>
        private const float PADDING = 0.01f;
        /// <summary>
        /// X scale of the base component manager taken at grab time, or 1 without it; surface
        /// tolerances and snap distances are multiplied by it.
        /// </summary>
        private float _viewScale;
        private TransformConstraints _currentConstraints;
        /// <summary>
        /// Scratch transform created in Awake; RotateWithinLimits rotates and clamps it before
        /// copying its rotation to the box root.
        /// </summary>
        private GameObject _constraintObject;

        /// <summary>
        /// The sectioning handle grabbed last; grabbing the same one again keeps the existing
        /// travel limits instead of recomputing them.
        /// </summary>
        private Transform _lastInteractedSectioningHandle;
        private float _sectioningMagnitude;

        /// <summary>
        /// The drop snap distance is 25 percent of the floor indicator's diagonal, clamped to
        /// between these two values.
        /// </summary>
        private const float MaxSnapDistance = 2;
        private const float MinSnapDistance = 0.2f;
        /// <summary>
        /// Lift added along the surface up to the floor indicator and to the lower centre, so the
        /// indicator does not sit exactly on the surface.
        /// </summary>
        private const float smallPositionOffset = 0.001f;
        private const float SnapPercent = 0.25f;
        /// <summary>
        /// The on-surface check at grab starts this far above the box's lowest point and casts
        /// twice this far down.
        /// </summary>
        private const float surfaceCheckTolerance = 0.005f;
        /// <summary>
        /// How far the pointer must rise above the grab point, times the view scale, before a box
        /// resting on a surface is freed to move vertically.
        /// </summary>
        private const float surfaceUnsnapDistance = 0.5f;

        private RaycastHit _hitInfo;
        private Vector3 _lowerCentre;
        private float _dropSnapDistance;
        /// <summary>
        /// True while the last surface search found a surface; only then does releasing a position
        /// drag drop the box.
        /// </summary>
        private bool _dropToFloorPossible;
        /// <summary>
        /// While true, position drags keep the box's height at its start value, so it slides along
        /// the surface.
        /// </summary>
        private bool _isOnSurface;
        private bool _manipStartedInTableTop;
        private List<Collider> _colliders;
        private List<QuadTree> _quadTrees;
        private Collider _boundsCollider;
        private List<Collider> _handleColliders;

        /// <summary>
        /// Quick rotation state: _rotateX marks a horizontal arrow press, and _rotateAmount is kept
        /// from the last press that passed the threshold.
        /// </summary>
        private bool _isRotating;
        private bool _rotateX;
        private float _rotateAmount;
        private float _rotationTime;

        /// <summary>
        /// Set when a single item under a scenery assembly is selected; the box is then parented to
        /// that item and _sceneryRoot holds the assembly.
        /// </summary>
        private bool _isSceneryAssy;
        private GameObject _sceneryRoot;

        /// <summary>
        /// Undetermined only marks that no axis has been chosen yet; the closest-axis helpers
        /// return Up, Right or Forward whenever any dot product is non-zero.
        /// </summary>
        private enum Axis { Undetermined, Up, Right, Forward }
        private Axis _currentAxis;
        /// <summary>
        /// Describes the box axis closest to the surface up during a drag: whether it points along
        /// that up, its world direction, and the direction the indicator's forward follows.
        /// </summary>
        private bool _currentAxisDirectionMatchesOrientation = true;
        private Vector3 _currentAxisDirection = Vector3.zero;
        private Vector3 _currentAxisOrientationDirection = Vector3.zero;

        /// <summary>
        /// Index of the grabbed sectioning handle, sent with the plane's local position to the
        /// network listener.
        /// </summary>
        private int _currentSectioningHandleIndex;
        private bool _setupComplete;

        public bool SetupComplete { get { return _setupComplete; } }

        /// <summary>
        /// Keeps the TrackTransform coroutine looping; cleared when the drag ends, after which the
        /// coroutine sends one final pose.
        /// </summary>
        private bool _isTracking;
        /// <summary>
        /// Seconds between pose updates sent to the listener while tracking.
        /// </summary>
        private const float UPDATE_TIME = 0.5f;
        private ManipulationHandle[] manipulationHandles;
        /// <summary>
        /// The item a client copy's shared root is parented to; its link to the section box updater
        /// is dropped on the next encapsulation or clear.
        /// </summary>
        private ComponentInstance _currentClientParentedComponent;

        #region CAD Editor Functions
        /// <summary>
        /// Built with the undo poses at grab and finished with the redo poses at release; null and
        /// None between drags.
        /// </summary>
        private BaseMoveAction undoAction;
        private NetworkedUndoBehaviour.UndoActionType undoActionType;
        /// <summary>
        /// Temporary pivot used to quick-rotate a scenery item about its bounds centre; destroyed
        /// once the rotation reaches its target.
        /// </summary>
        private Transform _rotationPoint;

        /// <summary>
        /// When on, position drags snap coordinates to multiples of _incrementValue, read from the
        /// menu at grab time.
        /// </summary>
        private bool _incrementMove = false;
        private float _incrementValue = 0;
        private bool _processingEncapsulate = false;
        public bool ProcessingEncapsulate => _processingEncapsulate;

        /// <summary>
        /// A single slot: each request made while an encapsulation runs overwrites the one before,
        /// so only the last queued request runs.
        /// </summary>
        private System.Action _delayedProcessAction = null;

        /// <summary>
        /// The CAD-layer colliders moved to the ignore layer for the current position drag, so they
        /// can be moved back at release.
        /// </summary>
        private List<GameObject> _foundColliders;

        /// <summary>
        /// Layer indices (not masks) derived from the two masks in Awake, as SetObjectsToLayer and
        /// the layer comparison need.
        /// </summary>
        private int _cadModelLayerValue;
        private int _ignoreRaycastLayerValue;

        //Entering design review inside of a collapsed state? We need to know how we entered into design review to be able to exit out properly
        //as well as reset the bounding box pieces
        private bool _encapsulatedCollapsedDesignReview = false;
        /// <summary>
        /// Set while the gaze is on UI, so the first frame after it leaves the UI is also skipped
        /// by Update.
        /// </summary>
        private bool _onUILastFrame = false;

        public bool IsEncapsulatingCollapsedDesignReview => _encapsulatedCollapsedDesignReview;

        /// <summary>
        /// transformData from a presenter is laid out as root position, root euler angles, size,
        /// and optionally the visuals' local position and local euler angles, matching the
        /// five-value array SetHandleSizes sends. A call made while an encapsulation is still
        /// running is stored and started when that run finishes.
        /// </summary>
        public void EncapsulateModel(bool recalculateSize = false, IManipulatable[] manipulatables = null, bool dropToFloorAvailable = true, bool clientRepresentation = false, Vector3[] transformData = null, IConstrainable constrainable = null)
        {
            if (_processingEncapsulate)
            {
                Debug.LogWarning("Delaying Encapsulate");
                _delayedProcessAction = () =>
                {
                    StartCoroutine(MonitorEncapsulateModel(recalculateSize, manipulatables, dropToFloorAvailable, clientRepresentation, transformData, constrainable));
                };

                return;
            }

            StartCoroutine(MonitorEncapsulateModel(recalculateSize, manipulatables, dropToFloorAvailable, clientRepresentation, transformData, constrainable));
        }

        /// <summary>
        /// Order matters: flags are cleared and visuals hidden, sectioning ends, previous items go
        /// back to their parents, updater links move to the new items, a root is chosen, handles
        /// are configured, the box is optionally resized over several frames, and only then are
        /// sectioning and the visuals turned back on.
        /// </summary>
        private IEnumerator MonitorEncapsulateModel(bool recalculateSize = false, IManipulatable[] manipulatables = null, bool dropToFloorAvailable = true, bool clientRepresentation = false, Vector3[] transformData = null, IConstrainable constrainable = null)
        {
            // Clears the queued request (which may be this very run), so only requests made while
            // this run is in progress get queued for after it.
            _delayedProcessAction = null;

            _processingEncapsulate = true;
            _encapsulatedCollapsedDesignReview = false;

            // Without a constrainable the constraints become null, and rotate drags then skip
            // RotateWithinLimits.
            _currentConstraints = constrainable != null ? constrainable.Constraints : null;

            // Hidden while rebuilding; SetHandleSizes and the end of this run set _setupComplete
            // back to true.
            _manipulationBoxVisuals.SetActive(false);
            _sectionBoxUpdater.SetSectioningState(false);
            _setupComplete = false;

            // Stay null unless client data or the chosen case supplies them; ResizeManipulationBox
            // treats null as not provided.
            Vector3? bounds = null;
            Vector3? localPosition = null;
            Vector3? localEulerAngles = null;


            // Active sectioning is ended before anything is reparented, and the remembered handle
            // is cleared so the next sectioning grab recomputes its limits.
            if (this.SectioningManager != null && this.SectioningManager.IsSectioningOn)
            {
                this.SectioningManager.EndSectioning();
                SectionPlane.gameObject.SetActive(false);
                _lastInteractedSectioningHandle = null;
            }

            // Returns the previous selection to its original parents; the parents array is only
            // built in the shared-root branch, so a previous scenery selection is skipped here.
            if (_currentManipulatablesParents != null)
            {
                for (int i = 0; i < _currentManipulatables.Length; i++)
                {
                    _currentManipulatables[i].Transform.SetParent(_currentManipulatablesParents[i]);
                }
                _currentManipulatablesParents = null;
            }

            _dropToFloorAvailable = dropToFloorAvailable;

            // Collected once and reused by every later encapsulation and grab.
            if (_handleColliders == null)
                _handleColliders = new List<Collider>(_manipulationBoxVisuals.GetComponentsInChildren<Collider>());

            // Transforms handed to the sectioning manager: the box root always, plus each item for
            // client copies that are not reparented.
            List<Transform> sectioningRoots = new List<Transform>();

            // The previous selection is unlinked from the section box updater before the field is
            // replaced.
            if (_currentManipulatables != null)
            {
                foreach (IManipulatable manipulatable in _currentManipulatables)
                {
                    ((ComponentInstance)manipulatable).LinkedSectionBoxUpdater = null;
                }
            }

            _currentManipulatables = manipulatables;

            if (manipulatables != null)
            {
                foreach (IManipulatable manipulatable in manipulatables)
                {
                    ((ComponentInstance)manipulatable).LinkedSectionBoxUpdater = _sectionBoxUpdater;
                }

                // A single item inside a scenery assembly uses its own transform as the box root;
                // no shared root is made and no parents are recorded.
                if (manipulatables.Length == 1 && manipulatables[0].Transform.GetComponentInParent<SceneryAssembly>())
                {
                    // With worldPositionStays false the visuals keep their local values, which are
                    // reset to the item's origin further down.
                    _manipulationBoxVisualsTransform.SetParent(manipulatables[0].Transform, false);
                    // Recalculates bounds across the whole scenery assembly before the resize
                    // reads this item's bounds.
                    UpdateManipulatableBounds(manipulatables[0]);
                    manipulatables[0].Transform.GetComponentInParent<ComponentInstance>().AssignInstanceId();
                    _sceneryRoot = manipulatables[0].Transform.GetComponentInParent<SceneryAssembly>().gameObject;
                    _isSceneryAssy = true;

                    // Client copies get their pose from the presenter's array. For scenery, index
                    // 2 is the size, and 3 and 4 are the local position and local angles when all
                    // five values were sent.
                    if (clientRepresentation && transformData != null && transformData.Length >= 3)
                    {
                        // Only the size is taken here; the root position in index 0 does not
                        // apply, because the box hangs off the scenery item itself.
                        bounds = transformData[2];

                        // The local pose is used only when all five values arrived; with three,
                        // ResizeManipulationBox sets the local rotation to identity and leaves the
                        // local position at zero.
                        if (transformData.Length == 5)
                        {
                            localPosition = transformData[3];
                            localEulerAngles = transformData[4];
                        }
                    }
                }
                else
                {
                    // Created once; the section box updater is told about it only at creation,
                    // which holds because the same object is reused afterwards.
                    if (_manipulatableRoot == null)
                    {
                        _manipulatableRoot = new GameObject("ManipulatableRootObject");
                        _sectionBoxUpdater.SetManipulationBoxRoot(_manipulatableRoot.transform);
                    }

                    // Each item's ComponentInstance (searching up from the item) feeds the
                    // collective bounds when several items are selected.
                    List<ComponentInstance> components = new List<ComponentInstance>();

                    foreach (IManipulatable manipulatable in manipulatables)
                    {
                        components.Add(manipulatable.Transform.GetComponentInParent<ComponentInstance>());
                    }

                    // Detached and reset to unit scale first, so the world pose set next is not
                    // distorted by a previous parent's transform.
                    _manipulatableRoot.transform.SetParent(null);
                    _manipulatableRoot.transform.localScale = Vector3.one;

                    // Client copies of a multi-selection take the presenter's root pose and size
                    // instead of computing their own.
                    if (clientRepresentation && transformData != null && transformData.Length >= 3 && manipulatables.Length > 1)
                    {
                        _manipulatableRoot.transform.position = transformData[0];
                        _manipulatableRoot.transform.eulerAngles = transformData[1];
                        bounds = transformData[2];
                    }
                    else if (manipulatables.Length == 1)
                    {
                        bounds = manipulatables[0].Bounds;
                        _manipulatableRoot.transform.position = manipulatables[0].WorldCentre;
                        _manipulatableRoot.transform.rotation = manipulatables[0].Transform.rotation;
                    }
                    else
                    {
                        // Several items: the box is the axis-aligned bounds of all of them, so
                        // both root and visuals get identity rotation.
                        Bounds b = GroupingManager.Instance.CalculateCollectiveBounds(components);
                        bounds = b.size;
                        _manipulatableRoot.transform.position = b.center;
                        _manipulatableRoot.transform.rotation = Quaternion.identity;
                        _manipulationBoxVisualsTransform.rotation = Quaternion.identity;
                    }

                    // Each item's parent is recorded before reparenting so ClearHandlerVariables
                    // and the undo code can restore or use it.
                    _currentManipulatablesParents = new Transform[manipulatables.Length];

                    for (int i = 0; i < manipulatables.Length; i++)
                    {
                        _currentManipulatablesParents[i] = manipulatables[i].Transform.parent;

                        // Only the presenter moves items under the shared root, keeping their
                        // world pose; client copies stay where they are and are added as
                        // sectioning roots.
                        if (!clientRepresentation)
                        {
                            manipulatables[i].Transform.SetParent(_manipulatableRoot.transform, true);
                        }
                        else
                        {
                            sectioningRoots.Add(manipulatables[i].Transform);
                        }
                    }

                    _manipulationBoxVisualsTransform.SetParent(_manipulatableRoot.transform, false);

                    // Client copies parent the root to the first item instead, so the box follows
                    // that item's transform; the previously linked item is unlinked first.
                    if (clientRepresentation)
                    {
                        if(_currentClientParentedComponent != null)
                        {
                            _currentClientParentedComponent.LinkedSectionBoxUpdater = null;
                            _currentClientParentedComponent = null;
                        }

                        _manipulatableRoot.transform.SetParent(manipulatables[0].Transform, true);
                        _currentClientParentedComponent = (ComponentInstance)manipulatables[0];
                        _currentClientParentedComponent.LinkedSectionBoxUpdater = _sectionBoxUpdater;
                    }

                    _manipulationBoxVisualsTransform.localRotation = Quaternion.identity;

                    // The presenter's root goes under the base component manager with its world
                    // pose kept, and from then on moves and scales with it.
                    if (!clientRepresentation &&_manipulatableRoot.transform.parent != BaseComponentManager.Instance.transform)
                    {
                        _manipulatableRoot.transform.SetParent(BaseComponentManager.Instance.transform, true);
                    }

                    // Scenery flags are cleared here because this branch only handles non-scenery
                    // selections.
                    _sceneryRoot = null;
                    _isSceneryAssy = false;
                }
            }
            else
            {
                // With no selection the visuals stay under their current parent, which becomes the
                // box root below.
                _sceneryRoot = null;
                _isSceneryAssy = false;
            }

            // Reset so the visuals sit at the new root's origin with unit scale before any resize.
            _manipulationBoxVisualsTransform.localPosition = Vector3.zero;
            _manipulationBoxVisualsTransform.localScale = Vector3.one;

            // After this, _manipulationBoxRoot is the scenery item, the shared root, or whatever
            // the visuals were under when manipulatables is null.
            _manipulationBoxRoot = _manipulationBoxVisualsTransform.parent;

            sectioningRoots.Add(_manipulationBoxRoot);

            // The handle components are found once; the visuals' children do not change between
            // encapsulations.
            if (manipulationHandles == null)
            {
                manipulationHandles = _manipulationBoxVisualsTransform.GetComponentsInChildren<ManipulationHandle>();
            }

            foreach (var item in manipulationHandles)
            {
                // Client copies get read-only handles; each handle also receives the current
                // constraints, or null.
                item.SetControlLevel(!clientRepresentation);
                item.HandleCurrentConstraints(_currentConstraints);
            }

            if (recalculateSize)
            {
                // Without recalculateSize the previous handle sizes and _currentBoundingBoxSize
                // stay as they were; the yield waits for a resize that spreads over several
                // frames.
                yield return StartCoroutine(ResizeManipulationBox(manipulatables, bounds, _isSceneryAssy, sectioningRoots, localPosition, localEulerAngles));
            }

            _sectionBoxUpdater.SetSectioningState(true);
            _sectionBoxUpdater.UpdateSectioning();
            _manipulationBoxVisuals.SetActive(true);

            if (this.SectioningManager != null)
            {
                // With no active objects only the box root is sectioned; otherwise the list built
                // above is used.
                this.SectioningManager.Initialise(ActiveObjects != null ? sectioningRoots.ToArray() : new Transform[] { _manipulationBoxRoot });
            }

            if (LayoutBehaviour.Instance != null)
            {
                // Remembered at encapsulation time; a later switch into or out of tabletop does
                // not update it here.
                _manipStartedInTableTop = LayoutBehaviour.Instance.IsTableTop;
            }
            else
            {
                _manipStartedInTableTop = false;
            }

            // Aligns the scratch constraint object to the new root pose; _constraintObject comes
            // from Awake, so Awake must have run before the first encapsulation.
            _constraintObject.transform.position = _manipulationBoxRoot.position;
            _constraintObject.transform.eulerAngles = _manipulationBoxRoot.eulerAngles;

            _setupComplete = true;

            // Cleared before the queued request runs, so that request starts immediately instead
            // of being queued again.
            _processingEncapsulate = false;

            // A call queued during this run is started here, once this run has finished with its
            // own state, so the queued work sets its flags without this run clearing them.
            if (_delayedProcessAction != null)
            {
                Debug.LogWarning("Processing Delayed Action");
                _delayedProcessAction();
            }

            Debug.LogWarning("Processed Encapsulate");
        }

        /// <summary>
        /// Caches the gesture and gaze managers, which HandleManipulationBegun, Update and the
        /// quick rotation read without null checks.
        /// </summary>
        protected virtual void Awake()
        {
            _gestureManager = BaseGestureManager.Instance;
            _gazeManager = BaseGazeManager.Instance;

            // Created here, so it exists before any encapsulation writes to it.
            _constraintObject = new GameObject("ManipulationBoxConstraintObject");

            // Converts a mask with one bit set to its layer index, for example a mask value of 256
            // gives log2 256 = 8, layer 8.
            _cadModelLayerValue = (int)Mathf.Log(_cadModelLayer.value, 2);
            _ignoreRaycastLayerValue = (int)Mathf.Log(_ignoreRaycastLayer.value, 2);
        }

        /// <summary>
        /// Ends any drag first, so the undo action records redo poses while the items and their
        /// parents are still known, then clears the selection and hides the visuals. While an
        /// encapsulation runs, the same steps are queued instead, replacing any queued request.
        /// </summary>
        public virtual void DisableManipulationBox(Transform defaultParentTransform = null)
        {
            if (_processingEncapsulate)
            {
                _delayedProcessAction = () =>
                {
                    HandleManipulationEnded();
                    ClearHandlerVariables();

                    if (defaultParentTransform != null)
                    {
                        // With worldPositionStays false the visuals keep their local pose under
                        // the new parent.
                        _manipulationBoxVisualsTransform.SetParent(defaultParentTransform, false);
                    }
                    _manipulationBoxVisuals.SetActive(false);
                };

                return;
            }

            HandleManipulationEnded();
            ClearHandlerVariables();

            if (defaultParentTransform != null)
            {
                _manipulationBoxVisualsTransform.SetParent(defaultParentTransform, false);
            }
            _manipulationBoxVisuals.SetActive(false);
        }

        /// <summary>
        /// Runs when a handle is grabbed: locks the other handles, disables all handle colliders,
        /// records undo start poses, captures the grab point and start pose, and sets up the chosen
        /// handle type. Position and rotate handles also start the network tracking coroutine;
        /// sectioning does not.
        /// </summary>
        public virtual void HandleManipulationBegun(ManipulationHandle.HandleType handleType, ManipulationHandle handle)
        {
            Transform handleTransform = handle.transform;

            foreach (ManipulationHandle item in manipulationHandles)
            {
                // The second argument marks the grabbed handle, so it can be treated differently
                // from the ones locked.
                item.SetInteractionLockedState(true, item == handle);
            }

            if (BaseComponentManager.Instance != null)
            {
                // Only the x component of the manager's scale is read.
                _viewScale = BaseComponentManager.Instance.transform.localScale.x;
            }
            else
            {
                _viewScale = 1f;
            }

            //Get the bounds collider
            if (_boundsCollider == null)
            {
                // Looked up once; FindPointOnBounds casts only against this collider.
                _boundsCollider = BoxHandle.GetComponent<Collider>();
            }

            //Populate the point on bonds offset for rotate and surface checking
            Vector3 pointOnBounds;
            // The offset from box centre to its bottom point is taken while the box is still at
            // its start pose; quick rotations recompute it.
            FindPointOnBounds(out pointOnBounds);
            _pointOnBoundsOffset = pointOnBounds - BoxHandle.position;

            //the manipulation box visuals gameobject can be disabled, so use a list of handles
            if (_handleColliders == null)
            {
                _handleColliders = new List<Collider>(_manipulationBoxVisuals.GetComponentsInChildren<Collider>());
            }

            //disable all the handle colliders
            foreach (Collider item in _handleColliders)
            {
                item.enabled = false;
            }

            if (_currentManipulatables != null)
            {
                foreach (IManipulatable item in _currentManipulatables)
                {
                    item.ManipulationStart(true);
                }

                //Setup the undoManager
                if (handleType != ManipulationHandle.HandleType.Sectioning)
                {
                    UndoRedoModelStruct[] moveActionDetails = new UndoRedoModelStruct[(_currentManipulatables != null ? _currentManipulatables.Length : 1)];

                    for (int i = 0; i < _currentManipulatables.Length; i++)
                    {
                        ComponentInstance instance = _currentManipulatables[i].Transform.GetComponent<ComponentInstance>();
                        int instanceId = instance.InstanceId;

                        // An item that stands in for another records the original component's
                        // instance id, so undo addresses the original.
                        if (instance.AlternativeComponentModel != null)
                        {
                            instanceId = instance.AlternativeComponentModel.OriginalComponentModel.ComponentInstance.InstanceId;
                        }

                        UndoRedoModelStruct moveAction = new UndoRedoModelStruct();
                        moveAction._instanceID = instanceId;
                        moveAction._undoPositions = new Vector3[1];
                        moveAction._undoRotations = new Quaternion[1];
                        moveAction._redoPositions = new Vector3[1];
                        moveAction._redoRotations = new Quaternion[1];

                        // The item is briefly put back under its original parent so its local pose
                        // is read in that parent's space, then returned to the shared root. For
                        // example, an item at world (2,0,0) whose original parent is at (1,0,0)
                        // records local (1,0,0).
                        if (_currentManipulatablesParents != null && _currentManipulatablesParents[i] != null)
                        {
                            Transform originalParent = _currentManipulatables[i].Transform.parent;
                            _currentManipulatables[i].Transform.SetParent(_currentManipulatablesParents[i]);
                            moveAction._undoPositions[0] = instance.transform.localPosition;
                            moveAction._undoRotations[0] = instance.transform.localRotation;
                            _currentManipulatables[i].Transform.SetParent(originalParent);
                        }
                        else
                        {
                            moveAction._undoPositions[0] = instance.transform.localPosition;
                            moveAction._undoRotations[0] = instance.transform.localRotation;
                        }

                        moveActionDetails[i] = moveAction;
                    }

                    // The redo poses are filled in by HandleManipulationEnded.
                    undoAction = new MultiModelMoveAction(moveActionDetails, false);
                    undoActionType = NetworkedUndoBehaviour.UndoActionType.MultiModelMove;
                }

                // The undo manager is switched off for the drag and back on in
                // HandleManipulationEnded.
                UndoManager.Instance.SetState(false);
            }

            //When switching from a sectioning handle to another handle type
            if (_previousActiveHandleType == ManipulationHandle.HandleType.Sectioning && handleType != ManipulationHandle.HandleType.Sectioning)
            {
                SectionPlane.gameObject.SetActive(false);
                _lastInteractedSectioningHandle = null;

                IManipulationActionListener manipulationActionListener = ApplicationManager.Instance.ManipulationActionListener;
                if (manipulationActionListener != null)
                {
                    manipulationActionListener.PositionSectioningPlane(_currentSectioningHandleIndex, SectionPlane.localPosition);
                }
            }

            _currentActiveHandleType = handleType;
            // For example, a gaze origin of (0,1.6,0) looking along +Z at distance 3 gives a grab
            // point of (0,1.6,3); both grab and pointer start there.
            _pointerDistance = _gazeManager.Distance;
            _initialGrabPoint = _gazeManager.Origin + (_gazeManager.GazeDirection * _pointerDistance);
            _currentGrabPoint = _initialGrabPoint;
            _initialPointerPosition = _gazeManager.Origin + (_gazeManager.GazeDirection * _pointerDistance);
            _initialStartPoint = _manipulationBoxRoot.position;

            _incrementValue = 0;
            // The increment is read once per grab, so a change in the menu applies from the next
            // grab.
            _incrementMove = LayoutBehaviour.Instance != null && LayoutBehaviour.Instance.IncrementMove;

            if (_incrementMove)
            {
                _incrementValue = MenuRowLayoutManipulate.Instance.IncrementalMoveValue;
            }

            bool doTrack = true;
            // Undetermined makes the first surface found during a position drag set the indicator
            // footprint.
            _currentAxis = Axis.Undetermined;

            switch (handleType)
            {
                // The axis is fixed in world space at grab; rotate handles turn around it and
                // position handles slide along it.
                case ManipulationHandle.HandleType.RotateX:
                case ManipulationHandle.HandleType.OrthPositionX:
                    _currentManipulationAxis = _manipulationBoxVisualsTransform.right;
                    break;
                case ManipulationHandle.HandleType.RotateY:
                case ManipulationHandle.HandleType.OrthPositionY:
                    _currentManipulationAxis = _manipulationBoxVisualsTransform.up;
                    break;
                case ManipulationHandle.HandleType.RotateZ:
                case ManipulationHandle.HandleType.OrthPositionZ:
                    _currentManipulationAxis = _manipulationBoxVisualsTransform.forward;
                    break;
                case ManipulationHandle.HandleType.Position:
                    // The scroll wheel is muted for position drags so it cannot change the pointer
                    // distance; it is unmuted at release.
                    _gestureManager.MuteScrollWheelMovement = true;

                    _foundColliders = new List<GameObject>();

                    // Searches the whole box root subtree, which for a shared root includes every
                    // selected item.
                    foreach (Collider c in new List<Collider>(_manipulationBoxVisualsTransform.parent.GetComponentsInChildren<Collider>()))
                    {
                        GameObject childGO = c.gameObject;
                        if (childGO.layer == _cadModelLayerValue)
                        {
                            _foundColliders.Add(childGO);
                        }
                    }

                    UnityHelpers.SetObjectsToLayer(_foundColliders, _ignoreRaycastLayerValue);

                    // In transition mode the quad tree pieces under the box root are reset and
                    // their colliders disabled; they are enabled again at release.
                    if (ApplicationManager.Instance.IsTransitionMode)
                    {
                        foreach (QuadTreeItem item in new List<QuadTreeItem>(_manipulationBoxVisualsTransform.parent.GetComponentsInChildren<QuadTreeItem>()))
                        {
                            item.ForceReset();
                        }

                        foreach (QuadTreeBoxContainer item in new List<QuadTreeBoxContainer>(_manipulationBoxVisualsTransform.parent.GetComponentsInChildren<QuadTreeBoxContainer>()))
                        {
                            item.ForceReset();
                        }

                        _quadTrees = new List<QuadTree>(_manipulationBoxVisualsTransform.parent.GetComponentsInChildren<QuadTree>());

                        foreach (QuadTree item in _quadTrees)
                        {
                            item.ForceReset();
                        }

                        SetQuadTreeEnabledState(_quadTrees, false);
                    }

                    if (_dropToFloorAvailable)
                    {
                        // The footprint is divided by ten in tabletop, undoing the factor of ten
                        // ResizeManipulationBox applies to it.
                        float checkTolerance = surfaceCheckTolerance * _viewScale;
                        float floorIndicatorSize = _floorIndicatorSize.magnitude;
                        Vector3 floorSize = _floorIndicatorSize;

                        if (LayoutBehaviour.Instance != null && LayoutBehaviour.Instance.IsTableTop)
                        {
                            floorSize /= 10;
                            floorIndicatorSize /= 10;
                        }

                        FloorIndicator.transform.localScale = floorSize;
                        // For example, a footprint of (2,1,3) has magnitude about 3.74; 25 percent
                        // gives 0.935, which lies inside the 0.2 to 2 clamp.
                        _dropSnapDistance = Mathf.Clamp(floorIndicatorSize * SnapPercent, MinSnapDistance, MaxSnapDistance);

                        // With view scale 1 the ray starts 0.005 above the lowest face centre and
                        // reaches 0.01 down, so a surface within about 0.005 below the box counts
                        // as resting on it.
                        Vector3 origin = GetLowerCentre();
                        origin.y += checkTolerance;

                        if (Physics.Raycast(origin, Vector3.down, out _hitInfo, checkTolerance * 2, LayerMask.value))
                        {
                            _isOnSurface = true;
                        }
                        else
                        {
                            _isOnSurface = false;
                        }
                    }
                    else
                    {
                        _isOnSurface = false;
                    }

                    // The arrow pad drives quick rotations only during position drags; the handler
                    // is removed at release.
                    _gestureManager.ArrowPadPressedDown += TouchDownHandler;
                    break;
                case ManipulationHandle.HandleType.Sectioning:
                    // Sectioning moves no models, so no pose tracking is started.
                    doTrack = false;

                    // New limits are computed only when a different handle is grabbed. For
                    // example, with the box centre at the origin and the handle at (0.5,0,0), max
                    // is (0.5,0,0), min is (-0.5,0,0) and the allowed distance from the centre is
                    // 0.5.
                    if (_lastInteractedSectioningHandle != handleTransform)
                    {
                        _lastInteractedSectioningHandle = handleTransform;

                        _currentSectioningHandleIndex = handleTransform.GetComponent<ManipulationHandle>().GetHandleIndex();
                        SectionPlane = SectionPlanes[_currentSectioningHandleIndex];

                        _maxSectioningPosition = handleTransform.position;
                        Vector3 vectorTo = _maxSectioningPosition - _manipulationBoxVisualsTransform.position;
                        _sectioningMagnitude = Vector3.Magnitude(vectorTo);

                        _minSectioningPosition = _manipulationBoxVisualsTransform.position - vectorTo;
                    }

                    SectioningBox.SetActive(true);

                    break;
            }

            // Starts tracking only when it is not already running, so one coroutine serves
            // consecutive grabs.
            if (!_isTracking & doTrack)
            {
                _isTracking = doTrack;
                StartCoroutine(TrackTransform());
            }
        }

        /// <summary>
        /// Commits the undo action when one was prepared, finishes the handle type's work, ends
        /// manipulation on the items and unlocks the handles. Setting the handle type to None stops
        /// Update from driving TransformTarget.
        /// </summary>
        public void HandleManipulationEnded()
        {
            // Because undoActionType is set back to None after the action is added, a second call
            // without a new grab adds nothing.
            if (_currentActiveHandleType != ManipulationHandle.HandleType.Sectioning && undoActionType != NetworkedUndoBehaviour.UndoActionType.None)
            {
                if (undoActionType == NetworkedUndoBehaviour.UndoActionType.MultiModelMove)
                {
                    UndoRedoModelStruct[] moveActionDetails = new UndoRedoModelStruct[(_currentManipulatables != null ? _currentManipulatables.Length : 1)];

                    for (int i = 0; i < _currentManipulatables.Length; i++)
                    {
                        ComponentInstance instance = _currentManipulatables[i].Transform.GetComponent<ComponentInstance>();
                        int instanceId = instance.InstanceId;

                        if (instance.AlternativeComponentModel != null)
                        {
                            instanceId = instance.AlternativeComponentModel.OriginalComponentModel.ComponentInstance.InstanceId;
                        }

                        UndoRedoModelStruct moveAction = new UndoRedoModelStruct();
                        moveAction._instanceID = instanceId;
                        moveAction._undoPositions = new Vector3[1];
                        moveAction._undoRotations = new Quaternion[1];
                        moveAction._redoPositions = new Vector3[1];
                        moveAction._redoRotations = new Quaternion[1];

                        // The same temporary reparenting as at grab, so undo and redo poses are in
                        // the same parent space.
                        if (_currentManipulatablesParents != null && _currentManipulatablesParents[i] != null)
                        {
                            Transform originalParent = _currentManipulatables[i].Transform.parent;
                            _currentManipulatables[i].Transform.SetParent(_currentManipulatablesParents[i]);
                            moveAction._redoPositions[0] = instance.transform.localPosition;
                            moveAction._redoRotations[0] = instance.transform.localRotation;
                            _currentManipulatables[i].Transform.SetParent(originalParent);
                        }
                        else
                        {
                            moveAction._redoPositions[0] = instance.transform.localPosition;
                            moveAction._redoRotations[0] = instance.transform.localRotation;
                        }

                        moveActionDetails[i] = moveAction;
                    }

                    (undoAction as MultiModelMoveAction).SetRedoPosition(moveActionDetails);
                }

                // Added to the local undo stack first, then sent to the network listener when one
                // exists.
                UndoManager.Instance.Add(undoAction);

                if (ApplicationManager.Instance.UndoActionListener != null)
                {
                    undoAction.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);
                }

                undoAction = null;
                undoActionType = NetworkedUndoBehaviour.UndoActionType.None;
            }

            switch (_currentActiveHandleType)
            {
                case ManipulationHandle.HandleType.Position:
                    _gestureManager.ArrowPadPressedDown -= TouchDownHandler;

                    // A quick rotation still in progress is finished at once, so the drop below
                    // works from the final orientation.
                    if (_isRotating)
                    {
                        _manipulationBoxRoot.rotation = _targetRotation;
                        _isRotating = false;
                        _rotationTime = 0;
                    }

                    // Drops only when the last surface search succeeded and dropping is allowed
                    // for this selection.
                    if (_dropToFloorPossible && _dropToFloorAvailable)
                    {
                        PerformDropToSurfaceIndicator();
                    }

                    // The colliders collected at grab go back to the CAD layer.
                    UnityHelpers.SetObjectsToLayer(_foundColliders, _cadModelLayerValue);

                    if (ApplicationManager.Instance.IsTransitionMode)
                    {
                        SetQuadTreeEnabledState(_quadTrees, true);
                    }

                    _gestureManager.MuteScrollWheelMovement = false;

                    // For a scenery item, navigation meshes are updated with the item's new pose
                    // after each move or rotation.
                    if (_isSceneryAssy && NavigationManager.Instance != null)
                    {
                        NavigationManager.Instance.ModifyMeshes(_sceneryRoot.transform, _currentManipulatables[0].Transform);
                    }
                    break;
                case ManipulationHandle.HandleType.FreeRotate:
                case ManipulationHandle.HandleType.RotateX:
                case ManipulationHandle.HandleType.RotateY:
                case ManipulationHandle.HandleType.RotateZ:
                case ManipulationHandle.HandleType.OrthPositionX:
                case ManipulationHandle.HandleType.OrthPositionY:
                case ManipulationHandle.HandleType.OrthPositionZ:
                    if (_isSceneryAssy && NavigationManager.Instance != null)
                    {
                        NavigationManager.Instance.ModifyMeshes(_sceneryRoot.transform, _currentManipulatables[0].Transform);
                    }
                    break;
                case ManipulationHandle.HandleType.Sectioning:
                    // The sectioning box is hidden and the plane's final local position is sent,
                    // so other clients place the same plane.
                    SectioningBox.SetActive(false);

                    IManipulationActionListener manipulationActionListener = ApplicationManager.Instance.ManipulationActionListener;
                    if (manipulationActionListener != null)
                    {
                        manipulationActionListener.PositionSectioningPlane(_currentSectioningHandleIndex, SectionPlane.localPosition);
                    }
                    break;
            }

            // Remembered so the next grab can tell it is switching away from sectioning.
            _previousActiveHandleType = _currentActiveHandleType;
            _currentActiveHandleType = ManipulationHandle.HandleType.None;

            if (_currentManipulatables != null)
            {
                foreach (IManipulatable item in _currentManipulatables)
                {
                    item.ManipulationEnd();
                }
            }

            if (_handleColliders != null)
            {
                foreach (Collider item in _handleColliders)
                {
                    item.enabled = true;
                }
            }

            if (UndoManager.Instance != null)
                UndoManager.Instance.SetState(true);

            // Ends the tracking loop, which then sends one final pose.
            _isTracking = false;

            Minimap.MinimapManager.Instance.UpdateMapRender();

            _sectionBoxUpdater.UpdateSectioning();

            // Checked for null because this method can run before any encapsulation has cached the
            // handles.
            if (manipulationHandles != null)
            {
                foreach (var item in manipulationHandles)
                {
                    item.SetInteractionLockedState(false, false);
                }
            }
        }

        /// <summary>
        /// Drops the selection: ends sectioning and puts the active plane back on its last handle,
        /// returns items to their original parents, unlinks them from the section box updater, and
        /// clears the stored size and design review snapshot.
        /// </summary>
        public void ClearHandlerVariables()
        {
            if (_currentClientParentedComponent != null)
            {
                _currentClientParentedComponent.LinkedSectionBoxUpdater = null;
                _currentClientParentedComponent = null;
            }

            if (this.SectioningManager != null && this.SectioningManager.IsSectioningOn)
            {
                this.SectioningManager.EndSectioning();
                SectionPlane.gameObject.SetActive(false);

                if (_lastInteractedSectioningHandle != null)
                {
                    // The plane is returned to the last handle's pose so the next sectioning
                    // starts from the box face.
                    SectionPlane.position = _lastInteractedSectioningHandle.position;
                    SectionPlane.forward = _lastInteractedSectioningHandle.forward;
                    _lastInteractedSectioningHandle = null;
                }
            }

            // Only a shared-root selection has recorded parents, so only then is the root detached
            // from the scene; a scenery item used as root is left in place.
            if (_currentManipulatablesParents != null)
            {
                for (int i = 0; i < _currentManipulatables.Length; i++)
                {
                    _currentManipulatables[i].Transform.SetParent(_currentManipulatablesParents[i]);
                }
                _currentManipulatablesParents = null;

                if (_manipulationBoxRoot != null)
                {
                    _manipulationBoxRoot.SetParent(null);
                }
            }

            if (_manipulationBoxRoot != null)
            {
                // Only the reference is dropped; the shared root object is kept for reuse.
                _manipulationBoxRoot = null;
            }

            if (_currentManipulatables != null)
            {
                foreach (IManipulatable manipulatable in _currentManipulatables)
                {
                    ((ComponentInstance)manipulatable).LinkedSectionBoxUpdater = null;
                }
            }

            _currentManipulatables = null;

            _currentBoundingBoxSize = Vector3.zero;

            // Cleared so HasRootManipulationBoxChanged compares against an empty snapshot until
            // the next collapsed-root resize records a new one.
            _currentDesignReviewDisassembledComponents.Clear();
        }

        #region Constraints
        /// <summary>
        /// Stores the new constraints and passes them to every handle, caching the handles first if
        /// no encapsulation has done so.
        /// </summary>
        public void OnConstraintChange(TransformConstraints newConstraints)
        {
            _currentConstraints = newConstraints;

            if (manipulationHandles == null)
            {
                manipulationHandles = _manipulationBoxVisualsTransform.GetComponentsInChildren<ManipulationHandle>();
            }

            foreach (ManipulationHandle handle in manipulationHandles)
            {
                handle.HandleCurrentConstraints(newConstraints);
            }
        }
        #endregion

        /// <summary>
        /// Compares references, so only the exact instances in the current selection match; with no
        /// selection the result is false.
        /// </summary>
        public bool DetermineActiveObject(IManipulatable manipulatableToCheck)
        {
            bool result = false;

            if (_currentManipulatables != null)
            {
                foreach (IManipulatable manipulatable in _currentManipulatables)
                {
                    if (manipulatable == manipulatableToCheck)
                    {
                        result = true;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// A negative index hides every section plane; otherwise the plane for that index is turned
        /// to match its handle and placed at the given local position, the form
        /// PositionSectioningPlane sends. Planes 0 and 1 use the inverse of the handle rotation,
        /// planes 2 to 5 the handle rotation itself.
        /// </summary>
        public void NetworkedSectioningPlaneMovement(int index, Vector3 position)
        {
            if (index >= 0)
            {
                Transform handleTransform = SectioningHandles[index];
                SectionPlane = SectionPlanes[index];
                SectionPlane.rotation = index > 1 ? handleTransform.rotation : Quaternion.Inverse(handleTransform.rotation);
                SectionPlane.localPosition = position;
                SectionPlane.gameObject.SetActive(true);
                _sectionBoxUpdater.UpdateSectioning();
            }
            else
            {
                foreach (Transform plane in SectionPlanes)
                {
                    plane.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Only works for items under a scenery assembly, because UpdateManipulatableBounds looks
        /// up that parent. The size source follows the same instance-id rule as
        /// ResizeManipulationBox, so the comparison uses the same value that was stored; Unity's
        /// Vector3 inequality ignores very small differences.
        /// </summary>
        public bool HasBoundsSizeChanged(IManipulatable manipulatableToCheck)
        {
            bool result = false;

            UpdateManipulatableBounds(manipulatableToCheck);

            //These values are not updating correctly when a component is exploded (Which can only happen on collapsed root)
            // as such at this stage just use the hack to use the original bounds because the Bounds value has not updated despite partition changing
            Vector3 newBounds = Vector3.zero;

            if (((ComponentInstance)manipulatableToCheck).InstanceId == 0)
            {
                if (BaseComponentManager.Instance.HasRootModelDisassemblyOccurred())
                {
                    newBounds = manipulatableToCheck.Bounds;
                }
                else
                {
                    newBounds = manipulatableToCheck.OriginalBounds;
                }
            }
            else
            {
                newBounds = manipulatableToCheck.Bounds;
            }

            if (_currentBoundingBoxSize != newBounds)
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Reports a change when the number of disassembled instances differs or when any recorded
        /// instance with a non-zero id has a different local pose. Entries are compared by index,
        /// so this relies on GetBaseDisassembledSceneryInstances returning them in the same order
        /// each time.
        /// </summary>
        public bool HasRootManipulationBoxChanged()
        {
            //Check the current set of disassembled components
            List<ComponentInstance> newDisassembledComponents = BaseComponentManager.Instance.GetBaseDisassembledSceneryInstances();

            if (_currentDesignReviewDisassembledComponents.Count != newDisassembledComponents.Count)
            {
                return true;
            }

            //Compare the objects in the current list with the new list
            for (int i = 0; i < _currentDesignReviewDisassembledComponents.Count; i++)
            {
                if (_currentDesignReviewDisassembledComponents[i].InstanceID != 0)
                {
                    Vector3 currentPosition = _currentDesignReviewDisassembledComponents[i].LocalPosition;
                    Quaternion currentRotation = _currentDesignReviewDisassembledComponents[i].LocalRotation;

                    Vector3 newPosition = newDisassembledComponents[i].transform.localPosition;
                    Quaternion newRotation = newDisassembledComponents[i].transform.localRotation;

                    if (currentPosition != newPosition || currentRotation != newRotation)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        #endregion

        #region Update Helper Methods
        /// <summary>
        /// Rotate objects within the limits of the constraint handler
        /// </summary>
        private void RotateWithinLimits(Vector3 prevPos, Quaternion prevRot, float angle, Vector3 axis)
        {
            //Reset the constraint object to the previous rotation
            Transform constraintTransform = _constraintObject.transform;
            // With a centre pivot the box turns around the visuals' centre; otherwise it turns
            // around the constraint object's own position, which leaves that position unchanged.
            Transform centrePivotTransform = _currentConstraints.PivotType == TransformConstraintHandler.PivotType.Centre ? _manipulationBoxVisualsTransform : constraintTransform;

            constraintTransform.position = prevPos;
            constraintTransform.rotation = prevRot;

            //Rotate the constraint object around the point
            constraintTransform.RotateAround(centrePivotTransform.position, axis, angle);
            // The clamp applies only to rotation, and only that rotation is copied to the box
            // root; the constraint object's position is never written back.
            _constraintObject.transform.rotation = TransformConstraintHandler.ClampRotation(_constraintObject.transform.rotation, _currentConstraints);

            _manipulationBoxRoot.transform.rotation = _constraintObject.transform.rotation;
        }

        /// <summary>
        /// Moves the grab point by the pointer's movement since grab and applies it according to
        /// the active handle type; rotations are applied as steps from the previous grab point,
        /// while position drags use the total offset from the start.
        /// </summary>
        private void TransformTarget()
        {
            Vector3 previousGrabPoint = _currentGrabPoint;
            _currentGrabPoint = _initialGrabPoint + _currentPointerPosition - _initialPointerPosition;
            switch (_currentActiveHandleType)
            {
                case ManipulationHandle.HandleType.FreeRotate:
                    // The rotation that carries the previous grab direction to the current one,
                    // seen from the box centre, is applied each frame, so small steps add up to
                    // follow the pointer.
                    Vector3 localStartGrabPoint = previousGrabPoint - _manipulationBoxVisualsTransform.position;
                    Vector3 localEndGrabPoint = _currentGrabPoint - _manipulationBoxVisualsTransform.position;

                    Quaternion freerotateToRotation = Quaternion.FromToRotation(localStartGrabPoint, localEndGrabPoint);
                    Vector3 axis;
                    float angle;

                    freerotateToRotation.ToAngleAxis(out angle, out axis);
                    _manipulationBoxRoot.RotateAround(_manipulationBoxVisualsTransform.position, axis, angle);
                    break;
                case ManipulationHandle.HandleType.RotateX:
                case ManipulationHandle.HandleType.RotateY:
                case ManipulationHandle.HandleType.RotateZ:
                    Vector3 prevPos = _manipulationBoxRoot.transform.position;
                    Quaternion prevRot = _manipulationBoxRoot.transform.rotation;

                    // Both grab directions are projected onto the plane around the axis, so only
                    // movement around it counts. For example, with the axis up, a previous
                    // direction of (1,0.5,0) and a current one of (0,0.2,1) become (1,0,0) and
                    // (0,0,1), a 90-degree turn about the negative up axis.
                    Vector3 orIniPoint = Vector3.ProjectOnPlane(previousGrabPoint - _manipulationBoxVisualsTransform.position, _currentManipulationAxis).normalized;
                    Vector3 orCurPoint = Vector3.ProjectOnPlane(_currentGrabPoint - _manipulationBoxVisualsTransform.position, _currentManipulationAxis).normalized;

                    Quaternion rotateToRotation = Quaternion.FromToRotation(orIniPoint, orCurPoint);
                    Vector3 rotateAxis;
                    float rotateAngle;

                    rotateToRotation.ToAngleAxis(out rotateAngle, out rotateAxis);

                    // Under a rotation constraint the step goes through RotateWithinLimits, which
                    // clamps the result.
                    if (_currentConstraints != null && _currentConstraints.HasRConstraint)
                    {
                        RotateWithinLimits(prevPos, prevRot, rotateAngle, rotateAxis);
                    }
                    else
                    {
                        _manipulationBoxRoot.RotateAround(_manipulationBoxVisualsTransform.position, rotateAxis, rotateAngle);
                    }
                    break;
                case ManipulationHandle.HandleType.Position:
                    if (_isRotating)
                    {
                        if (_isSceneryAssy)
                        {
                            // The root is briefly parented to a pivot at the bounds centre and the
                            // pivot is turned. The pivot keeps last frame's rotation while the
                            // root is detached, so each frame adds only the step from the previous
                            // lerp value to the new one.
                            bool reachedRotTarget = false;

                            if (_rotationPoint == null)
                            {
                                _rotationPoint = new GameObject("RotationPoint").transform;
                                // Starts with BoxHandle's rotation, the same rotation
                                // TouchDownHandler used as the start for scenery items.
                                _rotationPoint.rotation = BoxHandle.rotation;
                            }

                            _rotationPoint.position = BoundsBox.position;


                            Transform boundsParent = _manipulationBoxRoot.parent;

                            _manipulationBoxRoot.parent = _rotationPoint;

                            _rotationTime += Time.deltaTime * _rotateSpeed;
                            _rotationPoint.rotation = Quaternion.Lerp(_startRotation, _targetRotation, _rotationTime);

                            if (_rotationTime >= 1)
                            {
                                _rotationPoint.rotation = _targetRotation;
                                _isRotating = false;
                                _rotationTime = 0;
                                reachedRotTarget = true;
                            }

                            _manipulationBoxRoot.parent = boundsParent;

                            if (reachedRotTarget)
                            {
                                // Destroyed at the end, so the next quick rotation makes a new
                                // pivot with the current BoxHandle rotation.
                                Destroy(_rotationPoint.gameObject);
                            }
                        }
                        else
                        {
                            // Undetermined forces the floor indicator footprint to be recalculated
                            // once the box has turned.
                            _currentAxis = Axis.Undetermined;
                            _rotationTime += Time.deltaTime * _rotateSpeed;
                            _manipulationBoxRoot.rotation = Quaternion.Lerp(_startRotation, _targetRotation, _rotationTime);

                            if (_rotationTime >= 1)
                            {
                                _manipulationBoxRoot.rotation = _targetRotation;
                                _isRotating = false;
                                _rotationTime = 0;
                            }
                        }

                        //Find the point on the bounds again after updating Bounds Box
                        Vector3 pointOnBounds;
                        // The box's bottom point moves as it turns, so the offset used by the
                        // surface search is found again.
                        FindPointOnBounds(out pointOnBounds);
                        _pointOnBoundsOffset = pointOnBounds - BoxHandle.position;
                    }

                    if (_isOnSurface)
                    {
                        //Leave the surface once the pointer has been lifted far enough above the grab point
                        if ((_currentGrabPoint.y - _initialGrabPoint.y) > surfaceUnsnapDistance * _viewScale)
                        {
                            _isOnSurface = false;
                        }
                    }

                    if (_isSceneryAssy)
                    {
                        // For scenery the start point follows the box, and the grab point is reset
                        // after moving, so each frame applies only that frame's pointer movement.
                        _initialStartPoint = _manipulationBoxRoot.position;
                    }

                    Vector3 offset = _currentGrabPoint - _initialGrabPoint;
                    Vector3 target = _initialStartPoint + offset;

                    if (_isOnSurface)
                    {
                        // On a surface the box keeps its start height and only slides in X and Z.
                        target.y = _initialStartPoint.y;
                        _manipulationBoxRoot.position = target;

                        if (_incrementMove)
                        {
                            Vector3 pos = _manipulationBoxRoot.position;
                            // For example, with an increment of 0.25 an x of 1.37 gives 1.37/0.25
                            // = 5.48, rounded to 5, so x becomes 1.25.
                            pos.x = Mathf.RoundToInt(pos.x / _incrementValue) * _incrementValue;
                            pos.z = Mathf.RoundToInt(pos.z / _incrementValue) * _incrementValue;

                            _manipulationBoxRoot.position = pos;
                        }
                    }
                    else
                    {
                        _manipulationBoxRoot.position = target;

                        // Off a surface all three coordinates are snapped, except for scenery
                        // items, whose grab resets every frame.
                        if (_incrementMove && !_isSceneryAssy)
                        {
                            Vector3 pos = _manipulationBoxRoot.position;
                            pos.x = Mathf.RoundToInt(pos.x / _incrementValue) * _incrementValue;
                            pos.y = Mathf.RoundToInt(pos.y / _incrementValue) * _incrementValue;
                            pos.z = Mathf.RoundToInt(pos.z / _incrementValue) * _incrementValue;

                            _manipulationBoxRoot.position = pos;
                        }

                        if (_dropToFloorAvailable)
                        {
                            RaycastHit? surfaceHit;

                            // Searches down from the box's bottom point; a hit sets the drop
                            // point, the indicator pose and which box axis faces the surface.
                            if (FindSurfaceBeneathDropCheckOrigin(BoxHandle.position + _pointOnBoundsOffset, out surfaceHit))
                            {
                                _hitInfo = surfaceHit.Value;

                                _dropToFloorPossible = true;
                                _dropToFloorPoint = _hitInfo.point;

                                FloorIndicator.transform.position = _hitInfo.point;

                                // Hits on objects with this tag use world up as the surface normal
                                // instead of the hit normal.
                                if (_hitInfo.transform.CompareTag("Caldedor"))
                                {
                                    _dropToFloorUp = Vector3.up;
                                }
                                else
                                {
                                    _dropToFloorUp = _hitInfo.normal;
                                }

                                FloorIndicator.transform.up = _dropToFloorUp;
                                // Lifts the indicator slightly along the surface up so it shows
                                // above the surface.
                                FloorIndicator.transform.position += (_dropToFloorUp * smallPositionOffset);

                                Axis localAxis;

                                // Finds the BoxHandle axis most aligned with the surface up, and
                                // whether it points the same way; the footprint is rebuilt only
                                // when that axis changes.
                                DetermineClosestAxis(BoxHandle, _dropToFloorUp, out localAxis, out _currentAxisDirectionMatchesOrientation);

                                if (_currentAxis != localAxis)
                                {
                                    // Uses BoxHandle's world scale when a layout exists, otherwise
                                    // its local scale.
                                    Vector3 boundingBoxLocalScale = LayoutBehaviour.Instance != null ? BoxHandle.lossyScale : BoxHandle.localScale;

                                    switch (localAxis)
                                    {
                                        case Axis.Forward:
                                            _currentAxisOrientationDirection = BoxHandle.forward;
                                            _currentAxisDirection = BoxHandle.up;
                                            // The footprint comes from the two axes that lie on
                                            // the surface; for example, with Up closest the
                                            // footprint is the box's X by Z size.
                                            _floorIndicatorSize = new Vector3(boundingBoxLocalScale.x, 1f, boundingBoxLocalScale.y);
                                            break;
                                        case Axis.Up:
                                        default:
                                            _currentAxisOrientationDirection = BoxHandle.up;
                                            _currentAxisDirection = BoxHandle.forward;
                                            _floorIndicatorSize = new Vector3(boundingBoxLocalScale.x, 1f, boundingBoxLocalScale.z);
                                            break;
                                        case Axis.Right:
                                            _currentAxisOrientationDirection = BoxHandle.right;
                                            _currentAxisDirection = BoxHandle.forward;
                                            _floorIndicatorSize = new Vector3(boundingBoxLocalScale.y, 1f, boundingBoxLocalScale.z);
                                            break;
                                    }

                                    _currentAxis = localAxis;
                                }

                                FloorIndicator.transform.localScale = _floorIndicatorSize;

                                // A point 100 units along the chosen box direction is flattened
                                // into the indicator's plane, so the indicator faces that way
                                // while its up stays on the surface normal.
                                Vector3 worldForward = _manipulationBoxRoot.position + (_currentAxisDirection * 100);
                                Vector3 floorLocalForward = FloorIndicator.transform.InverseTransformPoint(worldForward);
                                floorLocalForward = new Vector3(floorLocalForward.x, 0, floorLocalForward.z);
                                Vector3 floorWorldForward = FloorIndicator.transform.TransformPoint(floorLocalForward);

                                FloorIndicator.transform.LookAt(floorWorldForward, _dropToFloorUp);
                                FloorIndicator.SetActive(true);
                            }
                            else
                            {
                                _dropToFloorPossible = false;
                                FloorIndicator.SetActive(false);
                            }
                        }

                    }

                    if (_isSceneryAssy)
                    {
                        _initialGrabPoint = _currentGrabPoint;
                        _initialPointerPosition = _currentPointerPosition;
                    }
                    break;
                case ManipulationHandle.HandleType.OrthPositionX:
                case ManipulationHandle.HandleType.OrthPositionY:
                case ManipulationHandle.HandleType.OrthPositionZ:
                    // The grab point is projected onto the axis line through the initial grab, and
                    // the box keeps its original offset from the grab point. For example, with the
                    // axis along X, initial grab (1,0,0), start (0,0,0) and current grab (3,2,0),
                    // the point on the axis is (3,0,0) and the box moves to (2,0,0).
                    Vector3 pointOnAxis = GetPointOnAxis(_initialGrabPoint, _currentManipulationAxis, _currentGrabPoint);

                    Vector3 targetPosition = pointOnAxis - (_initialGrabPoint - _initialStartPoint);
                    if (_incrementMove)
                    {
                        // The distance moved is rounded to whole increments and signed by its
                        // direction along the axis. For example, 1.3 with an increment of 0.5
                        // gives 2.6, rounded to 3, so the box moves 1.5 along the axis.
                        float distance = Mathf.RoundToInt(Vector3.Distance(targetPosition, _initialStartPoint) / _incrementValue) * _incrementValue;

                        if (Vector3.Dot(targetPosition - _initialStartPoint, _currentManipulationAxis) < 0f)
                        {
                            distance *= -1;
                        }

                        targetPosition = _initialStartPoint + (distance * _currentManipulationAxis);
                    }

                    _manipulationBoxRoot.position = targetPosition;

                    // Moving along Y lifts the box off the surface, so later position drags may
                    // change its height again.
                    if (_isOnSurface && _currentActiveHandleType == ManipulationHandle.HandleType.OrthPositionY)
                    {
                        _isOnSurface = false;
                    }
                    break;
                case ManipulationHandle.HandleType.Sectioning:
                    Vector3 localPoint1 = previousGrabPoint - _manipulationBoxVisualsTransform.position;
                    Vector3 localPoint2 = _currentGrabPoint - _manipulationBoxVisualsTransform.position;

                    // Only pointer movement along the plane's right vector, which faces across the
                    // box from the cut face, moves the plane.
                    float movementAlongNormal = Vector3.Dot(SectionPlane.right, localPoint2 - localPoint1);

                    SectionPlane.position += (SectionPlane.right * movementAlongNormal);

                    // Beyond the allowed distance from the centre the plane snaps to whichever end
                    // lies on its side. For example, with a distance of 0.5 and the max at +0.5, a
                    // plane pushed to +0.6 goes to +0.5 and one pushed to -0.6 goes to -0.5.
                    if (Vector3.Magnitude(SectionPlane.position - _manipulationBoxVisualsTransform.position) > _sectioningMagnitude)
                    {
                        if (Vector3.Dot(SectionPlane.position - _manipulationBoxVisualsTransform.position, _maxSectioningPosition - _manipulationBoxVisualsTransform.position) > 0)
                        {
                            SectionPlane.position = _maxSectioningPosition;
                        }
                        else
                        {
                            SectionPlane.position = _minSectioningPosition;
                        }
                    }
                    break;
            }

            // Runs after every handle type, so the section box follows every move and rotation.
            _sectionBoxUpdater.UpdateSectioning();
        }
        #endregion

        /// <summary>
        /// Projects a point onto the line through origin along axis; axis must have unit length.
        /// For example, origin (1,0,0), axis (1,0,0) and point (3,2,0) give (3,0,0).
        /// </summary>
        private Vector3 GetPointOnAxis(Vector3 origin, Vector3 axis, Vector3 point)
        {
            float dist = Vector3.Dot(point - origin, axis);
            return origin + (axis * dist);
        }

        /// <summary>
        /// Works out the box size, stores it, turns it into handle sizes and places the handles; it
        /// yields frames along the way, so callers wait on it as a coroutine. With no items it
        /// waits until a mesh node exists under the box root and sizes the box from its renderer.
        /// </summary>
        private IEnumerator ResizeManipulationBox(IManipulatable[] itemsToManipulate, Vector3? boundsValue = null, bool isScenery = false, List<Transform> sectioningRoots = null, Vector3? networkedLocalPosition = null, Vector3? networkedLocalEulerAngles = null)
        {
            float defaultSize;
            Vector3 controlSize;
            Vector3 extents;
            if (itemsToManipulate != null)
            {
                bool isSquare = false;
                Vector3 bounds = Vector3.one;

                // A supplied size is used directly for non-scenery selections; scenery items get
                // their own size first and then apply the supplied one below.
                if (boundsValue.HasValue && !isScenery)
                {
                    bounds = boundsValue.Value;
                }
                else if (itemsToManipulate.Length > 1)
                {
                    List<ComponentInstance> componentInstances = new List<ComponentInstance>();

                    foreach (IManipulatable manipulatable in itemsToManipulate)
                    {
                        componentInstances.Add(manipulatable.Transform.GetComponentInParent<ComponentInstance>());
                        // Yields after each item, spreading the lookups for a large selection over
                        // frames.
                        yield return null;
                    }

                    Bounds b = GroupingManager.Instance.CalculateCollectiveBounds(componentInstances);

                    bounds = b.size;
                    yield return null;
                }
                else
                {
                    // A single item sets the box centre and rotation from the item itself.
                    IManipulatable manipulatable = itemsToManipulate[0];
                    _manipulationBoxVisualsTransform.position = manipulatable.WorldCentre;
                    _manipulationBoxVisualsTransform.localRotation = manipulatable.RotationUp;

                    if (isScenery)
                    {
                        _manipulationBoxVisualsTransform.localRotation = manipulatable.Transform.GetComponent<ComponentInstance>().BoundingBox.localRotation;
                    }

                    if (!manipulatable.Transform.GetComponentInParent<SceneryAssembly>())
                    {
                        // The item's bounds are rotated by RotationUp, which can make components
                        // negative; the Mathf.Abs below turns them back into sizes.
                        bounds = manipulatable.RotationUp * manipulatable.Bounds;
                    }
                    else
                    {
                        // Instance id 0 uses the current bounds after a root disassembly;
                        // otherwise the original bounds with their centre offset, marking that the
                        // box wraps a collapsed design review.
                        if (((ComponentInstance)manipulatable).InstanceId == 0)
                        {
                            if (BaseComponentManager.Instance.HasRootModelDisassemblyOccurred())
                            {
                                bounds = manipulatable.Bounds;
                            }
                            else
                            {
                                bounds = manipulatable.OriginalBounds;
                                _manipulationBoxVisualsTransform.localPosition = manipulatable.OriginalBoundsCentreOffset;
                                _manipulationBoxVisualsTransform.localRotation = manipulatable.RotationUp;
                                _encapsulatedCollapsedDesignReview = true;
                            }

                            // Snapshots the disassembled instances' local poses for
                            // HasRootManipulationBoxChanged to compare against later.
                            RecordCurrentDesignReviewDisassembledComponents();
                        }
                        else
                        {
                            bounds = manipulatable.Bounds;
                        }
                    }

                    // A size from the network overrides the computed one, and the network's local
                    // rotation and position replace the ones set above when sent.
                    if (boundsValue.HasValue)
                    {
                        bounds = boundsValue.Value;

                        if (networkedLocalEulerAngles.HasValue)
                        {
                            _manipulationBoxVisualsTransform.localEulerAngles = networkedLocalEulerAngles.Value;
                        }
                        else
                        {
                            _manipulationBoxVisualsTransform.localRotation = Quaternion.identity;
                        }

                        if (networkedLocalPosition.HasValue)
                        {
                            _manipulationBoxVisualsTransform.localPosition = networkedLocalPosition.Value;
                        }
                    }
                }

                // Stored before the tabletop division, minimum clamp and padding, so later
                // comparisons use the raw size.
                _currentBoundingBoxSize = bounds;

                // The visuals' world scale divided by the manager's scale; for example 0.5 under a
                // manager scaled 0.5 gives 1.
                float viewScale = _manipulationBoxVisualsTransform.lossyScale.x;
                if (BaseComponentManager.Instance != null)
                {
                    viewScale /= BaseComponentManager.Instance.transform.localScale.x;
                }

                if (LayoutBehaviour.Instance != null && LayoutBehaviour.Instance.IsTableTop && itemsToManipulate.Length == 1 && !itemsToManipulate[0].Transform.GetComponentInParent<SceneryAssembly>())
                {
                    // Single non-scenery items in tabletop get a box one tenth the size.
                    bounds /= 10.0f;
                }

                if (BaseComponentManager.Instance != null)
                {
                    // Each side is at least MinSnapDistance over the view scale; at view scale 1
                    // the smallest box side is 0.2.
                    bounds.x = Mathf.Max(Mathf.Abs(bounds.x), MinSnapDistance / viewScale);
                    bounds.y = Mathf.Max(Mathf.Abs(bounds.y), MinSnapDistance / viewScale);
                    bounds.z = Mathf.Max(Mathf.Abs(bounds.z), MinSnapDistance / viewScale);
                }
                else
                {
                    bounds.x = Mathf.Max(Mathf.Abs(bounds.x), MinSnapDistance * viewScale);
                    bounds.y = Mathf.Max(Mathf.Abs(bounds.y), MinSnapDistance * viewScale);
                    bounds.z = Mathf.Max(Mathf.Abs(bounds.z), MinSnapDistance * viewScale);
                }


                Vector3 boundsBoxScale = bounds;
                if (itemsToManipulate.Length == 1)
                {
                    // Single items get a bounds box 0.002 taller than the model.
                    boundsBoxScale.y += 0.002f;
                }
                BoundsBox.localScale = boundsBoxScale;

                if (isSquare)
                {
                    float sqrVal = Mathf.Max(bounds.x, bounds.y, bounds.z, SnapPercent);
                    bounds.Set(sqrVal, sqrVal, sqrVal);
                }

                // For example, at view scale 1 a 0.5-unit side becomes 0.51 after padding.
                bounds.x += PADDING / viewScale;
                bounds.y += PADDING / viewScale;
                bounds.z += PADDING / viewScale;


                // Handle thickness grows with the smallest side. For example, at view scale 1 a
                // smallest side of 2.01 gives t = (2.01 - 0.21) / 5 = 0.36 and a default size of
                // 0.05 + 0.95 * 0.36 = 0.392; a smallest side of 0.5 gives 0.125, with control
                // sizes a quarter of each side.
                float minScale = Mathf.Min(bounds.x, bounds.y, bounds.z);

                if (minScale > 1)
                {
                    defaultSize = Mathf.Lerp(0.05f / viewScale, 1f / viewScale, (minScale - 0.21f / viewScale) / (5.0f / viewScale));
                    controlSize = bounds * (defaultSize / minScale);
                }
                else
                {
                    defaultSize = minScale / 4f;
                    controlSize = bounds / 4f;
                }

                extents = bounds / 2f;
                BoxHandle.localScale = bounds;

                // Waits one frame before placing the handles.
                yield return null;

                SetHandleSizes(extents, defaultSize, controlSize);
            }
            else
            {
                GameObject currentSearchingGO = _manipulationBoxRoot.gameObject;

                MeshNodeViewModel nodeVM;

                // GetComponentInChildren searches the whole subtree; when nothing is found the
                // search moves to the first child, and at a leaf it yields a frame and tries the
                // same object again, so this waits until a mesh node appears.
                do
                {
                    nodeVM = currentSearchingGO.GetComponentInChildren<MeshNodeViewModel>();

                    if (nodeVM == null)
                    {
                        if (currentSearchingGO.transform.childCount > 0)
                        {
                            currentSearchingGO = currentSearchingGO.transform.GetChild(0).gameObject;
                        }
                        else
                        {
                            yield return null;
                        }
                    }
                }
                while (nodeVM == null);

                Transform meshNode = nodeVM.transform;
                // The renderer size is scaled by the node's local X scale only.
                Vector3 bounds = nodeVM.RendererBounds.size * meshNode.localScale.x;
                BoundsBox.localScale = bounds;
                bounds += new Vector3(PADDING, PADDING, PADDING);

                BoxHandle.localScale = bounds;

                _manipulationBoxVisualsTransform.rotation = meshNode.rotation;

                // Unlike the branch above, this path applies no minimum size and does not divide
                // by the manager's scale.
                float viewScale = _manipulationBoxVisualsTransform.lossyScale.x;
                Vector3 clampedBounds = bounds;

                float minScale = Mathf.Min(clampedBounds.x, clampedBounds.y, clampedBounds.z);

                if (minScale > 1)
                {
                    defaultSize = Mathf.Lerp(0.05f / viewScale, 1f / viewScale, (minScale - 0.21f / viewScale) / (5f / viewScale));
                    controlSize = clampedBounds * (defaultSize / minScale);
                }
                else
                {
                    defaultSize = minScale / 4f;
                    controlSize = clampedBounds / 4f;
                }

                extents = clampedBounds / 2f;

                yield return null;

                SetHandleSizes(extents, defaultSize, controlSize);
            }

            // Taken from the padded box; tabletop multiplies it by ten here and
            // HandleManipulationBegun divides it by ten again before use.
            _floorIndicatorSize = BoxHandle.localScale;
            if (LayoutBehaviour.Instance != null && LayoutBehaviour.Instance.IsTableTop)
            {
                _floorIndicatorSize *= 10;
            }
        }

        /// <summary>
        /// Places every handle in the box's local space from the half-extents; rotate handles are
        /// stretched along their edge by controlSize, and the presenter then sends the new box pose
        /// and size to the listener.
        /// </summary>
        private void SetHandleSizes(Vector3 extents, float defaultSize, Vector3 controlSize)
        {
            Vector3 localPosition;

            localPosition = Vector3.zero;
            // X edges are visited at (-y,-z), (-y,+z), (+y,+z), (+y,-z), each step changing one
            // coordinate.
            localPosition.Set(0, -extents.y, -extents.z);
            RotateXHandles[0].localPosition = localPosition;
            localPosition.z = extents.z;
            RotateXHandles[1].localPosition = localPosition;
            localPosition.y = extents.y;
            RotateXHandles[2].localPosition = localPosition;
            localPosition.z = -extents.z;
            RotateXHandles[3].localPosition = localPosition;

            // Rotate handles are defaultSize thick and stretched along their own axis to the
            // control size.
            Vector3 scale = Vector3.one * defaultSize;
            scale.x = controlSize.x;
            for (int i = 0; i < RotateXHandles.Length; i++)
            {
                RotateXHandles[i].localScale = scale;
            }

            localPosition = Vector3.zero;
            localPosition.Set(-extents.x, 0, -extents.z);
            RotateYHandles[0].localPosition = localPosition;
            localPosition.z = extents.z;
            RotateYHandles[1].localPosition = localPosition;
            localPosition.x = extents.x;
            RotateYHandles[2].localPosition = localPosition;
            localPosition.z = -extents.z;
            RotateYHandles[3].localPosition = localPosition;

            scale = Vector3.one * defaultSize;
            scale.y = controlSize.y;
            for (int i = 0; i < RotateYHandles.Length; i++)
            {
                RotateYHandles[i].localScale = scale;
            }

            localPosition = Vector3.zero;
            localPosition.Set(-extents.x, -extents.y, 0);
            RotateZHandles[0].localPosition = localPosition;
            localPosition.y = extents.y;
            RotateZHandles[1].localPosition = localPosition;
            localPosition.x = extents.x;
            RotateZHandles[2].localPosition = localPosition;
            localPosition.y = -extents.y;
            RotateZHandles[3].localPosition = localPosition;

            scale = Vector3.one * defaultSize;
            scale.z = controlSize.z;
            for (int i = 0; i < RotateZHandles.Length; i++)
            {
                RotateZHandles[i].localScale = scale;
            }

            localPosition = Vector3.zero;
            // The eight corners are visited by flipping one coordinate at a time, so index 0 is
            // (-x,-y,-z) and index 7 is (-x,+y,-z).
            localPosition.Set(-extents.x, -extents.y, -extents.z);
            FreeRotateHandles[0].localPosition = localPosition;
            localPosition.x = extents.x;
            FreeRotateHandles[1].localPosition = localPosition;
            localPosition.z = extents.z;
            FreeRotateHandles[2].localPosition = localPosition;
            localPosition.x = -extents.x;
            FreeRotateHandles[3].localPosition = localPosition;
            localPosition.y = extents.y;
            FreeRotateHandles[4].localPosition = localPosition;
            localPosition.x = extents.x;
            FreeRotateHandles[5].localPosition = localPosition;
            localPosition.z = -extents.z;
            FreeRotateHandles[6].localPosition = localPosition;
            localPosition.x = -extents.x;
            FreeRotateHandles[7].localPosition = localPosition;

            scale = Vector3.one * defaultSize;
            for (int i = 0; i < FreeRotateHandles.Length; i++)
            {
                FreeRotateHandles[i].localScale = scale;
            }

            // Position handles are three times the default size and sit at the face centres:
            // (±x,0,0), (0,0,±z) and (0,±y,0).
            scale = Vector3.one * defaultSize * 3f;
            localPosition.Set(-extents.x, controlSize.y * 0.3f + scale.y * MinSnapDistance, 0f);
            localPosition.y = 0;
            OrthogonalPosXHandles[0].localPosition = localPosition;
            localPosition.x = extents.x;
            OrthogonalPosXHandles[1].localPosition = localPosition;

            localPosition.x = 0;
            localPosition.z = -extents.z;
            OrthogonalPosZHandles[0].localPosition = localPosition;
            localPosition.z = extents.z;
            OrthogonalPosZHandles[1].localPosition = localPosition;
            localPosition.z = controlSize.z * 0.3f + scale.z * MinSnapDistance;

            localPosition.y = -extents.y;
            localPosition.z = 0;
            OrthogonalPosYHandles[0].localPosition = localPosition;
            localPosition.y = extents.y;
            OrthogonalPosYHandles[1].localPosition = localPosition;


            for (int i = 0; i < OrthogonalPosXHandles.Length; i++)
            {
                OrthogonalPosXHandles[i].localScale = scale;
            }
            for (int i = 0; i < OrthogonalPosYHandles.Length; i++)
            {
                OrthogonalPosYHandles[i].localScale = scale;
            }
            for (int i = 0; i < OrthogonalPosZHandles.Length; i++)
            {
                OrthogonalPosZHandles[i].localScale = scale;
            }

            // Sectioning handles sit 0.0025 outside each face, in the order -X, +X, -Z, +Z, -Y,
            // +Y.
            localPosition.Set(-extents.x - 0.0025f, 0, 0);
            SectioningHandles[0].localPosition = localPosition;
            localPosition.x = extents.x + 0.0025f;
            SectioningHandles[1].localPosition = localPosition;
            localPosition.x = 0;
            localPosition.z = -extents.z - 0.0025f;
            SectioningHandles[2].localPosition = localPosition;
            localPosition.z = extents.z + 0.0025f;
            SectioningHandles[3].localPosition = localPosition;
            localPosition.z = 0;
            localPosition.y = -extents.y - 0.0025f;
            SectioningHandles[4].localPosition = localPosition;
            localPosition.y = extents.y + 0.0025f;
            SectioningHandles[5].localPosition = localPosition;


            // The X-face handles are uniform, the Z-face handles are stretched in local Z by
            // controlSize.x, and the Y-face handles take controlSize.x in Y and controlSize.z in
            // Z.
            scale = Vector3.one * defaultSize;

            for (int i = 0; i < 2; i++)
            {
                SectioningHandles[i].localScale = scale;
            }

            scale.z = controlSize.x;

            for (int i = 2; i < 4; i++)
            {
                SectioningHandles[i].localScale = scale;
            }

            scale.y = controlSize.x;
            scale.z = controlSize.z;

            for (int i = 4; i < 6; i++)
            {
                SectioningHandles[i].localScale = scale;
            }

            // Each plane sits on its handle and covers its face: the X planes span Y by Z, the Z
            // planes span Y by X, the Y planes span X by Z, each turned to face across the box.
            Vector3 sectionSize = extents * 2f;

            SectionPlanes[0].localPosition = SectioningHandles[0].localPosition;
            SectionPlanes[0].localScale = new Vector3(1f, sectionSize.y, sectionSize.z);
            SectionPlanes[0].localEulerAngles = new Vector3(0f, 0f, 0f);

            SectionPlanes[1].localPosition = SectioningHandles[1].localPosition;
            SectionPlanes[1].localScale = new Vector3(1f, sectionSize.y, sectionSize.z);
            SectionPlanes[1].localEulerAngles = new Vector3(0f, 180f, 0f);

            SectionPlanes[2].localPosition = SectioningHandles[2].localPosition;
            SectionPlanes[2].localScale = new Vector3(1f, sectionSize.y, sectionSize.x);
            SectionPlanes[2].localEulerAngles = new Vector3(0f, -90f, 0f);

            SectionPlanes[3].localPosition = SectioningHandles[3].localPosition;
            SectionPlanes[3].localScale = new Vector3(1f, sectionSize.y, sectionSize.x);
            SectionPlanes[3].localEulerAngles = new Vector3(0f, 90f, 0f);

            SectionPlanes[4].localPosition = SectioningHandles[4].localPosition;
            SectionPlanes[4].localScale = new Vector3(1f, sectionSize.x, sectionSize.z);
            SectionPlanes[4].localEulerAngles = new Vector3(0f, 0f, 90f);

            SectionPlanes[5].localPosition = SectioningHandles[5].localPosition;
            SectionPlanes[5].localScale = new Vector3(1f, sectionSize.x, sectionSize.z);
            SectionPlanes[5].localEulerAngles = new Vector3(0f, 0f, -90f);

            IManipulationActionListener manipulationActionListener = ApplicationManager.Instance.ManipulationActionListener;
            if (manipulationActionListener != null)
            {
                // Only the presenter sends the five-value array that clients read in
                // MonitorEncapsulateModel; index 2 is the padded size.
                if (BaseNetworkClientMain.Instance.IsPresenter)
                {
                    manipulationActionListener.UpdateManipulationBoxTransform(new Vector3[] { _manipulationBoxRoot.position, _manipulationBoxRoot.eulerAngles, extents * 2f, _manipulationBoxVisualsTransform.localPosition, _manipulationBoxVisualsTransform.localEulerAngles });
                }
            }

            _setupComplete = true;
        }

        /// <summary>
        /// Turns the box so its face nearest the surface lies on it, twists it around the surface
        /// normal to match the floor indicator, then moves it so its lowest point sits on the drop
        /// point and marks it as on the surface.
        /// </summary>
        private void PerformDropToSurfaceIndicator()
        {
            //Get the direction of the up vector
            Vector3 targetAxis = _dropToFloorUp;

            //Get local axis of transform based on calculations
            Axis localAxis1;
            bool localAxis1OrientationMatch;
            // The root axis closest to the direction the indicator's forward followed during the
            // drag.
            DetermineClosestAxis(_manipulationBoxRoot, _currentAxisDirection, out localAxis1, out localAxis1OrientationMatch);

            //Get local axis of transform based on Orientation Axis
            Axis localAxis2;
            bool localAxis2OrientationMatch;

            // The box axis that faced the surface up during the drag, flipped when it pointed
            // away, and the root axis closest to it.
            Vector3 localAxis2WorldDirection = _currentAxisDirectionMatchesOrientation ? _currentAxisOrientationDirection : _currentAxisOrientationDirection * -1f;
            DetermineClosestAxis(_manipulationBoxRoot, localAxis2WorldDirection, out localAxis2, out localAxis2OrientationMatch);

            // When both checks pick the same axis, that axis cannot be both the one aligned to the
            // surface and the one turned around it, so the indicator's right vector is used as the
            // second direction.
            bool axesDiffer = localAxis1 != localAxis2;

            //Get the local right of the floor and the direction that it resides
            Vector3 floorIndicatorWorldRight = FloorIndicator.transform.right;
            Axis localAxis3 = Axis.Undetermined;
            bool localAxis3OrientationMatch = false;
            if (!axesDiffer)
            {
                Debug.LogError("PerformDropToSurfaceIndicator() : Same axis determined for both calculations, switching to using right axis");
                // The root axis closest to the indicator's right replaces the first axis in the
                // twist step.
                DetermineClosestAxis(_manipulationBoxRoot, floorIndicatorWorldRight, out localAxis3, out localAxis3OrientationMatch);
            }


            // The facing axis is aligned to the surface up first, and the twist then turns the box
            // only around that axis.
            AlignAxis(localAxis2, localAxis2OrientationMatch, targetAxis);
            if (axesDiffer)
            {
                AlignAxisAroundAxis(localAxis1, localAxis1OrientationMatch, _currentAxisDirection, localAxis2);
            }
            else
            {
                AlignAxisAroundAxis(localAxis3, localAxis3OrientationMatch, floorIndicatorWorldRight, localAxis2);
            }

            //Align to surface based on this new orientation
            Axis localAxis4;
            bool localAxis4OrientationMatch;
            DetermineClosestAxis(BoxHandle, localAxis2WorldDirection, out localAxis4, out localAxis4OrientationMatch);
            // After turning, the lowest pole along the box axis nearest the facing direction is
            // the point placed on the surface.
            _lowerCentre = GetLowerCentre(localAxis4);

            Vector3 position = _manipulationBoxRoot.position;
            // For example, a lowest point at (1,0.4,2) and a drop point at (1,0,2) move the box
            // down by 0.4.
            position += (_dropToFloorPoint - _lowerCentre);
            _manipulationBoxRoot.position = position;

            FloorIndicator.SetActive(false);
            // Marks the box as resting, so the next position drag keeps its height until the
            // pointer rises far enough.
            _isOnSurface = true;
            _dropToFloorPossible = false;
        }

        /// <summary>
        /// Setting up, forward or right replaces the whole rotation, so the twist around that axis
        /// is lost; AlignAxisAroundAxis sets it afterwards.
        /// </summary>
        private void AlignAxis(Axis axis, bool axisOrientation, Vector3 targetAxis)
        {
            if (!axisOrientation)
                targetAxis *= -1;

            switch (axis)
            {
                case Axis.Up:
                    _manipulationBoxRoot.up = targetAxis;
                    break;
                case Axis.Forward:
                    _manipulationBoxRoot.forward = targetAxis;
                    break;
                case Axis.Right:
                    _manipulationBoxRoot.right = targetAxis;
                    break;
            }
        }

        /// <summary>
        /// Rotates the box in world space around one of its own axes by the signed angle from its
        /// chosen axis to the target, so the pivot axis keeps its direction. Undetermined for
        /// either axis leaves a zero vector.
        /// </summary>
        private void AlignAxisAroundAxis(Axis axis, bool axisOrientation, Vector3 targetAxis, Axis axisAround)
        {
            if (!axisOrientation)
                targetAxis *= -1;

            Vector3 currentAxisAround = Vector3.zero;

            switch (axisAround)
            {
                case Axis.Up:
                    currentAxisAround = _manipulationBoxRoot.up;
                    break;
                case Axis.Forward:
                    currentAxisAround = _manipulationBoxRoot.forward;
                    break;
                case Axis.Right:
                    currentAxisAround = _manipulationBoxRoot.right;
                    break;
            }

            Vector3 currentAxisValue = Vector3.zero;

            switch (axis)
            {
                case Axis.Up:
                    currentAxisValue = _manipulationBoxRoot.up;
                    break;
                case Axis.Forward:
                    currentAxisValue = _manipulationBoxRoot.forward;
                    break;
                case Axis.Right:
                    currentAxisValue = _manipulationBoxRoot.right;
                    break;
            }

            // For example, a signed angle of 30 degrees about the pivot turns the box 30 degrees
            // around that axis.
            float signedAngle = Vector3.SignedAngle(currentAxisValue, targetAxis, currentAxisAround);
            _manipulationBoxRoot.Rotate(currentAxisAround, signedAngle, Space.World);
        }

        private Vector3 GetLowerCentre()
        {
            // The six face centres of the bounds box in world space; the unit offsets scale with
            // its local size.
            Vector3[] centers = new Vector3[]
            {
                BoundsBox.transform.TransformPoint(new Vector3(0.5f, 0, 0)),
                BoundsBox.transform.TransformPoint(new Vector3(0f, 0.5f, 0)),
                BoundsBox.transform.TransformPoint(new Vector3(0f, 0, 0.5f)),
                BoundsBox.transform.TransformPoint(new Vector3(-0.5f, 0, 0f)),
                BoundsBox.transform.TransformPoint(new Vector3(0f, -0.5f, 0f)),
                BoundsBox.transform.TransformPoint(new Vector3(0f, 0f, -0.5f)),
            };

            int lowest = 0;

            // Picks the face centre with the lowest height; ties keep the earlier face.
            for (int i = 1; i < centers.Length; i++)
            {
                if (centers[i].y < centers[lowest].y)
                {
                    lowest = i;
                }
            }

            if (LayoutBehaviour.Instance != null && LayoutBehaviour.Instance.IsTableTop)
            {
                // The result is lifted slightly, less in tabletop, so rays cast from it start just
                // above the face.
                centers[lowest].y += 0.0001f;
            }
            else
            {
                centers[lowest].y += smallPositionOffset;
            }

            return centers[lowest];
        }

        /// <summary>
        /// Returns the lower of the two points half the bounds box length along the given BoxHandle
        /// axis from its centre; for Undetermined both points equal the centre.
        /// </summary>
        private Vector3 GetLowerCentre(Axis axis)
        {
            Vector3[] poles = new Vector3[2];
            Vector3 vectorPole = Vector3.zero;

            switch (axis)
            {
                case Axis.Up:
                    vectorPole = BoxHandle.up * (BoundsBox.lossyScale.y / 2f);
                    break;
                case Axis.Right:
                    vectorPole = BoxHandle.right * (BoundsBox.lossyScale.x / 2f);
                    break;
                case Axis.Forward:
                    vectorPole = BoxHandle.forward * (BoundsBox.lossyScale.z / 2f);
                    break;
            }

            Vector3 currentPoint = BoundsBox.position;

            poles[0] = currentPoint + vectorPole;
            poles[1] = currentPoint - vectorPole;

            return poles[0].y < poles[1].y ? poles[0] : poles[1];
        }

        /// <summary>
        /// Picks the BoxHandle axis most aligned with the surface up, ignoring sign; Undetermined
        /// remains only when all three dot products are zero.
        /// </summary>
        private void DetermineClosestAxis(out Axis closestAxis)
        {
            closestAxis = Axis.Undetermined;
            float prevDot = 0;
            float currentDot = Mathf.Abs(Vector3.Dot(BoxHandle.up, _dropToFloorUp));

            if (currentDot > prevDot)
            {
                prevDot = currentDot;
                closestAxis = Axis.Up;
            }

            currentDot = Mathf.Abs(Vector3.Dot(BoxHandle.right, _dropToFloorUp));

            if (currentDot > prevDot)
            {
                prevDot = currentDot;
                closestAxis = Axis.Right;
            }

            currentDot = Mathf.Abs(Vector3.Dot(BoxHandle.forward, _dropToFloorUp));

            if (currentDot > prevDot)
            {
                prevDot = currentDot;
                closestAxis = Axis.Forward;
            }
        }

        /// <summary>
        /// Starts with Up, and only a strictly larger alignment replaces it, so ties favour Up,
        /// then Right. For example, up·v = -0.9 and right·v = 0.3 give Up with orientationMatch
        /// false.
        /// </summary>
        private void DetermineClosestAxis(Transform comparisonTransform, Vector3 comparisonVector, out Axis closestAxis, out bool orientationMatch)
        {
            float dot = Vector3.Dot(comparisonTransform.up, comparisonVector);
            float prevDot = Mathf.Abs(dot);
            closestAxis = Axis.Up;
            orientationMatch = dot > 0;

            dot = Vector3.Dot(comparisonTransform.right, comparisonVector);
            float currentDot = Mathf.Abs(dot);

            if (currentDot > prevDot)
            {
                prevDot = currentDot;
                closestAxis = Axis.Right;
                orientationMatch = dot > 0;
            }

            dot = Vector3.Dot(comparisonTransform.forward, comparisonVector);
            currentDot = Mathf.Abs(dot);

            if (currentDot > prevDot)
            {
                prevDot = currentDot;
                closestAxis = Axis.Forward;
                orientationMatch = dot > 0;
            }
        }

        #region QuickRotation Handlers

        /// <summary>
        /// Turns an arrow pad press into a 90-degree quick rotation, ignored while one is still
        /// running; TransformTarget then plays it.
        /// </summary>
        private void TouchDownHandler()
        {
            if (_isRotating)
                return;

            Vector2 arrowPadValue = _gestureManager.ArrowPadValue;
            _rotateX = false;

            // The larger pad component decides the direction, and a press must exceed the other
            // component by more than 0.1. For example, (0.8,0.2) gives -90 degrees; (0.15,0.1)
            // passes no threshold and the amount from the last press is kept.
            if (Mathf.Abs(arrowPadValue.x) >= Mathf.Abs(arrowPadValue.y))
            {
                _rotateX = true;
            }

            if (_rotateX)
            {
                if (arrowPadValue.x > 0.1f && arrowPadValue.x > (0.1f + Mathf.Abs(arrowPadValue.y)))
                {
                    _rotateAmount = -90f;
                }
                else if (arrowPadValue.x < 0.1f && arrowPadValue.x < (-0.1f - Mathf.Abs(arrowPadValue.y)))
                {
                    _rotateAmount = 90f;
                }
            }
            else
            {
                if (arrowPadValue.y > 0.1f && arrowPadValue.y > (0.1f + Mathf.Abs(arrowPadValue.x)))
                {
                    _rotateAmount = 90f;
                }
                else if (arrowPadValue.y < 0.1f && arrowPadValue.y < (-0.1f - Mathf.Abs(arrowPadValue.x)))
                {
                    _rotateAmount = -90f;
                }
            }

            Transform rotateMethodTarget = null;

            if (_isSceneryAssy)
            {
                // Scenery items start from BoxHandle's rotation, which the pivot in
                // TransformTarget also uses.
                rotateMethodTarget = BoxHandle;
            }
            else
            {
                rotateMethodTarget = _manipulationBoxRoot;
            }

            _startRotation = rotateMethodTarget.rotation;

            Vector3 viewUp = Vector3.zero;

            // Horizontal presses turn around the view's up, vertical presses around the view's
            // right.
            if (_rotateX)
            {
                viewUp = _gazeManager.FPSPointerManagerTransform.up;
            }
            else
            {
                viewUp = _gazeManager.FPSPointerManagerTransform.right;
            }

            // Finds the target's axis most aligned with that view axis; the angle's sign is
            // flipped when the axis points the other way, so the same press turns the box the same
            // way on screen.
            int localAxisDot = -1;
            float prevDot = 0;
            float currentDot = Mathf.Abs(Vector3.Dot(rotateMethodTarget.up, viewUp));

            if (currentDot > prevDot)
            {
                prevDot = currentDot;
                localAxisDot = 0;
            }

            currentDot = Mathf.Abs(Vector3.Dot(rotateMethodTarget.right, viewUp));

            if (currentDot > prevDot)
            {
                prevDot = currentDot;
                localAxisDot = 1;
            }

            currentDot = Mathf.Abs(Vector3.Dot(rotateMethodTarget.forward, viewUp));

            if (currentDot > prevDot)
            {
                prevDot = currentDot;
                localAxisDot = 2;
            }

            switch (localAxisDot)
            {
                case 0:
                    currentDot = Vector3.Dot(rotateMethodTarget.up, viewUp);

                    if (currentDot > 0)
                    {
                        // Multiplying on the left applies the turn about the world-space axis
                        // after the start rotation.
                        _targetRotation = Quaternion.AngleAxis(_rotateAmount, rotateMethodTarget.up) * _startRotation;
                    }
                    else
                    {
                        _targetRotation = Quaternion.AngleAxis(-_rotateAmount, rotateMethodTarget.up) * _startRotation;
                    }
                    break;
                case 1:
                    currentDot = Vector3.Dot(rotateMethodTarget.right, viewUp);

                    if (currentDot > 0)
                    {
                        _targetRotation = Quaternion.AngleAxis(_rotateAmount, rotateMethodTarget.right) * _startRotation;
                    }
                    else
                    {
                        _targetRotation = Quaternion.AngleAxis(-_rotateAmount, rotateMethodTarget.right) * _startRotation;
                    }
                    break;
                case 2:
                    currentDot = Vector3.Dot(rotateMethodTarget.forward, viewUp);

                    if (currentDot > 0)
                    {
                        _targetRotation = Quaternion.AngleAxis(_rotateAmount, rotateMethodTarget.forward) * _startRotation;
                    }
                    else
                    {
                        _targetRotation = Quaternion.AngleAxis(-_rotateAmount, rotateMethodTarget.forward) * _startRotation;
                    }
                    break;
            }

            _isRotating = true;
        }
        #endregion

        /// <summary>
        /// Sends the box root's position and euler angles to the listener at most every 0.5 seconds
        /// while tracking, then once more when tracking stops. The listener is read once when the
        /// coroutine starts.
        /// </summary>
        private IEnumerator TrackTransform()
        {
            float updateTime = Time.time + UPDATE_TIME;
            IManipulationActionListener manipulationActionListener = ApplicationManager.Instance.ManipulationActionListener;

            while (_isTracking)
            {
                if (Time.time > updateTime)
                {
                    updateTime = Time.time + UPDATE_TIME;

                    if (manipulationActionListener != null)
                    {
                        manipulationActionListener.UpdateManipulationBoxTransform(new Vector3[] { _manipulationBoxRoot.position, _manipulationBoxRoot.eulerAngles });
                    }
                }

                yield return null;
            }

            if (manipulationActionListener != null)
            {
                manipulationActionListener.UpdateManipulationBoxTransform(new Vector3[] { _manipulationBoxRoot.position, _manipulationBoxRoot.eulerAngles });
            }
        }

        private void SetQuadTreeEnabledState(List<QuadTree> quadTrees, bool enabled)
        {
            foreach (QuadTree quadTree in quadTrees)
            {
                quadTree.SetColliderState(enabled, false);
            }
        }

        #region Design Review
        /// <summary>
        /// Requires the item to be inside a scenery assembly. Running animations are ended first,
        /// then mesh node bounds and component bounds are recalculated, in that order, across the
        /// whole assembly.
        /// </summary>
        private void UpdateManipulatableBounds(IManipulatable manipulatable)
        {
            Transform sceneryRoot = manipulatable.Transform.GetComponentInParent<SceneryAssembly>().transform;
            ComponentInstance[] allInstanceComponents = sceneryRoot.GetComponentsInChildren<ComponentInstance>();

            //Kill the animation current running on instance components
            for (int i = 0; i < allInstanceComponents.Length; i++)
            {
                allInstanceComponents[i].EndTransformAnimation();
            }

            //calculate the bounds of the mesh nodes
            MeshNodeViewModel[] allMeshNodeVMs = sceneryRoot.GetComponentsInChildren<MeshNodeViewModel>();

            for (int i = 0; i < allMeshNodeVMs.Length; i++)
            {
                allMeshNodeVMs[i].RecalculateBounds();
            }

            //calculate the bounds of the instance components
            for (int i = 0; i < allInstanceComponents.Length; i++)
            {
                allInstanceComponents[i].RecalculateBounds();
            }
        }

        /// <summary>
        /// A snapshot of one disassembled instance's id and local pose, used by
        /// HasRootManipulationBoxChanged.
        /// </summary>
        private struct DisassembledComponentStruct
        {
            public int InstanceID;
            public Vector3 LocalPosition;
            public Quaternion LocalRotation;
        }

        /// <summary>
        /// Replaced in full by RecordCurrentDesignReviewDisassembledComponents and emptied by
        /// ClearHandlerVariables.
        /// </summary>
        private List<DisassembledComponentStruct> _currentDesignReviewDisassembledComponents = new List<DisassembledComponentStruct>();

        private void RecordCurrentDesignReviewDisassembledComponents()
        {
            List<DisassembledComponentStruct> disassembledComponents = new List<DisassembledComponentStruct>();
            // Keeps the order the manager returns, since the comparison pairs entries by index.
            List<ComponentInstance> currentSceneryVisit = BaseComponentManager.Instance.GetBaseDisassembledSceneryInstances();

            for (int i = 0; i < currentSceneryVisit.Count; i++)
            {
                DisassembledComponentStruct DisassembledComp = new DisassembledComponentStruct();
                DisassembledComp.InstanceID = currentSceneryVisit[i].InstanceId;
                DisassembledComp.LocalPosition = currentSceneryVisit[i].transform.localPosition;
                DisassembledComp.LocalRotation = currentSceneryVisit[i].transform.localRotation;
                disassembledComponents.Add(DisassembledComp);
            }

            _currentDesignReviewDisassembledComponents = disassembledComponents;
        }
        #endregion

        #region Utility
        /// <summary>
        /// Casts upward from below the box against its collider alone to find the bottom of the
        /// box. For example, with the box centre at height 1 and a scale magnitude of 1.7, the ray
        /// starts at -0.7 and runs up to 100 units; without a hit the point stays at the origin.
        /// </summary>
        private bool FindPointOnBounds(out Vector3 pointOnBounds)
        {
            pointOnBounds = Vector3.zero;

            //Find the point on the bounds using a raycast outwards
            Vector3 rayOrigin = BoxHandle.position;
            rayOrigin.y -= BoxHandle.lossyScale.magnitude;

            Collider boundsCollider = _boundsCollider;

            Ray ray = new Ray(rayOrigin, Vector3.up);

            bool wasEnabled = boundsCollider.enabled;
            // The collider is enabled only for this cast and put back to its previous state, since
            // handle colliders are disabled during drags.
            boundsCollider.enabled = true;

            RaycastHit hit;
            bool didHit = boundsCollider.Raycast(ray, out hit, 100);

            if (didHit)
            {
                pointOnBounds = hit.point;
            }

            boundsCollider.enabled = wasEnabled;

            return didHit;
        }

        /// <summary>
        /// Casts straight down up to the snap distance times the view scale and accepts only
        /// surfaces whose normal is within about 45 degrees of up.
        /// </summary>
        private bool FindSurfaceBeneathDropCheckOrigin(Vector3 origin, out RaycastHit? surfaceHitInfo)
        {
            surfaceHitInfo = null;

            RaycastHit hitInfo;
            if (Physics.Raycast(origin, Vector3.down, out hitInfo, _dropSnapDistance * _viewScale, LayerMask.value) && Vector3.Dot(Vector3.up, hitInfo.normal) > 0.707f)
            {
                surfaceHitInfo = hitInfo;
                return true;
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Drives drags each frame while a handle is active; frames with the gaze on UI, and the
        /// first frame after leaving it, do nothing.
        /// </summary>
        protected virtual void Update()
        {
            if (_currentActiveHandleType == ManipulationHandle.HandleType.None)
                return;

            if (_gazeManager.IsOnUI)
            {
                _onUILastFrame = true;
                return;
            }

            //Ignoring first frame of parenting to gazeManager
            if(_onUILastFrame)
            {
                _onUILastFrame = false;
                return;
            }

            // The pointer stays at the grab distance along the current gaze, and its movement
            // since grab is what TransformTarget applies.
            _currentPointerPosition = _gazeManager.Origin + (_gazeManager.GazeDirection * _pointerDistance);
            TransformTarget();
        }
    }
}
