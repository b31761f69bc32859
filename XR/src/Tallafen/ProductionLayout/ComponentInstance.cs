using Tallafen.Guides;
using Tallafen.Guides.Ghosts;
using Tallafen.ProductionLayout;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Solrelia.Minimap;
using Solrelia.SwapComponent;
using UnityEngine;
using XR;
using XR.CADLoad;
using XR.External;
using XR.General;
using XR.Utility;

namespace Tallafen.ProductionLayout
{
    public class ComponentInstance : LayoutModelInstance, IManipulatable, IConstrainable
    {
        private const float UPDATE_TIME = 0.5f;
        public const string BOX_NAME = "<BoundingBox>";
        private ILayoutActionListener _actionListener;
        private GameObject _box;
        private Guid _modelId;
        private CADFile _cadFile;
        private Renderer _renderer;
        private Vector3 _targetPosition;
        private Quaternion _targetRotation;
        private bool _isAnimating = false;
        private bool _isTracking = false;
        private bool _guidesLockOn;
        private bool _guidesLayoutModel;
        private Vector3 _originalPosition;
        private Quaternion _originalRotation;
        private Quaternion _layoutStartingRotation;
        private MeshNodeViewModel _nodeVM;
        [SerializeField]
        private string _fullPath = "";
        private bool _boundsBuilt = false;
        private uint _pcReadOneInEvery;
        private float _pcRoundColorToNearest;
        const float SNAP_RANGE_DIVIDER = 2f;

        private BaseMoveAction undoAction = null;
        private NetworkedUndoBehaviour.UndoActionType undoActionType = NetworkedUndoBehaviour.UndoActionType.None;

        private GhostVisuals _ghostVisuals = null;
        private IEnumerator _ghostCheck;
        private bool _isScenery = false;
        private MeshRenderer _componentRenderer;

        public Guid ModelId
        {
            get { return _modelId; }
        }

        public CADFile CADFile
        {
            get { return _cadFile; }
        }

        /// <summary>
        /// Provide a public interface to the layout data that's
        /// equivalent to the one BaseComponentManager provides
        /// internally
        /// </summary>
        public LayoutComponent LinkedLayoutData
        {
            get { return BaseComponentManager.Instance.GetLayoutData(gameObject); }
        }

        public string FullPath
        {
            get
            {
                if (string.IsNullOrEmpty(_fullPath))
                {
                    _fullPath = CalculateFullPath();
                }

                return _fullPath;
            }
        }

        public Vector3 BoxCentre { get; private set; }

        public bool IsBoundingBoxShowing
        {
            get
            {
                return _box.activeSelf;
            }
        }

        public Vector3 OriginalPosition
        {
            get
            {
                return _originalPosition;
            }
        }

        public Quaternion OriginalRotation
        {
            get
            {
                return _originalRotation;
            }
        }

        public Vector3 OriginalUp
        {
            get
            {
                return _originalRotation * Vector3.up;
            }
        }

        public Vector3 OriginalRight
        {
            get
            {
                return _originalRotation * Vector3.right;
            }
        }

        public Vector3 ModelUp
        {
            get
            {
                return transform.TransformVector(-OriginalUp);
            }
        }

        public Vector3 ModelRight
        {
            get
            {
                return transform.TransformVector(-OriginalRight);
            }
        }

        public bool GuidesLockOn
        {
            get
            {
                return _guidesLockOn;
            }
        }

        public Bounds BoundingBoxMeshBounds
        {
            get
            {
                return _box.GetComponent<MeshRenderer>().bounds;
            }
        }

        public Transform BoundingBox
        {
            get
            {
                return _box.transform;
            }
        }

        public Transform RootTransform { get; private set; }
        public Transform OriginalParentTransform { get; set; }
        public MeshNodeViewModel MeshNodeVM
        {
            get { return _nodeVM; }
        }

        public SectionBoxUpdater LinkedSectionBoxUpdater { get; set; }

        public bool IsSwapComponentReferencePresent { get; private set; } = false;
        public OriginalComponentModel OriginalComponentModel { get; private set; } = null;
        public AlternativeComponentModel AlternativeComponentModel { get; private set; } = null;

        /// <summary>
        /// The interval at which points are read from the Point Cloud material. 
        /// Minimum value = 1. A value of 2 reads every 2nd pixel, 3 - reads every 3rd pixel, etc.
        /// </summary>
        public uint PointCloudReadOneInEvery { get => _pcReadOneInEvery; set => _pcReadOneInEvery = value; }
        /// <summary>
        /// Defines the rounding tolerance for point colours used in the Point Cloud.
        /// If a pixel is within this colour distance from a previously read pixel, it's not saved as a separate point.
        /// Minimum value = 0. 
        /// </summary>
        public float PointCloudRoundColorToNearest { get => _pcRoundColorToNearest; set => _pcRoundColorToNearest = value; }

        public TransformConstraints Constraints { get; private set; }
        public GameObject Object => gameObject;

        public bool GhostCreated
        {
            get
            {
                if (_ghostVisuals == null)
                {
                    return false;
                }

                else
                {
                    return _ghostVisuals.gameObject.activeInHierarchy;
                }
            }
        }

        /// <summary>
        /// A flag that's used to force modified layout components to collect their
        /// latest data on save.
        /// </summary>
        public bool ForceComponentSave { get; set; } = false;

        public Vector3 Bounds { get; private set; }
        public Vector3 OriginalBounds { get; private set; }
        public Vector3 OriginalBoundsCentreOffset { get; private set; }

        public Quaternion RotationUp
        {
            get
            {
                return _originalRotation;
            }
        }

        public Transform Transform
        {
            get
            {
                return transform;
            }
        }

        public Vector3 WorldCentre
        {
            get
            {
                return _box.transform.position;
            }
        }

        /// <summary>
        /// Records an undo action holding the local pose at grab time unless ignoreUndo is set, and
        /// pauses the undo manager until ManipulationEnd turns it back on. Scenery parts are keyed
        /// by FullPath and need an instance id before tracking can network them.
        /// </summary>
        public void ManipulationStart(bool ignoreUndo = false)
        {
            if (!ignoreUndo)
            {
                if (GetComponentInParent<SceneryAssembly>())
                {
                    undoAction = new MoveSceneryAction(FullPath, transform.localPosition, transform.localRotation);

                    AssignInstanceId();

                    undoActionType = NetworkedUndoBehaviour.UndoActionType.MoveScenery;
                }
                else
                {
                    undoAction = new MoveAction(InstanceId, transform.localPosition, transform.localRotation);
                    undoActionType = NetworkedUndoBehaviour.UndoActionType.Move;
                }
                
                UndoManager.Instance.Add(undoAction);

                UndoManager.Instance.SetState(false);
            }
            else
            {
                if (GetComponentInParent<SceneryAssembly>())
                {
                    AssignInstanceId();
                }
            }

            SetTracking(true);
        }

        /// <summary>
        /// Completes the pending undo action with the release pose and networks it. The fields are
        /// always reset and undo is re-enabled, even when no action was recorded.
        /// </summary>
        public void ManipulationEnd()
        {
            if (undoAction != null)
            {
                switch (undoActionType)
                {
                    case NetworkedUndoBehaviour.UndoActionType.Move:
                        (undoAction as MoveAction).SetRedoPosition(transform.localPosition, transform.localRotation);
                        break;
                    case NetworkedUndoBehaviour.UndoActionType.MoveScenery:
                        (undoAction as MoveSceneryAction).SetRedoPosition(transform.localPosition, transform.localRotation);
                        break;
                    default:
                        break;
                }

                if (ApplicationManager.Instance.UndoActionListener != null)
                {
                    undoAction.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);
                }
            }

            undoAction = null;
            undoActionType = NetworkedUndoBehaviour.UndoActionType.None;
            SetTracking(false);

            UndoManager.Instance.SetState(true);
        }
        
        /// <summary>
        /// Returns the existing ComponentInstance or creates one, giving the node a
        /// MeshNodeViewModel if it lacks one and setting up the bounding box from its renderer
        /// bounds.
        /// </summary>
        public static ComponentInstance EnsureComponentInstance(GameObject meshNode, Transform root)
        {
            ComponentInstance componentInstance = null;
            componentInstance = meshNode.GetComponent<ComponentInstance>();

            if (componentInstance == null)
            {
                float scale = root.localScale.x;

                bool requireBuildBounds = false;

                bool alreadyProcessed = false;

                var node = meshNode.GetComponent<MeshNodeViewModel>();

                // A mesh that is the only child of a node with a view model copies that parent's
                // data and so counts as already processed.
                if (node == null && meshNode.transform.parent.childCount == 1)
                {
                    node = meshNode.transform.parent.GetComponent<MeshNodeViewModel>();
                    if (node != null)
                    {
                        var parentNode = meshNode.AddComponent<MeshNodeViewModel>();
                        parentNode.Clone(node, scale);
                        requireBuildBounds = true;
                        alreadyProcessed = true;
                    }
                }

                // Add missing MeshNodeViewModel
                if (node == null)
                {
                    // Calculate the CAD model may need to record some data for when the model is reloaded
                    // This is to record the information that a CAD model is a child of an exploded node
                    // And should not be considered for grouping reassembly later

                    node = meshNode.AddComponent<MeshNodeViewModel>();
                    MeshNodeViewModel grandParentNode = node.transform.parent.GetComponent<MeshNodeViewModel>();

                    if (grandParentNode != null)
                    {
                        node.SetInstanceName(grandParentNode.InstanceName);
                        node.SetAssembly(grandParentNode.Assembly);
                    }

                    Transform parent = node.transform.parent;
                    Quaternion savedRot = node.transform.localRotation;
                    Vector3 savedPos = node.transform.localPosition;
                    Vector3 savedScale = node.transform.localScale;

                    // The node is detached and laid flat at the root scale so the renderer bounds
                    // are measured axis-aligned in model space; the saved local pose is put back
                    // afterwards.
                    node.transform.parent = null;
                    node.transform.localScale = Vector3.one * scale;
                    node.transform.rotation = Quaternion.identity;
                    node.transform.localPosition = Vector3.zero;

                    // Start bounds calculation
                    if (node.GetComponent<Renderer>() != null)
                    {
                        node.RendererBounds = node.GetComponent<Renderer>().bounds;
                        // CentreR is stored unscaled; SetBoundingBoxCentre later scales it back.
                        node.CentreR = node.RendererBounds.center / scale;
                    }
                    // End bounds calculation

                    node.transform.parent = parent;
                    node.transform.localRotation = savedRot;
                    node.transform.localPosition = savedPos;
                    node.transform.localScale = savedScale;

                    requireBuildBounds = true;
                    alreadyProcessed = false;
                }
                else
                {
                    requireBuildBounds = true;
                    // A node that already had a view model is treated as already processed.
                    alreadyProcessed = requireBuildBounds;
                }
                componentInstance = meshNode.AddComponent<ComponentInstance>();
                componentInstance.RootTransform = root;
                componentInstance.OriginalParentTransform = componentInstance.transform.parent;
                if (requireBuildBounds)
                {
                    requireBuildBounds = false;
                    componentInstance.SetBoundingBoxCentre(node.CentreR, scale);
                    if (alreadyProcessed)
                    {
                        alreadyProcessed = false;

                        // Start bounds calculation
                        if (node.BoundsRecalculated == true) // Primary or Secondary Assembly Component which has been moved already by the user
                        {
                            node.RecalculateBounds();
                            componentInstance.RecalculateBounds();
                        }
                        else // Primary and Secondary Model on original layout load, where results could be incorrect, hence the recalculation of bounds
                        {
                            // The box is counter-rotated by the node's rotation relative to the
                            // root so it lines up with the mesh's model axes.
                            var contextRootTransform = root;
                            var bb_rot = Quaternion.Inverse(contextRootTransform.rotation) * node.transform.rotation;
                            componentInstance.SetBoundingBoxRotation(Quaternion.Inverse(bb_rot));
                        }
                        // End bounds calculation
                    }
                }

                // This variable being not null means the model is in a constructed scenery model
                if (GuidesManager.Instance != null && componentInstance.transform.GetComponentInParent<SceneryAssembly>() != null && componentInstance.transform.GetComponentInParent<GuideAssembly>() == null)
                {
                    componentInstance.SetGuidesLayoutModel(true);
                    componentInstance.SetGuidesLock(true);
                }
            }

            return componentInstance;
        }

        public void ShowBoundingBox(Material boxMaterial)
        {
            if (GuidesManager.Instance != null && _guidesLayoutModel || GuidesManager.Instance != null && GuidesManager.Instance.CurrentMode != GuidesManager.Mode.Author && GuidesLockOn)
            {
                return;
            }

            if (_box != null)
            {
                _renderer.material = boxMaterial;
                _box.SetActive(true);
            }
        }

        public void HideBoundingBox()
        {
            if (_box != null)
            {
                _box.SetActive(false);
            }
        }

        /// <summary>
        /// Assigns an id only while InstanceId is negative, so a second call only logs. Scenery
        /// parts are registered under their assembly. Other parts report to the outermost ancestor
        /// ComponentInstance as a sub-component when one exists.
        /// </summary>
        public void AssignInstanceId(int? instanceId = null)
        {
            Debug.LogFormat("In AssignInstanceId for gameobject {0}, InstanceId currently {1}", name, InstanceId);
            if (InstanceId < 0)
            {
                if (instanceId == null)
                {
                    InstanceId = BaseComponentManager.Instance.AssignComponentInstance(this);
                }
                else
                {
                    InstanceId = instanceId.Value;
                    BaseComponentManager.Instance.AddComponent(InstanceId, this);
                }

                Debug.LogFormat("Component Instance {0} assigned id={1}", name, InstanceId);

                SceneryAssembly sceneryAssembly = GetComponentInParent<SceneryAssembly>();

                if (sceneryAssembly)
                {
                    BaseComponentManager.Instance.AddDisassembledScenery(sceneryAssembly.InstanceId, this);
                }

                UndoManager.Instance.SetTransform(FullPath, transform);

                if (_actionListener != null)
                {
                    if (sceneryAssembly != null)
                    {
                        _actionListener.SceneryComponentAdd(sceneryAssembly.InstanceId, InstanceId, FullPath);
                    }
                    else
                    {
                        int parentId = -1;

                        Transform root = transform.parent;

                        // Search for the top node of this hierarchy
                        while (root != null)
                        {
                            // Each node other than this one should have its own ComponentInstance
                            if (root.GetComponent<ComponentInstance>() != null)
                            {
                                parentId = root.GetComponent<ComponentInstance>().InstanceId;
                            }

                            root = root.parent;
                        }

                        if (parentId != -1) // This is a subassembly
                        {
                            _actionListener.SubComponentAdd(parentId, InstanceId, FullPath);
                        }
                    }

                }
            }
            else
            {
                Debug.LogFormat("Component Instance {0} has not networked an ID as ID currently = {1}", name, InstanceId);
            }
        }

        /// <summary>
        /// Applies only while InstanceId is still -1 as set in Awake, so references are never
        /// overwritten.
        /// </summary>
        public void SetReferences(int instanceId, Guid modelId, CADFile cadFile)
        {
            if (InstanceId == -1)
            {
                InstanceId = instanceId;
                _modelId = modelId;
                _cadFile = cadFile;

                BaseComponentManager.Instance.AddComponent(InstanceId, this);
            }
        }

        /// <summary>
        /// Calls are forwarded to the original model when this is a swap alternative. Tracking
        /// starts only when there is a listener and an id; without a listener, ending tracking just
        /// flags the layout data as Moved.
        /// </summary>
        public void SetTracking(bool isTracking)
        {
            if (AlternativeComponentModel == null)
            {
                BaseComponentManager.Instance.NotifyComponentInstanceIsTrackingStateChanged(this, isTracking);
                if (_actionListener != null)
                {
                    if (InstanceId >= 0)
                    {
                        if (isTracking)
                        {
                            if (!_isTracking)
                            {
                                _isTracking = true;
                                // The _isTracking guard prevents a second tracking coroutine.
                                // Clearing the flag lets the running one send its final pose and
                                // exit.
                                StartCoroutine(TrackTransform());
                            }
                        }
                        else
                        {
                            if (_isTracking)
                            {
                                _isTracking = false;
                            }
                        }
                    }
                }
                else
                {
                    if (isTracking == false)
                    {
                        // Mark a relevant layout component as modified so the change can be saved
                        // NOTE: Because layout data exists in "persistent" (or 'Plugin') files, so this information does not get saved when the program exits
                        var layoutData = BaseComponentManager.Instance.GetLayoutData(gameObject);
                        if (layoutData != null && layoutData.Status == LayoutComponent.ComponentStatus.Unchanged)
                        {
                            layoutData.Status = LayoutComponent.ComponentStatus.Moved;
                        }
                    }
                }
            }
            else
            {
                AlternativeComponentModel.OriginalComponentModel.ComponentInstance.SetTracking(isTracking);
            }
        }

        /// <summary>
        /// Stores the target and either applies it at once or starts one animation; if an animation
        /// is already running, only the target changes and the running coroutine picks it up next
        /// frame. An inactive object cannot run coroutines, so it is snapped instead.
        /// </summary>
        public void SetTransform(Vector3 position, Vector3 rotation, bool isAnimating = true)
        {
            _targetPosition = position;
            _targetRotation = Quaternion.Euler(rotation);

            if (!isAnimating)
            {
                SetTransformNoAnimate();
            }
            else if (!_isAnimating)
            {
                _isAnimating = true;
                if (gameObject.activeSelf)
                {
                    StartCoroutine(AnimateTransform());
                }
                else
                {
                    SetTransformNoAnimate();
                }
            }
        }

        public void SetLocalUp(Vector3 up)
        {
            transform.localRotation = Quaternion.FromToRotation(Vector3.up, up) * _originalRotation;
        }

        public void ResetRotation()
        {
            transform.localRotation = _originalRotation;

            UpdateTransform();
        }

        /// <summary>
        /// Rotates about the bounding box centre rather than the pivot. A temporary parent is
        /// placed at the box, the part is attached to it, the temporary parent's rotation is reset,
        /// and then the part is detached. ghostReset picks the layout starting rotation instead of
        /// the original rotation.
        /// </summary>
        public void ResetSceneryRotation(bool ghostReset = false)
        {
            // Save parent
            Transform savedParent = transform.parent;

            // Make a point object and set parent.
            Transform pointObject = new GameObject().transform;
            pointObject.SetParent(savedParent);

            // Match position to bounding box as we know this will be the bounding box position
            pointObject.SetPositionAndRotation(_box.transform.position, transform.rotation);

            // Parent this to
            transform.SetParent(pointObject);

            // Transform pivot will reset as its parent has been reset to its original rotation
            pointObject.localRotation = ghostReset ? _layoutStartingRotation : _originalRotation; 

            transform.SetParent(savedParent);

            // Destroy TempTransform
            Destroy(pointObject.gameObject);

            UpdateTransform();
        }

        public void ResetPosition()
        {
            transform.localPosition = _originalPosition;

            UpdateTransform();
        }

        /// <summary>
        /// A rotated part whose box centre is off the pivot needs the centre-preserving offset;
        /// otherwise the position is set through a temporary parent in the same way.
        /// </summary>
        public void ResetSceneryPosition()
        {
            // Check if the component has been rotated (Off center with parent)
            if (BoxCentre != Vector3.zero && transform.localRotation != _originalRotation)
            { 
                ResetSceneryPositionOffCentre();
            }
            else
            {
                // Else just move the component back to its original position (Unless the parent has been moved)

                // Save parent
                Transform savedParent = transform.parent;

                // Make a point object and set parent.
                Transform pointObject = new GameObject().transform;
                pointObject.SetParent(savedParent);

                // Match position to bounding box as we know this will be the bounding box position
                pointObject.SetPositionAndRotation(transform.position, _box.transform.rotation);

                // Parent this to
                transform.SetParent(pointObject);

                // Transform pivot will reset as its parent has been reset to its original rotation
                pointObject.localPosition = _originalPosition;

                transform.SetParent(savedParent);

                // Destroy TempTransform
                Destroy(pointObject.gameObject);
                UpdateTransform();
            }
        }

        public void ResetOriginalPositionRotation()
        {
            ResetRotation();

            ResetPosition();
        }

        public void ResetSceneryPositionAndRotation()
        {
            ResetSceneryRotation();

            ResetSceneryPosition();
        }

        public void ResetSceneryToGhost()
        {
            ResetSceneryRotation(true);

            ResetSceneryPosition();
        }

        public void ResetToGhost()
        {
            transform.rotation = _ghostVisuals.transform.rotation;

            ResetPosition();

            UpdateTransform();
        }

        /// <summary>
        /// Shares the pose only when this client is the presenter, then flags the layout data as
        /// Moved; a swap alternative forwards the call to its original.
        /// </summary>
        public void UpdateTransform()
        {
            if (AlternativeComponentModel == null)
            {
                if (_actionListener != null && InstanceId >= 0 && MultiUserManager.Instance.IsPresenter)
                {
                    // Take the component out of its assembly to ensure that updates are not applied to its ancestors
                    Transform parent = transform.parent;
                    transform.parent = OriginalParentTransform;

                    _actionListener.ComponentTransform(InstanceId, transform.localPosition, transform.localRotation.eulerAngles);

                    transform.parent = parent;
                }

                // Mark a relevant layout component as modified so the change can be saved
                // NOTE: Because layout data exists in "persistent" (or 'Plugin') files, so this information does not get saved when the program exits
                var layoutData = BaseComponentManager.Instance.GetLayoutData(gameObject);
                if (layoutData != null && layoutData.Status == LayoutComponent.ComponentStatus.Unchanged)
                {
                    layoutData.Status = LayoutComponent.ComponentStatus.Moved;
                }
            }
            else
            {
                AlternativeComponentModel.OriginalComponentModel.ComponentInstance.UpdateTransform();
            }
        }

        /// <summary>
        /// Divides the box scale by the root scale and stores BoxCentre back in scaled units.
        /// Example: with a scale of 0.5 and a local position of (2,0,0), BoxCentre is (1,0,0).
        /// </summary>
        public void SetBoundingBoxCentre(Vector3 position, float scale)
        {
            if (_box == null)
            {
                BuildBounds();
            }

            _box.transform.localScale = _box.transform.localScale / scale;
            _box.transform.localPosition = position;
            BoxCentre = _box.transform.localPosition * scale;
        }

        public void SetBoundingBoxRotation(Quaternion rotation)
        {
            _box.transform.localRotation = rotation;
            // The box's local position is rotated together with its rotation so it stays on the
            // same spot of the mesh.
            _box.transform.localPosition = rotation * _box.transform.localPosition;
        }

        public void SetBoundingBoxGlobalPosition(Vector3 position)
        {
            _box.transform.position = position;
        }

        public void SetBoundingBoxGlobalRotation(Quaternion rotation)
        {
            _box.transform.rotation = rotation;
        }

        /// <summary>
        /// BuildCustomBounds is a fallback for when BuildBounds cannot find a view model and leaves
        /// _box null.
        /// </summary>
        public void SetBoundingBox(Vector3 centre, Vector3 scale)
        {
            if (_box == null)
            {
                BuildBounds();
            }
            if (_box == null)
            {
                BuildCustomBounds();
            }
            _box.transform.position = centre;
            _box.transform.localScale = scale;
            Bounds = scale;
        }

        public void SetBoundingBox(Bounds overrideBounds)
        {
            if (_box == null)
            {
                BuildBounds();
            }
            if (_box == null)
            {
                BuildCustomBounds();
            }
            _box.transform.position = overrideBounds.center;
            _box.transform.rotation = Quaternion.identity;

            // The size is divided by the node scale so the local scale matches world size under a
            // scaled parent.
            float nodeScale = (_nodeVM != null ? _nodeVM.transform : transform).localScale.x;
            _box.transform.localScale = overrideBounds.size / nodeScale;
            Bounds = overrideBounds.size / nodeScale;
        }

        public Vector3 GetWorldCentre()
        {
            return _box.transform.position;
        }

        /// <summary>
        /// (-0.5, -0.5, -0.5) is a corner of the unit cube primitive in box space.
        /// </summary>
        public Vector3 WorldBottomLeftCorner()
        {
            Vector3 localBottomRightCorner = new Vector3(-0.5f, -0.5f, -0.5f);
            return _box.transform.TransformPoint(localBottomRightCorner);
        }

        /// <summary>
        /// Picks the lowest of the six face centres in world Y, which gives the bottom face
        /// whatever the box's rotation, and lifts it by 1 mm.
        /// </summary>
        public Vector3 GetLowerCentre()
        {
            Vector3[] localMidPoints = new Vector3[]
            {
                _box.transform.TransformPoint(new Vector3(0.5f, 0, 0)),
                _box.transform.TransformPoint(new Vector3(0, 0.5f, 0)),
                _box.transform.TransformPoint(new Vector3(0f, 0, 0.5f)),
                _box.transform.TransformPoint(new Vector3(-0.5f, 0f, 0)),
                _box.transform.TransformPoint(new Vector3(0, -0.5f, 0)),
                _box.transform.TransformPoint(new Vector3(0, 0, -0.5f))
            };

            int lowestYIndex = 0;

            for (int i = 1; i < localMidPoints.Length; i++)
            {
                if (localMidPoints[i].y < localMidPoints[lowestYIndex].y)
                {
                    lowestYIndex = i;
                }
            }

            localMidPoints[lowestYIndex].y += 0.001f;

            return localMidPoints[lowestYIndex];
        }

        public Vector3 GetWorldBounds()
        {
            return _renderer.bounds.size;
        }

        public void SetOriginalRotation(Quaternion originalRotation)
        {
            _originalRotation = originalRotation;
        }

        public void SetGuidesLock(bool locked)
        {
            _guidesLockOn = locked;
            var layoutData = BaseComponentManager.Instance.GetLayoutData(gameObject);
            if (locked)
            {
                if (layoutData != null)
                {
                    layoutData.Type = LayoutComponent.ComponentType.Locked;
                }
            }
            else
            {
                if (layoutData != null)
                {
                    layoutData.Type = LayoutComponent.ComponentType.Movable;
                }
            }
        }

        public void SetGuidesLayoutModel(bool isLayoutModel)
        {
            _guidesLayoutModel = isLayoutModel;
        }

        public void SetOriginalComponentModelReference(OriginalComponentModel originalComponentModel)
        {
            IsSwapComponentReferencePresent = true;
            OriginalComponentModel = originalComponentModel;
        }

        public void SetAlternativeComponentModelReference(AlternativeComponentModel alternativeComponentModel)
        {
            IsSwapComponentReferencePresent = true;
            AlternativeComponentModel = alternativeComponentModel;
        }

        /// <summary>
        /// Runs once; without a view model it returns early, leaves _box null and keeps
        /// _boundsBuilt false so a later call can retry.
        /// </summary>
        public void BuildBounds()
        {
            if (!_boundsBuilt)
            {
                if (_nodeVM == null)
                {
                    _nodeVM = GetComponentInChildren<MeshNodeViewModel>();
                }
                if (_nodeVM == null)
                {
                    return;
                }
                _isScenery = _nodeVM.GetComponentInParent<SceneryAssembly>() != null;

                _box = GameObject.CreatePrimitive(PrimitiveType.Cube);
                _box.name = BOX_NAME;
                _renderer = _box.GetComponent<Renderer>();

                BoxCollider c = _box.GetComponent<BoxCollider>();
                if (c)
                {
                    // The collider is removed so the box does not block rays or grabs aimed at the
                    // part.
                    DestroyImmediate(c);
                }
                _box.SetActive(false);
                _box.transform.SetParent(transform, false);

                // Rotation is set in MeshNodeViewModel to revert relevant models back to their original, there are no longer any unique handling inside the Bounding Box

                if (_nodeVM.RendererBounds.size == Vector3.zero)
                {
                    _nodeVM.SelfGenerateBounds();
                    Bounds = _nodeVM.RendererBounds.size * _nodeVM.transform.localScale.x;
                    BoxCentre = _nodeVM.RendererBounds.center;
                    _box.transform.position = BoxCentre;
                    _box.transform.localScale = Bounds;
                }
                else
                {
                    Bounds = _nodeVM.RendererBounds.size * _nodeVM.transform.localScale.x;
                    BoxCentre = Vector3.zero;

                    // The model was parented to the root object which is scaled
                    // Thus, we need to remove the scale of the root.
                    if (_isScenery)
                    {
                        Bounds /= _nodeVM.transform.localScale.x;
                    }

                    _box.transform.localPosition = BoxCentre;
                    // The 0.002 margin keeps the box faces just outside the mesh surface.
                    _box.transform.localScale = Bounds + new Vector3(0.002f, 0.002f, 0.002f);
                }

                // Store the original bounds for reference later in case it needs to reset the bounds
                OriginalBounds = Bounds;
                OriginalBoundsCentreOffset = _nodeVM.CentreR;


                _boundsBuilt = true;
            }
        }

        /// <summary>
        /// Rebuilds the box from current renderer bounds after a part has moved, measuring the mesh
        /// flat at the root scale like EnsureComponentInstance does. It assumes _box already
        /// exists.
        /// </summary>
        public void RecalculateBounds()
        {
            if (_nodeVM == null)
            {
                _nodeVM = GetComponentInChildren<MeshNodeViewModel>();
            }
            if (_nodeVM == null)
            {
                return;
            }

            _isScenery = _nodeVM.GetComponentInParent<SceneryAssembly>() != null;

            // Rotation is set in MeshNodeViewModel to revert relevant models back to their original, there are no longer any unique handling inside the Bounding Box

            if (_nodeVM.RendererBounds.size == Vector3.zero)
            {
                _nodeVM.SelfGenerateBounds();
                Bounds = _nodeVM.RendererBounds.size * _nodeVM.transform.localScale.x;
                BoxCentre = _nodeVM.RendererBounds.center;
                _box.transform.position = BoxCentre;
                _box.transform.localScale = Bounds;
                OriginalBoundsCentreOffset = _box.transform.localPosition;
            }
            else
            {
                Bounds = _nodeVM.RendererBounds.size;

                var root_transform = GetComponentInParent<SceneryAssembly>();

                BoxCentre = _nodeVM.RendererBounds.center;

                Transform tempOriginalBoundingBoxParent = _box.transform.parent;
                // The box is unparented so BoxCentre is applied as a world position, then
                // reparented while keeping that world pose.
                _box.transform.parent = null;
                _box.transform.position = BoxCentre;
                _box.transform.SetParent(tempOriginalBoundingBoxParent, true);

                if (!GetComponent<Renderer>())
                {
                    _box.transform.rotation = Quaternion.identity;
                    _nodeVM = GetComponent<MeshNodeViewModel>();
                }
                else
                {
                    // The rotation requires the current part's local rotation as the parent rotation is messed up for moved models - remedied by creating a duplicate of the node to get the original local rotation
                    _box.transform.localRotation = Quaternion.identity;

                    // Start bounds recalculation
                    var node = GetComponent<MeshNodeViewModel>();

                    if (RootTransform == null)
                    {
                        // This throws when there is no RootTransform and no SceneryAssembly
                        // ancestor.
                        RootTransform = GetComponentInParent<SceneryAssembly>().transform;
                    }

                    // Calculate the CAD model may need to record some data for when the model is reloaded
                    float scale = RootTransform.localScale.x;

                    Transform parent = node.transform.parent;
                    Quaternion savedRot = node.transform.localRotation;
                    Vector3 savedPos = node.transform.localPosition;
                    Vector3 savedScale = node.transform.localScale;

                    node.transform.parent = null;
                    node.transform.localScale = Vector3.one * scale;
                    node.transform.rotation = Quaternion.identity;
                    node.transform.localPosition = Vector3.zero;

                    // Start bounds calculation
                    if (node.GetComponent<Renderer>() != null)
                    {
                        node.RendererBounds = node.GetComponent<Renderer>().bounds;
                        node.CentreR = node.RendererBounds.center / scale;
                    }
                    // End bounds calculation

                    node.transform.parent = parent;
                    node.transform.localRotation = savedRot;
                    node.transform.localPosition = savedPos;
                    node.transform.localScale = savedScale;

                    SetBoundingBoxCentre(node.CentreR, scale);
                    Bounds = node.RendererBounds.size / scale;
                    // End bounds recalculation
                }

                _box.transform.localScale = Bounds + new Vector3(0.002f, 0.002f, 0.002f);
                // Bounds takes the padded scale, so each recalculation adds another 0.002.
                Bounds = _box.transform.localScale;
                OriginalBoundsCentreOffset = _nodeVM.CentreR;
            }

            _boundsBuilt = true;
        }

        public void SetMissingComponentBounds(Vector3 missingBounds)
        {
            Bounds = missingBounds;
        }

        public void SetTransformConstraints(TransformConstraints constraints)
        {
            if (constraints != null)
            {
                Constraints = constraints;
            }
        }

        /// <summary>
        /// This method is used to inform the caller whether the state of this
        /// component instance needs to be saved; this typically comes down to
        /// whether its transform has been changed since the layout was loaded.
        /// </summary>
        /// <returns></returns>
        public bool ShouldComponentBeSaved()
        {
            return ForceComponentSave || HasComponentMoved();
        }

        /// <summary>
        /// If an animation is still running the pose is first forced to its target, so this check
        /// sees the final pose rather than a midway frame; note this has the side effect of ending
        /// the animation visually.
        /// </summary>
        public bool HasComponentMoved()
        {
            bool hasMoved = false;
            if (_isAnimating)
            {
                transform.localPosition = _targetPosition;
                transform.localRotation = _targetRotation;
            }
            if (_originalPosition != transform.localPosition || _originalRotation != transform.localRotation)
            {
                hasMoved = true;
            }

            return hasMoved;
        }

        public void EndTransformAnimation()
        {
            if (_isAnimating)
            {
                transform.localPosition = _targetPosition;
                transform.localRotation = _targetRotation;
            }
        }

        /// <summary>
        /// Ghosts are created and destroyed based on whether or not the component is managed by an assembly. This is
        /// due to issues involving snapping directly to a parent via CreateAtSelfPos etc
        /// </summary>
        public void StartGhostsOnGrab()
        {
            // When the part starts inside snapping range the ghost is shown only once it leaves
            // that range, as checked by the coroutine.
            CreateGhostClone();
            
            if (!IsComponentInSnappingRange())
            {
                _ghostVisuals.gameObject.SetActive(true);
            }
            else
            {
                _ghostCheck = CheckIfGhostShouldSpawn();
                StartCoroutine(_ghostCheck);
            }
        }

        /// <summary>
        /// StopCoroutine needs the same enumerator that was started, which is why _ghostCheck is
        /// kept in a field.
        /// </summary>
        public void StopGhosts()
        {
            if (GhostCreated)
            {
                _ghostVisuals.gameObject.SetActive(false);
            }

            StopCoroutine(_ghostCheck);
        }

        /// <summary>
        /// Resets both the ghost pose and the reset target to the current pose; _originalRotation
        /// is left unchanged.
        /// </summary>
        public void UpdateStartingPositionAndRotation()
        {
            _originalPosition = transform.localPosition;
            _layoutStartingRotation = transform.localRotation;
        }

        public void UpdateStartingPositionAndRotation(Vector3 position, Vector3 rotation)
        {
            _originalPosition = position;
            _layoutStartingRotation = Quaternion.Euler(rotation);
        }

        #region Private Methods

        /// <summary>
        /// In range means the part centre lies closer to the ghost than half the box diagonal.
        /// Example: a lossy scale of (2, 2, 1) gives a magnitude of 3, so the range is 1.5 units.
        /// </summary>
        public bool IsComponentInSnappingRange()
        {
            // We want to calculate the size of the magnitude only once
            float magnitudeHalved = _box.transform.lossyScale.magnitude / SNAP_RANGE_DIVIDER;

            // The component is in range if it is closer to the ghost than half the bounding box size
            return Mathf.Abs(Vector3.Distance(
                (_componentRenderer != null) ? _componentRenderer.bounds.center : transform.position,
                _ghostVisuals.GhostPosition)) < magnitudeHalved;
        }

        /// <summary>
        /// Build a string representing the hierarchical path to this component
        /// </summary>
        /// <returns></returns>
        private string CalculateFullPath()
        {
            Transform currentNode = transform;
            List<string> nodeNames = new List<string>();

            // We need something to tell us to stop...
            var juicyFruit = BaseComponentManager.Instance.transform;
            // With guides present the walk stops at the parent of the guides manager; this loop
            // never ends if that node is not an ancestor.
            if (GuidesManager.Instance != null)
            {
                juicyFruit = GuidesManager.Instance.transform.parent;
            }
            while (currentNode != juicyFruit)
            {
                // Components in a hierarchy below a top-level component
                // (like a sub-assembly) only need to provide the tokenised 
                // name (so we can support >2 levels of hierarchy)
                if (currentNode != transform && currentNode.GetComponent<ComponentInstance>())
                {
                    string nodeName = currentNode.GetComponent<ComponentInstance>().FullPath;
                    if (!string.IsNullOrEmpty(nodeName))
                    {
                        nodeNames.Add(nodeName);
                        break;
                    }
                }

                nodeNames.Add(currentNode.name);
                currentNode = currentNode.parent;
            }

            nodeNames.Reverse();
            return string.Join("|", nodeNames.ToArray());
        }

        /// <summary>
        /// Coroutine that eases toward _targetPosition/_targetRotation each frame and snaps once
        /// within 0.01 units and 0.5 degrees, so the loop always ends on the exact target; on exit
        /// it flags the layout data as Moved and clears _isAnimating so a later SetTransform can
        /// start a new run.
        /// </summary>
        private IEnumerator AnimateTransform()
        {
            // SmoothDamp requires a velocity but we don't need to manage it
            Vector3 velocity = Vector3.zero;

            bool isAnimating;

            do
            {
                isAnimating = false;

                if (Vector3.Distance(transform.localPosition, _targetPosition) > 0.01f)
                {
                    isAnimating = true;
                    transform.localPosition = Vector3.SmoothDamp(transform.localPosition, _targetPosition, ref velocity, 0.1f);
                }
                else
                {
                    transform.localPosition = _targetPosition;
                }

                if (Quaternion.Angle(transform.localRotation, _targetRotation) > 0.5f)
                {
                    isAnimating = true;
                    // Lerp by deltaTime * 20 moves a fixed share of the remaining angle each
                    // frame; at 60 fps that is about a third, so the angle shrinks geometrically
                    // until the 0.5 degree snap.
                    transform.localRotation = Quaternion.Lerp(transform.localRotation, _targetRotation, Time.deltaTime * 20f);
                }
                else
                {
                    transform.localRotation = _targetRotation;
                }

                if (LinkedSectionBoxUpdater != null)
                {
                    LinkedSectionBoxUpdater.UpdateSectioning();
                }

                // Yield only while still moving, so the final frame applies both snaps and the
                // section box update before the loop ends.
                if (isAnimating)
                {
                    yield return null;
                }
            }
            while (isAnimating);

            // Mark a relevant layout component as modified so the change can be saved
            // NOTE: Because layout data exists in "persistent" (or 'Plugin') files, so this information does not get saved when the program exits
            var layoutData = BaseComponentManager.Instance.GetLayoutData(gameObject);
            if (layoutData != null && layoutData.Status == LayoutComponent.ComponentStatus.Unchanged)
            {
                layoutData.Status = LayoutComponent.ComponentStatus.Moved;
            }

            _isAnimating = false;
            MinimapManager.Instance.UpdateMapRender();
        }

        /// <summary>
        /// Runs while not tracking; the ghost appears once the part leaves snapping range. A
        /// finished enumerator cannot be restarted by StartCoroutine, so a new one is created for
        /// each grab.
        /// </summary>
        private IEnumerator CheckIfGhostShouldSpawn()
        {
            while (!_isTracking)
            {
                // Creating the ghost needs to be deferred - and not done instantly
                if (!IsComponentInSnappingRange() && !GhostCreated)
                {
                    _ghostVisuals.gameObject.SetActive(true);
                }

                yield return null;
            }
        }

        /// <summary>
        /// Build a bounding box from the already calculated bounds
        /// </summary>
        private void BuildCustomBounds()
        {
            _box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            _box.name = BOX_NAME;
            _renderer = _box.GetComponent<Renderer>();

            BoxCollider c = _box.GetComponent<BoxCollider>();
            if (c)
            {
                DestroyImmediate(c);
            }
            _box.SetActive(false);
            _box.transform.SetParent(transform, false);
        }

        private void SetTransformNoAnimate()
        {
            transform.localPosition = _targetPosition;
            transform.localRotation = _targetRotation;

            // Mark a relevant layout component as modified so the change can be saved
            // NOTE: Because layout data exists in "persistent" (or 'Plugin') files, so this information does not get saved when the program exits
            var layoutData = BaseComponentManager.Instance.GetLayoutData(gameObject);
            if (layoutData != null && layoutData.Status == LayoutComponent.ComponentStatus.Unchanged)
            {
                layoutData.Status = LayoutComponent.ComponentStatus.Moved;
            }

            _isAnimating = false;
        }

        /// <summary>
        /// Sends the pose to the listener at most every UPDATE_TIME (0.5 s) while tracking, then
        /// sends one last pose after tracking stops so the final resting pose is always shared.
        /// </summary>
        private IEnumerator TrackTransform()
        {
            float timeToUpdate = Time.time + UPDATE_TIME;

            var scenery = GetComponentInParent<SceneryAssembly>();

            Transform parent;

            while (_isTracking)
            {
                if (Time.time > timeToUpdate)
                {
                    timeToUpdate = Time.time + UPDATE_TIME;

                    // Take the component out of its assembly to ensure that updates are not applied to its ancestors
                    parent = transform.parent;
                    transform.parent = OriginalParentTransform;
                    _actionListener.ComponentTransform(InstanceId, transform.localPosition, transform.localRotation.eulerAngles);
                    transform.parent = parent;
                }

                yield return null;
            }

            // Take the component out of its assembly to ensure that updates are not applied to its ancestors
            parent = transform.parent;
            transform.parent = OriginalParentTransform;
            _actionListener.ComponentTransform(InstanceId, transform.localPosition, transform.localRotation.eulerAngles);
            transform.parent = parent;

            // Mark a relevant layout component as modified so the change can be saved
            // NOTE: Because layout data exists in "persistent" (or 'Plugin') files, so this information does not get saved when the program exits
            var layoutData = BaseComponentManager.Instance.GetLayoutData(gameObject);
            if (layoutData != null && layoutData.Status == LayoutComponent.ComponentStatus.Unchanged)
            {
                layoutData.Status = LayoutComponent.ComponentStatus.Moved;
            }
        }
        /// <summary>
        /// Builds the ghost once and reuses it. The ghost is a material-swapped copy placed at the
        /// starting pose under the original parent, with colliders off and hidden until needed.
        /// </summary>
        private void CreateGhostClone()
        {
            if (_ghostVisuals == null)
            {
                GameObject clone = ObjectDuplicator.DuplicateObject(gameObject, true, BaseGlobalMaterialsManager.Instance.GhostCloneMat);
                clone.name = string.Format("Grab Snap GHOST: ({0})", gameObject.name);
                clone.transform.parent = OriginalParentTransform;
                // The bounding box is left out of the layer change.
                clone.SetLayerRecursively((LayerMask)LayerMask.NameToLayer("CADModel"), new List<Transform> { BoundingBox.transform });

                _ghostVisuals = clone.AddComponent<GhostVisuals>();
                _ghostVisuals.Initialise(transform, _ghostVisuals.transform, false);
                _ghostVisuals.SetAllCollidersActiveState(false);

                _ghostVisuals.EnableVisuals(transform, _ghostVisuals.transform);

                // Scenery Assembly modifies the position of its child objects - which leads to misplacement of the ghost position
                if (_isScenery)
                {
                    _ghostVisuals.transform.localPosition = _originalPosition;
                    _ghostVisuals.transform.SetParent(OriginalParentTransform);
                }
                else
                {
                    _ghostVisuals.transform.localPosition = _originalPosition;
                }

                _ghostVisuals.transform.localRotation = _layoutStartingRotation;
                _ghostVisuals.gameObject.SetActive(false);

                _componentRenderer = gameObject.GetComponent<MeshRenderer>();
            }
        }

        /// <summary>
        /// Rotating about the pivot shifts the box centre when the centre is off the pivot.
        /// variance is the rotation applied since the original, and BoxCentre - variance *
        /// BoxCentre is the offset that keeps the centre fixed. Example: BoxCentre (1,0,0) turned
        /// 90 degrees about Y becomes (0,0,-1), giving an offset of (1,0,1).
        /// </summary>
        private void ResetSceneryPositionOffCentre()
        {
            Quaternion variance = ((transform.localRotation) * Quaternion.Inverse(_originalRotation));
            
            
            Vector3 windowsVector = BoxCentre - variance*BoxCentre;
            
            transform.localPosition = _originalPosition + windowsVector;
            UpdateTransform();
        }

        /// <summary>
        /// Order matters: BuildBounds needs the node view model, InstanceId must be -1 before any
        /// SetReferences call, and the starting pose is captured before anything moves the part.
        /// </summary>
        private void Awake()
        {
            _actionListener = ApplicationManager.Instance.LayoutActionListener;
            BuildBounds();
            InstanceId = -1;
            _originalPosition = transform.localPosition;
            _originalRotation = transform.localRotation;
            _layoutStartingRotation = transform.localRotation;
            Constraints = new TransformConstraints(transform.position, transform.rotation, transform.parent, _originalPosition, _originalRotation);
            _ghostCheck = CheckIfGhostShouldSpawn();
        }

        private void OnDestroy()
        {
            // The box is a child, but it is destroyed explicitly because other code may have
            // reparented it.
            Destroy(_box);
        }
        #endregion
    }
}
