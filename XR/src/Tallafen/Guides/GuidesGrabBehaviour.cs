/*
 * Drives pointer-based hover, selection and grabbing of guide objects in the scene. When grab or
 * select mode turns on, a hover coroutine polls the gaze manager every frame. It resolves the
 * focused object into a highlighted GuidesObject and a ComponentInstance to move, and shows
 * bounding boxes or outlines for them. Trigger presses start a primary grab coroutine that drives
 * the object by the tracking point's displacement, with pad push and rotation, floor hugging,
 * incremental stepping and author-mode floor snapping. Grip presses start a secondary grab that
 * hangs the object from the tracking point and re-applies transform constraints each frame. Both
 * grabs reparent under a temporary holder, switch off colliders and undo recording, and on release
 * restore parents and push one move action to the undo manager.
 */
using Tallafen.Guides.AssemblyGroups;
using Tallafen.Guides.AutoPlayback;
using Tallafen.Guides.Labels;
using Tallafen.Guides.UI;
using Tallafen.ProductionLayout;
using System;
using System.Collections;
using System.Collections.Generic;
using Solrelia.InteractionMenu;
using UnityEngine;
using XR.CADLoad;
using XR.General;
using XR.QuadTree;

namespace Tallafen.Guides
{
    /// <summary>
    /// Behaves as a singleton. Awake publishes the instance, and Start caches the gaze, gesture,
    /// guides and component managers and then turns grab mode on. Those managers must therefore
    /// exist by the time Start runs, and most handlers here use them without a null check.
    /// </summary>
    public class GuidesGrabBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so if several of these components exist, the one whose Awake ran last
        /// is the instance.
        /// </summary>
        public static GuidesGrabBehaviour Instance { get; private set; }

        /// <summary>
        /// Raised with true just before a grab coroutine starts and with false when the grab stops,
        /// carrying the grabbed object in its ghost parent, ghost or shape form. In the primary
        /// path and in both stop paths, at most one of the three is raised per transition, checked
        /// in the order ghost parent, ghost, shape.
        /// </summary>
        public Action<bool, GhostParent>       OnGhostParentGrabStateChanged;     //flag indicating starting grab or finishing grab, ghost
        public Action<bool, GuideShape>        OnShapeGrabStateChanged;     //flag indicating starting grab or finishing grab, ghost
        public Action<bool, GuidesGhost>       OnGhostGrabStateChanged;  //flag indicating starting grab or finishing grab, ghost
        public Action                          OnObjectDropped;          //operation on drop

        /// <summary>
        /// Shown on the step panel whenever a selection lands on a guide object that doesn't
        /// require selection, or on a hovered component that carries no guide object.
        /// </summary>
        private const string INCORRECT_SELECTION_TEXT = "Incorrect Selection! Try again.";
        private const string INCORRECT_TOOL_TEXT = "Wrong tool! Try again.";

        [SerializeField] Material boxInvisibleMaterial = null;
        [SerializeField] Material boxHierarchyMaterial = null;
        /// <summary>
        /// The locked material marks a hover target that is locked by guides or by its layout type.
        /// The move material marks a movable target in author mode, and also a camera rig in player
        /// mode. The rigid material marks rigid layout types.
        /// </summary>
        [SerializeField] Material boxLockedMaterial = null;
        [SerializeField] Material boxMoveMaterial = null;
        [SerializeField] Material boxRigidMaterial = null;
        /// <summary>
        /// At grab start this is scaled to the grabbed bounds' diagonal in x and z. It is shown
        /// under the object while an author-mode floor snap is in range, and on release its up
        /// vector decides which axis of the object is aligned to the surface.
        /// </summary>
        [SerializeField] GameObject floorIndicator = null;
        /// <summary>
        /// Limits every floor raycast in the primary grab to these layers, so only surfaces on them
        /// can trigger floor mode, stepping or snapping.
        /// </summary>
        [SerializeField] LayerMask layerMask = default;
        /// <summary>
        /// Multiplies the pad push. Push is applied per second through Time.deltaTime, so the
        /// tracking point moves pushAmount × pushSensitivity units per second along the gaze.
        /// </summary>
        [SerializeField] float pushSensitivity = 1f;

        /// <summary>
        /// Maps an assembly-level component to its child components. Both bounding-box clean-up
        /// methods hide the boxes of every key and value, and the hover clean-up empties the map
        /// afterwards.
        /// </summary>
        private readonly Dictionary<ComponentInstance, ComponentInstance[]> _assemblyNodes = new Dictionary<ComponentInstance, ComponentInstance[]>();
        /// <summary>
        /// Holds components from outer assembly levels. The hover clean-up pops it until empty,
        /// hiding each box, and hovering onto a new scenery object clears it.
        /// </summary>
        private readonly Stack<ComponentInstance> _sceneryStack = new Stack<ComponentInstance>();

        /// <summary>
        /// Author-mode snap reach is a quarter of the grabbed bounds' diagonal, kept between 0.2
        /// and 2.0 before scaling by the view scale. For example, a diagonal of 4 gives 1.0, a
        /// diagonal of 0.4 gives 0.1 which is raised to 0.2, and a diagonal of 12 gives 3 which is
        /// capped at 2.
        /// </summary>
        private const float MAX_SNAP_DISTANCE = 2.0f;
        private const float MIN_SNAP_DISTANCE = 0.2f;
        /// <summary>
        /// Rotation progress per second for pad turns. The lerp factor grows by 4 × deltaTime, so a
        /// 90° turn completes in a quarter of a second whatever the frame rate.
        /// </summary>
        private const float ROTATE_SPEED = 4f;
        /// <summary>
        /// The primary grab multiplies this by the view scale to lift snapped positions just clear
        /// of a surface. GetLowerCentre adds it unscaled to the lowest point it returns.
        /// </summary>
        private const float SMALL_POSITION_OFFSET = 0.001f;
        private const float SNAP_PERCENT = 0.25f;
        /// <summary>
        /// Scaled by the view scale. The start-of-grab floor test casts down twice this distance,
        /// and a floor-mode object is placed this far plus the scaled offset above the hit.
        /// </summary>
        private const float SURFACE_CHECK_TOLERANCE = 0.005f;
        private const float SURFACE_UNSNAP_DISTANCE = 0.5f;

        /// <summary>
        /// Instances in this set keep their bounding box when the hover clean-up hides the hovered
        /// instance's box.
        /// </summary>
        private readonly HashSet<ComponentInstance> _selectedInstances = new HashSet<ComponentInstance>();


        /// <summary>
        /// The guide object under the pointer as resolved by the hover loop. It may be swapped for
        /// its group or for the nearest ghost parent up the tree. Selection, highlighting, deletion
        /// and both grab starts act on it, and null means nothing actionable is hovered.
        /// </summary>
        private GuidesObject         _highlightedObject = null;
        /// <summary>
        /// Set to the highlighted object when a grab starts and cleared when it stops. The stop
        /// methods read it to raise the matching false event, so it must not change while a grab is
        /// running.
        /// </summary>
        private GuidesObject         _grabbedObject     = null;
        /// <summary>
        /// Reset on every idle hover frame. It holds the assembly node actually hit when the hover
        /// resolves to that node's group, or the group's core node when a grouped ghost is hovered.
        /// </summary>
        private GuideAssemblyNode    _focusedNodeIfGrouped;

        /// <summary>
        /// Its bounding box is hidden along with the others when a grab starts.
        /// </summary>
        private ComponentInstance    _focusedObjectForBoundingBoxDisplay = null;

        private GuidesManager          _guidesManager          = null;
        private ComponentManager       _componentManager       = null;
        private GazeManagerDesktop     _gazeManager            = null;
        private GestureManagerDesktop  _gestureManager         = null;
        /// <summary>
        /// The component a grab would move. The hover loop sets it, and both grab starts do nothing
        /// without it. The hover clean-up may replace it with an outer level from the scenery
        /// stack.
        /// </summary>
        private ComponentInstance      _grabbedInstance        = null;
        /// <summary>
        /// Layout data for the hovered instance, refreshed whenever a new hover resolves an
        /// instance off UI. Null or Movable allows grabbing; any other type blocks both grab starts
        /// and shows a tooltip instead.
        /// </summary>
        private LayoutComponent        _layoutData             = null;
        /// <summary>
        /// The nearest SceneryAssembly above the focused object. When it is null, the hover goes to
        /// the plain component branch that uses the nearest ComponentInstance and GuidesObject.
        /// </summary>
        private SceneryAssembly        _topObject              = null;
        private GuideAssembly          _guideAssembly          = null;
        /// <summary>
        /// Set to the scenery root on each scenery hover and cleared first on every hover change. A
        /// scenery grip passes it to the navigation mesh update on release.
        /// </summary>
        private GameObject             _grabbedRoot            = null;
        /// <summary>
        /// The focused object as of the last resolution. Comparing the gaze manager's current focus
        /// against it is how the hover loop detects a hover change.
        /// </summary>
        private GameObject             _focusedObject          = null;
        /// <summary>
        /// Created in Start as a child of the FPS pointer transform, so it follows the pointer. The
        /// primary grab measures its displacement and pushes it along the gaze, and the secondary
        /// grab hangs the holder from it.
        /// </summary>
        private Transform              _trackingPoint          = null;
        /// <summary>
        /// The last floor hit found while an author-mode snap preview was shown. On release, the
        /// object's lowest point is moved onto it.
        /// </summary>
        private Vector3                _dropToFloorPoint       = Vector3.zero;
        private GroupMultiSelectHandler _groupHandler          = null;
        
        /// <summary>
        /// CAD nodes this class added to ActiveOutlineEffects. A hover change and the bounding-box
        /// clean-up remove each of them from the effect set.
        /// </summary>
        private List<CADNode>          _activeOutlineEffects   = new List<CADNode>();

        /// <summary>
        /// Gate for TryHighlightingObject. Each accepted press clears it and HighlightCounter sets
        /// it again after half a second.
        /// </summary>
        private bool _canSelectObject              = true;
        /// <summary>
        /// True when the hover resolved to an assembly-level object rather than a detached node. In
        /// author mode it suppresses the move or locked bounding box.
        /// </summary>
        private bool _highlightingUndetachedNode   = false;
        /// <summary>
        /// Both flags are set by the grab coroutines, not by the start methods, and are cleared by
        /// the stop methods. Clearing a flag is what ends the matching coroutine's loop, and either
        /// flag being true pauses hover resolution.
        /// </summary>
        private bool _isTriggerGrabbing            = false;
        private bool _isGripping                   = false;
        /// <summary>
        /// Follows the last resolved hover's scenery state. The secondary grab uses it to assign an
        /// instance id before undo capture and to update navigation meshes on release.
        /// </summary>
        private bool _isSceneryAssy                = false;
        /// <summary>
        /// Push requested by the pad during a primary grab. The next grab frame consumes it and
        /// sets it back to zero, so the push lasts a single frame per pad event.
        /// </summary>
        private float _pushAmount                  = 0f;
        /// <summary>
        /// Either -90 or 90, set by a pad press during a primary grab. The next grab frame starts a
        /// turn from it if none is running and clears it either way.
        /// </summary>
        private int _rotateAmount                  = 0;

        /// <summary>
        /// When true, the primary grab skips the start-of-grab floor test and steps x and z, plus
        /// height above the surface when off the floor, to multiples of the menu's incremental move
        /// value.
        /// </summary>
        public bool IncrementalMove { get; private set; } = false;
        public bool IsGrabbing => _isTriggerGrabbing || _isGripping;
        public bool GrabModeEnabled { get; private set; } = false;
        public bool DeleteModeOn => false;
        public bool SelectModeEnabled { get; private set; } = false;
        /// <summary>
        /// Changed only through SetGroupNodeSelectionModeActive. While it is on, a trigger press
        /// hands the hovered CAD node to the group handler instead of grabbing, and pinned
        /// highlighting is skipped.
        /// </summary>
        public bool GroupNodeSelectionModeEnabled { get; private set; } = false;

        /// <summary>
        /// Adds or removes the five grab-mode gesture handlers as one set. The GrabModeEnabled
        /// checks stop a handler from being added twice or removed when it isn't there. Turning the
        /// mode off also ends any grab in progress. Before Start has cached the gesture manager the
        /// call does nothing, and the flag stays unchanged.
        /// </summary>
        public void SetGrabModeActive(bool active)
        {
            if (_gestureManager == null)
                return;

            if (active && !GrabModeEnabled)
            {
                GrabModeEnabled = true;
                _gestureManager.PointerTriggerPressed += StartPrimaryGrab;
                _gestureManager.PointerTriggerReleased += StopPrimaryGrab;
                _gestureManager.PointerTriggerPressed += TryHighlightingObject;
                _gestureManager.GripFollowButtonDown += StartSecondaryGrab;
                _gestureManager.GripFollowButtonUp += StopSecondaryGrab;
                // Starts a hover loop. The loop tests the mode flags only after yielding, so it
                // runs for at least one frame and then continues while grab, select or group
                // selection mode is on.
                StartCoroutine(MonitorGrabHover());
            }
            else if (!active && GrabModeEnabled)
            {
                GrabModeEnabled = false;
                _gestureManager.PointerTriggerPressed -= StartPrimaryGrab;
                _gestureManager.PointerTriggerReleased -= StopPrimaryGrab;
                _gestureManager.PointerTriggerPressed -= TryHighlightingObject;
                _gestureManager.GripFollowButtonDown -= StartSecondaryGrab;
                _gestureManager.GripFollowButtonUp -= StopSecondaryGrab;
                // Stopping here clears the flag the grab coroutine loops on. That coroutine
                // restores parents, colliders and undo state on its next frame, after this method
                // has returned.
                if (_isTriggerGrabbing)
                    StopPrimaryGrab();
                if (_isGripping)
                    StopSecondaryGrab();
            }
        }

        /// <summary>
        /// Select mode replaces grab mode. Turning it on first removes the grab handlers and then
        /// adds SelectObject, and turning it off removes SelectObject and turns grab mode back on.
        /// Unlike the grab setter, it uses the gesture manager without checking that Start has
        /// cached it.
        /// </summary>
        public void SetSelectModeActive(bool active)
        {
            if (active && !SelectModeEnabled)
            {
                SetGrabModeActive(false);

                SelectModeEnabled = true;
                _gestureManager.PointerTriggerPressed += SelectObject;

                // Starts a hover loop for select mode, so hovering and bounding boxes keep working
                // while the grab handlers are detached.
                StartCoroutine(MonitorGrabHover());
            }
            else if (!active && SelectModeEnabled)
            {
                SelectModeEnabled = false;
                _gestureManager.PointerTriggerPressed -= SelectObject;

                SetGrabModeActive(true);
            }
        }

        /// <summary>
        /// Stores only the handler and the flag, and changes no subscriptions, because
        /// StartPrimaryGrab and TryHighlightingObject read the flag on each trigger press. Passing
        /// false still replaces the stored handler with the one given.
        /// </summary>
        public void SetGroupNodeSelectionModeActive(bool active, GroupMultiSelectHandler handler)
        {
            _groupHandler = handler;
            GroupNodeSelectionModeEnabled = active;
        }

        /// <summary>
        /// Ends whichever grab is active. Each stop method raises the end event and clears the flag
        /// its coroutine waits on, so the object is released and the undo action recorded on that
        /// coroutine's next frame.
        /// </summary>
        public void DropGrabbedObject()
        {
            if (_isTriggerGrabbing)
                StopPrimaryGrab();

            if (_isGripping)
                StopSecondaryGrab();
        }

        /// <summary>
        /// Empty handler that both grab coroutines pass to ReplacePointerTriggerPressed at grab
        /// start and to RestorePointerTriggerPressed on release. The same delegate must be used for
        /// both calls so that they pair up.
        /// </summary>
        private void DummyHandler()
        {

        }

        /// <summary>
        /// Called at grab start to clear every box the hover loop may have shown. That covers the
        /// grabbed instances, every key and value of the assembly map, the scenery stack and the
        /// focused display instance, and it also removes this class's outline nodes from the effect
        /// set. The map, the stack and the local outline list are left as they are.
        /// </summary>
        private void HideBoundingBoxes(List<ComponentInstance> componentInstances)
        {
            foreach (ComponentInstance instance in componentInstances)
                instance.HideBoundingBox();

            foreach (ComponentInstance node in _assemblyNodes.Keys)
                node.HideBoundingBox();

            foreach (ComponentInstance[] nodes in _assemblyNodes.Values)
            {
                foreach (ComponentInstance instance in nodes)
                    instance.HideBoundingBox();
            }

            foreach (ComponentInstance inst in _sceneryStack)
                inst.HideBoundingBox();

            // The component's implicit bool test is false both for null and for a destroyed
            // object, so a destroyed display instance is skipped.
            if (_focusedObjectForBoundingBoxDisplay)
                _focusedObjectForBoundingBoxDisplay.HideBoundingBox();

            foreach (CADNode effectObj in _activeOutlineEffects)
                ActiveOutlineEffects.Remove(effectObj);
        }

        /// <summary>
        /// The collider list is gathered at grab start and reused on release. A collider destroyed
        /// in between compares equal to null in Unity, so the check skips it rather than touching a
        /// dead object.
        /// </summary>
        private void SetCollidersEnabledState(List<Collider> colliders, bool enabled)
        {
            foreach (Collider c in colliders)
            {
                if (c != null)
                    c.enabled = enabled;
            }
        }

        /// <summary>
        /// Switches tracking on every instance at grab start and off again on release, in both grab
        /// coroutines.
        /// </summary>
        private void SetComponentTrackingState(List<ComponentInstance> componentInstances, bool tracking)
        {
            foreach (ComponentInstance componentInstance in componentInstances)
                componentInstance.SetTracking(tracking);
        }

        /// <summary>
        /// Only used in transition mode, after the instances' quad trees have been force-reset at
        /// grab start.
        /// </summary>
        private void SetQuadTreeEnabledState(List<XR.QuadTree.QuadTree> quadTrees, bool enabled)
        {
            foreach (XR.QuadTree.QuadTree quadTree in quadTrees)
                quadTree.SetColliderState(enabled);
        }

        /// <summary>
        /// Trigger handler while select mode is on. A highlighted node, component or group that
        /// requires selection gets a tap sound, is selected and refreshes the required-actions
        /// panel. One that doesn't gets a fail sound, a failure label and the incorrect-selection
        /// panel, and shapes are ignored. With nothing highlighted but a component hovered, the
        /// press counts as a wrong selection.
        /// </summary>
        private void SelectObject()
        {
            // Presses over UI are left to the UI and change nothing here.
            if (_gazeManager.IsOnUI)
                return;

        
            if (_highlightedObject)
            {

                switch (_highlightedObject.ObjectType)
                {
                    case GuideObjectType.AssemblyNode:
                        {
                            GuideAssemblyNode node = _highlightedObject.AsAssemblyNode;

                            if (node.SelectionRequired)
                            {
                                AudioFeedbackManager.Instance.Tap(Camera.main.transform.position);
                                node.Select();
                                GuidesUI.StepPanel.WriteActionsRequiredPanel();
                            }
                            else
                            {
                                AudioFeedbackManager.Instance.Fail(Camera.main.transform.position);
                                // The failure label takes the view model from the hovered instance
                                // and the name from the node.
                                LabelManager.Instance.GenerateLabelOnSelection(false, _grabbedInstance.GetComponent<MeshNodeViewModel>(), node.Name);
                                GuidesUI.StepPanel.ShowIncorrectActionPanel(INCORRECT_SELECTION_TEXT);
                            }
                        }
                        break;
                    case GuideObjectType.Component:
                        {
                            GuidesComponent component = _highlightedObject.AsComponent;

                            if (component.SelectionRequired)
                            {
                                AudioFeedbackManager.Instance.Tap(Camera.main.transform.position);
                                component.Select();
                                GuidesUI.StepPanel.WriteActionsRequiredPanel();
                            }
                            else
                            {
                                AudioFeedbackManager.Instance.Fail(Camera.main.transform.position);
                                // A component's view model can sit below it in the hierarchy, so
                                // children are searched rather than the component itself.
                                LabelManager.Instance.GenerateLabelOnSelection(false, component.GetComponentInChildren<MeshNodeViewModel>(), component.Name);
                                GuidesUI.StepPanel.ShowIncorrectActionPanel(INCORRECT_SELECTION_TEXT);
                            }

                        }
                        break;
                    case GuideObjectType.AssemblyNodeGroup:
                        {
                            AssemblyNodeGroup group = _highlightedObject.AsGroup;

                            if (group.SelectionRequired)
                            {
                                AudioFeedbackManager.Instance.Tap(Camera.main.transform.position);
                                group.Select();
                                GuidesUI.StepPanel.WriteActionsRequiredPanel();
                            }
                            else
                            {
                                AudioFeedbackManager.Instance.Fail(Camera.main.transform.position);
                                // A group supplies its own mesh node for the label, so no
                                // component lookup is needed.
                                LabelManager.Instance.GenerateLabelOnSelection(false, group.MeshNode, group.Name);
                                GuidesUI.StepPanel.ShowIncorrectActionPanel(INCORRECT_SELECTION_TEXT);
                            }

                        }
                        break;
                    case GuideObjectType.Shape: //select operation removed for shapes
                        break;

                }
            }
            else if (_grabbedInstance)
            {
                AudioFeedbackManager.Instance.Fail(Camera.main.transform.position);

                // The hovered instance may carry no view model. In that case no label is made, but
                // the fail sound and the panel are still shown.
                MeshNodeViewModel v = _grabbedInstance.GetComponent<XR.CADLoad.MeshNodeViewModel>();

                if (v != null)
                    LabelManager.Instance.GenerateLabelOnSelection(false, v, _focusedObject.name);

                GuidesUI.StepPanel.ShowIncorrectActionPanel(INCORRECT_SELECTION_TEXT);
            }
        }

        /// <summary>
        /// Trigger handler while grab mode is on. It ignores presses over UI, presses with nothing
        /// hovered, and presses in select mode. It then either feeds the group handler or decides
        /// whether the highlighted object may be grabbed. A grabbable object that isn't locked,
        /// isn't already grabbed and has null or Movable layout data starts MonitorPrimaryGrab.
        /// </summary>
        private void StartPrimaryGrab()
        {
            if (_gazeManager.IsOnUI || _grabbedInstance == null || SelectModeEnabled)
                return;

            if (DeleteModeOn && _guidesManager.IsAuthorMode && _highlightedObject)
            {
                DeleteObject();
                return;
            }

            if (GroupNodeSelectionModeEnabled)
            {
                // Looks up the CAD node for the hovered transform, and a miss plays the fail
                // sound. Either way the press ends here, so a press in group selection mode never
                // starts a grab.
                CADNode node = (AssemblyDictionary.Instance.GetNode(_grabbedInstance.transform));

                if (node != null)
                    _groupHandler.AddNode(node);
                else
                    AudioFeedbackManager.Instance.Fail(Camera.main.transform.position);

                return;
            }

            // Starts false, so types absent from the switch, such as Assembly or MediaItem, can
            // never be trigger-grabbed.
            bool objIsNotGhost = false;
            //are you a valid object?
            if (_highlightedObject)
            {
                switch (_highlightedObject.ObjectType)
                {
                    case GuideObjectType.AssemblyNode:
                        //if so, can you detach into author mode?
                        GuideAssemblyNode node = _highlightedObject.AsAssemblyNode;

                        // Outside author mode, only a node whose target ghost is Normal passes. In
                        // author mode assembly nodes stay false, so they can't be trigger-grabbed
                        // there.
                        if (node != null && !_guidesManager.IsAuthorMode)
                            objIsNotGhost = node.HasGhost && node.TargetGhost.GhostType == GhostType.Normal;

                        break;
                    case GuideObjectType.Component:
                        GuidesComponent component = _highlightedObject.AsComponent;

                        if (!_guidesManager.IsAuthorMode)
                            objIsNotGhost = component.HasGhost && component.TargetGhost.GhostType == GhostType.Normal;
                        else
                            objIsNotGhost = true;

                        break;
                    case GuideObjectType.AssemblyNodeGroup:
                        AssemblyNodeGroup group = _highlightedObject.AsGroup;

                        if (!_guidesManager.IsAuthorMode)
                            objIsNotGhost = group.HasGhost && group.TargetGhost.GhostType == GhostType.Normal;
                        else
                            objIsNotGhost = false;

                        break;
                    case GuideObjectType.Ghost:
                    case GuideObjectType.Shape:
                    case GuideObjectType.ToolActivator:
                    case GuideObjectType.AnimatedModel:
                        //these objects are valid in author mode
                        objIsNotGhost = _guidesManager.IsAuthorMode;
                        break;
                }

                // Both grab flags are checked, so a trigger press during a grip, or a repeated
                // press, can't start a second coroutine on the same object.
                if (objIsNotGhost && !_grabbedInstance.GuidesLockOn && !_isTriggerGrabbing && !_isGripping )
                {
                    // Layout types other than Movable block the grab silently; the hover loop has
                    // already shown their tooltip and box.
                    if (_layoutData == null || _layoutData.Type == LayoutComponent.ComponentType.Movable)
                    {
                        _grabbedObject = _highlightedObject;

                        if (_highlightedObject.IsGhostParent)                        //for ghost move event
                            OnGhostParentGrabStateChanged?.Invoke(true, _grabbedObject.AsGhostParent);   //send data before setting
                        else if (_highlightedObject.IsGhost)
                            OnGhostGrabStateChanged?.Invoke(true, _grabbedObject.AsGhost);
                        else if (_highlightedObject.IsShape)
                            OnShapeGrabStateChanged(true, _grabbedObject.AsShape);

                        // The coroutine moves _grabbedInstance but takes its axis locks from the
                        // highlighted object's own instance. The locks are read once, here, for
                        // the whole drag.
                        StartCoroutine(MonitorPrimaryGrab(_highlightedObject.CompInstance.Constraints));
                    }
                }
            }
        }

        /// <summary>
        /// Grip handler. It follows the same validity rules as StartPrimaryGrab, with two
        /// differences: with nothing highlighted, an instance under a CameraSystem can still be
        /// gripped, and there is no group selection branch. The lock and mode checks come before
        /// the type checks. A passing object starts MonitorSecondaryGrab and blocks UI interaction.
        /// </summary>
        private void StartSecondaryGrab()
        {
            if (_gazeManager.IsOnUI)
                return;

            bool objIsNotGhost = false;

            //regular component, not being deleted
            if (_grabbedInstance && !_grabbedInstance.GuidesLockOn && !DeleteModeOn && !SelectModeEnabled)  
            {

                if (_highlightedObject)
                {
                    switch (_highlightedObject.ObjectType)
                    {
                        case GuideObjectType.AssemblyNode:
                            GuideAssemblyNode node = _highlightedObject.AsAssemblyNode;

                            if (!_guidesManager.IsAuthorMode)
                                objIsNotGhost = node.HasGhost && node.TargetGhost.GhostType == GhostType.Normal;

                            break;
                        case GuideObjectType.Component:
                            GuidesComponent component = _highlightedObject.AsComponent;

                            if (!_guidesManager.IsAuthorMode)
                                objIsNotGhost = component.HasGhost && component.TargetGhost.GhostType == GhostType.Normal;
                            else
                                objIsNotGhost = true;

                            break;

                        case GuideObjectType.AssemblyNodeGroup:
                            AssemblyNodeGroup group = _highlightedObject.AsGroup;

                            if(!_guidesManager.IsAuthorMode)
                                objIsNotGhost = group.HasGhost && group.TargetGhost.GhostType == GhostType.Normal;
                            else
                                objIsNotGhost = false;

                            break;
                        case GuideObjectType.Ghost:
                        case GuideObjectType.Shape:
                        case GuideObjectType.ToolActivator:
                        case GuideObjectType.AnimatedModel:
                            // these objects are valid in author mode
                            objIsNotGhost = _guidesManager.IsAuthorMode;
                            break;
                    }
                }
                else
                {
                    // A camera rig carries no guide object, so it is the only thing that can be
                    // gripped with nothing highlighted.
                    if (_grabbedInstance.GetComponentInParent<CameraSystem>())
                    {
                        objIsNotGhost = true;
                    }
                }

                //check if our object is valid for grab
                if (objIsNotGhost)
                {

                    if (_grabbedInstance != null && !_isTriggerGrabbing && !_isGripping)
                    {
                        if (_layoutData == null || _layoutData.Type == LayoutComponent.ComponentType.Movable)
                        {
                            // This is null when a camera rig is gripped. StopSecondaryGrab checks
                            // for that before raising the end event.
                            _grabbedObject = _highlightedObject;

                            if (_highlightedObject)
                            {
                                if (_highlightedObject.IsGhostParent)                        //for ghost move event
                                    OnGhostParentGrabStateChanged?.Invoke(true, _grabbedObject.AsGhostParent);   //send data before setting
                                else if (_highlightedObject.IsGhost)                     //for ghost move event
                                    OnGhostGrabStateChanged?.Invoke(true, _grabbedObject.AsGhost);

                                // This test isn't chained to the ghost tests above, so an object
                                // that is both a ghost parent and a shape raises two start events.
                                if (_highlightedObject.IsShape)                        //for ghost move event
                                    OnShapeGrabStateChanged(true, _grabbedObject.AsShape);
                            }

                            StartCoroutine(MonitorSecondaryGrab());
                            // UI interaction is blocked when a grip starts, and unblocked in
                            // StopSecondaryGrab.
                            _gestureManager.SetBlockUIInteractionState(true);
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Clearing the flag is what ends MonitorPrimaryGrab's loop. The release work runs there on
        /// its next frame, so listeners receive the false event before the object's parent and
        /// colliders are restored.
        /// </summary>
        private void StopPrimaryGrab()
        {
            if (_isTriggerGrabbing)
            {
                _isTriggerGrabbing = false;

                // Relies on _grabbedObject having been set by StartPrimaryGrab, which only starts
                // the coroutine after assigning the highlighted object to it.
                if (_grabbedObject.IsGhostParent)                        //for ghost move event
                    OnGhostParentGrabStateChanged.Invoke(false, _grabbedObject.AsGhostParent);   //send data before setting
                else if (_grabbedObject.IsGhost)
                    OnGhostGrabStateChanged.Invoke(false, _grabbedObject.AsGhost);
                else if (_grabbedObject.IsShape)                        //for ghost move event
                    OnShapeGrabStateChanged.Invoke(false, _grabbedObject.AsShape);

                _grabbedObject = null;
            }
        }

        /// <summary>
        /// Clears the flag MonitorSecondaryGrab loops on, raises the end event when a guide object
        /// was gripped, and unblocks the UI interaction that StartSecondaryGrab blocked. Camera rig
        /// grips have no _grabbedObject, hence the extra check.
        /// </summary>
        private void StopSecondaryGrab()
        {
            if (_isGripping)
            {
                _isGripping = false;

                if (_grabbedObject)
                {
                    if (_grabbedObject.IsGhostParent)                        //for ghost move event
                        OnGhostParentGrabStateChanged.Invoke(false, _grabbedObject.AsGhostParent);   //send data before setting
                    else if (_grabbedObject.IsGhost)                     //for ghost move event
                        OnGhostGrabStateChanged.Invoke(false, _grabbedObject.AsGhost);
                    else if (_grabbedObject.IsShape)
                        OnShapeGrabStateChanged.Invoke(false, _grabbedObject.AsShape);
                }

                _grabbedObject = null;

                _gestureManager.SetBlockUIInteractionState(false);
            }

        }

        /// <summary>
        /// Ghosts are removed by asking their parent to delete them. Components, shapes and
        /// animated models delete themselves, and tool activators use their own Delete. Assembly
        /// nodes, groups and other types fall through unchanged.
        /// </summary>
        private void DeleteObject()
        {
            switch (_highlightedObject.ObjectType)
            {
                case GuideObjectType.Component:
                    _highlightedObject.Delete();
                    break;
                case GuideObjectType.Ghost:
                    _highlightedObject.AsGhost.Parent.DeleteGhost(_highlightedObject.AsGhost);
                    break;
                case GuideObjectType.Shape:
                    _highlightedObject.Delete();
                    break;
                case GuideObjectType.AnimatedModel:
                    _highlightedObject.Delete();
                    break;
                case GuideObjectType.ToolActivator:
                    _highlightedObject.AsToolActivator.Delete();
                    break;
            }
        }

        /// <summary>
        /// Turns a pad press into a 90° turn request when x clearly outweighs y, with a 0.1 dead
        /// zone. For example, (0.8, 0.3) passes 0.8 &gt; 0.4 and sets -90 (right), while (0.3, 0.3)
        /// sets nothing. It is only subscribed during a primary grab.
        /// </summary>
        private void TouchDownHandler()
        {
            Vector2 padValue = _gestureManager.ArrowPadValue;

            if (padValue.x > 0.1f && padValue.x > 0.1f + Mathf.Abs(padValue.y))             //right
                _rotateAmount = -90;
            else if (padValue.x < 0.1f && padValue.x < -0.1f - Mathf.Abs(padValue.y))       //left
                _rotateAmount = 90;
        }

        /// <summary>
        /// Turns pad y into a push when y outweighs x, subtracting the 0.1 dead zone. For example,
        /// (0.1, 0.9) gives 0.8 forward along the gaze, and (0, -0.6) gives -0.5, pulling the
        /// tracking point back along the gaze.
        /// </summary>
        private void TouchHandler(Vector2 padValue)
        {
            if(padValue.y > 0.1f && padValue.y > 0.1f + Mathf.Abs(padValue.x))             //up
                _pushAmount = padValue.y - 0.1f;
            else if (padValue.y < 0.1f && padValue.y < -0.1f - Mathf.Abs(padValue.x))       //down
               _pushAmount = padValue.y + 0.1f;
        }

        /// <summary>
        /// Per-frame hover resolver. While no grab is active it reads the focused object, and when
        /// that changes it clears the old outlines and boxes and resolves a new highlighted object
        /// and grab instance. Inside a SceneryAssembly the rules depend on author mode, grouping
        /// and ghosts; outside one it takes the nearest ComponentInstance and GuidesObject. It then
        /// shows a box, outline or tooltip according to layout data and mode.
        /// </summary>
        private IEnumerator MonitorGrabHover()
        {
            // Kept across frames and changed only when a new hover is resolved, so _isSceneryAssy
            // keeps describing the last resolved object.
            bool isScenery = false;

            do
            {
                // During a grab the loop only yields, so the grabbed pair can't be replaced
                // halfway through a drag.
                if (!_isTriggerGrabbing && !_isGripping)
                {
                    // Cleared on every idle frame, but set again only on the frame the hover
                    // changes. From the next frame on, both are false even while the same object
                    // stays hovered.
                    _focusedNodeIfGrouped = null;
                    _highlightingUndetachedNode = false;
                    
                    GameObject focusedObject = _gazeManager.FocusedObject;

                    //change of object (hover-on event)
                    if (focusedObject != _focusedObject)
                    {
                        HighlightedObjectOutlineEffectManager.ClearCurrentlyHoveredObject();

                        foreach (CADNode effectObj in _activeOutlineEffects)
                            ActiveOutlineEffects.Remove(effectObj);

                        // Besides hiding boxes, this pops the scenery stack into _grabbedInstance,
                        // so the instance can change here before the new one is resolved.
                        if (_grabbedInstance != null)
                        {
                            HideCurrentHoveredSelectionBoundingBoxes();
                        }
                    }

                    if (focusedObject != null)
                    {
                        // Resolution only runs on the frame the focus changes. While the same
                        // object stays focused, the pair resolved then is kept.
                        if (focusedObject != _focusedObject) 
                        {
                            // Cleared first so that a non-scenery hover leaves no stale root for
                            // the scenery grip's navigation mesh update.
                            _grabbedRoot = null;

                            _topObject = focusedObject.GetComponentInParent<SceneryAssembly>();
                            
                            if (_topObject != null)
                            {
                                isScenery = true;

                                // A new scenery hover starts with an empty stack, so boxes from
                                // earlier assembly levels aren't hidden twice.
                                _sceneryStack.Clear();

                                _grabbedRoot = _topObject.gameObject;
                                _guideAssembly = focusedObject.GetComponentInParent<GuideAssembly>();
                                //if in author mode, we require this component
                                _highlightedObject = _guidesManager.IsAuthorMode
                                    ? focusedObject.GetComponent<GuidesObject>()            //exact component object
                                    : focusedObject.GetComponentInParent<GuidesObject>();   //parent of nested component object (i.e. transform)

                                if (_highlightedObject)
                                {
                                    //if AuthorMode is off, we've tagged a guidesAssemblyNode
                                    if (!_guidesManager.IsAuthorMode)
                                    {
                                        if (_highlightedObject.IsAssemblyNode)
                                        {
                                            // A grouped node resolves to its group. The group
                                            // becomes grabbable when it has a ghost. If it has
                                            // none but is already assembled, the nearest ghost
                                            // parent up the tree is used instead, when one exists.
                                            if (_highlightedObject.AsAssemblyNode.IsInGroup)
                                            {
                                                _focusedNodeIfGrouped = _highlightedObject.AsAssemblyNode;

                                                AssemblyNodeGroup groupNode = focusedObject.GetComponentInParent<AssemblyNodeGroup>();

                                                //hover has landed on an assembly in progress - ghost found
                                                _highlightedObject = groupNode;

                                                // The group's instance is given the group's own
                                                // transform as its second argument, whereas single
                                                // nodes are given the scenery top's transform.
                                                if (groupNode.HasGhost)
                                                    _grabbedInstance = ComponentInstance.EnsureComponentInstance(groupNode.gameObject, groupNode.transform);
                                                else if(groupNode.IsAssembled)
                                                {
                                                    GhostParent treeResult = CheckForGhostsInAssembledTree(groupNode);

                                                    if (treeResult)
                                                    {
                                                        _highlightedObject = treeResult;
                                                        _grabbedInstance = treeResult.CompInstance;
                                                    }
                                                }

                                            }
                                            else
                                            {
                                                // An ungrouped node follows the same ghost rules. In
                                                // select mode a node with no ghost that isn't
                                                // assembled can still be hovered, and a top node
                                                // then uses the focused object itself as its
                                                // instance.
                                                GuideAssemblyNode node =  focusedObject.GetComponentInParent<GuideAssemblyNode>();

                                                if (node.HasGhost)
                                                {
                                                    _highlightedObject = node;
                                                    _grabbedInstance = ComponentInstance.EnsureComponentInstance(node.gameObject, _topObject.transform);
                                                }
                                                else if (node.IsAssembled)
                                                {
                                                    GhostParent treeResult = CheckForGhostsInAssembledTree(node);

                                                    if (treeResult)
                                                    {
                                                        _highlightedObject = treeResult;
                                                        _grabbedInstance = treeResult.CompInstance;
                                                    }
                                                }
                                                else if (SelectModeEnabled)
                                                {
                                                    _grabbedInstance = node.IsTopNode ? ComponentInstance.EnsureComponentInstance(focusedObject, _topObject.transform) : ComponentInstance.EnsureComponentInstance(node.gameObject, _topObject.transform);                                                  
                                                    _highlightedObject = node;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        //author mode is on
                                        switch (_highlightedObject.ObjectType)
                                        {
                                            // In author mode a grouped node resolves to its group,
                                            // and other nodes and assembly hits use the focused
                                            // object. Ghosts use their active transform, and
                                            // assembly hits also mark the undetached-node state.
                                            case GuideObjectType.AssemblyNode:
                                                if (_highlightedObject.AsAssemblyNode.IsInGroup)
                                                {
                                                    _focusedNodeIfGrouped = _highlightedObject.AsAssemblyNode;

                                                    AssemblyNodeGroup hitGroup = focusedObject.GetComponentInParent<AssemblyNodeGroup>();

                                                    _highlightedObject = hitGroup;
                                                    _grabbedInstance = ComponentInstance.EnsureComponentInstance(hitGroup.gameObject, hitGroup.transform);
                                                }
                                                else
                                                {
                                                    _focusedNodeIfGrouped = null;
                                                    _grabbedInstance = ComponentInstance.EnsureComponentInstance(focusedObject, _topObject.transform);
                                                }
                                                break;
                                            case GuideObjectType.Assembly:
                                                _grabbedInstance = ComponentInstance.EnsureComponentInstance(focusedObject, _topObject.transform);
                                                _highlightingUndetachedNode = true;
                                                break;
                                            case GuideObjectType.Ghost:
                                                _grabbedInstance = ComponentInstance.EnsureComponentInstance(_highlightedObject.ActiveTransform.gameObject, _topObject.transform);
                                                break;
                                        }
                                    }
                                }
                                else if (_guideAssembly)
                                {
                                    // No guide object was found on the hit, but it sits inside a
                                    // guide assembly. A ghost found above it is highlighted with
                                    // its parent outlined; otherwise the assembly-level object is
                                    // taken as undetached and its CAD node is outlined.
                                    if (focusedObject.GetComponentInParent<GuidesGhost>())
                                        //focusedObject is a ghost - highlight the parent
                                    {
                                        _highlightedObject = focusedObject.GetComponentInParent<GuidesGhost>();
                                        _grabbedInstance = ComponentInstance.EnsureComponentInstance(_highlightedObject.ActiveTransform.gameObject, _topObject.transform);
                                        
                                        if (_highlightedObject.AsGhost.Parent.IsGroup)
                                        {
                                            // For a grouped parent, the group's core node is
                                            // recorded as the focused node. Both branches then
                                            // outline the ghost's parent in the same way.
                                            _focusedNodeIfGrouped = _highlightedObject.AsGhost.Parent.AsGroup.CoreNode;

                                            HighlightedObjectOutlineEffectManager.SetCurrentlyHoveredObject(_highlightedObject.AsGhost.Parent.ActiveTransform, _highlightedObject.AsGhost.Parent);
                                        }
                                        else
                                        {
                                            HighlightedObjectOutlineEffectManager.SetCurrentlyHoveredObject(_highlightedObject.AsGhost.Parent.ActiveTransform, _highlightedObject.AsGhost.Parent);
                                        }

                                    }
                                    else
                                    {
                                        //set grabbed instance as assemlby level object and start the undetached node highlighter
                                        _grabbedInstance = ComponentInstance.EnsureComponentInstance(focusedObject, _topObject.transform);
                                        _highlightingUndetachedNode = true;

                                        CADNode hoveredNode = AssemblyDictionary.Instance.GetNode(focusedObject.transform);
                                        HighlightedObjectOutlineEffectManager.SetCurrentlyHoveredObject(_grabbedInstance.transform, hoveredNode);
                                    }

                                }
                          
                            }
                            else //(_topObject == null)
                            {
                                // Plain branch outside scenery: the nearest ComponentInstance and
                                // GuidesObject above the hit are taken as they are, with no ghost
                                // rules.
                                isScenery = false;
                           
                                _grabbedInstance = focusedObject.GetComponentInParent<ComponentInstance>();
                                _highlightedObject = focusedObject.GetComponentInParent<GuidesObject>();

                                // Only components and media items get a hover outline here. Other
                                // guide object types in this branch are resolved but not outlined.
                                if (!DeleteModeOn && _highlightedObject)
                                    switch (_highlightedObject.ObjectType)
                                    {
                                        case GuideObjectType.Component:
                                            HighlightedObjectOutlineEffectManager.SetCurrentlyHoveredObject(focusedObject.transform, _highlightedObject.AsComponent);
                                            break;
                                        case GuideObjectType.MediaItem:
                                            HighlightedObjectOutlineEffectManager.SetCurrentlyHoveredObject(_highlightedObject.ActiveTransform, _highlightedObject);
                                            break;
                                    }

                            }


                            // Visual feedback for the resolved instance, skipped over UI. The
                            // layout data is refreshed here, and both grab starts later read it to
                            // decide whether moving is allowed.
                            if (_grabbedInstance != null && !_gazeManager.IsOnUI)
                            {
                                _layoutData = _componentManager.GetLayoutData(_grabbedInstance.gameObject);
                                
                                //show component as movable, no layout data or movable types
                                if (_layoutData == null || _layoutData.Type == LayoutComponent.ComponentType.Movable)
                                {
                                    if (_guidesManager.IsAuthorMode)
                                    {
                                        // In author mode there is no box for undetached assembly
                                        // hits, nodes or groups. Other objects get the locked or
                                        // the move material depending on the instance's guides
                                        // lock.
                                        if (!_highlightingUndetachedNode)
                                        {
                                            if (DeleteModeOn)
                                                _grabbedInstance.ShowBoundingBox(boxRigidMaterial);
                                            else if (_highlightedObject && !_highlightedObject.IsAssemblyNode && !_highlightedObject.IsGroup )
                                                _grabbedInstance.ShowBoundingBox(_grabbedInstance.GuidesLockOn ? boxLockedMaterial : boxMoveMaterial);
                                        }
                                    }
                                    else
                                    {
                                        // In player mode, outside autoplayback, a hovered ghost
                                        // parent that has a ghost is outlined green with a width
                                        // of 2. A group outlines each of its nodes; otherwise the
                                        // instance's assembly node is outlined. Each outlined node
                                        // is recorded so the next hover change can remove it.
                                        if (_grabbedInstance && _highlightedObject && !AutoPlaybackManager.Instance.IsAutoPlaybackMode)
                                        {

                                            //mutiple nodes highlighted, if ghost is in parent
                                            if (_highlightedObject.IsGhostParent && _highlightedObject.AsGhostParent.HasGhost)
                                            {
                                                if (_highlightedObject.IsGroup)
                                                {
                                                    //highlight each node in group with a green outline
                                                    foreach (GuideAssemblyNode child in _highlightedObject.AsGroup.NodesInGroup)
                                                    {
                                                        ActiveOutlineEffects.Add(child.CADNode);
                                                        ActiveOutlineEffects.UpdateVisuals(child.CADNode, Color.green, 2f, OutlineMode.OutlineVisible);


                                                        _activeOutlineEffects.Add(child.CADNode);
                                                    }
                                                }
                                                //only single node highlighted
                                                else
                                                {
                                                    ActiveOutlineEffects.Add(_grabbedInstance.MeshNodeVM.AssemblyNode);
                                                    ActiveOutlineEffects.UpdateVisuals(_grabbedInstance.MeshNodeVM.AssemblyNode, Color.green, 2f, OutlineMode.OutlineVisible);

                                                    _activeOutlineEffects.Add(_grabbedInstance.MeshNodeVM.AssemblyNode);
                                                }

                                            }

                                        }
                                        else if (_grabbedInstance.GetComponentInParent<CameraSystem>())
                                        {
                                            // A camera rig in player mode gets the move box,
                                            // matching the grip rule that lets rigs be moved
                                            // without a guide object.
                                            _grabbedInstance.ShowBoundingBox(boxMoveMaterial);
                                        }

                                    }
                                }
                                //show component as locked or rigid
                                else
                                {
                                    // The tooltip joins the file name and layout type, for example
                                    // "Frame - Locked".
                                    ApplicationManager.Instance.PointerTooltip.ShowTooltip(_grabbedInstance.CADFile.Name + " - " + _layoutData.Type.ToString());
                                    
                                    // Scenery items get only the tooltip. Other items also get the
                                    // locked box for Locked layout and the rigid box for any other
                                    // non-movable type.
                                    if (!isScenery)
                                        _grabbedInstance.ShowBoundingBox(_layoutData.Type == LayoutComponent.ComponentType.Locked ? boxLockedMaterial : boxRigidMaterial);
                                }
                            }
                        }
                        else
                        {
                            //over same object - but we're in player mode now
                            //and we click on a tool activator - gui fallthroug, we make it check the grab instance
                            if (_grabbedInstance != null && !_guidesManager.IsAuthorMode && Input.GetMouseButtonDown(0) && _highlightedObject && _highlightedObject.IsToolActivator && !_gazeManager.IsOnUI)
                            {
                                // GetMouseButtonDown is only true on the frame of the press, so
                                // the panel opens once per click while the same tool activator
                                // stays hovered.
                                OperatorToolPanel.Instance.ShowPanel(_highlightedObject.AsToolActivator);
                            }
                        }

                    }
                    else   //no new object found to be hovered
                    {
                        // Pointing at nothing clears the pair, so trigger and grip do nothing
                        // until something is hovered again.
                        isScenery = false;
                        _grabbedInstance = null;                
                        _highlightedObject = null;
                    }

                    if (focusedObject != _focusedObject)
                    {
                        // Updated after resolution, because every branch above compares against
                        // the previous value to detect a change.
                        _focusedObject = focusedObject;

                        if (GuidesManager.Instance.IsAuthorMode && _highlightedObject)
                        {
                            // Assembly nodes are outlined through their CAD node; other guide
                            // objects are outlined directly.
                            DalvoNia.IOutlinable node = _highlightedObject;

                            if (_highlightedObject.IsAssemblyNode)
                                node = _highlightedObject.AsAssemblyNode.CADNode;

                            HighlightedObjectOutlineEffectManager.SetCurrentlyHoveredObject(_highlightedObject.ActiveTransform, node);
                        }
                    }

                    // Over UI the hover outline is cleared on every frame, while the resolved pair
                    // and any boxes remain.
                    if(_gazeManager.IsOnUI)
                        HighlightedObjectOutlineEffectManager.ClearCurrentlyHoveredObject();
                    
                    // Copies the scenery state of the last resolved hover into the field that the
                    // secondary grab reads.
                    if (isScenery && !_isSceneryAssy)
                        _isSceneryAssy = true;
                    else if (!isScenery && _isSceneryAssy)
                        _isSceneryAssy = false;
                }

                // One pass per frame. The mode flags are checked after this yield, so the loop
                // ends on the first frame on which all three modes are off.
                yield return null;

            } while (GrabModeEnabled || SelectModeEnabled || GroupNodeSelectionModeEnabled);
        }

        /// <summary>
        /// Trigger drag. It records the undo start pose and puts the instance under a temporary
        /// holder at the bounds centre. Each frame it moves the holder by the tracking point's
        /// displacement since grab start, applying axis locks, pad push and rotation, floor
        /// hugging, incremental stepping and snap preview. When the trigger flag clears it finishes
        /// any turn, applies the snap and restores state.
        /// </summary>
        private IEnumerator MonitorPrimaryGrab(TransformConstraints constraints)
        {
            List<ComponentInstance> componentInstances = new List<ComponentInstance>();
            Dictionary<ComponentInstance, Transform> previousComponentInstanceParenting = new Dictionary<ComponentInstance, Transform>();

            // The grabbed component is a ComponentInstance object
            componentInstances.Add(_grabbedInstance);

            Vector3 boundsOfGrabbedComponents = Vector3.one;

            // The holder is placed at the centre of the collective bounds, so turns pivot about
            // the middle of the object rather than its origin.
            Bounds componentBounds = GroupingManager.Instance.CalculateCollectiveBounds(componentInstances);

            boundsOfGrabbedComponents = componentInstances[0].GetWorldBounds();

            GameObject grabbedComponentHolder = new GameObject("GrabbedComponentHolder");
            Transform componentHolderTransform = grabbedComponentHolder.transform;

            grabbedComponentHolder.transform.position = componentBounds.center;
            
            // Only one instance is ever added above, so this branch always runs and the Count > 1
            // branches below always take the single-instance path.
            if (componentInstances.Count == 1)
            {
                // The holder takes the instance's rotation, so pad turns and the release axis test
                // work in the object's own frame.
                componentHolderTransform.rotation = componentInstances[0].transform.rotation;
            }
            
            
            // Create a new undo action
            UndoRedoModelStruct[] undoRedoModelStructs = new UndoRedoModelStruct[componentInstances.Count];
            // Undo stores local pose. Parents are therefore restored before the redo pose is
            // captured at release, so that both are in the original parent's space.
            for (int i = 0; i < componentInstances.Count; i++)
            {
                UndoRedoModelStruct undoRedoModelStruct = new UndoRedoModelStruct();
                undoRedoModelStruct._instanceID = componentInstances[i].InstanceId;
                undoRedoModelStruct._undoPositions = new Vector3[1];
                undoRedoModelStruct._undoRotations = new Quaternion[1];
                undoRedoModelStruct._redoPositions = new Vector3[1];
                undoRedoModelStruct._redoRotations = new Quaternion[1];
                undoRedoModelStruct._undoPositions[0] = componentInstances[i].transform.localPosition;
                undoRedoModelStruct._undoRotations[0] = componentInstances[i].transform.localRotation;

                undoRedoModelStructs[i] = undoRedoModelStruct;
            }

            // Pass a struct that encapsulates information about all of the moved models as a whole
            BaseMoveAction undoAction = new MultiModelMoveAction(undoRedoModelStructs, false);

            //add adjustment holder temporarily to ComponentManager parent
            grabbedComponentHolder.transform.SetParent(BaseComponentManager.Instance.transform, true);

            foreach (ComponentInstance i in componentInstances)
            {
                // Each original parent is remembered so it can be restored at release.
                // worldPositionStays true keeps the instance where it is on screen when it moves
                // under the holder.
                previousComponentInstanceParenting.Add(i, i.transform.parent);
                i.transform.SetParent(grabbedComponentHolder.transform, true);
            }

            Vector3 startPosition = grabbedComponentHolder.transform.position;
            // The component manager's x scale is treated as the view scale. It scales the
            // tolerance, the offset, the snap reach and the unsnap height, so these stay
            // proportional when the whole layout is scaled.
            float viewScale = _componentManager.transform.localScale.x;

            Quaternion startRotation = Quaternion.identity;
            Quaternion endRotation = Quaternion.identity;
            float timeValue = 0;

            Vector3 snapPosition = startPosition;

            bool isRotating = false;
            bool isOnFloor = false;
            bool isSnapFloor = false;

            List<XR.QuadTree.QuadTree> objectQuadTreeCache = null;

            // The flag is set before the first yield, so by the time StartPrimaryGrab returns the
            // grab counts as active, and a release in the same frame stops it.
            _isTriggerGrabbing = true;

            // The pad handlers are attached only for the length of the drag and removed after the
            // loop.
            _gestureManager.ArrowPadPressedDown += TouchDownHandler;
            _gestureManager.ArrowPadPressed += TouchHandler;

            // Moves the tracking point onto the pointer and keeps that spot as the reference. For
            // example, if it later moves from (0, 1, 2) to (0.5, 1, 2), the holder moves 0.5 along
            // x from its start.
            _trackingPoint.position = _gazeManager.Position;
            Vector3 trackStart = _trackingPoint.position;

            SetComponentTrackingState(componentInstances, true);

            HideBoundingBoxes(componentInstances);

            List<Collider> colliders = null;

            foreach(ComponentInstance inst in componentInstances)
            {
                if (colliders == null)
                    colliders = new List<Collider>(inst.GetComponentsInChildren<Collider>());
                else
                    colliders.AddRange(inst.GetComponentsInChildren<Collider>());
            }

            // Colliders stay off for the whole drag, which also keeps the floor raycasts below
            // from hitting the dragged object itself.
            SetCollidersEnabledState(colliders, false);

            //if in transition mode, reset quad trees
            if (ApplicationManager.Instance.IsTransitionMode)
            {
                // In transition mode every quad tree item, box container and tree under each
                // instance is force-reset. The trees are then collected so their colliders can be
                // switched on together.
                foreach (ComponentInstance inst in componentInstances)
                {
                    foreach (QuadTreeItem child in new List<QuadTreeItem>(inst.gameObject.GetComponentsInChildren<QuadTreeItem>()))
                        child.ForceReset();

                    foreach (QuadTreeBoxContainer child in new List<QuadTreeBoxContainer>(inst.gameObject.GetComponentsInChildren<QuadTreeBoxContainer>()))
                        child.ForceReset();

                    List<XR.QuadTree.QuadTree> itemTrees = new List<XR.QuadTree.QuadTree>(inst.gameObject.GetComponentsInChildren<XR.QuadTree.QuadTree>());

                    foreach (XR.QuadTree.QuadTree tree in itemTrees)
                        tree.ForceReset();

                    if (objectQuadTreeCache == null)
                        objectQuadTreeCache = itemTrees;
                    else
                        objectQuadTreeCache.AddRange(itemTrees);
                }

                //use cache
                SetQuadTreeEnabledState(objectQuadTreeCache, true);

            }

            // For example, a view scale of 2 gives a tolerance of 0.01 and an offset of 0.002.
            float tolerance = SURFACE_CHECK_TOLERANCE * viewScale;
            float offset = SMALL_POSITION_OFFSET * viewScale;

            Vector3 grabbedBounds = componentBounds.size;
            // Snap reach before view scaling. A 1 × 1 × 1 bounds has a diagonal of about 1.73,
            // which gives about 0.43.
            float snapDistance = Mathf.Clamp(grabbedBounds.magnitude * SNAP_PERCENT, MIN_SNAP_DISTANCE, MAX_SNAP_DISTANCE);

            Vector3 bottomPoint = Vector3.zero;

            //add all bounds points together and divide the combined vector by the number of points to get the central weighted point, save as new lowest testPoint
            if (componentInstances.Count > 1)
                bottomPoint = GetLowerCentre(componentHolderTransform, boundsOfGrabbedComponents);
            else
                bottomPoint = componentInstances[0].GetLowerCentre();

            float incrementValue = 0;

            // Start-of-grab floor test, skipped for incremental moves. If the lowest point is
            // within twice the tolerance of a surface facing straight up, the drag starts in floor
            // mode and snapPosition.y is adjusted so the object sits tolerance plus offset above
            // the hit. For example, with a view scale of 1 and a hit 0.004 below, y changes by
            // -(0.004 - 0.005 - 0.001), that is, it rises 0.002.
            if (IncrementalMove)
                incrementValue = MenuRowLayoutManipulate.Instance.IncrementalMoveValue;
            else if (Physics.Raycast(bottomPoint, Vector3.down, out RaycastHit floorHit, tolerance * 2.0f, layerMask.value))
            {
                // Unity's Vector3 equality allows only a tiny difference, so only essentially
                // level surfaces start floor mode; slopes leave the grab free.
                if (floorHit.normal == Vector3.up)
                {
                    isOnFloor = true;
                    snapPosition.y -= floorHit.distance - tolerance - offset;
                }
            }

            Vector3 boundsSize = grabbedBounds;
            float maxBoundsSize = boundsSize.magnitude;
            // Sized to the bounds diagonal in x and z, so the indicator covers the footprint
            // whichever way the object is turned.
            floorIndicator.transform.localScale = new Vector3(maxBoundsSize, 1.0f, maxBoundsSize);

            _gestureManager.ReplacePointerTriggerPressed(DummyHandler);

            // Undo recording is off during the drag and comes back on after the loop, so only the
            // single action pushed at the end is recorded.
            UndoManager.Instance.SetState(false);

            do
            {
                if (_pushAmount != 0)
                {
                    // Push moves along the gaze per second. For example, a push of 0.8, a
                    // sensitivity of 1 and a 0.02 s frame move the tracking point 0.016 units.
                    _trackingPoint.position += _gazeManager.GazeDirection * (_pushAmount * pushSensitivity * Time.deltaTime);
                    _pushAmount = 0;
                }

                Vector3 newPosition = startPosition + _trackingPoint.position - trackStart;

                // If there are constraints on the axis, it should be maintained as the parent position
                if(constraints != null)
                {
                    // A locked axis keeps the holder's current value on that axis, so the object
                    // can't leave it while the other axes follow the pointer.
                    float resultX = constraints.LockManipulationInX ? componentHolderTransform.position.x : newPosition.x;
                    float resultY = constraints.LockManipulationInY ? componentHolderTransform.position.y : newPosition.y;
                    float resultZ = constraints.LockManipulationInZ ? componentHolderTransform.position.z : newPosition.z;
                    
                    componentHolderTransform.position = new Vector3(resultX, resultY, resultZ);
                }
                else
                    componentHolderTransform.position = newPosition;
                
                // The bounds follow the holder, keeping their centre on the object as it moves.
                componentBounds.center = componentHolderTransform.position;
                
                if (_rotateAmount != 0)
                {
                    // A new turn request is ignored while a turn is running, because _rotateAmount
                    // is cleared either way.
                    if (!isRotating)
                    {
                        if (componentInstances.Count > 1)
                        {
                            startRotation = componentHolderTransform.rotation;
                            timeValue = 0;
                            isRotating = true;
                            endRotation = Quaternion.AngleAxis(_rotateAmount, componentHolderTransform.up) * startRotation;
                        }
                        else
                        {
                            startRotation = _grabbedInstance.transform.rotation;
                            timeValue = 0;
                            isRotating = true;
                            // A single instance turns about its model up axis rather than the
                            // holder's up, taken from its current world rotation.
                            endRotation = Quaternion.AngleAxis(_rotateAmount, _grabbedInstance.ModelUp) * startRotation;
                        }
                    }

                    _rotateAmount = 0;
                }

                if (isRotating)
                {
                    // At 30 frames per second the factor grows about 0.133 per frame, so a turn
                    // finishes in 8 frames. A factor past 1 is clamped by Quaternion.Lerp.
                    timeValue += Time.deltaTime * ROTATE_SPEED;
                    componentHolderTransform.rotation = Quaternion.Lerp(startRotation, endRotation, timeValue);

                    if (timeValue >= 1.0f)
                        isRotating = false;
                }

                if (isOnFloor){
                    // Lifting the pointer more than SURFACE_UNSNAP_DISTANCE × viewScale above its
                    // start releases floor mode. Nothing sets isOnFloor again during the same grab.
                    if (_trackingPoint.position.y - trackStart.y > SURFACE_UNSNAP_DISTANCE * viewScale)
                    {
                        isOnFloor = false;
                    }
                }

                Vector3 groundPos;
                // In floor mode the height stays at snapPosition.y while x and z follow the
                // pointer. With incremental move, each is rounded to the grid; for example, an
                // increment of 0.25 turns x = 1.37 into round(5.48) × 0.25 = 1.25.
                if (isOnFloor)
                {
                    groundPos = componentHolderTransform.position;

                    groundPos.y = snapPosition.y;

                    if (IncrementalMove)
                    {
                        groundPos.x = Mathf.RoundToInt(groundPos.x / incrementValue) * incrementValue;
                        groundPos.z = Mathf.RoundToInt(groundPos.z / incrementValue) * incrementValue;
                    }

                    componentHolderTransform.position = groundPos;
                }
                else
                {
                    //add all bounds points together and divide the combined vector by the number of points to get the central weighted point, save as new lowest testPoint
                    if (componentInstances.Count > 1)
                        bottomPoint = GetLowerCentre(componentHolderTransform, boundsOfGrabbedComponents);
                    else
                        bottomPoint = componentInstances[0].GetLowerCentre();
                                        
                    // With incremental move off the floor, x and z snap to the grid and the lowest
                    // point's height above the surface below is stepped to a multiple of the
                    // increment. For example, with an increment of 0.5, the surface at 0 and the
                    // lowest point at 1.3 after the tolerance, round(2.6) = 3 gives 1.5, so
                    // yAdjust is -0.2 and the holder rises 0.2.
                    if (IncrementalMove)
                    {
                        groundPos = componentHolderTransform.position;
                        
                        float yOffset = 0.0f;
                        if( Physics.Raycast( bottomPoint, Vector3.down, out RaycastHit hit, 100, layerMask.value ) )
                        {
                            // If nothing lies within 100 units below, yOffset stays 0 and heights
                            // are stepped from world zero.
                            yOffset = hit.point.y;
                        }
                        
                        bottomPoint.y -= tolerance;
                        float yAdjust = bottomPoint.y - (yOffset + Mathf.RoundToInt((bottomPoint.y - yOffset) / incrementValue) * incrementValue) ;
                        groundPos.y -= yAdjust;
                        groundPos.x = Mathf.RoundToInt(groundPos.x / incrementValue) * incrementValue;
                        groundPos.z = Mathf.RoundToInt(groundPos.z / incrementValue) * incrementValue;

                        componentHolderTransform.position = groundPos;
                    }
                    else if (GuidesManager.Instance.IsAuthorMode  && Physics.Raycast(bottomPoint, Vector3.down, out RaycastHit floorHit, snapDistance * viewScale, layerMask.value))
                    {
                        groundPos = floorHit.point;

                        groundPos.y += offset;

                        floorIndicator.transform.position = groundPos;
                        floorIndicator.transform.rotation = Quaternion.LookRotation(componentHolderTransform.forward, floorHit.normal);
                        // LookRotation first seeds the indicator's forward from the holder;
                        // setting up afterwards makes sure its up matches the surface normal
                        // exactly.
                        floorIndicator.transform.up = floorHit.normal;

                        isSnapFloor = true;
                        floorIndicator.SetActive(true);
                        _dropToFloorPoint = floorHit.point;
                    }
                    else
                    {
                        // Moving out of reach cancels the snap, so releasing there leaves the
                        // object where the pointer put it.
                        isSnapFloor = false;
                        floorIndicator.SetActive(false);
                    }
                }

                yield return null;

            } while (_isTriggerGrabbing);

            // Restored with the same delegate that was passed to the replace call at grab start.
            _gestureManager.RestorePointerTriggerPressed(DummyHandler); //block other gesture handlers when grabbing object

            UndoManager.Instance.SetState(true);

            _gestureManager.ArrowPadPressedDown -= TouchDownHandler;
            _gestureManager.ArrowPadPressed -= TouchHandler;

            if (isRotating)
            {
                // A turn still running at release jumps to its end rotation, so the object never
                // stops at a partial angle.
                componentHolderTransform.rotation = endRotation;
                isRotating = false;
            }

            // Release snap. The holder is turned so whichever of its up, right or forward axes
            // lies closest to the surface normal, in either sign, lines up with it. It is then
            // shifted so its lowest point lands on the last floor hit. For example, if the up axis
            // is 10° off a level normal, |dot| is about 0.98, up is chosen and the holder turns
            // 10° about up × normal.
            if (isSnapFloor)
            {
                floorIndicator.SetActive(false);

                Vector3 newPosition = componentHolderTransform.position;

                Vector3 upVector = floorIndicator.transform.up;

                //determine most aligned axe
                int axe = -1;
                // Starting from 0 means the first axis with any alignment is taken, and a later
                // axis must be strictly closer to replace it.
                float maxAngleValue = 0;
                float angleValue = Mathf.Abs(Vector3.Dot(componentHolderTransform.up, upVector));

                if (angleValue > maxAngleValue)
                {
                    maxAngleValue = angleValue;
                    axe = 0;
                }

                angleValue = Mathf.Abs(Vector3.Dot(componentHolderTransform.right, upVector));

                if (angleValue > maxAngleValue)
                {
                    maxAngleValue = angleValue;
                    axe = 1;
                }

                angleValue = Mathf.Abs(Vector3.Dot(componentHolderTransform.forward, upVector));

                if (angleValue > maxAngleValue)
                {
                    maxAngleValue = angleValue;
                    axe = 2;
                }


                //set orientation with selected axe 
                float resultAngle = 0;
                Vector3 resultVector = Vector3.up;

                switch (axe)
                {
                    case 0:
                        angleValue = Vector3.Dot(componentHolderTransform.up, upVector);

                        // A negative dot means the axis points away from the normal, so its
                        // opposite is aligned instead. This keeps the turn at 90° or less.
                        if (angleValue > 0)
                        {
                            resultAngle = Vector3.Angle(componentHolderTransform.up, upVector);
                            resultVector = Vector3.Cross(componentHolderTransform.up, upVector);
                        }
                        else
                        {
                            resultAngle = Vector3.Angle(-componentHolderTransform.up, upVector);
                            resultVector = Vector3.Cross(-componentHolderTransform.up, upVector);
                        }
                        break;
                    case 1:
                        angleValue = Vector3.Dot(componentHolderTransform.right, upVector);

                        if (angleValue > 0)
                        {
                            resultAngle = Vector3.Angle(componentHolderTransform.right, upVector);
                            resultVector = Vector3.Cross(componentHolderTransform.right, upVector);
                        }
                        else
                        {
                            resultAngle = Vector3.Angle(-componentHolderTransform.right, upVector);
                            resultVector = Vector3.Cross(-componentHolderTransform.right, upVector);


                        }
                        break;
                    case 2:
                        angleValue = Vector3.Dot(componentHolderTransform.forward, upVector);

                        if (angleValue > 0)
                        {
                            resultAngle = Vector3.Angle(componentHolderTransform.forward, upVector);
                            resultVector = Vector3.Cross(componentHolderTransform.forward, upVector);


                        }
                        else
                        {
                            resultAngle = Vector3.Angle(-componentHolderTransform.forward, upVector);
                            resultVector = Vector3.Cross(-componentHolderTransform.forward, upVector);


                        }
                        break;


                }

                // If the chosen axis already matches the normal, the angle is 0 and the turn does
                // nothing.
                componentHolderTransform.Rotate(resultVector.normalized, resultAngle, Space.World);

                if (componentInstances.Count > 1)
                    bottomPoint = GetLowerCentre(componentHolderTransform, boundsOfGrabbedComponents);
                else
                    bottomPoint = componentInstances[0].GetLowerCentre();

                // For example, if the lowest point ends at (1, 0.3, 2) and the hit was at (1.1, 0,
                // 2), the holder moves by (0.1, -0.3, 0).
                newPosition += _dropToFloorPoint - bottomPoint;
                componentHolderTransform.position = newPosition;
            }

            // Release: tracking and colliders are switched back, and each instance returns to its
            // original parent with its world pose kept.
            SetComponentTrackingState(componentInstances, false);

            SetCollidersEnabledState(colliders, true);

            foreach(KeyValuePair<ComponentInstance, Transform> kvp in previousComponentInstanceParenting)
                kvp.Key.transform.SetParent(kvp.Value, true);
            
            // The redo pose is read after the parents are restored, so it is in the same parent
            // space as the undo pose taken at grab start.
            UndoRedoModelStruct[] undoRedoModelStructs2 = new UndoRedoModelStruct[componentInstances.Count];
            for (int i = 0; i < componentInstances.Count; i++)
            {
                UndoRedoModelStruct undoRedoModelStruct = new UndoRedoModelStruct();
                undoRedoModelStruct._instanceID = componentInstances[i].InstanceId;
                undoRedoModelStruct._undoPositions = new Vector3[1];
                undoRedoModelStruct._undoRotations = new Quaternion[1];
                undoRedoModelStruct._redoPositions = new Vector3[1];
                undoRedoModelStruct._redoRotations = new Quaternion[1];
                undoRedoModelStruct._redoPositions[0] = componentInstances[i].transform.localPosition;
                undoRedoModelStruct._redoRotations[0] = componentInstances[i].transform.localRotation;

                undoRedoModelStructs2[i] = undoRedoModelStruct;
            }

            (undoAction as MultiModelMoveAction).SetRedoPosition(undoRedoModelStructs2);

            // When a listener is set, the action is also passed to it before being added locally.
            if (ApplicationManager.Instance.UndoActionListener != null)
                undoAction.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);
            
            // Add the new action to UndoManager
            UndoManager.Instance.Add(undoAction);
            
            // The holder is destroyed only after the instances have left it, so they aren't
            // destroyed along with it.
            Destroy(grabbedComponentHolder);
        }

        /// <summary>
        /// Grip drag. The instance goes under a temporary holder that hangs from the tracking
        /// point, so it follows the pointer's full position and rotation with no per-frame moves of
        /// its own. Each frame only the transform constraints are re-applied. Release mirrors the
        /// trigger drag's clean-up, and a scenery item also updates navigation meshes.
        /// </summary>
        private IEnumerator MonitorSecondaryGrab()
        {
            List<ComponentInstance> componentInstances = new List<ComponentInstance>();
            Dictionary<ComponentInstance, Transform> previousComponentInstanceParenting = new Dictionary<ComponentInstance, Transform>();
            
            componentInstances.Add(_grabbedInstance);

            GameObject grabbedComponentHolder = new GameObject("GrabbedComponentHolder");
            Transform componentHolderTransform = grabbedComponentHolder.transform;

            // The id is assigned before the undo struct reads InstanceId, so a scenery item has an
            // id that both undo snapshots share.
            if(_isSceneryAssy)
                _grabbedInstance.AssignInstanceId();

            // Create a new undo action
            UndoRedoModelStruct[] undoRedoModelStructs = new UndoRedoModelStruct[componentInstances.Count];
            for (int i = 0; i < componentInstances.Count; i++)
            {
                UndoRedoModelStruct undoRedoModelStruct            = new UndoRedoModelStruct();
                undoRedoModelStruct._instanceID                    = componentInstances[i].InstanceId;
                undoRedoModelStruct._undoPositions                 = new Vector3[1];
                undoRedoModelStruct._undoRotations                 = new Quaternion[1];
                undoRedoModelStruct._redoPositions                 = new Vector3[1];
                undoRedoModelStruct._redoRotations                 = new Quaternion[1];
                undoRedoModelStruct._undoPositions[0]              = componentInstances[i].transform.localPosition;
                undoRedoModelStruct._undoRotations[0]              = componentInstances[i].transform.localRotation;

                undoRedoModelStructs[i] = undoRedoModelStruct;
            }

            //local space - contain inside of ACN
            BaseMoveAction undoAction = new MultiModelMoveAction(undoRedoModelStructs, false);

            foreach (ComponentInstance ins in componentInstances)
            {
                previousComponentInstanceParenting.Add(ins, ins.transform.parent);
                ins.transform.SetParent(grabbedComponentHolder.transform, true);
            }

            //create tracker point to attatch to object
            _trackingPoint.localPosition = Vector3.zero;
            _trackingPoint.localRotation = Quaternion.identity;
            grabbedComponentHolder.transform.SetParent(_trackingPoint, true);

            // Set before the first yield, so StopSecondaryGrab sees an active grip as soon as
            // StartSecondaryGrab returns.
            _isGripping = true;

            SetComponentTrackingState(componentInstances, true);

            HideBoundingBoxes(componentInstances);

            List<Collider> colliders = null;

            foreach (ComponentInstance inst in componentInstances)
            {
                if (colliders == null)
                    colliders = new List<Collider>(inst.GetComponentsInChildren<Collider>());
                else
                    colliders.AddRange(inst.GetComponentsInChildren<Collider>());
            }

            SetCollidersEnabledState(colliders, false);

            //if in transition mode, reset quad trees
            List<XR.QuadTree.QuadTree> objectQuadTreeCache = null;

            if (ApplicationManager.Instance.IsTransitionMode)
            {
                foreach (ComponentInstance inst in componentInstances)
                {
                    foreach (QuadTreeItem child in new List<QuadTreeItem>(inst.gameObject.GetComponentsInChildren<QuadTreeItem>()))
                        child.ForceReset();

                    foreach (QuadTreeBoxContainer child in new List<QuadTreeBoxContainer>(inst.gameObject.GetComponentsInChildren<QuadTreeBoxContainer>()))
                        child.ForceReset();

                    List<XR.QuadTree.QuadTree> itemTrees = new List<XR.QuadTree.QuadTree>(inst.gameObject.GetComponentsInChildren<XR.QuadTree.QuadTree>());

                    foreach (XR.QuadTree.QuadTree tree in itemTrees)
                        tree.ForceReset();

                    if (objectQuadTreeCache == null)
                        objectQuadTreeCache = itemTrees;
                    else
                        objectQuadTreeCache.AddRange(itemTrees);
                }

                //use cache
                SetQuadTreeEnabledState(objectQuadTreeCache, true);

            }

            _gestureManager.ReplacePointerTriggerPressed(DummyHandler);

            UndoManager.Instance.SetState(false);
            
            do
            {
                // Constraints are read from the instance on every frame, so constraint changes
                // during a grip take effect at once.
                if(_grabbedInstance.Constraints != null && _grabbedInstance.Constraints.HasConstraint)
                {
                    TransformConstraints constraints = _grabbedInstance.Constraints;

                    //originalPosition && constraintValue are in World,
                    //transform.position and newTransform is also World
                    if (constraints.HasMConstraint)
                    {
                        // Each locked axis snaps back to the original position, taken either from
                        // the local original converted to world space or from the stored world
                        // original.
                        float x = constraints.UseLocalOriginalPositions ? constraints.LocalOriginalPosInGlobal.x : constraints.OriginalPosition.x; 
                        float y = constraints.UseLocalOriginalPositions ? constraints.LocalOriginalPosInGlobal.y : constraints.OriginalPosition.y; 
                        float z = constraints.UseLocalOriginalPositions ? constraints.LocalOriginalPosInGlobal.z : constraints.OriginalPosition.z;

                        float resultX = constraints.LockManipulationInX ? x     : _grabbedInstance.transform.position.x;
                        float resultY = constraints.LockManipulationInY ? y     : _grabbedInstance.transform.position.y;
                        float resultZ = constraints.LockManipulationInZ ? z     : _grabbedInstance.transform.position.z;
                        
                        _grabbedInstance.transform.position = new Vector3(resultX, resultY, resultZ);
                    }
                    
                    if (constraints.HasRConstraint || constraints.HasRotationalLimits)
                    {
                        // Limits are clamped first and the axis locks are applied afterwards, so a
                        // locked axis always ends at its original angle whatever the clamp did.
                        if (constraints.HasRotationalLimits)
                        {
                            _grabbedInstance.transform.rotation = TransformConstraintHandler.ClampRotation(
                                _grabbedInstance.transform.rotation, constraints);
                        }

                        // Each locked axis rebuilds the rotation from Euler angles with that axis
                        // set to its original value. The steps run in turn, so later ones read the
                        // angles that earlier ones produced.
                        if (constraints.LockRotationInX)
                        {
                            _grabbedInstance.transform.rotation = Quaternion.Euler(constraints.OriginalRotationEuler.x,
                                _grabbedInstance.transform.eulerAngles.y, _grabbedInstance.transform.eulerAngles.z);
                        }

                        if (constraints.LockRotationInY)
                        {
                            _grabbedInstance.transform.rotation = Quaternion.Euler(_grabbedInstance.transform.eulerAngles.x,
                                constraints.OriginalRotationEuler.y, _grabbedInstance.transform.eulerAngles.z);
                        }
                    
                        if (constraints.LockRotationInZ)
                        {
                            _grabbedInstance.transform.rotation = Quaternion.Euler(_grabbedInstance.transform.eulerAngles.x,
                                _grabbedInstance.transform.eulerAngles.y, constraints.OriginalRotationEuler.z);
                        }
                    }
                }
                yield return null;

            } while (_isGripping);

            _gestureManager.RestorePointerTriggerPressed(DummyHandler); //block other gesture handlers when grabbing object

            // Undo recording is turned back on only in author mode. Outside it, the off state set
            // at grip start remains after release.
            if(_guidesManager.IsAuthorMode)
                UndoManager.Instance.SetState(true);

            SetComponentTrackingState(componentInstances, false);

            SetCollidersEnabledState(colliders, true);

            foreach(KeyValuePair<ComponentInstance, Transform> kvp in previousComponentInstanceParenting)
                kvp.Key.transform.SetParent(kvp.Value, true);
            
            // The array is replaced rather than filled in again, because the undo action was built
            // with the first array.
            undoRedoModelStructs = new UndoRedoModelStruct[componentInstances.Count];
            for (int i = 0; i < componentInstances.Count; i++)
            {
                UndoRedoModelStruct undoRedoModelStruct = new UndoRedoModelStruct();
                undoRedoModelStruct._instanceID = componentInstances[i].InstanceId;
                undoRedoModelStruct._undoPositions = new Vector3[1];
                undoRedoModelStruct._undoRotations = new Quaternion[1];
                undoRedoModelStruct._redoPositions = new Vector3[1];
                undoRedoModelStruct._redoRotations = new Quaternion[1];
                undoRedoModelStruct._redoPositions[0] = componentInstances[i].transform.localPosition;
                undoRedoModelStruct._redoRotations[0] = componentInstances[i].transform.localRotation;

                undoRedoModelStructs[i] = undoRedoModelStruct;
            }

            (undoAction as MultiModelMoveAction).SetRedoPosition(undoRedoModelStructs);


            if (ApplicationManager.Instance.UndoActionListener != null)
                undoAction.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);

            // Add the new action to UndoManager
            UndoManager.Instance.Add(undoAction);
            
            Destroy(grabbedComponentHolder);

            // For a scenery item, the root captured during hover and the moved instance are passed
            // on so the navigation meshes match the new placement.
            if(_isSceneryAssy && NavigationManager.Instance != null)
                NavigationManager.Instance.ModifyMeshes(_grabbedRoot.transform, _grabbedInstance.transform);
        }

        /// <summary>
        /// Walks up the hierarchy until it finds a GhostParent that has a ghost. Starting from the
        /// parent transform keeps GetComponentInParent from returning the node itself. For example,
        /// a node without a ghost, then a group without one, then an assembly with one returns the
        /// assembly; reaching the top without a match returns null.
        /// </summary>
        private GhostParent CheckForGhostsInAssembledTree(GhostParent node)
        {
            if (node.HasGhost)
                return node;
            else
            {
                GhostParent parentGhost = node.transform.parent.GetComponentInParent<GhostParent>();
                if (!parentGhost)
                    return null;
                else if (parentGhost.HasGhost)
                    return parentGhost;
                else
                    return CheckForGhostsInAssembledTree(parentGhost);
            }
        }

        /// <summary>
        /// Builds a throwaway object with the given pose, scaled to the bounds size, takes the six
        /// face centres of its unit box in world space and returns the lowest one, raised by the
        /// small offset. For example, unrotated at (0, 1, 0) with size (2, 1, 2), the bottom face
        /// centre is (0, 0.5, 0), returned as (0, 0.501, 0).
        /// </summary>
        private Vector3 GetLowerCentre(Transform transform, Vector3 boundsOfGrabbedComponents)
        {

            GameObject calculateLowerBounds = new GameObject
            {
                name = "CalculateLowerBoundsGO",

                transform =
                {
                    rotation = transform.rotation,
                    position = transform.position,
                }

            };

            //set it's size to the totla size of the components to be grabbed.
            calculateLowerBounds.transform.localScale = boundsOfGrabbedComponents;

            Vector3[] boundsPoints = new Vector3[] { calculateLowerBounds.transform.TransformPoint(new Vector3( 0.5f, 0.0f, 0.0f)),
                                                 calculateLowerBounds.transform.TransformPoint(new Vector3( 0.0f, 0.5f, 0.0f)),
                                                 calculateLowerBounds.transform.TransformPoint(new Vector3( 0.0f, 0.0f, 0.5f)),
                                                 calculateLowerBounds.transform.TransformPoint(new Vector3(-0.5f, 0.0f, 0.0f)),
                                                 calculateLowerBounds.transform.TransformPoint(new Vector3( 0.0f,-0.5f, 0.0f)),
                                                 calculateLowerBounds.transform.TransformPoint(new Vector3( 0.0f, 0.0f,-0.5f))
                                                };

            // Destroy takes effect at the end of the frame, but the points have already been
            // computed, so the object isn't needed after this.
            Destroy(calculateLowerBounds);


            //determine the lowest point in this world space.
            int indexSmallestPoint = 0;
            // Uses a strict comparison, so on a tie the earlier face in the list is kept.
            for (int i = 1; i < boundsPoints.Length; ++i)
            {
                if (boundsPoints[i].y < boundsPoints[indexSmallestPoint].y)
                {
                    indexSmallestPoint = i;
                }
            }

            // Raised by the unscaled offset, unlike the view-scaled offset used by the grab loop.
            boundsPoints[indexSmallestPoint].y += SMALL_POSITION_OFFSET;

            return boundsPoints[indexSmallestPoint];

        }

        // Clamping an euler angle to values between -180 and 180 degree
        public Quaternion ClampRotation(Quaternion q, float minX = 0, float maxX = 360, float minY = 0, float maxY = 360, float minZ = 0, float maxZ = 360)
        {
            // Dividing by w turns x, y and z into the tangent of each half-angle, so 2·atan below
            // gives degrees. Example: a 90° turn about X is (0.7071, 0, 0, 0.7071), which becomes
            // x = 1, and atan(1) = 45° doubles to 90°. A half turn gives w of 0; the smallest w
            // stands in, so the turn reads as 180°.
            if (q.w == 0f)
                q.w = float.Epsilon;
            q.x /= q.w;
            q.y /= q.w;
            q.z /= q.w;
            q.w = 1.0f;

            // Each axis is clamped on its own as an angle by GetClampedValue and then turned back
            // into a half-angle tangent. w stays at 1, and the quaternion isn't normalized before
            // it is returned.
            float angleX = Mathf.Rad2Deg * 2.0f * Mathf.Atan(q.x);
            //clamping the angle between the values
            angleX = TransformConstraintHandler.GetClampedValue(angleX, minX, maxX);
            q.x = Mathf.Tan(0.5f * Mathf.Deg2Rad * angleX);

            float angleY = Mathf.Rad2Deg * 2.0f * Mathf.Atan(q.y);
            angleY = TransformConstraintHandler.GetClampedValue(angleY, minY, maxY);
            q.y = Mathf.Tan(0.5f * Mathf.Deg2Rad * angleY);

            float angleZ = Mathf.Rad2Deg * 2.0f * Mathf.Atan(q.z);
            angleZ = TransformConstraintHandler.GetClampedValue(angleZ, minZ, maxZ);
            q.z = Mathf.Tan(0.5f * Mathf.Deg2Rad * angleZ);

            return q;
        }

        /// <summary>
        /// When moving between assembly levels, we should turn off the boundibg box of the last-viewed selection level,
        /// plus anything higherlevel
        /// </summary>
        private void HideCurrentHoveredSelectionBoundingBoxes()
        {
            // If in an assembly select level in the hierachy and hovers on a component not in the same level
            // We need to clear the bounding boxes of 
            // 1) the highlighted component
            // 2) component that represents the current assembly 
            // 3) component that represent the parent assembly
            // And so on
            if (_grabbedInstance != null)
            {
                // Clear bounding box from grabbed component
                if(!_selectedInstances.Contains(_grabbedInstance))
                    _grabbedInstance.HideBoundingBox();

                // Clear bounding boxes from any pushed components, this will make the whole hierachy of assemblied select by the "select" operation clear their bounding box
                while (_sceneryStack.Count > 0)
                {
                    // Each pass hides the children mapped to the current instance, then pops the
                    // next level and hides its box. This clears the whole chain of levels from the
                    // innermost outwards.
                    if(_assemblyNodes.ContainsKey(_grabbedInstance))
                    {
                        foreach(ComponentInstance child in _assemblyNodes[_grabbedInstance])
                            child.HideBoundingBox();
                    }

                    // This reassigns _grabbedInstance, so after the loop it holds the last
                    // instance popped rather than the hovered one.
                    _grabbedInstance = _sceneryStack.Pop();
                    _grabbedInstance.HideBoundingBox();
                }

                // The map is emptied once the stack is, since all of its boxes have been hidden by
                // now.
                _assemblyNodes.Clear();
            }
        }
        
        /// <summary>
        /// Trigger handler that, in author mode and off UI, pins an outline on the hovered object.
        /// An assembly uses the focused transform, and with only an instance known, the enclosing
        /// GuideAssembly is used. Every accepted press starts a half-second lockout, even one that
        /// highlights nothing, so repeat presses within 0.5 s are ignored.
        /// </summary>
        private void TryHighlightingObject()
        {
            if (!_canSelectObject || GroupNodeSelectionModeEnabled)
                return;

            _canSelectObject = false;

            if (_guidesManager.CurrentMode == GuidesManager.Mode.Author && !DeleteModeOn && !SelectModeEnabled && !_gazeManager.IsOnUI)
            {
                if (_highlightedObject)
                {
                    if (_highlightedObject.ObjectType != GuideObjectType.Assembly)
                        HighlightedObjectOutlineEffectManager.HighlightHoveredObject(_highlightedObject);
                    else if(_focusedObject != null)
                        HighlightedObjectOutlineEffectManager.HighlightHoveredObject(_highlightedObject, _focusedObject.transform);
                }
                else if (_grabbedInstance)
                {
                    GuideAssembly selection = _grabbedInstance.GetComponentInParent<GuideAssembly>();

                    if (selection && _focusedObject != null)
                        HighlightedObjectOutlineEffectManager.HighlightHoveredObject(selection, _focusedObject.transform);
                }
            }

            StartCoroutine(HighlightCounter());
        }

        private IEnumerator HighlightCounter()
        {
            // WaitForSeconds uses scaled time, so a time scale of 0 keeps highlighting locked
            // until time runs again.
            yield return new WaitForSeconds(0.5f);

            _canSelectObject = true;
        }

        private void Awake()
        {
            // Set in Awake so other components can reach the instance from their Start, before
            // this component's Start has cached its managers.
            Instance = this;
        }

        /// <summary>
        /// Caches the managers and creates the tracking point under the FPS pointer transform at
        /// local zero, because worldPositionStays is false. It then hides the indicator and enables
        /// grab mode last, since that setter needs the cached gesture manager.
        /// </summary>
        private void Start()
        {
            _guidesManager = GuidesManager.Instance;
            _gazeManager = BaseGazeManager.Instance;
            _gestureManager = BaseGestureManager.Instance;
            _componentManager = BaseComponentManager.Instance;
            _trackingPoint = new GameObject("GrabTrackingPoint").transform;
            _trackingPoint.SetParent(_gazeManager.FPSPointerManagerTransform, false);

            floorIndicator.SetActive(false);

            SetGrabModeActive(true);         
        }
        
        private void OnDestroy()
        {
            // Handlers are removed directly because the component is going away; the select mode
            // setter would turn grab mode back on.
            if (GrabModeEnabled)
            {
                _gestureManager.PointerTriggerPressed -= StartPrimaryGrab;
                _gestureManager.PointerTriggerReleased -= StopPrimaryGrab;
                _gestureManager.GripFollowButtonDown -= StartSecondaryGrab;
                _gestureManager.GripFollowButtonUp -= StopSecondaryGrab;
                _gestureManager.PointerTriggerPressed -= TryHighlightingObject;
            }
            else if (SelectModeEnabled)
                _gestureManager.PointerTriggerPressed -= SelectObject;

            // The tracking point lives under the pointer manager rather than under this object, so
            // it has to be destroyed explicitly.
            if (_trackingPoint != null)
                Destroy(_trackingPoint.gameObject);
        }
    }
}
