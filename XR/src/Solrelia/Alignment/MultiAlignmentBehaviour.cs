/*
 * Lets the user pick several CAD component instances and move them as one group, snapping a face
 * of the group against alignment surfaces. Trigger presses from the gesture manager do one of two
 * things. In the selecting state they add or remove the gazed model from the selection. In the
 * aligning state they start a grab coroutine, which parents the selection under a temporary
 * object, follows a tracking point under the follow anchor, casts six face rays each frame and
 * shows an indicator at the nearest hit. On release it applies the snap, restores parents, records
 * one undo action and respaces the models along a line or an aligned plane. Start must run before
 * EnabledAlignment, because that method subscribes the handlers and starts the hover monitor using
 * the managers Start caches.
 */
using System.Collections;
using System.Collections.Generic;
using Tallafen;
using ProductionLayout = Tallafen.ProductionLayout;
using UnityEngine;
using UnityEngine.UI;
using XR.General;

namespace Solrelia.Alignment
{
    /// <summary>
    /// This class enables the user to align multiple models together.
    /// </summary>
    public class MultiAlignmentBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Selected models in the order they were picked. SpaceAligningModels treats the first and
        /// last entries as the ends of the line it lays the others on. Entries are matched by their
        /// gameObject, which is the parent of the AlignableObject's GameObject.
        /// </summary>
        private readonly List<AligningObject> _currentAligningObjects = new List<AligningObject>();

        /// <summary>
        /// Decides what a trigger press does: add or remove a model from the selection, start a
        /// grab, or nothing. Only the Enter/Leave methods and the enable/disable pair write it.
        /// </summary>
        private MultiAlignState CurrentMultiAlignState = MultiAlignState.None;
        /// <summary>
        /// Reach, in world units, of the face rays cast during a grab, both to find new snap
        /// targets and to recheck held ones. It is below the per-frame starting distance of 1, so
        /// any hit it returns can become the best candidate.
        /// </summary>
        private float _alignmentRayLength = 0.5f;

        #region Serialized Fields

        /// <summary>
        /// The alignment indicator
        /// </summary>
        [SerializeField] GameObject alignmentIndicator;

        /// <summary>
        /// The layer that the CAD models are on
        /// </summary>
        [SerializeField] int cadModelLayer;

        /// <summary>
        /// The mask for alignment points so that raycasting only searches for alignment points
        /// </summary>
        [SerializeField] LayerMask alignmentLayerMask = default;

        /// <summary>
        /// EnabledAlignment makes both toggles interactable and switches this one on.
        /// DisableAlignment makes both non-interactable.
        /// </summary>
        [SerializeField] Toggle selectingToggle;

        [SerializeField] Toggle aligningToggle;

        /// <summary>
        /// Passed to ShowBoundingBox when a model joins the selection. HideBoundingBox removes the
        /// highlight when the model leaves or the selection is cleared.
        /// </summary>
        [SerializeField] Material boundingBoxHighlightMaterial;

        #endregion

        /// <summary>
        /// Cached in Start from the shared instances. The handlers and coroutines use them, so
        /// alignment must not be enabled before Start has run.
        /// </summary>
        private GazeManagerDesktop _gazeManager;
        private GestureManagerDesktop _gestureManager;
        private AlignmentSnappingManager _alignmentSnappingManager;

        /// <summary>
        /// Sits under the gesture manager's follow anchor. During a grab the group moves by exactly
        /// how far this point has travelled since the grab began, including any push along the
        /// gaze.
        /// </summary>
        private Transform _trackingPoint;

        /// <summary>
        /// Largest gap, in world units, between a group face and a hit that still counts. It
        /// applies to showing the indicator, keeping a held side held, and applying the snap on
        /// release.
        /// </summary>
        private float _snappingDistance = 0.2f;
        private bool _isActive = true;

        /// <summary>
        /// Used in two ways. It multiplies push input while the touchpad is held down, and it is
        /// the rotation rate, at which a quarter-turn finishes in about 0.25 s.
        /// </summary>
        private const float rotateSpeed = 4;

        /// <summary>
        /// Object under gaze as last seen by MonitorAlignHover. It is frozen while gripping, so a
        /// grab keeps the object it started on.
        /// </summary>
        private GameObject _focusedObject;

        /// <summary>
        /// Boolean that determines if the objects will have increments of 0.1 or not
        /// </summary>
        public bool IncrementalMove { get; set; }

        /// <summary>
        /// Pending quarter-turn request in degrees (90 or -90). TouchDownHandler sets it and the
        /// next grab frame consumes it.
        /// </summary>
        private int _rotateAmount;
        /// <summary>
        /// Pending push rate set by TouchHandler. The grab loop applies it once, scaled by the
        /// frame time, and then zeroes it.
        /// </summary>
        private float _pushAmount;
        /// <summary>
        /// True from a trigger press on an alignable object until release. While set, hover
        /// tracking is paused and MonitorGrab keeps looping.
        /// </summary>
        private bool _isGripping;
        /// <summary>
        /// Records whether the trigger handlers are subscribed. It prevents double subscription and
        /// is the loop condition of MonitorAlignHover.
        /// </summary>
        private bool _hasEvents = false;

        /// <summary>
        /// Set by MonitorAlignHover when the hovered model belongs to the selection. ActivateGrab
        /// starts the grab coroutine only when this is true.
        /// </summary>
        private bool canGrip = false;

        /// <summary>
        /// One flag per side of the group, indexed like the face rays: 0 +x, 1 -x, 2 +y, 3 -y, 4
        /// +z, 5 -z. The current array holds sides snapped after the last grab. The previous array
        /// is a copy taken before the drag loop, so SpaceAligningModels can tell which axes
        /// changed. Both are reset whenever the selection changes.
        /// </summary>
        private bool[] previousAlignedStates = new bool[6];
        private bool[] currentAlignedStates = new bool[6];

        /// <summary>
        /// Nearest hit found by the most recent grab's search. It is cleared when each grab starts,
        /// so if nothing was hit its point is the zero vector. SpaceAligningModels reads its
        /// coordinates as the plane to align models to.
        /// </summary>
        private RaycastHit bestRay;

        /// <summary>
        /// In Selecting, a trigger press adds or removes the gazed model; in Aligning, it grabs the
        /// selection; in None, presses are ignored.
        /// </summary>
        enum MultiAlignState
        {
            Selecting,
            Aligning,
            None
        }

        /// <summary>
        /// Hides highlights and clears the selection unless the state was None, then switches to
        /// selecting. LeaveMultiAlignState clears nothing, so entering this state from None keeps
        /// any earlier selection.
        /// </summary>
        public void EnterSelectingState()
        {
            if (CurrentMultiAlignState != MultiAlignState.None)
            {
                foreach (AligningObject aligningObject in _currentAligningObjects)
                {
                    aligningObject.gameObject.GetComponent<ProductionLayout.ComponentInstance>().HideBoundingBox();
                }
                _currentAligningObjects.Clear();
            }
            
            CurrentMultiAlignState = MultiAlignState.Selecting;
        }

        /// <summary>
        /// Only changes the state. A grab still needs a trigger press while gazing at a selected
        /// model.
        /// </summary>
        public void EnterAligningState()
        {
            CurrentMultiAlignState = MultiAlignState.Aligning;
        }

        /// <summary>
        /// Makes trigger presses do nothing, without clearing the selection or unsubscribing the
        /// handlers.
        /// </summary>
        public void LeaveMultiAlignState()
        {
            CurrentMultiAlignState = MultiAlignState.None;
        }


        /// <summary>
        /// Enables alignment and starts monitoring the hovered object
        /// </summary>
        public void EnabledAlignment()
        {
            // Guarded so that repeated calls neither add the handlers twice nor start a second
            // hover monitor.
            if (!_hasEvents)
            {
                CurrentMultiAlignState = MultiAlignState.Selecting;
                selectingToggle.interactable = true;
                aligningToggle.interactable = true;
                selectingToggle.isOn = true;
                _hasEvents = true;
                _gestureManager.PointerTriggerPressed += StartGripping;
                _gestureManager.PointerTriggerReleased += StopGripping;
                // Keeps running until DisableAlignment clears _hasEvents.
                StartCoroutine(MonitorAlignHover());
            }
        }

        /// <summary>
        /// Clears the selection, locks the toggles and unsubscribes, then ends any grab in
        /// progress. The grab coroutine still finishes on its next frame: it restores parents from
        /// its own copy of the selection and records the undo step.
        /// </summary>
        public void DisableAlignment()
        {
            if (_hasEvents)
            {
                foreach (AligningObject aligningObject in _currentAligningObjects)
                {
                    aligningObject.gameObject.GetComponent<ProductionLayout.ComponentInstance>().HideBoundingBox();
                }
                _currentAligningObjects.Clear();
                selectingToggle.interactable = false;
                aligningToggle.interactable = false;
                CurrentMultiAlignState = MultiAlignState.None;
                _hasEvents = false;
                _gestureManager.PointerTriggerPressed -= StartGripping;
                _gestureManager.PointerTriggerReleased -= StopGripping;
            }

            // Checked outside the guard, so a running grab is released even if the handlers were
            // already removed.
            if (_isGripping)
            {
                StopGripping();
            }
        }
        
        /// <summary>
        /// Handler method for when the trigger gets pressed down
        /// </summary>
        void StartGripping()
        {
            switch (CurrentMultiAlignState)
            {
                case MultiAlignState.Selecting:
                    // Selecting a new models for combining
                    AlignmentSelection();
                    break;
                case MultiAlignState.Aligning:
                    if (_isActive)
                        ActivateGrab(false);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Only clears the flag. MonitorGrab notices on its next frame and runs its release steps
        /// then.
        /// </summary>
        void StopGripping()
        {
            if (_isGripping)
            {
                _isGripping = false;
            }
        }

        /// <summary>
        /// Adds or removes the gazed model in the selection. The unit is the parent of the nearest
        /// AlignableObject, so clicking any child mesh selects the whole component. Any change
        /// resets both aligned-state arrays, because the old side flags described a different
        /// group.
        /// </summary>
        void AlignmentSelection()
        {
            if(_focusedObject == null) return;

            var alignable = _focusedObject.GetComponentInParent<AlignableObject>();
            if (alignable)
            {
                bool inList = false;
                // The AlignableObject must have a parent. That parent is what gets highlighted,
                // moved and restored.
                GameObject parentObject = alignable.transform.parent.gameObject;

                foreach (AligningObject aligningObject in  _currentAligningObjects)
                {
                    if (aligningObject.gameObject == parentObject)
                    {
                        // Remove the object from the list
                        inList = true;
                        // Removing inside the foreach works only because the loop breaks straight
                        // after.
                        _currentAligningObjects.Remove(aligningObject);
                        aligningObject.gameObject.GetComponent<ProductionLayout.ComponentInstance>().HideBoundingBox();
                        break;
                    }
                }

                // The model's current parent is stored so MonitorGrab can put the model back after
                // moving it under the temporary group object.
                if (!inList)
                {
                    // Add the object to the list
                    _currentAligningObjects.Add(new AligningObject{ gameObject = parentObject, alignableObject = alignable, 
                        componentInstance = parentObject.GetComponent<ProductionLayout.ComponentInstance>(), previousParentTransform = parentObject.transform.parent});
                    
                    var lastObject = _currentAligningObjects[_currentAligningObjects.Count - 1];
                    lastObject.gameObject.GetComponent<ProductionLayout.ComponentInstance>().ShowBoundingBox(boundingBoxHighlightMaterial);
                }

                currentAlignedStates = new bool[6];
                previousAlignedStates = new bool[6];
            }
        }


        /// <summary>
        /// Starts a grab of the whole selection, not only the hovered model. _isGripping is set
        /// whenever the focused object has an AlignableObject, even an unselected one, so hover
        /// tracking pauses until release. The grab coroutine starts only when that model is
        /// selected and canGrip is also true.
        /// </summary>
        void ActivateGrab(bool isTraditionalGrab)
        {
            if(_currentAligningObjects.Count <= 0) return;

            // Only grab if this is not already active
            if (!_isGripping && _focusedObject != null)
            {
                var alignable = _focusedObject.GetComponentInParent<AlignableObject>();
                if (alignable)
                {
                    bool inList = false;
                    GameObject parentObject = alignable.transform.parent.gameObject;

                    foreach (AligningObject aligningObject in  _currentAligningObjects)
                    {
                        if (aligningObject.gameObject == parentObject)
                        {
                            inList = true;
                            break;
                        }
                    }
                    
                    _isGripping = true;
                    if (inList && canGrip)
                        StartCoroutine(MonitorGrab());
                }
            }
        }

        /// <summary>
        /// Turns vertical pad input into a push rate. y must exceed 0.1 and beat |x| by more than
        /// 0.1. For x 0.2, y 0.6 the test is 0.6 &gt; 0.3, so the push is 0.5, or 2.0 while the
        /// touchpad is pressed down. Input inside the dead zone leaves _pushAmount unchanged.
        /// </summary>
        void TouchHandler(Vector2 padValue)
        {
            if (padValue.y > 0.1f && padValue.y > 0.1f + Mathf.Abs(padValue.x))
            {
                _pushAmount = padValue.y - 0.1f;
                if (_gestureManager.IsTouchpadDown)
                {
                    _pushAmount *= rotateSpeed;
                }
            }
            else if (padValue.y < 0.1f && padValue.y < -0.1f - Mathf.Abs(padValue.x))
            {
                // Mirror of the upward branch: y -0.6 with x 0 gives -0.5, which moves the
                // tracking point against the gaze direction.
                _pushAmount = padValue.y + 0.1f;
                if (_gestureManager.IsTouchpadDown)
                {
                    _pushAmount *= rotateSpeed;
                }
            }
        }

        /// <summary>
        /// Allows a quarter-turn only when no side is held or only top/bottom sides are held, since
        /// a turn about the group's up axis leaves those faces in place. Pad x 0.5 with y 0.2
        /// passes 0.5 &gt; 0.3 and requests -90 degrees; x -0.5 requests 90.
        /// </summary>
        void TouchDownHandler()
        {
            if (!currentAlignedStates[0] && !currentAlignedStates[1] && !currentAlignedStates[2] && !currentAlignedStates[3] && !currentAlignedStates[4] && !currentAlignedStates[5] ||
                (currentAlignedStates[2] || currentAlignedStates[3]) && (!currentAlignedStates[0] && !currentAlignedStates[1] && !currentAlignedStates[4] && !currentAlignedStates[5]))
            {
                Vector2 padValue = _gestureManager.ArrowPadValue;

                if (padValue.x > 0.1f && padValue.x > 0.1f + Mathf.Abs(padValue.y))
                {
                    _rotateAmount = -90;
                }
                else if (padValue.x < 0.1f && padValue.x < -0.1f - Mathf.Abs(padValue.y))
                {
                    _rotateAmount = 90;

                }
            }
        }

        /// <summary>
        /// Polls gaze every frame while alignment is enabled, doing nothing during a grab. When the
        /// hovered object changes, the snapping manager's display is switched off and canGrip is
        /// recomputed. It becomes true if the new object's AlignableObject parent is selected and
        /// false if it is not or if nothing is hovered. A newly hovered object with no
        /// AlignableObject leaves canGrip as it was.
        /// </summary>
        IEnumerator MonitorAlignHover()
        {
            do
            {
                if (!_isGripping)
                {
                    var hoveredObject = _gazeManager.FocusedObject;

                    if (hoveredObject != _focusedObject)
                    {
                        _alignmentSnappingManager.DisableAlignment();
                    }
                        

                    if (hoveredObject != null)
                    {
                        if (hoveredObject != _focusedObject)
                        {
                            AlignableObject alignable = hoveredObject.GetComponentInParent<AlignableObject>();
                            if (alignable != null)
                            {
                                bool inList = false;
                                GameObject parentObject = alignable.transform.parent.gameObject;

                                foreach (AligningObject aligningObject in _currentAligningObjects)
                                {
                                    if (aligningObject.gameObject == parentObject)
                                    {
                                        inList = true;
                                        break;
                                    }
                                }

                                if (inList)
                                {
                                    canGrip = true;
                                }
                                else
                                {
                                    canGrip = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        canGrip = false;
                    }


                    // _focusedObject is updated last so the comparisons above still see the
                    // previous object.
                    if (hoveredObject != _focusedObject)
                    {
                        _focusedObject = hoveredObject;
                    }
                }

                // Waits one frame. Being a do-while, the loop runs at least one frame even if
                // alignment is disabled at once.
                yield return null;
            } while (_hasEvents);
        }

        /// <summary>
        /// Runs one grab from trigger press to release. The setup order matters. Bounds are
        /// measured before reparenting. Undo positions are read before anything moves. The six ray
        /// anchors become children of the group, so they follow every later move and turn.
        /// </summary>
        IEnumerator MonitorGrab()
        {
            GameObject newCollectiveGameObject = new GameObject("NewCollectiveGameObject");
            // Copy used at release, so parents and undo data are restored for exactly the models
            // that were grabbed. This holds even if the shared list is cleared meanwhile, as
            // DisableAlignment does.
            List<AligningObject> grabbedObjects = new List<AligningObject>(_currentAligningObjects);
            
            // Get the collective bounds of the currently aligning objects
            bool boundsStarted = false;
            // World-space box around every MeshRenderer on the CAD layer. If none match, it stays
            // the default box at the origin with zero size.
            Bounds collectiveBounds = new Bounds();
            foreach (AligningObject collectiveObject in _currentAligningObjects)
            {
                foreach (var meshRenderer in collectiveObject.gameObject.GetComponentsInChildren<MeshRenderer>())
                {
                    if (meshRenderer.gameObject.layer == cadModelLayer)
                    {
                        if (boundsStarted)
                        {
                            collectiveBounds.Encapsulate(meshRenderer.bounds);
                        }
                        else
                        {
                            // The first matching renderer seeds the box, because encapsulating
                            // into the default box would always pull in the origin.
                            collectiveBounds = meshRenderer.bounds;
                            boundsStarted = true;
                        }
                    }
                }
            }
            
            // The group pivot sits at the box centre, so turns happen about the middle of the
            // selection.
            newCollectiveGameObject.transform.position = collectiveBounds.center;
            
            // Enable the alignment and display the rays
            List<GameObject> tempList = new List<GameObject>();
            foreach (var aligningObject in _currentAligningObjects)
            {
                tempList.Add(aligningObject.gameObject);
            }
            
            // Hands the grabbed objects to the snapping manager, which is switched off again at
            // release.
            _alignmentSnappingManager.EnableAlignment(tempList);

            // One undo record per model, in list order. The redo loop at the end walks
            // grabbedObjects in the same order, so the indices match.
            ProductionLayout.UndoRedoModelStruct[] undoRedoModelStructs = new ProductionLayout.UndoRedoModelStruct[_currentAligningObjects.Count];
            int modelIndex = 0;
            foreach (AligningObject evt in  _currentAligningObjects)
            {
                ProductionLayout.UndoRedoModelStruct undoRedoModelStruct = new ProductionLayout.UndoRedoModelStruct();

                undoRedoModelStruct._instanceID = evt.alignableObject.GetComponentInstance().InstanceId;
                Transform componentTransform = evt.alignableObject.GetComponentInstance().transform;

                undoRedoModelStruct._undoPositions = new Vector3[1];
                undoRedoModelStruct._undoRotations = new Quaternion[1];

                undoRedoModelStruct._redoPositions = new Vector3[1];
                undoRedoModelStruct._redoRotations = new Quaternion[1];

                // Local values relative to the original parent, taken before reparenting.
                undoRedoModelStruct._undoPositions[0] = componentTransform.localPosition;
                undoRedoModelStruct._undoRotations[0] = componentTransform.localRotation;

                undoRedoModelStructs[modelIndex] = undoRedoModelStruct;
                modelIndex += 1;
            }

            foreach(AligningObject evt in  _currentAligningObjects)
            {
                // Assigning parent keeps world position, so nothing jumps when the models join the
                // group.
                evt.gameObject.transform.parent = newCollectiveGameObject.transform;
            }

            // Each frame the group position is this value plus the tracking point's travel since
            // trackStart.
            Vector3 startPosition = collectiveBounds.center;

            Quaternion startRotation = Quaternion.identity;
            Quaternion endRotation = Quaternion.identity;

            float timeValue = 0;
            bool isRotating = false;

            // These pad handlers are live only during the grab and are removed after the loop.
            _gestureManager.DropBoxToFloorButtonPressed += TouchDownHandler;
            _gestureManager.ArrowPadPressed += TouchHandler;

            // The tracking point is moved to the gaze manager's position at grab start. Because it
            // is parented to the follow anchor, it then moves with the anchor.
            _trackingPoint.position = _gazeManager.Position;
            var trackStart = _trackingPoint.position;

            // Start tracking
            foreach (var aligningObject in _currentAligningObjects)
            {
                // Tracking is switched on for every selected model here and off again at release.
                aligningObject.componentInstance.SetTracking(true);
            }

            var rayStructs = new RayStruct[6];
            var displacementPos = Vector3.zero;

            // Define the ray-cast origins at the extremities of the new bounding box and assigned
            // the corresponding RayStructs to facilitate the ray-casting.
            GameObject[] rayGameObjects = new GameObject[6];
            // Each ray starts at the centre of one face of the bounds and points outward, in the
            // order +x, -x, +y, -y, +z, -z. For a box centred at (0,1,0) with extents
            // (0.5,1,0.25), ray 0 starts at (0.5,1,0) and ray 3 at (0,0,0). The anchors are
            // parented to the group, so their positions can be re-read after any move or turn.
            for (int i = 0; i < 6; i++)
            {
                displacementPos = collectiveBounds.center;
                switch (i)
                {
                    case 0:
                        displacementPos += new Vector3(collectiveBounds.extents.x, 0, 0);
                        rayStructs[i].Direction = Vector3.right;
                        rayGameObjects[0] = new GameObject("first");
                        rayGameObjects[0].transform.SetParent(newCollectiveGameObject.transform);
                        rayGameObjects[0].transform.position = displacementPos; 
                        break;
                    case 1:
                        displacementPos -= new Vector3(collectiveBounds.extents.x, 0, 0);
                        rayStructs[i].Direction = -Vector3.right;
                        rayGameObjects[1] = new GameObject("second");
                        rayGameObjects[1].transform.SetParent(newCollectiveGameObject.transform);
                        rayGameObjects[1].transform.position = displacementPos; 
                        break;
                    case 2:
                        displacementPos += new Vector3(0, collectiveBounds.extents.y, 0);
                        rayStructs[i].Direction = Vector3.up;
                        rayGameObjects[2] = new GameObject("third");
                        rayGameObjects[2].transform.SetParent(newCollectiveGameObject.transform);
                        rayGameObjects[2].transform.position = displacementPos; 
                        break;
                    case 3:
                        displacementPos -= new Vector3(0, collectiveBounds.extents.y, 0);
                        rayStructs[i].Direction = -Vector3.up;
                        rayGameObjects[3] = new GameObject("fourth");
                        rayGameObjects[3].transform.SetParent(newCollectiveGameObject.transform);
                        rayGameObjects[3].transform.position = displacementPos; 
                        break;
                    case 4:
                        displacementPos += new Vector3(0, 0, collectiveBounds.extents.z);
                        rayStructs[i].Direction = Vector3.forward;
                        rayGameObjects[4] = new GameObject("fifth");
                        rayGameObjects[4].transform.SetParent(newCollectiveGameObject.transform);
                        rayGameObjects[4].transform.position = displacementPos; 
                        break;
                    case 5:
                        displacementPos -= new Vector3(0, 0, collectiveBounds.extents.z);
                        rayStructs[i].Direction = -Vector3.forward;
                        rayGameObjects[5] = new GameObject("sixth");
                        rayGameObjects[5].transform.SetParent(newCollectiveGameObject.transform);
                        rayGameObjects[5].transform.position = displacementPos; 
                        break;
                }
                rayStructs[i].Position = displacementPos;
            }
            
            bool isAlignmentSnapLocated = false;

            var bestAlignmentDirection = AlignmentDirection.None;
            // Base gap for the held-side checks. The pre-drag check starts 0.02 behind a face and
            // reaches 0.04; the in-drag check starts 0.05 behind it.
            float tolerance = 0.01f;

            // Determines that when grabbed, for each of the previously aligned sides,
            //  raycasting is used to determine if the aligned sides are still aligned.
            bool shouldCast = false;
            // If no side was held after the last grab, every model drops its recorded aligned
            // sides below. Otherwise each held side is rechecked.
            foreach (var aligned in currentAlignedStates)
            {
                if (aligned)
                {
                    shouldCast = true;
                    break;
                }
            }

            if (shouldCast)
            {
                RaycastHit hit;
                int index = 0;
                float best = 0, tempDistance;
                for (int i = 0; i < currentAlignedStates.Length; i++)
                {
                    if (currentAlignedStates[i])
                    {
                        var rayStruct = rayStructs[i];
                        // Short ray across the face, from 0.02 inside to 0.02 outside. A miss
                        // means the group no longer rests on that surface.
                        if (!Physics.Raycast(rayStruct.Position - rayStruct.Direction * (2 * tolerance),
                                rayStruct.Direction, out hit, tolerance * 4f, alignmentLayerMask))
                        {
                            currentAlignedStates[i] = false;
                            // Determine the closest alignment position matching the
                            // no longer located alignment side.
                            Vector3 tempPos = rayStruct.Position - rayStruct.Direction;
                            
                            // For each model, drops the recorded side whose coordinate on that
                            // axis is closest to tempPos. checkPos differs from the side position
                            // only on that axis, so the distance is just that gap: a side at x 1.0
                            // against tempPos x 0.7 scores 0.3.
                            for (int j = 0; j < _currentAligningObjects.Count; j++)
                            {
                                index = 0;
                                best = Mathf.Infinity;
                                var alignmentPositions = _currentAligningObjects[j].alignableObject.GetPositionOfSides();
                                Vector3 checkPos = Vector3.zero;

                                for (int k = 0; k < alignmentPositions.Length; k++)
                                {
                                    checkPos = alignmentPositions[k];
                                    switch (i)
                                    {
                                        case 0:
                                        case 1:
                                            checkPos.x = tempPos.x;
                                            break;
                                        case 2:
                                        case 3:
                                            checkPos.y = tempPos.y;
                                            break;
                                        case 4:
                                        case 5:
                                            checkPos.z = tempPos.z;
                                            break;
                                    }
                                    
                                    tempDistance = (Mathf.Abs(Vector3.Distance(alignmentPositions[k], checkPos)));
                                    if (tempDistance < best)
                                    {
                                        best = tempDistance;
                                        index = k;
                                    }
                                }
                                
                                // If GetPositionOfSides returns an empty array, index stays 0.
                                _currentAligningObjects[j].alignableObject.RemoveAlignedSide(index);
                            }
                            
                        }
                    }
                }
            }
            else
            {
                for (int j = 0; j < _currentAligningObjects.Count; j++)
                {
                    _currentAligningObjects[j].alignableObject.RemoveAlignedSides();
                }
            }

            // Snapshot taken before dragging. The current flags can change during the loop and at
            // release, and SpaceAligningModels compares the two arrays.
            for (int i = 0; i < currentAlignedStates.Length; i++)
            {
                previousAlignedStates[i] = currentAlignedStates[i];
            }
            
            // Cleared so that a grab which finds no hit leaves the zero vector here.
            bestRay = new RaycastHit();
            
            float distance = 1;
            while (_isGripping)
            {
                // Gesture Manager
                if (_pushAmount != 0)
                {
                    // Push moves the tracking point rather than the group, so it adds to the
                    // anchor-driven offset and lasts for the rest of the grab.
                    _trackingPoint.position += _gazeManager.GazeDirection * (_pushAmount * Time.deltaTime);
                    _pushAmount = 0;
                }

                newCollectiveGameObject.transform.position =
                    startPosition + _trackingPoint.position - trackStart;

                // A turn request that arrives while a turn is running is discarded, because the
                // target is only set when not already rotating.
                if (_rotateAmount != 0)
                {
                    if (!isRotating)
                    {
                        startRotation = newCollectiveGameObject.transform.rotation;
                        timeValue = 0;
                        isRotating = true;
                        // Turns about the group's own up axis, on top of its current rotation.
                        endRotation = Quaternion.AngleAxis(_rotateAmount,  newCollectiveGameObject.transform.up) * startRotation;
                    }

                    _rotateAmount = 0;
                }

                if (isRotating)
                {
                    // At rate 4 the lerp factor reaches 1 after about 0.25 s. Quaternion.Lerp
                    // clamps any value past 1.
                    timeValue += Time.deltaTime * rotateSpeed;

                    newCollectiveGameObject.transform.rotation =
                        Quaternion.Lerp(startRotation, endRotation, timeValue);

                    if (timeValue >= 1)
                    {
                        isRotating = false;
                    }
                }

                // Rounds each coordinate to 0.1: 1.234 becomes RoundToInt(12.34) = 12, then 1.2.
                // This happens before the snapping below, so a snapped position can fall off the
                // grid.
                if (IncrementalMove)
                {
                    Vector3 position = newCollectiveGameObject.transform.position;
                    position.x =  Mathf.RoundToInt(position.x * 10) / 10f;
                    position.y =  Mathf.RoundToInt(position.y * 10) / 10f;
                    position.z =  Mathf.RoundToInt(position.z * 10) / 10f;
                    
                    newCollectiveGameObject.transform.position = position;
                }

                // Update the 6 RayStructs position
                for (int i = 0; i < 6; i++)
                {
                    // Positions are read back from the anchor children, so the rays follow the
                    // group's translation, rounding and rotation.
                    rayStructs[i].Position = rayGameObjects[i].transform.position;
                }

                // Reset every frame. Every hit within the 0.5 ray is below this value, so the
                // first hit found always becomes the best so far.
                distance = 1f;

                RaycastHit hitRay;
                isAlignmentSnapLocated = false;

                // Aligned state check
                for (int i = 0; i < 6; i++)
                {
                    // Held sides cast from 0.05 behind the face up to 0.5 outward. A miss, or a
                    // hit 0.2 or more from the face, releases the side. Otherwise the group is
                    // pulled so the face sits on the hit, and all six ray positions are refreshed
                    // before the next side is checked.
                    if (currentAlignedStates[i])
                    {
                        // Ray-cast from the alignment position to the ray origin with small tolerance
                        if (!Physics.Raycast(
                                rayStructs[i].Position - rayStructs[i].Direction * (tolerance * 5),
                                rayStructs[i].Direction,
                                out hitRay, _alignmentRayLength, alignmentLayerMask))
                        {
                            // Break the alignment snap since the currently aligned side has been released.
                            currentAlignedStates[i] = false;
                        }
                        else
                        {
                            // If the hit ray is lower than the snapping distance, threshold
                            if (Vector3.Distance(rayStructs[i].Position, hitRay.point) < _snappingDistance)
                            {
                                newCollectiveGameObject.transform.position += hitRay.point - rayStructs[i].Position;
                                
                                for (int j = 0; j < 6; j++)
                                {
                                    rayStructs[j].Position = rayGameObjects[j].transform.position;
                                }
                            }
                            else
                            {
                                currentAlignedStates[i] = false;
                            }

                        }
                    }
                }

                // Align state check
                for (int i = 0; i < 6; i++)
                {
                    // Free sides cast outward from each face and keep the nearest hit. Sides
                    // released just above take part in the same frame.
                    if (!currentAlignedStates[i])
                    {
                        if (Physics.Raycast(rayStructs[i].Position, rayStructs[i].Direction, out hitRay,
                                _alignmentRayLength, alignmentLayerMask))
                        {
                            if (hitRay.distance < distance)
                            {
                                distance = hitRay.distance;
                                bestRay = hitRay;
                                // The cast only works if the enum order matches the ray order. The
                                // release switch reads Right, Left, Top, Bottom, Front and Back as
                                // indices 0 to 5.
                                bestAlignmentDirection = ((AlignmentDirection) i);
                                isAlignmentSnapLocated = true;
                            }
                        }
                    }
                }

                // Only hits within the snapping distance count. Clearing the flag otherwise means
                // releasing near a distant hit does not snap.
                if (isAlignmentSnapLocated && distance <= _snappingDistance)
                {
                    // Indicator size is the length of the bounds diagonal, so a 0.3 by 0.4 by 0
                    // box gives 0.5.
                    var boundsAverage = collectiveBounds.size.magnitude;
                    alignmentIndicator.transform.localScale = new Vector3(boundsAverage, boundsAverage, 1);
                    alignmentIndicator.transform.position = bestRay.point;
                    alignmentIndicator.transform.up = bestRay.normal;
                    alignmentIndicator.SetActive(true);
                }
                else
                {
                    alignmentIndicator.SetActive(false);
                    isAlignmentSnapLocated = false;
                }

                yield return null;
            }

            // Releasing mid-turn jumps to the target rotation, so the group never stops partway
            // through a turn.
            if (isRotating)
            {
                newCollectiveGameObject.transform.rotation = endRotation;
                isRotating = false;
            }

            Vector3 displacement = Vector3.zero;
            // Moves the group so the chosen face lands on the hit and marks that side as held. The
            // next grab starts by rechecking it.
            if (isAlignmentSnapLocated)
            {
                switch (bestAlignmentDirection)
                {
                    case AlignmentDirection.Right:
                        displacement = bestRay.point - rayStructs[0].Position;
                        currentAlignedStates[0] = true;
                        break;
                    case AlignmentDirection.Left:
                        displacement = bestRay.point - rayStructs[1].Position;
                        currentAlignedStates[1] = true;
                        break;
                    case AlignmentDirection.Top:
                        displacement = bestRay.point - rayStructs[2].Position;
                        currentAlignedStates[2] = true;
                        break;
                    case AlignmentDirection.Bottom:
                        displacement = bestRay.point - rayStructs[3].Position;
                        currentAlignedStates[3] = true;
                        break;
                    case AlignmentDirection.Front:
                        displacement = bestRay.point - rayStructs[4].Position;
                        currentAlignedStates[4] = true;
                        break;
                    case AlignmentDirection.Back:
                        displacement = bestRay.point - rayStructs[5].Position;
                        currentAlignedStates[5] = true;
                        break;
                    case AlignmentDirection.None:
                        break;
                }
                
                newCollectiveGameObject.transform.position += displacement;
                
                for (int i = 0; i < 6; i++)
                {
                    rayStructs[i].Position += displacement;
                }
            }

            // Cleanup order: snapping display off, pad handlers removed, indicator hidden, then
            // parents and tracking restored.
            _alignmentSnappingManager.DisableAlignment();

            _gestureManager.DropBoxToFloorButtonPressed -= TouchDownHandler;
            _gestureManager.ArrowPadPressed -= TouchHandler;

            alignmentIndicator.SetActive(false);

            

            foreach(AligningObject evt in  grabbedObjects)
            {
                // Assigning parent keeps world position, so each model stays where the group left
                // it.
                evt.gameObject.transform.parent = evt.previousParentTransform;

                evt.componentInstance.SetTracking(false);
            }

            modelIndex = 0;
            foreach (AligningObject _evt in grabbedObjects)
            {
                Transform componentTransform = _evt.alignableObject.GetComponentInstance().transform;
                // Captured after parents are restored, so redo values are relative to the same
                // parents as the undo values.
                undoRedoModelStructs[modelIndex]._redoPositions[0] = componentTransform.localPosition;
                undoRedoModelStructs[modelIndex]._redoRotations[0] = componentTransform.localRotation;

                modelIndex += 1;
            }

            // One action covers all grabbed models. It is sent over the network only when a
            // listener exists, then added to the local undo stack.
            ProductionLayout.BaseMoveAction createSwapModelMultiAction = new ProductionLayout.MultiModelMoveAction(undoRedoModelStructs, false);

            if (ApplicationManager.Instance.UndoActionListener != null)
            {
                createSwapModelMultiAction.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);
            }

            ProductionLayout.UndoManager.Instance.Add(createSwapModelMultiAction);

            // Runs after the redo values are captured, so moves made by the spacing step are not
            // part of this undo record.
            SpaceAligningModels();
            
            // The models have already left this object. The six ray anchors are destroyed along
            // with it.
            Destroy(newCollectiveGameObject);

            yield return null;
        }


        /// <summary>
        /// Tidies the layout after a grab, depending on how many axes have held sides. With none,
        /// the models are laid on a line. With one, they are laid on the line and snapped to a
        /// plane if needed. With two, they are snapped along the axes that changed. With three,
        /// nothing moves. The line runs from the first to the last model in selection order, along
        /// the axis where those two differ most.
        /// </summary>
        void SpaceAligningModels()
        {
            // Returns at once when the selection was cleared during the grab.
            if (_currentAligningObjects.Count == 0) return;
            
            // Determine if the aligned models are currently forming a line
            Axis axis = Axis.X;
            Vector3 firstPos = _currentAligningObjects[0].gameObject.transform.position; 
            Vector3 lastPos = _currentAligningObjects[_currentAligningObjects.Count - 1].gameObject.transform.position;
            Vector3 displacementPos =
                lastPos - firstPos;

            List<Axis> alignedAxises = new List<Axis>();
            
            if (currentAlignedStates[0] || currentAlignedStates[1])
            {
                alignedAxises.Add(Axis.X);
            }

            if (currentAlignedStates[2] || currentAlignedStates[3])
            {
                alignedAxises.Add(Axis.Y);
            }

            if (currentAlignedStates[4] || currentAlignedStates[5])
            {
                alignedAxises.Add(Axis.Z);
            }

            List<Axis> previousAlignedAxises = new List<Axis>();
            
            if (previousAlignedStates[0] || previousAlignedStates[1])
            {
                previousAlignedAxises.Add(Axis.X);
            }

            if (previousAlignedStates[2] || previousAlignedStates[3])
            {
                previousAlignedAxises.Add(Axis.Y);
            }

            if (previousAlignedStates[4] || previousAlignedStates[5])
            {
                previousAlignedAxises.Add(Axis.Z);
            }
            

            float absX = Mathf.Abs(displacementPos.x);
            float absY = Mathf.Abs(displacementPos.y);
            float absZ = Mathf.Abs(displacementPos.z);

            // Spacing fraction for evenly placed models: 4 models give 1/3, putting models 1 and 2
            // at one third and two thirds of the way. With one model the divisor is zero, but the
            // loops that use the result then do not run.
            var lerpValue = 1 / ((float)_currentAligningObjects.Count - 1);
            
            axis = CalculateLargestAxis(absX, absY, absZ, alignedAxises);
            
            // Determine if any alignment axises are currently intact
            switch (alignedAxises.Count)
            {
                // With no held sides, the last model takes the first model's other two coordinates
                // and the middle models are spaced evenly between them. Then every recorded
                // aligned side is cleared. First at (0,0,0) and last at (3,0.2,0.1) give X, so the
                // last moves to (3,0,0) and, with three models, the middle one goes to (1.5,0,0).
                // If the axis is None, lastPos is left as it was.
                case 0:

                    // No alignment axises intact.
                    switch (axis)
                    {
                        case Axis.X:
                            lastPos = new Vector3(lastPos.x, firstPos.y, firstPos.z);
                            break;
                        case Axis.Y:
                            lastPos = new Vector3(firstPos.x, lastPos.y, firstPos.z);
                            break;
                        case Axis.Z:
                            lastPos = new Vector3(firstPos.x, firstPos.y, lastPos.z);
                            break;
                    }
                    _currentAligningObjects[_currentAligningObjects.Count - 1].gameObject.transform.position = lastPos;
                    
                    // Set each of the positions
                    for (int i = 1; i < _currentAligningObjects.Count - 1; i++)
                    {
                        _currentAligningObjects[i].gameObject.transform.position =
                            Vector3.Lerp(firstPos, lastPos, lerpValue * i);
                    }

                    for (int j = 0; j < _currentAligningObjects.Count; j++)
                    {
                        _currentAligningObjects[j].alignableObject.RemoveAlignedSides();
                    }

                    break;
                // With one held axis, the line is laid out as in the case above. If the line runs
                // along the held axis, nothing more happens. Otherwise each model is also snapped
                // to bestRay's coordinate on the held axis.
                case 1:
                    
                    // One alignment axis is intact.
                    bool goToDefault = true;
                    switch (axis)
                    {
                        case Axis.X:
                            lastPos = new Vector3(lastPos.x, firstPos.y, firstPos.z);
                            if (alignedAxises[0] == Axis.X)
                            {
                                goToDefault = false;
                            }
                            break;
                        case Axis.Y:
                            lastPos = new Vector3(firstPos.x, lastPos.y, firstPos.z);
                            if (alignedAxises[0] == Axis.Y)
                            {
                                goToDefault = false;
                            }
                            break;
                        case Axis.Z:
                            lastPos = new Vector3(firstPos.x, firstPos.y, lastPos.z);
                            if (alignedAxises[0] == Axis.Z)
                            {
                                goToDefault = false;
                            }
                            break;
                    }
                    _currentAligningObjects[_currentAligningObjects.Count - 1].gameObject.transform.position = lastPos;
                    
                    // Set each of the positions
                    for (int i = 1; i < _currentAligningObjects.Count - 1; i++)
                    {
                        _currentAligningObjects[i].gameObject.transform.position =
                            Vector3.Lerp(firstPos, lastPos, lerpValue * i);
                    }

                    
                    if (goToDefault)
                    {
                        float alignmentPosition = 0;
                        switch (alignedAxises[0])
                        {
                            case Axis.X:
                                alignmentPosition = bestRay.point.x;
                                break;
                            case Axis.Y:
                                alignmentPosition = bestRay.point.y;
                                break;
                            case Axis.Z:
                                alignmentPosition = bestRay.point.z;
                                break;
                        }
                        
                        int index = 0;
                        float best = Mathf.Infinity;
                        float distance = 0;
                        Vector3 tempDisPos = Vector3.zero;
                        // For each model, finds the recorded side nearest that coordinate on the
                        // held axis, moves the model along that axis by the gap, and records the
                        // side as aligned. A side at y 2.3 against a plane at y 2.0 moves the
                        // model by -0.3 in y.
                        for (int i = 0; i < _currentAligningObjects.Count; i++)
                        {
                            index = 0;
                            best = Mathf.Infinity;
                            var alignmentPositions = _currentAligningObjects[i].alignableObject.GetPositionOfSides();
                            Vector3 checkPos = Vector3.zero;
                            for (int k = 0; k < alignmentPositions.Length; k++)
                            {
                                checkPos = alignmentPositions[k];
                                switch (alignedAxises[0])
                                {
                                    case Axis.X:
                                        checkPos.x = alignmentPosition;
                                        break;
                                    case Axis.Y:
                                        checkPos.y = alignmentPosition;
                                        break;
                                    case Axis.Z:
                                        checkPos.z = alignmentPosition;
                                        break;
                                }
                                    
                                distance = (Mathf.Abs(Vector3.Distance(alignmentPositions[k], checkPos)));
                                if (distance < best)
                                {
                                    best = distance;
                                    index = k;
                                    tempDisPos = checkPos;
                                }
                            }
                            _currentAligningObjects[i].gameObject.transform.position +=
                                (tempDisPos - alignmentPositions[index]);
                            
                            _currentAligningObjects[i].alignableObject.AddAlignedSide(index);
                        }
                    }
                    
                    break;
                // With two held axes there is no line layout. A held axis is skipped if both its
                // side flags match their pre-grab values, or if it is the line axis; && binds
                // tighter than ||, so either condition alone skips it. The remaining axes get the
                // same nearest-side snap as the one-axis case.
                case 2:
                {
                    // Two alignment axises are currently intact.
                    for (int i = 0; i < alignedAxises.Count; i++)
                    {
                        float alignmentPosition = 0;
                        switch (alignedAxises[i])
                        {
                            case Axis.X:
                                if (previousAlignedStates[0] == currentAlignedStates[0] &&
                                    previousAlignedStates[1] == currentAlignedStates[1] ||
                                    axis == Axis.X)
                                {
                                    // This continue goes to the next aligned axis in the for loop,
                                    // skipping the snap below.
                                    continue;
                                }

                                alignmentPosition = bestRay.point.x;
                                break;
                            case Axis.Y:
                                if (previousAlignedStates[2] == currentAlignedStates[2] &&
                                    previousAlignedStates[3] == currentAlignedStates[3] ||
                                    axis == Axis.Y)
                                {
                                    continue;
                                }

                                alignmentPosition = bestRay.point.y;
                                break;
                            case Axis.Z:
                                if (previousAlignedStates[4] == currentAlignedStates[4] &&
                                    previousAlignedStates[5] == currentAlignedStates[5] ||
                                    axis == Axis.Z)
                                {
                                    continue;
                                }

                                alignmentPosition = bestRay.point.z;
                                break;
                        }
                        
                        int index = 0;
                        float best = Mathf.Infinity;
                        float distance = 0;
                        Vector3 tempDisPos = Vector3.zero;
                        for (int j = 0; j < _currentAligningObjects.Count; j++)
                        {
                            index = 0;
                            best = Mathf.Infinity;
                            var alignmentPositions = _currentAligningObjects[j].alignableObject.GetPositionOfSides();
                            Vector3 checkPos = Vector3.zero;
                            for (int k = 0; k < alignmentPositions.Length; k++)
                            {
                                checkPos = alignmentPositions[k];
                                switch (alignedAxises[i])
                                {
                                    case Axis.X:
                                        checkPos.x = alignmentPosition;
                                        break;
                                    case Axis.Y:
                                        checkPos.y = alignmentPosition;
                                        break;
                                    case Axis.Z:
                                        checkPos.z = alignmentPosition;
                                        break;
                                }
                                    
                                distance = (Mathf.Abs(Vector3.Distance(alignmentPositions[k], checkPos)));
                                if (distance < best)
                                {
                                    best = distance;
                                    index = k;
                                    tempDisPos = checkPos;
                                }
                            }
                            _currentAligningObjects[j].gameObject.transform.position +=
                                (tempDisPos - alignmentPositions[index]);
                            
                            _currentAligningObjects[j].alignableObject.AddAlignedSide(index);
                        }
                    }
                }
                    break;
                // Nothing is moved when all three axes are held.
                case 3:
                    // All alignment axises are currently intact.
                    break;
            }
            
            
        }

        /// <summary>
        /// Returns the axis with the largest absolute displacement. Each test is strict, so ties go
        /// to the earlier of X, Y and Z, and all zeros gives None. For (0.3, 1.2, 0.5) it returns
        /// Y.
        /// </summary>
        Axis CalculateLargestAxis(float absX, float absY, float absZ, List<Axis> limitingAxis)
        {
            Axis axis = Axis.None;
            float largestValue = 0;
            
            if(absX > largestValue)
            {
                largestValue = absX;
                axis = Axis.X;
            }
            
            if(absY > largestValue)
            {
                largestValue = absY;
                axis = Axis.Y;
            }
            
            if(absZ > largestValue)
            {
                largestValue = absZ;
                axis = Axis.Z;
            }

            return axis;
        }

        /// <summary>
        /// None marks a zero displacement, for which the line switches in SpaceAligningModels
        /// change nothing.
        /// </summary>
        enum Axis
        {
            X,
            Y,
            Z,
            None
        }

        /// <summary>
        /// Per-model record kept in the selection: the moved object, its alignment data, its
        /// component instance, and the parent it returns to after a grab. It is a struct, so list
        /// entries are copies whose fields are set once when added.
        /// </summary>
        struct AligningObject
        {
            public GameObject gameObject;
            public AlignableObject alignableObject;
            public Tallafen.ProductionLayout.ComponentInstance componentInstance;
            public Transform previousParentTransform;
        }

        /// <summary>
        /// Caches the shared managers, creates the tracking point and hides the indicator. It must
        /// run before EnabledAlignment.
        /// </summary>
        private void Start()
        {
            _gazeManager = XR.General.BaseGazeManager.Instance;
            _gestureManager = XR.General.BaseGestureManager.Instance;
            _alignmentSnappingManager = AlignmentSnappingManager.Instance;

            _trackingPoint = new GameObject("MultiAlignTrackingPoint").transform;
            // Passing false for worldPositionStays puts the point exactly on the anchor, so it
            // moves with whatever the anchor follows.
            _trackingPoint.SetParent(_gestureManager.FollowAnchor, false);

            alignmentIndicator.SetActive(false);
        }

        /// <summary>
        /// The tracking point lives under the follow anchor rather than under this object, so it is
        /// destroyed here explicitly. The handlers are removed only if they were subscribed.
        /// </summary>
        void OnDestroy()
        {
            if (_hasEvents)
            {
                _gestureManager.PointerTriggerPressed -= StartGripping;
                _gestureManager.PointerTriggerReleased -= StopGripping;
            }

            if (_trackingPoint != null)
                Destroy(_trackingPoint.gameObject);
        }
    }
}
