using System;
using System.Collections;
using System.Collections.Generic;
using Tallafen.ProductionLayout.ComponentManipulationAnalysis;
using Solrelia.InteractionMenu;
using Solrelia.Minimap;
using UnityEngine;
using XR;
using XR.External;
using XR.General;
using XR.QuadTree;
using XR.Utility;

namespace Tallafen.ProductionLayout
{
    /// <summary>
    /// Handles grabbing and manipulating of <see cref="ComponentInstance">component instances</see> within the game.
    /// </summary>
    public class GrabBehaviour : MonoBehaviour
    {
        [SerializeField]
        private UnityEngine.Material boxHierarchyMaterial;

        [SerializeField]
        private UnityEngine.Material boxLockedMaterial;

        [SerializeField]
        private UnityEngine.Material boxMoveMaterial;

        [SerializeField]
        private GameObject floorIndicator;

        [SerializeField]
        private float pushSensitivity = 1.0f;

        [SerializeField]
        private LayerMask layerMask;

        [Header("Layer Masks")]
        [SerializeField]
        private LayerMask _cadModelLayer;

        [SerializeField]
        private LayerMask _ignoreRaycastLayer;

        private readonly Dictionary<ComponentInstance, ComponentInstance[]> _assemblyNodes = new Dictionary<ComponentInstance, ComponentInstance[]>();

        private readonly Stack<ComponentInstance> _sceneryStack = new Stack<ComponentInstance>();

        private readonly HashSet<ComponentInstance> _selectedInstances = new HashSet<ComponentInstance>();

        private const float MaxSnapDistance = 2.0f;

        private const float MinSnapDistance = 0.2f;

        private const float rotateSpeed = 4.0f;

        private const float smallPositionOffset = 0.001f;

        private const float SnapPercent = 0.25f;

        private const float surfaceCheckTolerance = 0.005f;

        private const float surfaceUnsnapDistance = 0.5f;

        private bool _canSplitComponets;

        private ComponentManager _compManager;

        private GameObject _focusedObject;

        private GazeManagerDesktop _gazeManager;

        private GestureManagerDesktop _gestureManager;

        private ComponentInstance _grabbedInstance;

        private GameObject _grabbedRoot;

        private bool _hasEvents;

        private bool _isActive = true;

        private bool _isGrabbing;

        private bool _isGripping;

        private bool _isMultiSelect;

        private bool _isSceneryAssy;

        private LayoutComponent _layoutData;

        private float _pushAmount;

        private Vector3 _dropToFloorPoint = Vector3.zero;

        private int _rotateAmount;

        private SceneryAssembly _topObject;

        private Transform _trackingPoint;

        private bool _incrementMove = false;

        private int _cadModelLayerValue;

        private int _ignoreRaycastLayerValue;

        /// <summary>
        /// Determines whether the grab snap toggle is currently on.
        /// </summary>
        public bool IsGrabSnapToggleOn
        {
            get;
            set;
        }

        /// <summary>
        /// Disables grabbing.
        /// </summary>
        public void DisableGrab()
        {
            if (this._hasEvents)
            {
                this._hasEvents = false;
                this._gestureManager.PointerTriggerPressed -= this.StartGripping;
                this._gestureManager.PointerTriggerReleased -= this.StopGripping;
                this._gestureManager.GripFollowButtonDown -= this.StartGrabbing;
                this._gestureManager.GripFollowButtonUp -= this.StopGrabbing;

                UndoManager undoManager = UndoManager.Instance;
                if (undoManager != null)
                {
                    undoManager.AdditionalUndoHandlingActions -= this.UndoManagerReset;
                    undoManager.AdditionalRedoHandlingActions -= this.UndoManagerReset;
                }
            }
            // These removals run even when events were already off; taking away a handler that was
            // never added has no effect.
            this._gestureManager.ArrowPadPressedDown -= SelectHierarchy;
            this._gestureManager.ArrowPadPressedDown -= SelectMulti;
            this._gestureManager.MuteScrollWheelMovement = false;

            HideCurrentHoveredSelectionBoundingBoxes();

            if (_focusedObject != null)
            {
                GroupedComponent groupedComponent = _focusedObject.GetComponentInParent<GroupedComponent>();
                if (groupedComponent != null)
                {
                    GroupingManager.Instance.SetGroupingVisibility(groupedComponent.GroupedIndex, false);
                }
            }

            // Clearing the flags ends the grab coroutines on their next frame, so they restore
            // parents and record the undo.
            this.StopGripping();
            this.StopGrabbing();
        }

        /// <summary>
        /// Enables grabbing.
        /// </summary>
        public void EnabledGrab()
        {
            if (!this._hasEvents)
            {
                this._hasEvents = true;
                this._gestureManager.PointerTriggerPressed += this.StartGripping;
                this._gestureManager.PointerTriggerReleased += this.StopGripping;
                this._gestureManager.GripFollowButtonDown += this.StartGrabbing;
                this._gestureManager.GripFollowButtonUp += this.StopGrabbing;

                UndoManager undoManager = UndoManager.Instance;
                if (undoManager != null)
                {
                    undoManager.AdditionalUndoHandlingActions += this.UndoManagerReset;
                    undoManager.AdditionalRedoHandlingActions += this.UndoManagerReset;
                }

                base.StartCoroutine(MonitorGrabHover());
            }
        }

        /// <summary>
        /// Sets the active state of the behaviour.
        /// </summary>
        /// <param name="isActive">The new active state of the behaviour.</param>
        public void SetActiveState(bool isActive)
        {
            this._isActive = isActive;
            if (!isActive)
            {
                if (this._isGripping)
                {
                    this.StopGripping();
                }

                if (this._isGrabbing)
                {
                    this.StopGrabbing();
                }
            }
        }

        /// <summary>
        /// Sets the multi-select mode to either enabled or disabled.
        /// </summary>
        /// <param name="isActive">Whether to enable or disable multi-select mode.</param>
        public void SetMultiSelect(bool isActive)
        {
            // While scenery is hovered, the arrow pad handler of the old mode gives way to the new one.
            if (this._hasEvents && this._isSceneryAssy && _isMultiSelect != isActive)
            {
                if (isActive)
                {
                    this._gestureManager.ArrowPadPressedDown -= SelectHierarchy;
                    this._gestureManager.ArrowPadPressedDown += SelectMulti;
                }
                else
                {
                    this._gestureManager.ArrowPadPressedDown -= SelectMulti;
                    this._gestureManager.ArrowPadPressedDown += SelectHierarchy;
                }
            }
            _isMultiSelect = isActive;

            if (!isActive)
            {
                foreach(ComponentInstance item in _selectedInstances) 
                {
                    item.HideBoundingBox();
                }

                _selectedInstances.Clear();
            }
        }

        private void ActivateGrab(bool isTraditionalGrab)
        {
            // Proceed if a component instance is available and no grabbing or gripping is occurring.
            if (this._grabbedInstance != null && !_isGrabbing && !_isGripping)
            {
                // If layout data is null, directly invoke the grab monitor coroutine.
                if (this._layoutData == null)
                {
                    // Start the designated grab coroutine depending on the type of grab to perform
                    if (isTraditionalGrab)
                    {
                        // Mouse1
                        base.StartCoroutine(MonitorSecondaryGrab());
                    }
                    else
                    {
                        // Mouse0
                        base.StartCoroutine(MonitorPrimaryGrab());
                    }
                }
                else
                {
                    // Determine if the component being grabbed can be moved.
                    bool isMovable = false;

                    // Check if the component is part of a group.
                    GroupedComponent groupedComponent = this._grabbedInstance.GetComponent<GroupedComponent>();
                    // For a group, one locked member blocks the whole group. If prompts are on,
                    // the prompt is shown for the grabbed instance, not for the locked member.
                    if (groupedComponent)
                    {
                        // Iterate through all components in the group.
                        foreach (GroupedComponent component in GroupingManager.Instance.GetGroupedCollection(groupedComponent.GroupedIndex))
                        {
                            // If any component is locked, prompt to unlock and stop further processing.
                            LayoutComponent layoutData = this._compManager.GetLayoutData(component.gameObject);
                            if (layoutData.Type == LayoutComponent.ComponentType.Locked)
                            {
                                if (PreferenceManager.Instance.UnlockComponentQuestionPrompt)
                                {
                                    UnlockPromptQuestionManager.Instance.ShowPrompt(this._grabbedInstance);
                                }

                                return;
                            }
                        }

                        // If no components are locked, the group is considered movable.
                        isMovable = true;
                    }
                    else
                    {
                        // If not part of a group, check if the component is independently movable or locked.
                        if (this._layoutData.Type == LayoutComponent.ComponentType.Movable)
                        {
                            isMovable = true;
                        }
                        else if (this._layoutData.Type == LayoutComponent.ComponentType.Locked)
                        {
                            // Prompt to unlock if the component is locked.
                            if (PreferenceManager.Instance.UnlockComponentQuestionPrompt)
                            {
                                UnlockPromptQuestionManager.Instance.ShowPrompt(this._grabbedInstance);
                            }

                            return;
                        }
                    }

                    // If the item can be moved, proceed with invoking the grab monitor coroutine.
                    if (isMovable)
                    {
                        // Start the designated grab coroutine depending on the type of grab to perform
                        if (isTraditionalGrab)
                        {
                            // Mouse1
                            base.StartCoroutine(MonitorSecondaryGrab());
                        }
                        else
                        {
                            // Mouse0
                            base.StartCoroutine(MonitorPrimaryGrab());
                        }
                    }
                }
            }

            // When performing a traditional grab, disable UI interaction
            if (isTraditionalGrab)
            {
                this._gestureManager.SetBlockUIInteractionState(true);
            }
        }

        private void DummyHandler()
        {
        }           

        /// <summary>
        /// Runs every frame while events are hooked up, and does nothing while a grip or grab is
        /// active, so the grabbed target cannot change in the middle of a move.
        /// </summary>
        private IEnumerator MonitorGrabHover()
        {
            bool isScenery = false;

            do
            {
                GameObject hoveredObject = null;

                // Get component instance under the cursor if not currently hovering over UI
                if (!this._isGripping && !this._isGrabbing)
                {
                    hoveredObject = this._gazeManager.FocusedObject;
                    if (hoveredObject != this._focusedObject)
                    {
                        if (this._grabbedInstance != null)
                        {
                            HideCurrentHoveredSelectionBoundingBoxes();
                        }
                    }

                    // Determine whether there is a component instance under the cursor.
                    if (hoveredObject != null)
                    {
                        // Update grab instance and bounding box visuals
                        if (hoveredObject != this._focusedObject)
                        {
                            this._grabbedRoot = null;
                            // Check whether the CMA mode is not active to determine whether hovering a component can be grabbed or not.
                            if (!(ComponentManipulationAnalysisManager.Instance != null && ComponentManipulationAnalysisManager.Instance.InCMAMode))
                            {
                                // A scenery assembly parent wins over splitting and normal lookup;
                                // hovering it always works on a scenery assembly.
                                this._topObject = hoveredObject.GetComponentInParent<SceneryAssembly>();
                                if (this._topObject != null)
                                {
                                    isScenery = true;
                                    this._sceneryStack.Clear();
                                    this._grabbedRoot = this._topObject.gameObject;
                                    this._grabbedInstance = ComponentInstance.EnsureComponentInstance(hoveredObject, this._topObject.transform);
                                }
                                else if (this._canSplitComponets)
                                {
                                    // Scan upwards for highest GameObject under a ComponentInstance that has Children
                                    Transform iterator = hoveredObject.transform;
                                    Transform lastAttachment = null;
                                    while (iterator != null)
                                    {
                                        var instance = iterator.GetComponent<ComponentInstance>();
                                        if (instance != null)
                                        {
                                            if (lastAttachment == null)
                                            {
                                                lastAttachment = iterator;
                                            }

                                            this._grabbedRoot = iterator.gameObject;
                                        }

                                        iterator = iterator.parent;
                                    }

                                    if (this._grabbedRoot != null)
                                    {
                                        int cadModelLayer = LayerMask.NameToLayer("CADModel");
                                        int numberOfCADModelRenders = 0;
                                        foreach (MeshRenderer meshRenderer in lastAttachment.GetComponentsInChildren<MeshRenderer>())
                                        {
                                            if (meshRenderer.gameObject.layer == cadModelLayer)
                                            {
                                                numberOfCADModelRenders += 1;
                                            }
                                        }

                                        // When the nearest instance has exactly one CAD model
                                        // renderer, it is grabbed as it is; otherwise a
                                        // sub-instance is made for the hovered piece under the
                                        // root.
                                        if (numberOfCADModelRenders == 1)
                                        {
                                            this._grabbedInstance = lastAttachment.GetComponent<ComponentInstance>();
                                        }
                                        else
                                        {
                                            this._grabbedInstance = ComponentInstance.EnsureComponentInstance(hoveredObject, this._grabbedRoot.transform);
                                        }
                                        isScenery = true;
                                        this._sceneryStack.Clear();
                                    }
                                    else
                                    {
                                        isScenery = false;
                                        this._grabbedInstance = null;
                                    }
                                }
                                else
                                {
                                    isScenery = false;
                                    this._grabbedInstance = hoveredObject.GetComponentInParent<ComponentInstance>();
                                    if (this._grabbedInstance != null)
                                    {
                                        GroupedComponent groupedComponent = this._grabbedInstance.GetComponentInParent<GroupedComponent>();
                                        if (groupedComponent != null)
                                        {
                                            GroupingManager.Instance.SetGroupingVisibility(groupedComponent.GroupedIndex, true);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                AnalysisTargetComponent analysisTarget = hoveredObject.GetComponentInParent<AnalysisTargetComponent>();
                                if (analysisTarget != null && analysisTarget.CanBeGrabbed)
                                {
                                    isScenery = false;
                                    this._grabbedInstance = hoveredObject.GetComponentInParent<ComponentInstance>();
                                }
                                else
                                {
                                    this._grabbedInstance = null;
                                }
                            }

                            if (this._grabbedInstance != null)
                            {
                                // A true result marks the component as locked. It then gets a
                                // tooltip, plus a locked box when it is not scenery.
                                if (!LayoutHelpers.DetermineComponentLockedStatus(this._grabbedInstance, this._compManager, out this._layoutData))
                                {
                                    if (!isScenery)
                                    {
                                        this._grabbedInstance.ShowBoundingBox(this.boxMoveMaterial);
                                    }
                                    else if (!ApplicationManager.Instance.IsHideSceneryBounds)
                                    {
                                        this._grabbedInstance.ShowBoundingBox(this.boxHierarchyMaterial);
                                    }
                                }
                                else
                                {
                                    ApplicationManager.Instance.PointerTooltip.ShowTooltip(this._grabbedInstance.CADFile.Name + " - " + this._layoutData.Type.ToString());

                                    if (!isScenery)
                                    {
                                        this._grabbedInstance.ShowBoundingBox(this.boxLockedMaterial);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        isScenery = false;
                        this._grabbedInstance = null;
                    }

                    // Clear the grouping visibility for the previous component instance when it is different to the current component instance
                    if (hoveredObject != this._focusedObject)
                    {
                        if (this._focusedObject != null)
                        {
                            GroupedComponent groupedComponent = this._focusedObject.GetComponentInParent<GroupedComponent>();
                            GroupedComponent otherGroupedComponent = null;
                            if (hoveredObject != null)
                            {
                                otherGroupedComponent = hoveredObject.GetComponentInParent<GroupedComponent>();
                            }

                            if (groupedComponent != null && groupedComponent != otherGroupedComponent)
                            {
                                // Group highlighting is hidden only when the pointer has left the
                                // group, so moving between members of one group leaves the outline
                                // showing.
                                if ((otherGroupedComponent != null && groupedComponent.GroupedIndex != otherGroupedComponent.GroupedIndex) || (otherGroupedComponent == null))
                                {
                                    GroupingManager.Instance.SetGroupingVisibility(groupedComponent.GroupedIndex, false);
                                }
                            }
                        }

                        this._focusedObject = hoveredObject;
                    }

                    // Subscribe or unsubscribe the arrow pad selection handler when hovering switches to or from scenery.
                    if (isScenery && !this._isSceneryAssy )
                    {
                        this._isSceneryAssy = true;
                        if (this._isMultiSelect)
                        {
                            this._gestureManager.ArrowPadPressedDown += SelectMulti;
                        }
                        else
                        {
                            this._gestureManager.ArrowPadPressedDown += SelectHierarchy;
                        }
                    }
                    else if (!isScenery && this._isSceneryAssy)
                    {
                        this._isSceneryAssy = false;
                        if (this._isMultiSelect)
                        {
                            this._gestureManager.ArrowPadPressedDown -= SelectMulti;
                        }
                        else
                        {
                            this._gestureManager.ArrowPadPressedDown -= SelectHierarchy;
                        }
                    }
                }
                yield return null;
            } while (this._hasEvents);
        }

        private void HideBoundingBoxes(List<ComponentInstance> componentInstances)
        {
            foreach (ComponentInstance instance in componentInstances)
            {
                instance.HideBoundingBox();
            }

            foreach (ComponentInstance instance in this._assemblyNodes.Keys)
            {
                instance.HideBoundingBox();
            }

            foreach (ComponentInstance[] subList in this._assemblyNodes.Values)
            {
                foreach (ComponentInstance instance in subList)
                {
                    instance.HideBoundingBox();
                }
            }

            foreach (ComponentInstance instance in this._sceneryStack)
            {
                instance.HideBoundingBox();
            }

        }

        private void SetCollidersEnabledState(List<Collider> colliders, bool enabled)
        {
            foreach (Collider collider in colliders)
            {
                if (collider != null)
                {
                    collider.enabled = enabled;
                }
            }
        }

        private void SetComponentTrackingState(List<ComponentInstance> componentInstances, bool tracking)
        {
            foreach (ComponentInstance instance in componentInstances)
            {
                instance.SetTracking(tracking);
                // While replacing components is also sometimes called ghost, make sure not to confuse the snapping UI for component ghosts
                if (tracking && IsGrabSnapToggleOn && instance.GetComponent<GroupedComponent>() == null)
                {
                    instance.StartGhostsOnGrab();
                }
            }
        }

        private void SetQuadTreeEnabledState(List<QuadTree> quadTrees, bool enabled)
        {
            foreach (QuadTree quadTree in quadTrees)
            {
                quadTree.SetColliderState(enabled, false);
            }
        }

        private void HideCurrentHoveredSelectionBoundingBoxes()
        {
            if (this._grabbedInstance != null)
            {
                // Parts in the multi-selection keep their highlight when hover moves on.
                if (!_selectedInstances.Contains(this._grabbedInstance))
                {
                    this._grabbedInstance.HideBoundingBox();
                }
                // Pops back down the hierarchy stack, clearing each level's highlight, so
                // _grabbedInstance ends as the first piece that was hovered.
                while (this._sceneryStack.Count > 0)
                {
                    if (this._assemblyNodes.ContainsKey(this._grabbedInstance))
                    {
                        foreach (ComponentInstance instance in this._assemblyNodes[this._grabbedInstance])
                        {
                            instance.HideBoundingBox();
                        }
                    }
                    this._grabbedInstance = this._sceneryStack.Pop();
                    this._grabbedInstance.HideBoundingBox();
                }
                this._assemblyNodes.Clear();
            }
        }

        private IEnumerator MonitorPrimaryGrab()
        {
            // Consistent values to use when performing grab repeatedly returns null (doesn't hit any cad models when grabbing)
            float viewScale;
            float snapDistance;
            Vector3 boundsOfGrabbedComponents = Vector3.one;

            // A list containing all component instances to move
            List<ComponentInstance> componentInstances = new List<ComponentInstance>();

            // Fill out the componentInstances according to values needed
            GroupedComponent groupedComponent = this._grabbedInstance.GetComponent<GroupedComponent>();
            if (groupedComponent)
            {
                List<GroupedComponent> groupCollection = GroupingManager.Instance.GetGroupedCollection(groupedComponent.GroupedIndex);
                // A group that holds only its own member is treated as a single component, so the
                // holder takes that component's rotation and its mesh-based bounds.
                if (groupCollection != null && groupCollection.Count > 1)
                {
                    // Obtain the collective bounds for the entire group collection
                    foreach (GroupedComponent subComponent in groupCollection)
                    {
                        componentInstances.Add(subComponent.GetComponent<ComponentInstance>());
                    }
                }
                else
                {
                    // A group containing a single component is not a group
                    groupedComponent = null;
                }
            }

            // If components list still has no entries, it needs to place the choice much component to move here
            if (groupedComponent == null)
            {
                componentInstances.Add(this._grabbedInstance);
            }

            // Calculate collective bounds for either single component or all components in the group
            Bounds componentBounds = GroupingManager.Instance.CalculateCollectiveBounds(componentInstances);
            // A single component uses its mesh-based world bounds to fit more closely; a group
            // uses the size of the combined axis-aligned bounds.
            if (componentInstances.Count == 1)
            {
                // Attempt to use combined mesh for more precise fitting around model
                boundsOfGrabbedComponents = componentInstances[0].GetWorldBounds();
            }
            else
            {
                boundsOfGrabbedComponents = componentBounds.size;
            }

            // Create new local holder object and parent all components to it, taking into account the center of the entire group
            GameObject grabbedComponentHolder = new GameObject("GrabbedComponentHolder");
            Transform componentHolderTransform = grabbedComponentHolder.transform;
            grabbedComponentHolder.transform.position = componentBounds.center;
            // Only a single component gives its rotation to the holder, so that holder axes match
            // model axes for the floor levelling. A group's holder starts with no rotation.
            if (componentInstances.Count == 1)
            {
                componentHolderTransform.rotation = componentInstances[0].transform.rotation;
            }

            // Prepare undo/redo action
            UndoRedoModelStruct[] undoRedoModelStructs = new UndoRedoModelStruct[componentInstances.Count];

            for (int i = 0; i < componentInstances.Count; i++)
            {
                UndoRedoModelStruct undoStruct = new UndoRedoModelStruct();
                // Instance Id, use alternative component data if it exists
                int instanceId = componentInstances[i].InstanceId;
                if (componentInstances[i].AlternativeComponentModel != null)
                {
                    instanceId = componentInstances[i].AlternativeComponentModel.OriginalComponentModel.ComponentInstance.InstanceId;
                }
                undoStruct._instanceID = instanceId;

                // Undo and redo values to store as a pair
                undoStruct._undoPositions = new Vector3[1];
                undoStruct._undoRotations = new Quaternion[1];
                undoStruct._redoPositions = new Vector3[1];
                undoStruct._redoRotations = new Quaternion[1];

                // With redo being handled below, set undo values
                undoStruct._undoPositions[0] = componentInstances[i].transform.localPosition;
                undoStruct._undoRotations[0] = componentInstances[i].transform.localRotation;

                undoRedoModelStructs[i] = undoStruct;
            }

            BaseMoveAction undoAction = new MultiModelMoveAction(undoRedoModelStructs);

            // Parenting to the component manager with world position kept lets the holder take on
            // the manager's scale and transform, while the components keep their world placement.
            grabbedComponentHolder.transform.SetParent(BaseComponentManager.Instance.transform, true);

            // Store all previous component instance parenting and set all component instances to be a child of the grabbedComponentHolder
            Dictionary<ComponentInstance, Transform> previousComponentInstanceParenting = new Dictionary<ComponentInstance, Transform>();
            foreach (ComponentInstance componentInstance in componentInstances)
            {
                previousComponentInstanceParenting.Add(componentInstance, componentInstance.transform.parent);
                // Reparenting with world position kept means moving or rotating the holder moves
                // the whole group rigidly. The original parents are stored so each one can be
                // restored exactly.
                componentInstance.transform.SetParent(grabbedComponentHolder.transform, true);
            }

            this._gestureManager.MuteScrollWheelMovement = true;
            Vector3 startPosition = grabbedComponentHolder.transform.position;
            viewScale = this._compManager.transform.localScale.x;
            Quaternion startRotation = Quaternion.identity;
            Quaternion endRotation = Quaternion.identity;
            float timeValue = 0.0f;
            Vector3 snapPosition = startPosition;
            bool isRotating = false;
            bool isOnFloor = false;
            bool isSnapFloor = false;
            List<QuadTree> quadTrees = null;
            this._isGripping = true;
            if (this._isSceneryAssy)
            {
                this._gestureManager.ArrowPadPressedDown -= SelectHierarchy;
            }
            this._gestureManager.ArrowPadPressedDown += TouchDownHandler;
            this._gestureManager.ArrowPadPressed += TouchHandler;
            this._trackingPoint.position = this._gazeManager.Position;
            Vector3 trackStart = this._trackingPoint.position;
            this.SetComponentTrackingState(componentInstances, true);
            this.HideBoundingBoxes(componentInstances);

            // Move componentInstances onto IgnoreRaycast layer
            List<GameObject> foundColliders = new List<GameObject>();
            foreach (ComponentInstance instance in componentInstances)
            {
                var colliders = new List<Collider>(instance.GetComponentsInChildren<Collider>());
                foreach (Collider collider in colliders)
                {
                    GameObject obj = collider.gameObject;
                    if (obj.layer == this._cadModelLayerValue)
                    {
                        foundColliders.Add(obj);
                    }
                }
            }

            UnityHelpers.SetObjectsToLayer(foundColliders, this._ignoreRaycastLayerValue);

            // In transition mode, quad-tree items, containers and trees under the grabbed parts
            // are reset and their colliders switched off, then switched back on after the drop.
            // quadTrees stays null outside this mode and is used only under the same condition.
            if (ApplicationManager.Instance.IsTransitionMode)
            {
                foreach (ComponentInstance componentInstance in componentInstances)
                {
                    // Release things from QuadTree components
                    var quadTreeItems = new List<QuadTreeItem>(componentInstance.gameObject.GetComponentsInChildren<QuadTreeItem>());
                    foreach (QuadTreeItem item in quadTreeItems)
                    {
                        item.ForceReset();
                    }

                    var quadTreeContainers = new List<QuadTreeBoxContainer>(componentInstance.gameObject.GetComponentsInChildren<QuadTreeBoxContainer>());
                    foreach (QuadTreeBoxContainer container in quadTreeContainers)
                    {
                        container.ForceReset();
                    }

                    // Turn off QuadTree colliders
                    List<QuadTree> foundQuadTrees = new List<QuadTree>(componentInstance.gameObject.GetComponentsInChildren<QuadTree>());
                    foreach (QuadTree quadTree in foundQuadTrees)
                    {
                        quadTree.ForceReset();
                    }

                    if (quadTrees == null)
                    {
                        quadTrees = foundQuadTrees;
                    }
                    else
                    {
                        quadTrees.AddRange(foundQuadTrees);
                    }
                }

                this.SetQuadTreeEnabledState(quadTrees, false);
            }

            // If the player is still on the locked component, to be, taking into account the position offsets
            Vector3 componentBoundsSize = componentBounds.size;            
            float offset = smallPositionOffset * viewScale;
            float snapHeightFromFloor = surfaceCheckTolerance * viewScale;
            // The snap reach is a quarter of the bounds diagonal, held between 0.2 and 2. A 3 x 4
            // x 0 box has a diagonal of 5, which gives 1.25; a tiny part still gets 0.2 and a huge
            // one is capped at 2. It is later scaled by the view scale.
            snapDistance = Mathf.Clamp(componentBoundsSize.magnitude * SnapPercent, MinSnapDistance, MaxSnapDistance);

            // Determine the base point for calculating position offset
            Vector3 baseRaycastPoint = Vector3.zero;

            // Check if the grabbed component is not a group by examining the count of componentInstances
            if (componentInstances.Count > 1)
            {
                baseRaycastPoint = GetLowerCentre(componentHolderTransform, boundsOfGrabbedComponents);
            }
            else
            {
                baseRaycastPoint = componentInstances[0].GetLowerCentre();
            }

            // Additional Y offset to move raycast start point above calculated base raycast point
            baseRaycastPoint.y += snapHeightFromFloor;

            RaycastHit hitInfo;
            float incrementValue = 0.0f;

            this._incrementMove = LayoutBehaviour.Instance != null && LayoutBehaviour.Instance.IncrementMove;
            if (this._incrementMove)
            {
                incrementValue = MenuRowLayoutManipulate.Instance.IncrementalMoveValue;
            }

            // Initial check done to see if the component being grabbed overlaps the floor ready for placing
            if (Physics.Raycast(baseRaycastPoint, -Vector3.up, out hitInfo, snapHeightFromFloor * 2, this.layerMask.value) && hitInfo.normal == Vector3.up)
            {
                isOnFloor = true;
                // With a lift of 0.005 and a hit distance of 0.008, the snap height drops by
                // 0.003.
                snapPosition.y -= hitInfo.distance - snapHeightFromFloor;
            }

            float max = componentBoundsSize.magnitude;
            floorIndicator.transform.localScale = new Vector3(max, 1, max);
            // Swaps the pointer-trigger handler for an empty one during the drag so a trigger
            // press does not start a second grab. The same handler is restored at the end.
            this._gestureManager.ReplacePointerTriggerPressed(this.DummyHandler);

            /* Switch off the action to prevent auto-population of the undoAction instance being used for Undo and Redo.
             * Reason for this is because the this._grabbedInstance removes its mesh data game object as it is being moved around.
             * For example, a component can get changed to another type of component with a .obj file.
             * .obj file's can't be cloned properly, so the undo component instance will be a clone of a 0 length obj file.
             * This causes an error when saving the layout after such a component has been grabbed and moved. */
            UndoManager.Instance.SetState(false);

            // Loop used to move the selected component instance into tracking mode and then continue moving the component instance through cast rays satisfying all offsets and surface snapping
            do
            // While the component is being gripped, move it
            {
                // Pushing will change the tracking origin for the grab point
                if (this._pushAmount != 0.0)
                {
                    // Push forward
                    this._trackingPoint.position += this._gazeManager.GazeDirection * (this._pushAmount * pushSensitivity * Time.deltaTime);
                    this._pushAmount = 0.0f;
                }

                // The holder follows the tracking point's movement since the grab started, not its
                // absolute position, so the part does not jump to the pointer.
                componentHolderTransform.position = startPosition + this._trackingPoint.position - trackStart;

                // Update component bounds to be the updated componentHolderTransform position
                componentBounds.center = componentHolderTransform.position;

                if (this._rotateAmount != 0)
                {
                    // Rotation is not applied while hovering a scenery assembly with a top object,
                    // but the request is still cleared below so it does not fire later.
                    if (this._isSceneryAssy && this._topObject != null)
                    {
                        // do nothing
                    }
                    else
                    {
                        // A new quarter turn is ignored while one is still blending, so quick
                        // repeated presses do not build up.
                        if (!isRotating)
                        {
                            // Apply deferred rotation
                            if (componentHolderTransform.childCount > 1)
                            {
                                startRotation = componentHolderTransform.rotation;
                                timeValue = 0.0f;
                                isRotating = true;
                                endRotation = Quaternion.AngleAxis(this._rotateAmount, componentHolderTransform.up) * startRotation;
                            }
                            else
                            {
                                startRotation = this._grabbedInstance.transform.rotation;
                                timeValue = 0.0f;
                                isRotating = true;
                                endRotation = Quaternion.AngleAxis(this._rotateAmount, this._grabbedInstance.ModelUp) * startRotation;
                            }
                        }
                    }
                    this._rotateAmount = 0;
                }

                // Apply rotation lerping if needed
                if (isRotating)
                {
                    // At a rotate speed of 4, a queued quarter turn blends over about a quarter of
                    // a second. Quaternion.Lerp clamps t at 1, so overshooting in the frame that
                    // ends the blend is harmless.
                    timeValue += Time.deltaTime * rotateSpeed;
                    componentHolderTransform.rotation = Quaternion.Lerp(startRotation, endRotation, timeValue);
                    if (timeValue >= 1.0f)
                    {
                        isRotating = false;
                    }
                }

                // When the tracking point is raised more than the unsnap distance above its starting height, stop placing on the floor.
                if (isOnFloor && this._trackingPoint.position.y - trackStart.y > surfaceUnsnapDistance * viewScale)
                {
                    isOnFloor = false;
                }

                Vector3 upPos = componentHolderTransform.position;

                // If floor placement is needed
                if (isOnFloor)
                {
                    upPos.y = snapPosition.y;

                    if (this._incrementMove)
                    {
                        // Rounds x and z to the nearest multiple of the increment; with increment
                        // 0.25, a position of 1.37 becomes 1.25. An increment of zero would divide
                        // by zero, so incremental mode relies on a non-zero value.
                        upPos.x = Mathf.RoundToInt(upPos.x / incrementValue) * incrementValue;
                        upPos.z = Mathf.RoundToInt(upPos.z / incrementValue) * incrementValue;
                    }
                    componentHolderTransform.position = upPos;
                }
                else
                {
                    // Determine the base point for calculating position offset
                    if (componentInstances.Count > 1)
                    {
                        baseRaycastPoint = GetLowerCentre(componentHolderTransform, boundsOfGrabbedComponents);
                    }
                    else
                    {
                        baseRaycastPoint = componentInstances[0].GetLowerCentre();
                    }

                    // Calculate drop position if not on floor and within snapping range
                    if (this._incrementMove)
                    {
                        float floorHeight = 0.0f;
                        if (Physics.Raycast(baseRaycastPoint, -Vector3.up, out hitInfo, 100.0f, this.layerMask.value)) 
                        {
                            floorHeight = hitInfo.point.y;
                        }

                        // Snaps the lower centre to a whole number of increments above the floor
                        // found below it, and moves the holder by the same difference. For
                        // example, with increment 0.5, floor at 0 and lower centre at 1.3, the
                        // height rounds to 1.5, so upPos.y rises by 0.2. If the downward ray
                        // misses within 100 units, the floor is taken as height 0.
                        upPos.y -= (baseRaycastPoint.y - (floorHeight + Mathf.RoundToInt((baseRaycastPoint.y - floorHeight) / incrementValue) * incrementValue));
                        upPos.x = Mathf.RoundToInt(upPos.x / incrementValue) * incrementValue;
                        upPos.z = Mathf.RoundToInt(upPos.z / incrementValue) * incrementValue;

                        componentHolderTransform.position = upPos;
                    }
                    else if (Physics.Raycast(baseRaycastPoint, -Vector3.up, out hitInfo, snapDistance * viewScale, this.layerMask.value))
                    {
                        upPos = hitInfo.point;
                        upPos.y += offset;
                        this.floorIndicator.transform.position = upPos;
                        this.floorIndicator.transform.rotation = Quaternion.LookRotation(componentHolderTransform.forward, hitInfo.normal);

                        // Always make sure that the normal of the floor indicator is facing upwards to look like a virtual floor and is readable when viewed
                        if (hitInfo.transform.CompareTag("Caldedor"))
                        {
                            this.floorIndicator.transform.up = Vector3.up;
                        }
                        else
                        {
                            this.floorIndicator.transform.up = hitInfo.normal;
                        }

                        isSnapFloor = true;
                        this.floorIndicator.SetActive(true);
                        this._dropToFloorPoint = hitInfo.point;
                    }
                    else
                    {
                        isSnapFloor = false;
                        this.floorIndicator.SetActive(false);
                    }
                }

                yield return null;
            } while (this._isGripping);

            this._gestureManager.ArrowPadPressedDown -= TouchDownHandler;
            this._gestureManager.ArrowPadPressed -= TouchHandler;
            // The hierarchy handler taken off at the start comes back while scenery is still hovered.
            if (this._hasEvents && this._isSceneryAssy && !this._isMultiSelect)
            {
                this._gestureManager.ArrowPadPressedDown += SelectHierarchy;
            }

            // Finish the rotation lerping if needed
            if (isRotating)
            {
                componentHolderTransform.rotation = endRotation;
                isRotating = false;
            }

            // Handle component placement when it should be brought to a floor
            if (isSnapFloor == true)
            {
                this.floorIndicator.SetActive(false);
                Vector3 upPos = componentHolderTransform.position;

                // Compare the roll of the object against the normal, starting with itself, then against right, then against forward. 
                // Find the closest. 

                // Hit normal floor angle compare to model forward vector
                Vector3 floor = this.floorIndicator.transform.up;

                // Biggest of all angles of each piece of transform and normal
                int bigUp = -1;
                float dot, biggestUp = 0.0f;
                dot = Mathf.Abs(Vector3.Dot(componentHolderTransform.up, floor));
                if (dot > biggestUp)
                {
                    biggestUp = dot;
                    bigUp = 0;
                }
                dot = Mathf.Abs(Vector3.Dot(componentHolderTransform.right, floor));
                if (dot > biggestUp)
                {
                    biggestUp = dot;
                    bigUp = 1;
                }
                dot = Mathf.Abs(Vector3.Dot(componentHolderTransform.forward, floor));
                if (dot > biggestUp)
                {
                    biggestUp = dot;
                    bigUp = 2;
                }

                // Angle of just up vectors (up, right, forward) with normal
                float angle = 0.0f; // Works if angle is always positive
                // If no axis scores above zero, the angle stays 0 and the default axis is kept, so
                // no rotation happens.
                Vector3 rotateAround = Vector3.up;
                switch (bigUp)
                {
                    case 0:
                        dot = Vector3.Dot(componentHolderTransform.up, floor);
                        if (dot > 0.0f)
                        {
                            angle = Vector3.Angle(componentHolderTransform.up, floor);
                            rotateAround = Vector3.Cross(componentHolderTransform.up, floor);
                        }
                        else
                        {
                            angle = Vector3.Angle(-componentHolderTransform.up, floor);
                            rotateAround = Vector3.Cross(-componentHolderTransform.up, floor);
                        }
                        break;
                    case 1:
                        dot = Vector3.Dot(componentHolderTransform.right, floor);
                        if (dot > 0.0f)
                        {
                            angle = Vector3.Angle(componentHolderTransform.right, floor);
                            rotateAround = Vector3.Cross(componentHolderTransform.right, floor);
                        }
                        else
                        {
                            angle = Vector3.Angle(-componentHolderTransform.right, floor);
                            rotateAround = Vector3.Cross(-componentHolderTransform.right, floor);
                        }
                        break;
                    case 2:
                        dot = Vector3.Dot(componentHolderTransform.forward, floor);
                        if (dot > 0.0f)
                        {
                            angle = Vector3.Angle(componentHolderTransform.forward, floor);
                            rotateAround = Vector3.Cross(componentHolderTransform.forward, floor);
                        }
                        else
                        {
                            angle = Vector3.Angle(-componentHolderTransform.forward, floor);
                            rotateAround = Vector3.Cross(-componentHolderTransform.forward, floor);
                        }
                        break;
                }

                componentHolderTransform.Rotate(rotateAround.normalized, angle, Space.World);

                // Use the new rotated values to calcualte position corrections.
                if (componentInstances.Count > 1)
                {
                    baseRaycastPoint = GetLowerCentre(componentHolderTransform, boundsOfGrabbedComponents);
                }
                else
                {
                    baseRaycastPoint = componentInstances[0].GetLowerCentre();
                }

                // After the rotation, the lower centre is measured again and the holder is moved
                // by the gap between it and the last floor hit point, so the lowest face sits on
                // the floor.
                upPos += this._dropToFloorPoint - baseRaycastPoint;
                componentHolderTransform.position = upPos;
            }

            if (IsGrabSnapToggleOn)
            {
                // Snapping to a ghost happens only when a ghost was made and the component is
                // still within snapping range when released; ghosts are always stopped afterwards.
                if (this._grabbedInstance.GhostCreated && this._grabbedInstance.IsComponentInSnappingRange())
                {
                    this._grabbedInstance.ResetToGhost();
                }
                this._grabbedInstance.StopGhosts();
            }
            // Revert tracking state
            this.SetComponentTrackingState(componentInstances, false); 

            // Move componentInstances back on to CADModel layer and place them back to a parent
            UnityHelpers.SetObjectsToLayer(foundColliders, this._cadModelLayerValue);
            // Restoring the original parents must happen before the redo snapshot, so redo local
            // values are in the same parent space as the undo values.
            foreach (KeyValuePair<ComponentInstance, Transform> entry in previousComponentInstanceParenting)
            {
                entry.Key.transform.SetParent(entry.Value, true);
            }

            // Complete undo action
            undoRedoModelStructs = new UndoRedoModelStruct[componentInstances.Count];

            for (int i = 0; i < componentInstances.Count; i++)
            {
                UndoRedoModelStruct undoStruct = new UndoRedoModelStruct();
                // Instance Id, use alternative component data if it exists
                int instanceId = componentInstances[i].InstanceId;
                if (componentInstances[i].AlternativeComponentModel != null)
                {
                    instanceId = componentInstances[i].AlternativeComponentModel.OriginalComponentModel.ComponentInstance.InstanceId;
                }
                undoStruct._instanceID = instanceId;

                // Undo and redo values to store as a pair
                undoStruct._undoPositions = new Vector3[1];
                undoStruct._undoRotations = new Quaternion[1];
                undoStruct._redoPositions = new Vector3[1];
                undoStruct._redoRotations = new Quaternion[1];

                // With undo being handled above, set redo values
                undoStruct._redoPositions[0] = componentInstances[i].transform.localPosition;
                undoStruct._redoRotations[0] = componentInstances[i].transform.localRotation;

                undoRedoModelStructs[i] = undoStruct;
            }

            // Set redo values
            (undoAction as MultiModelMoveAction).SetRedoPosition(undoRedoModelStructs);

            if (ApplicationManager.Instance.UndoActionListener != null)
            {
                undoAction.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);
            }
            UndoManager.Instance.Add(undoAction);
            this._gestureManager.RestorePointerTriggerPressed(this.DummyHandler);

            /* Switch back on the action to allow auto-population of the undoAction instance being used for Undo and Redo.
             * Disabling it is to prevent an error with mesh data clones when a component instance's mesh data game object has been removed early. */
            UndoManager.Instance.SetState(true);

            // Re-enable QuadTree colliders
            if (ApplicationManager.Instance.IsTransitionMode)
            {
                this.SetQuadTreeEnabledState(quadTrees, true);
            }

            // Tidy up, remove the grabbedComponentHolder object and remove its position offset from components
            Destroy(grabbedComponentHolder);
            this._gestureManager.MuteScrollWheelMovement = false;
            MinimapManager.Instance.UpdateMapRender();
        }

        private IEnumerator MonitorSecondaryGrab()
        {
            // A list containing all component instances to move
            List<ComponentInstance> componentInstances = new List<ComponentInstance>();

            // A Dictionary containing component instances and a reference to their previous parent instances, for when they are reparented to a local holder object
            Dictionary<ComponentInstance, Transform> previousComponentInstanceParenting = new Dictionary<ComponentInstance, Transform>();

            // Fill out the componentInstances according to values needed
            GroupedComponent groupedComponent = this._grabbedInstance.GetComponent<GroupedComponent>();
            if (groupedComponent)
            {
                // Obtain the collective bounds for the entire group collection
                foreach (GroupedComponent subComponent in GroupingManager.Instance.GetGroupedCollection(groupedComponent.GroupedIndex))
                {
                    componentInstances.Add(subComponent.GetComponent<ComponentInstance>());
                }
            }
            else
            {
                componentInstances.Add(this._grabbedInstance);
                // Scenery pieces get an instance id here so the undo records below refer to a
                // valid id.
                if (this._isSceneryAssy)
                {
                    this._grabbedInstance.AssignInstanceId();
                }
            }

            // Calculate collective bounds for either single component or all components in the group
            Bounds componentBounds = GroupingManager.Instance.CalculateCollectiveBounds(componentInstances);

            // Create new local holder object and parent all components to it, taking into account the center of the entire group
            GameObject grabbedComponentHolder = new GameObject("GrabbedComponentHolder");
            grabbedComponentHolder.transform.position = componentBounds.center;

            // Prepare undo/redo action
            UndoRedoModelStruct[] undoRedoModelStructs = new UndoRedoModelStruct[componentInstances.Count];
            
            for (int i = 0; i < componentInstances.Count; i++)
            {
                UndoRedoModelStruct undoStruct = new UndoRedoModelStruct();
                // Instance Id, use alternative component data if it exists
                int instanceId = componentInstances[i].InstanceId;
                if (componentInstances[i].AlternativeComponentModel != null)
                {
                    instanceId = componentInstances[i].AlternativeComponentModel.OriginalComponentModel.ComponentInstance.InstanceId;
                }
                undoStruct._instanceID = instanceId;

                // Undo and redo values to store as a pair
                undoStruct._undoPositions = new Vector3[1];
                undoStruct._undoRotations = new Quaternion[1];
                undoStruct._redoPositions = new Vector3[1];
                undoStruct._redoRotations = new Quaternion[1];

                // With redo being handled below, set undo values
                undoStruct._undoPositions[0] = componentInstances[i].transform.localPosition;
                undoStruct._undoRotations[0] = componentInstances[i].transform.localRotation;

                undoRedoModelStructs[i] = undoStruct;
            }

            BaseMoveAction undoAction = new MultiModelMoveAction(undoRedoModelStructs);

            // Store all previous component instance parenting and set all component instances to be a child of the grabbedComponentHolder
            foreach (ComponentInstance componentInstance in componentInstances)
            {
                previousComponentInstanceParenting.Add(componentInstance, componentInstance.transform.parent);
                componentInstance.transform.SetParent(grabbedComponentHolder.transform, true);
            }

            // Have it as a child of our local floating holder to ensure it is always in a place that will
            // keep the component reachable by the player
            this._trackingPoint.localPosition = Vector3.zero;
            this._trackingPoint.localRotation = Quaternion.identity;
            // With the holder under the tracking point, the group follows the pointer rigidly with
            // no loop; the coroutine just waits until grabbing stops.
            grabbedComponentHolder.transform.SetParent(this._trackingPoint, true);

            this._isGrabbing = true;
            this.SetComponentTrackingState(componentInstances, true);
            this.HideBoundingBoxes(componentInstances);
            List<QuadTree> quadTrees = null;

            if (ApplicationManager.Instance.IsTransitionMode)
            {
                foreach (ComponentInstance componentInstance in componentInstances)
                {
                    // Release things from QuadTree components
                    var quadTreeItems = new List<QuadTreeItem>(componentInstance.gameObject.GetComponentsInChildren<QuadTreeItem>());
                    foreach (QuadTreeItem item in quadTreeItems)
                    {
                        item.ForceReset();
                    }

                    var quadTreeContainers = new List<QuadTreeBoxContainer>(componentInstance.gameObject.GetComponentsInChildren<QuadTreeBoxContainer>());
                    foreach (QuadTreeBoxContainer container in quadTreeContainers)
                    {
                        container.ForceReset();
                    }

                    // Turn off QuadTree colliders
                    List<QuadTree> foundQuadTrees = new List<QuadTree>(componentInstance.gameObject.GetComponentsInChildren<QuadTree>());
                    foreach (QuadTree quadTree in foundQuadTrees)
                    {
                        quadTree.ForceReset();
                    }

                    if (quadTrees == null)
                    {
                        quadTrees = foundQuadTrees;
                    }
                    else
                    {
                        quadTrees.AddRange(foundQuadTrees);
                    }
                }

                this.SetQuadTreeEnabledState(quadTrees, false);
            }

            this._gestureManager.ReplacePointerTriggerPressed(this.DummyHandler);

            /* Switch off the action to prevent auto-population of the undoAction instance being used for Undo and Redo.
             * Reason for this is because the this._grabbedInstance removes its mesh data game object as it is being moved around.
             * For example, a component can get changed to another type of component with a .obj file.
             * .obj file's can't be cloned properly, so the undo component instance will be a clone of a 0 length obj file.
             * This causes an error when saving the layout after such a component has been grabbed and moved. */
            UndoManager.Instance.SetState(false);
            while (this._isGrabbing)
            {
                yield return null;
            }
            this._gestureManager.RestorePointerTriggerPressed(this.DummyHandler);
            /* Switch back on the action to allow auto-population of the undoAction instance being used for Undo and Redo.
             * Disabling it is to prevent an error with mesh data clones when a component instance's mesh data game object has been removed early. */
            UndoManager.Instance.SetState(true);

            // Revert tracking state
            this.SetComponentTrackingState(componentInstances, false);

            // Move componentInstances back into own root scenery object and remove parented holder object
            foreach (KeyValuePair<ComponentInstance, Transform> entry in previousComponentInstanceParenting)
            {
                entry.Key.transform.SetParent(entry.Value, true);
            }


            // Complete undo action
            undoRedoModelStructs = new UndoRedoModelStruct[componentInstances.Count];

            for (int i = 0; i < componentInstances.Count; i++)
            {
                UndoRedoModelStruct undoStruct = new UndoRedoModelStruct();
                // Instance Id, use alternative component data if it exists
                int instanceId = componentInstances[i].InstanceId;
                if (componentInstances[i].AlternativeComponentModel != null)
                {
                    instanceId = componentInstances[i].AlternativeComponentModel.OriginalComponentModel.ComponentInstance.InstanceId;
                }
                undoStruct._instanceID = instanceId;

                // Undo and redo values to store as a pair
                undoStruct._undoPositions = new Vector3[1];
                undoStruct._undoRotations = new Quaternion[1];
                undoStruct._redoPositions = new Vector3[1];
                undoStruct._redoRotations = new Quaternion[1];

                // With undo being handled above, set redo values
                undoStruct._redoPositions[0] = componentInstances[i].transform.localPosition;
                undoStruct._redoRotations[0] = componentInstances[i].transform.localRotation;

                undoRedoModelStructs[i] = undoStruct;
            }

            // Set redo values
            (undoAction as MultiModelMoveAction).SetRedoPosition(undoRedoModelStructs);

            if (ApplicationManager.Instance.UndoActionListener != null)
            {
                undoAction.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);
            }
            UndoManager.Instance.Add(undoAction);

            // Re-enable QuadTree colliders
            if (ApplicationManager.Instance.IsTransitionMode)
            {
                this.SetQuadTreeEnabledState(quadTrees, true);
            }

            // Tidy up, remove the grabbedComponentHolder object and remove its position offset from components
            Destroy(grabbedComponentHolder);

            // For scenery assemblies, navigation meshes are refreshed only after the move has
            // finished.
            if (this._isSceneryAssy && NavigationManager.Instance != null)
            {
                NavigationManager.Instance.ModifyMeshes(this._grabbedRoot.transform, this._grabbedInstance.transform);
            }

            if (IsGrabSnapToggleOn)
            {
                if (this._grabbedInstance.GhostCreated && this._grabbedInstance.IsComponentInSnappingRange())
                {
                    // Parts inside a scenery assembly, or with no CAD file, use the scenery form
                    // of the ghost reset.
                    if (this._grabbedInstance.GetComponentInParent<SceneryAssembly>() || this._grabbedInstance.CADFile == null)
                    {
                        this._grabbedInstance.ResetSceneryToGhost();
                    }
                    else
                    {
                        this._grabbedInstance.ResetToGhost();
                    }
                }
                this._grabbedInstance.StopGhosts();
            }                        
            MinimapManager.Instance.UpdateMapRender();
        }

        /// <summary>
        /// Fetch the lower centre of the entire transform.
        /// </summary>
        /// <param name="transform">Object to find the lower centre position for.</param>
        /// <param name="boundsOfGrabbedComponents">Bounds of the grabbed component.</param>
        /// <returns>Lower centre position of the entire transform.</returns>
        public Vector3 GetLowerCentre(Transform transform, Vector3 boundsOfGrabbedComponents)
        {
            // Create a temporary GameObject to calculate the bounds
            GameObject tempObj = new GameObject("CalculateLowerBoundsGO");

            // Match the temporary GameObject to the position and rotation of the transform
            tempObj.transform.rotation = transform.rotation;
            tempObj.transform.position = transform.position;
            // The temporary object is scaled to the bounds size, so the unit-cube face centres at
            // plus or minus 0.5 land on the faces of the grabbed bounds. The face whose centre is
            // lowest after rotation is taken as the underside.
            tempObj.transform.localScale = boundsOfGrabbedComponents; // Scale match of the bounds of the grabbed component - to reduce over expanded side bounds especially on x and z vectors

            // Calculate the world positions of the center points of all 6 sides of the bounding box
            // Half extents based on half for proper center points
            Vector3[] halfExtents = new Vector3[] {
                tempObj.transform.TransformPoint(new Vector3(0.5f, 0, 0)),
                tempObj.transform.TransformPoint(new Vector3(0, 0.5f, 0)),
                tempObj.transform.TransformPoint(new Vector3(0, 0, 0.5f)),
                tempObj.transform.TransformPoint(new Vector3(-0.5f, 0, 0)),
                tempObj.transform.TransformPoint(new Vector3(0, -0.5f, 0)),
                tempObj.transform.TransformPoint(new Vector3(0, 0, -0.5f))
            };

            // Destroy is deferred until the end of the frame, but the points have already been
            // converted to world space, so they stay valid.
            Destroy(tempObj);

            // Find the center point with the lowest y-value
            int lowestYIndex = 0;
            // Ties keep the earlier index, so for a level box the bottom face centre (index 4)
            // wins, because it is the only one with the lowest y.
            for (int i = 1; i < halfExtents.Length; i++)
            {
                if (halfExtents[i].y < halfExtents[lowestYIndex].y)
                {
                    lowestYIndex = i;
                }
            }

            // Don't just place but provide an offset to prevent colliding with other non-snapping floor objects
            halfExtents[lowestYIndex].y += smallPositionOffset;

            // Return the center point with the lowest y-value
            return halfExtents[lowestYIndex];
        }

        // While GrabBehaviour is subscribed to ArrowPadPressedDown event
        // Extend the current component targeted to be grabbed with ease using up/down arrows
        private void SelectHierarchy()
        {
            // Guard conditional to accurately reflect hierarchy grabbing
            if (this._isGrabbing || this._isGripping)
            {
                return;
            }

            Vector2 padValue = this._gestureManager.ArrowPadValue;
            if (padValue.y > 0.1f)
            {
                // Add component at top of scenery graph, this._grabbedRoot, is ignored
                if (this._grabbedInstance.gameObject != this._grabbedRoot)
                {
                    // Start by ignoring all attached component instances and their children, assuming they are already grabbed by this hierarchy selection
                    // Get all child component instances above until a valid new one is found
                    // (Will resume pattern where a scenery object once again contains only component instances)

                    #region Version 2

                    List<ComponentInstance> childComponentInstances = new List<ComponentInstance>();
                    Transform iterator = this._grabbedInstance.transform;

                    do
                    {
                        iterator = iterator.parent;
                        // Stops one level below the root scenery assembly. Reaching the root
                        // itself leaves the selection as it was. The climb goes on until some
                        // level adds at least one CAD renderer that is not yet highlighted.
                        if (iterator.parent.gameObject.GetComponent<SceneryAssembly>() && iterator.parent.gameObject == this._grabbedRoot)
                        {
                            break;
                        }
                        if (iterator.gameObject == this._grabbedRoot)
                        {
                            return;
                        }

                        int cadModelLayer = LayerMask.NameToLayer("CADModel");
                        Renderer[] renderers = iterator.GetComponentsInChildren<Renderer>();
                        for (int i = 0; i < renderers.Length; i++)
                        {
                            if (renderers[i].gameObject.layer == cadModelLayer && !(renderers[i].name == "<BoundingBox>"))
                            {
                                ComponentInstance childInstance = ComponentInstance.EnsureComponentInstance(renderers[i].gameObject, this._grabbedRoot.transform);
                                if (childInstance != null && !childInstance.IsBoundingBoxShowing)
                                {
                                    childInstance.ShowBoundingBox(this.boxHierarchyMaterial);
                                    childComponentInstances.Add(childInstance);
                                }
                            }
                        }
                    }
                    while (childComponentInstances.Count == 0);
                    #endregion

                    // Store component and add to assemblynode dictionary
                    this._sceneryStack.Push(this._grabbedInstance);
                    this._grabbedInstance = ComponentInstance.EnsureComponentInstance(iterator.gameObject, this._grabbedRoot.transform);
                    this._grabbedInstance.ShowBoundingBox(this.boxHierarchyMaterial);
                    this._assemblyNodes.Add(this._grabbedInstance, childComponentInstances.ToArray());
                }
            }
            else if (padValue.y < 0.1f && this._sceneryStack.Count > 0)
            {
                // Reset bounding box materials for current grabbed instance and previous child component instances
                foreach (ComponentInstance instance in this._assemblyNodes[this._grabbedInstance])
                {
                    instance.HideBoundingBox();
                }

                this._grabbedInstance.HideBoundingBox();
                this._assemblyNodes.Remove(this._grabbedInstance);
                this._grabbedInstance = this._sceneryStack.Pop();
            
            }
        }

        // While GrabBehaviour is subscribed to ArrowPadPressedDown event
        // Add a component to collection consisting of individually grabbed components using up/down arrows
        private void SelectMulti()
        {
            // Guard conditional to accurately reflect hierarchy grabbing
            if (this._isGrabbing || this._isGripping)
            {
                return;
            }

            Vector2 padValue = this._gestureManager.ArrowPadValue;
            if (padValue.y > 0.1f)
            {
                // Add individual scenery component to a collection for multi-selection
                if (this._grabbedInstance != null)
                {
                    // An upward press toggles membership, so pressing twice on the same part
                    // selects it and then deselects it.
                    if (this._selectedInstances.Contains(this._grabbedInstance))
                    {
                        this._selectedInstances.Remove(this._grabbedInstance);
                        if (this._grabbedInstance.IsBoundingBoxShowing)
                        {
                            this._grabbedInstance.HideBoundingBox();
                        }
                    }
                    else
                    {
                        if (!this._grabbedInstance.IsBoundingBoxShowing)
                        {
                            this._grabbedInstance.ShowBoundingBox(this.boxHierarchyMaterial);
                        }
                        this._selectedInstances.Add(this._grabbedInstance);
                    }
                }
            }
            else if (padValue.y < 0.1f)
            {
                // Reset bounding box materials for current grabbed instance and previous child component instances
                foreach (ComponentInstance instance in this._selectedInstances)
                {
                    instance.HideBoundingBox();
                }

                this._selectedInstances.Clear();
            }
        }

        private void StartGrabbing()
        {
            if (this._isActive && !this._gazeManager.IsOnUI)
            {
                this.ActivateGrab(true);
            }
        }

        private void StartGripping()
        {
            if (this._isActive && !this._gazeManager.IsOnUI)
            {
                // A primary grip on scenery is allowed only for split components with no scenery
                // assembly on top, and then the whole split root is grabbed.
                if (!this._isSceneryAssy || (this._topObject == null && this._grabbedRoot != null))
                {
                    if (this._topObject == null && this._grabbedRoot != null)
                    {
                        this._grabbedInstance = this._grabbedRoot.GetComponent<ComponentInstance>();
                    }

                    this.ActivateGrab(false);
                }
            }
        }

        private void StopGrabbing()
        {
            if (this._isGrabbing)
            {
                this._isGrabbing = false;
                MinimapManager.Instance.UpdateMapRender();
            }
            this._gestureManager.SetBlockUIInteractionState(false);
        }

        private void StopGripping()
        {
            if (this._grabbedInstance != null)
            {
                MinimapManager.Instance.UpdateMapRender();
            }

            if (this._isGripping)
            {
                this._isGripping = false;
            }
        }

        private void TouchDownHandler()
        {
            Vector2 padValue = this._gestureManager.ArrowPadValue;
            // This counts as a horizontal press only when x beats the vertical value by a margin
            // of 0.1, so diagonal presses do not rotate. Right turns by -90 degrees and left by
            // +90.
            if (padValue.x > 0.1f && padValue.x > 0.1f + Mathf.Abs(padValue.y))
            {
                this._rotateAmount = -90;
            }
            else if (padValue.x < 0.1f && padValue.x < -0.1f - Mathf.Abs(padValue.y))
            {
                this._rotateAmount = 90;
            }
        }

        private void TouchHandler(Vector2 padValue)
        {
            // Pushes only when the pad is mainly vertical. The 0.1 dead zone is subtracted, so an
            // input of 0.6 pushes 0.5, or 2.0 while the touchpad is pressed down.
            if (padValue.y > 0.1f && padValue.y > (0.1f + Mathf.Abs(padValue.x)))
            {
                this._pushAmount = padValue.y - 0.1f;
                if (this._gestureManager.IsTouchpadDown)
                {
                    this._pushAmount *= 4.0f;
                }
            }
            else if (padValue.y < 0.1f && padValue.y < -0.1f - Mathf.Abs(padValue.x))
            {
                this._pushAmount = padValue.y + 0.1f;
                if (this._gestureManager.IsTouchpadDown)
                {
                    this._pushAmount *= 4.0f;
                }
            }
        }
       
        /// <summary>
        /// Clearing the focused object after undo or redo makes the hover loop treat the next frame
        /// as a new target and rebuild the highlights.
        /// </summary>
        private void UndoManagerReset()
        {
            if (!this._isGripping && !this._isGrabbing)
            {
                this._focusedObject = null;
            }
        }

        private void OnDestroy()
        {
            if (this._hasEvents)
            {
                this._gestureManager.PointerTriggerPressed -= this.StartGripping;
                this._gestureManager.PointerTriggerReleased -= this.StopGripping;
                this._gestureManager.GripFollowButtonDown -= this.StartGrabbing;
                this._gestureManager.GripFollowButtonUp -= this.StopGrabbing;

                UndoManager undoManager = UndoManager.Instance;
                if (undoManager != null)
                {
                    undoManager.AdditionalUndoHandlingActions -= this.UndoManagerReset;
                    undoManager.AdditionalRedoHandlingActions -= this.UndoManagerReset;
                }
            }

            if (this._trackingPoint != null)
            {
                Destroy(this._trackingPoint.gameObject);
            }

            this._gestureManager.ArrowPadPressedDown -= SelectHierarchy;
            this._gestureManager.ArrowPadPressedDown -= SelectMulti;
            this._gestureManager.MuteScrollWheelMovement = false;
        }

        private void Start()
        {
            this._gazeManager = BaseGazeManager.Instance;
            this._gestureManager = BaseGestureManager.Instance;
            this._compManager = BaseComponentManager.Instance;

            this._trackingPoint = new GameObject("GrabTrackingPoint").transform;
            this._trackingPoint.SetParent(this._gazeManager.FPSPointerManagerTransform, false);

            this.floorIndicator.SetActive(false);

            // Splitting is allowed only in authoring mode, unless the preference turns it off.
            this._canSplitComponets = ProductionLayoutManager.Instance.IsAuthoring && !PreferenceManager.Instance.IsTrue("PreventComponentSplit");

            // A LayerMask is a bit field, so log2 of its value gives the layer index; for a mask
            // of 256 that is layer 8. This holds only when exactly one layer is ticked; with
            // several bits set the result is truncated to an index that is not the highest set
            // layer in general, and an empty mask gives log2(0), which is negative infinity.
            this._cadModelLayerValue = (int)Mathf.Log(this._cadModelLayer.value, 2);
            this._ignoreRaycastLayerValue = (int)Mathf.Log(this._ignoreRaycastLayer.value, 2);
            this.IsGrabSnapToggleOn = false;
        }

    }
}
