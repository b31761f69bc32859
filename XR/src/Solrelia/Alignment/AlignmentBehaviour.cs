/*
 * Lets the user pick up a gazed object that carries an AlignableObject, drag it with hand and gaze
 * movement, and snap one of its six sides flush against a surface in the alignment layer.
 * EnabledAlignment subscribes the gesture events and starts MonitorAlignHover, which keeps the
 * current candidate in step with the gazed object while nothing is held. A trigger press starts
 * MonitorGrab, which runs once per frame until StopGripping clears _isGripping. Each frame of the
 * drag it holds already-aligned sides against their surfaces and raycasts the free sides to find
 * the nearest surface in snapping range. On release the object is shifted so the chosen side meets
 * that surface, and the side is recorded as aligned.
 */
using System.Collections.Generic;
using Tallafen.ProductionLayout;
using UnityEngine;

namespace Solrelia.Alignment
{
    public class AlignmentBehaviour : MonoBehaviour
    {
        //-- Properties --//
        public bool IncrementalMove { get; set; }

        //-- Fields --//
        [SerializeField]
        GameObject alignmentIndicator;
        [SerializeField]
        LayerMask alignmentLayerMask;

        readonly Stack<ComponentInstance> _sceneryStack = new Stack<ComponentInstance>();
        readonly Dictionary<ComponentInstance, ComponentInstance[]> _assemblyNodes = new Dictionary<ComponentInstance, ComponentInstance[]>();
        /// <summary>
        /// Gates new grabs only; a grab already running is ended through SetActiveState instead.
        /// </summary>
        bool _isActive = true;

        GazeManagerDesktop _gazeManager;
        GestureManagerDesktop _gestureManager;
        ComponentManager _compManager;
        /// <summary>
        /// Created in Start under the gesture follow anchor; its displacement since the grab began
        /// is added to the object's start position, so the object follows the anchor and the
        /// push/pull input.
        /// </summary>
        Transform _trackingPoint;
        private ILayoutActionListener _actionListener;

        ComponentInstance _grabbedInstance;
        /// <summary>
        /// MonitorGrab loops while this is true, so clearing it ends the drag on the next frame and
        /// triggers all release handling.
        /// </summary>
        bool _isGripping;
        /// <summary>
        /// Set to plus or minus 90 by TouchDownHandler; MonitorGrab consumes it and resets it to
        /// zero.
        /// </summary>
        int _rotateAmount;
        /// <summary>
        /// Set by TouchHandler and consumed and reset once per frame by MonitorGrab.
        /// </summary>
        float _pushAmount;
        /// <summary>
        /// Guards against double subscription and keeps MonitorAlignHover running; clearing it ends
        /// that coroutine after its current frame.
        /// </summary>
        bool _hasEvents;

        bool _isSceneryAssy;
        GameObject _focusedObject;

        AlignmentSnappingManager _alignmentSnappingManager;
        AlignableObject _currentAligningObject;
        GameObject _currentAligningObjectGO;
        ModelRulerManager _currentModelRulerManager;

        /// <summary>
        /// Maximum length of each side ray during a drag.
        /// </summary>
        float _alignmentRayLength = 0.5f;
        /// <summary>
        /// A free side whose hit is nearer than this can snap; an aligned side whose surface drifts
        /// farther than this is released.
        /// </summary>
        float _snappingDistance = 0.2f;

        // Snap Points
        const float smallPositionOffset = 0.001f;
        const float surfaceCheckTolerance = 0.005f;
        const float SnapPercent = 0.25f;
        const float MinSnapDistance = 0.2f;
        const float MaxSnapDistance = 2f;
        const float surfaceUnsnapDistance = 0.5f;
        /// <summary>
        /// Multiplies push speed while the touchpad is pressed, and drives rotation: the lerp
        /// advances 4 per second, so a 90-degree turn takes 0.25 s.
        /// </summary>
        const float rotateSpeed = 4f;

        //-- Methods --//
        public void SetActiveState(bool isActive)
        {
            _isActive = isActive;
            // Deactivating also ends any grab in progress so the object is not left attached.
            if (isActive == false && _isGripping)
            {
                StopGripping();
            }
        }

        public void EnabledAlignment()
        {
            // Repeated calls neither add the handlers twice nor start a second hover coroutine.
            if (_hasEvents == false)
            {
                _hasEvents = true;
                _gestureManager.PointerTriggerPressed += StartGripping;
                _gestureManager.PointerTriggerReleased += StopGripping;
                _gestureManager.GripFollowButtonDown += StartGrabbing;
                _gestureManager.GripFollowButtonUp += StopGripping;

                // Start align hover monitors
                StartCoroutine(MonitorAlignHover());
            }
        }

        public void DisableAlignment()
        {
            if (_hasEvents)
            {
                _hasEvents = false;
                _gestureManager.PointerTriggerPressed -= StartGripping;
                _gestureManager.PointerTriggerReleased -= StopGripping;
                _gestureManager.GripFollowButtonDown -= StartGrabbing;
                _gestureManager.GripFollowButtonUp -= StopGripping;

                // Rulers of the last grabbed object are hidden when alignment is switched off.
                if(_currentModelRulerManager != null)
                {
                    _currentModelRulerManager.DisableRulers();
                }
            }

            // Ending the grip lets MonitorGrab exit its loop and remove its own arrow pad
            // handlers.
            if (_isGripping)
            {
                StopGripping();
            }
        }

        void StartGripping()
        {
            if (_isActive)
            {
                ActivateGrab(false);
            }
        }

        void StartGrabbing()
        {
            if (_isActive)
            {
                ActivateGrab(true);
            }
        }

        void StopGripping()
        {
            // Only the flag changes here; the snap, indicator and tracking cleanup run in
            // MonitorGrab after its loop sees the flag cleared.
            if (_isGripping)
            {
                _isGripping = false;
            }
        }

        void ActivateGrab(bool isTraditionalGrab)
        {

            // A grab needs a hovered alignable object and is ignored while one is already held, so
            // only one grab coroutine runs at a time.
            if (_currentAligningObject != null && _isGripping == false)
            {
                _isGripping = true;
                if (_currentAligningObject != null)
                {
                    // Grip-follow presses pass true and run MonitorTraditionalGrab; trigger
                    // presses pass false and run MonitorGrab.
                    StartCoroutine(isTraditionalGrab ? MonitorTraditionalGrab() : MonitorGrab());
                }
            }
        }

        void TouchHandler(Vector2 padValue)
        {
            // Up counts only when y exceeds 0.1 and beats |x| by 0.1, so diagonal touches are
            // ignored; e.g. (0, 0.6) gives a push of 0.5, or 2 with the pad pressed. MonitorGrab
            // applies it along the gaze direction scaled by frame time.
            if (padValue.y > 0.1f && padValue.y > (0.1f + Mathf.Abs(padValue.x)))       // Up
            {
                _pushAmount = padValue.y - 0.1f;
                if (_gestureManager.IsTouchpadDown)
                {
                    _pushAmount *= rotateSpeed;
                }
            }
            else if (padValue.y < 0.1f && padValue.y < (-0.1f - Mathf.Abs(padValue.x)))  // Down
            {
                // Mirrors the up case with a negative amount, e.g. (0, -0.6) gives -0.5, pulling
                // the object back along the gaze.
                _pushAmount = padValue.y + 0.1f;
                if (_gestureManager.IsTouchpadDown)
                {
                    _pushAmount *= rotateSpeed;
                }
            }
        }

        void TouchDownHandler()
        {
            // Fires once per pad press; x must beat |y| by 0.1, and positive x requests -90
            // degrees while negative x requests 90.
            if(_currentAligningObject.Rotateable())
            {
                Vector2 padValue = _gestureManager.ArrowPadValue;
                if (padValue.x > 0.1f && padValue.x > (0.1f + Mathf.Abs(padValue.y)))       // Left
                {
                    _rotateAmount = -90;
                }
                else if (padValue.x < 0.1f && padValue.x < (-0.1f - Mathf.Abs(padValue.y)))  // Right
                {
                    _rotateAmount = 90;
                }
            }
        }

        /// <summary>
        /// Runs once per frame until _hasEvents is cleared, always at least once. While nothing is
        /// gripped, a change of gazed object drops the previous candidate and its snapping state,
        /// then looks up an AlignableObject in the new object's parents. During a grip the
        /// candidate is frozen so it cannot change mid-drag.
        /// </summary>
        System.Collections.IEnumerator MonitorAlignHover()
        {
            do
            {
                if (_isGripping == false)
                {
                    GameObject gazedObject = _gazeManager.FocusedObject;
                    if (gazedObject != _focusedObject)
                    {
                        if (_currentAligningObject != null)
                        {
                            _alignmentSnappingManager.DisableAlignment();
                            _currentAligningObject = null;
                            _currentAligningObjectGO = null;
                        }
                    }
                    if (gazedObject != null)
                    {
                        if (gazedObject != _focusedObject)
                        {
                            _currentAligningObject = gazedObject.GetComponentInParent<AlignableObject>();
                            if (_currentAligningObject != null)
                            {
                                // The object actually moved is the AlignableObject's transform
                                // parent, not the AlignableObject itself.
                                _currentAligningObjectGO = _currentAligningObject.transform.parent.gameObject;
                            }
                        }
                    }
                    else
                    {
                        // Looking away from everything clears the candidate, so a trigger press
                        // then starts no grab.
                        _currentAligningObject = null;
                        _currentAligningObjectGO = null;
                    }

                    if (gazedObject != _focusedObject)
                    {
                        _focusedObject = gazedObject;
                    }
                }

                yield return null;
            } while (_hasEvents);
        }

        System.Collections.IEnumerator MonitorTraditionalGrab()
        {
            yield return null;
        }

        System.Collections.IEnumerator MonitorGrab()
        {
            // The ComponentInstance is read from the moved parent object and used for the undo
            // record and network tracking.
            _grabbedInstance = _currentAligningObjectGO.GetComponent<ComponentInstance>();

            // Drag offsets are applied relative to this position every frame.
            Vector3 startPosition = _currentAligningObjectGO.transform.position;
            Quaternion startRotation = Quaternion.identity;
            Quaternion endRotation = Quaternion.identity;
            float timeValue = 0;
            bool isRotating = false;

            // Rulers of the previously grabbed object are hidden before the new object's ruler
            // manager takes over.
            if(_currentModelRulerManager != null)
            {
                _currentModelRulerManager.DisableRulers();
            }
            _currentModelRulerManager = _currentAligningObject.gameObject.GetComponent<ModelRulerManager>();

            // Arrow pad input is only listened to for the length of this grab; the handlers are
            // removed after the loop.
            _gestureManager.ArrowPadPressedDown += TouchDownHandler;
            _gestureManager.ArrowPadPressed += TouchHandler;

            // The tracking point starts at the gaze position, so trackStart is the grab point and
            // later follow-anchor motion moves the object by the same amount.
            _trackingPoint.position = _gazeManager.Position;
            Vector3 trackStart = _trackingPoint.position;

            if (BaseNetworkClientMain.Instance)
            {
                _grabbedInstance.SetTracking(true);
            }

            // Enable Alignment
            _alignmentSnappingManager.EnableAlignment(_currentAligningObject.gameObject);
            bool isAlignmentSnapLocated = false;
            AlignmentDirection bestAlignmentDirection = AlignmentDirection.None;

            // For sides already aligned, the check ray starts 2 × 0.01 behind the side and is 4 ×
            // 0.01 long, so a surface within 0.02 either side keeps the side aligned.
            float tolerance = 0.01f;
            bool[] sides = _currentAligningObject.GetAlignedSides();

            // Check side validity if it is already aligned
            if (_currentAligningObject.CurrentlyAligned())
            {
                // Sides recorded as aligned but no longer touching a surface are dropped before
                // dragging starts.
                for (int i = 0; i < sides.Length; i++)
                {
                    if (sides[i])
                    {
                        RayStruct ray = _currentAligningObject.GetRay(i);
                        RaycastHit hit;
                        if (!Physics.Raycast(ray.Position - ray.Direction * tolerance * 2f, ray.Direction, out hit, tolerance * 4f, (int)alignmentLayerMask))
                        {
                            _currentAligningObject.RemoveAlignedSide(i);
                            sides[i] = false;
                        }
                    }
                }
            }

            // The undo record stores the local pose from before any movement, so undoing returns
            // the object to where the grab began.
            MoveAction moveAction = new MoveAction(
                _grabbedInstance.InstanceId,
                _currentAligningObjectGO.transform.localPosition,
                _currentAligningObjectGO.transform.localRotation);
            UndoManager.Instance.Add(moveAction);

            if (ApplicationManager.Instance.UndoActionListener != null)
            {
                moveAction.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);
            }

            // Reports every ruler index with false and zero points, the same form
            // AlignmentDistanceRuler.NotifyPosition sends for an inactive ruler.
            if(_actionListener != null)
            {
                AlignmentDistanceRuler[] rulers = _currentModelRulerManager.GetAlignmentDistanceRulers();
                for (int i = 0; i < rulers.Length; i++)
                {
                    _actionListener.AutoDimension(_grabbedInstance.InstanceId, i, false, Vector3.zero, Vector3.zero);
                }
            }
            
            // Get the outer bounds of the model. (Used for the indicator)
            Vector3 bounds = _currentAligningObject.GetMeshNodeViewModel().RendererBounds.size;
            // The bounds size is scaled by the object's world x scale; its magnitude later sets
            // the indicator size.
            bounds *= _currentAligningObject.gameObject.transform.lossyScale.x;

            // Kept across frames; only meaningful while isAlignmentSnapLocated is true, and used
            // for the snap on release.
            RaycastHit bestRay = new RaycastHit();
            RayStruct[] rays = new RayStruct[6];
            // Reset to 1 each frame; with rays at most 0.5 long, any hit beats it.
            float distanceFromHit = 1f;
            while (_isGripping)
            {
                // Handle push/pull
                if(_pushAmount != 0)
                {
                    // The push is applied once along the gaze and cleared, so each pad event moves
                    // the tracking point for one frame only.
                    _trackingPoint.position += _gazeManager.GazeDirection * (_pushAmount * Time.deltaTime);
                    _pushAmount = 0;
                }
                // The position is rebuilt from the start position every frame, so last frame's
                // snap offsets are discarded and snapping is reapplied below.
                _currentAligningObjectGO.transform.position = startPosition + _trackingPoint.position - trackStart;

                // Handle rotation
                if(_rotateAmount != 0)
                {
                    // When _isSceneryAssy is set, rotation requests are discarded, though still
                    // cleared.
                    if(_isSceneryAssy == false)
                    {
                        // A new request is ignored while a turn is in progress.
                        if (isRotating == false)
                        {
                            startRotation = _currentAligningObjectGO.transform.rotation;
                            timeValue = 0;
                            isRotating = true;
                            // The target is a turn about the object's own up axis, applied on top
                            // of its world rotation at the start of the turn.
                            endRotation = Quaternion.AngleAxis(_rotateAmount, _currentAligningObjectGO.transform.up) * startRotation;
                        }
                    }
                    _rotateAmount = 0;
                }
                if (isRotating)
                {
                    // Quaternion.Lerp clamps timeValue at 1, so overshooting the last step still
                    // lands exactly on endRotation.
                    timeValue += Time.deltaTime * rotateSpeed;
                    _currentAligningObjectGO.transform.rotation = Quaternion.Lerp(startRotation, endRotation, timeValue);
                    if (timeValue >= 1f)
                    {
                        isRotating = false;
                    }
                }

                // Handle aligning
                if (IncrementalMove)
                {
                    Vector3 currentPos = _currentAligningObjectGO.transform.position;
                    currentPos.x = Mathf.RoundToInt(currentPos.x * 10) / 10f;
                    currentPos.y = Mathf.RoundToInt(currentPos.y * 10) / 10f;
                    currentPos.z = Mathf.RoundToInt(currentPos.z * 10) / 10f;
                    _currentAligningObjectGO.transform.position = currentPos;
                }

                

                // Sides and rays are fetched again because the object has moved this frame.
                sides = _currentAligningObject.GetAlignedSides();
                rays = _currentAligningObject.GetRays();
                distanceFromHit = 1f;

                isAlignmentSnapLocated = false;
                // Moveable Raycast loop if it is aligned.
                for (int i = 0; i < 6; i++)
                {
                    // An aligned side casts from 0.05 behind itself. A surface within
                    // _snappingDistance pulls the object so that side's ray origin lands on the
                    // hit point, and the rays are refetched because every origin moved. A farther
                    // hit or a miss releases the side.
                    if (sides[i])
                    {
                        RaycastHit hit;
                        if (Physics.Raycast(rays[i].Position - rays[i].Direction * (tolerance * 5), rays[i].Direction, out hit, _alignmentRayLength, (int)alignmentLayerMask))
                        {
                            if (Vector3.Distance(rays[i].Position, hit.point) < _snappingDistance)
                            {
                                _currentAligningObjectGO.transform.position += (hit.point - rays[i].Position);
                                rays = _currentAligningObject.GetRays();
                            }
                            else
                            {
                                _currentAligningObject.RemoveAlignedSide(i);
                                sides[i] = false;
                            }
                        }
                        else
                        {
                            _currentAligningObject.RemoveAlignedSide(i);
                            sides[i] = false;
                        }
                    }
                }

                // Adjustable Raycast loop.
                for (int i = 0; i < 6; i++)
                {
                    // If the ray is not currently aligned
                    if (!sides[i])
                    {
                        // Free sides compete, and the nearest hit across all of them becomes the
                        // snap candidate. Beyond snapping distance the ruler runs from the side to
                        // the hit; within it the ruler gets zero points; exactly at the distance,
                        // or on a miss, the ruler is hidden.
                        RaycastHit hit;
                        if (Physics.Raycast(rays[i].Position, rays[i].Direction, out hit, _alignmentRayLength, (int)alignmentLayerMask))
                        {
                            if (hit.distance < distanceFromHit)
                            {
                                distanceFromHit = hit.distance;
                                bestRay = hit;
                                bestAlignmentDirection = (AlignmentDirection)i;
                                isAlignmentSnapLocated = true;
                            }
                            if (hit.distance > _snappingDistance)
                            {
                                _currentModelRulerManager.UpdateRayPositions(i, rays[i].Position, hit.point, hit.transform.gameObject);
                            }
                            else if(hit.distance < _snappingDistance)
                            {
                                _currentModelRulerManager.UpdateRayPositions(i, Vector3.zero, Vector3.zero, hit.transform.gameObject);
                            }
                            else
                            {
                                _currentModelRulerManager.DisableRuler(i);
                            }
                        }
                        else
                        {
                            _currentModelRulerManager.DisableRuler(i);
                        }
                    }
                    else
                    {
                        // Sides still aligned are drawn as aligned instead of getting a ruler.
                        _currentModelRulerManager.RenderAlignmentSide(i, true);
                    }
                }
                // The indicator appears only when the nearest free-side hit is within snapping
                // distance; otherwise the flag is cleared so release does not snap.
                if (isAlignmentSnapLocated && distanceFromHit <= _snappingDistance)
                {
                    // The indicator is sized to the bounds diagonal, e.g. a size of (0.3, 0.4, 0)
                    // gives 0.5 for width and height.
                    float widthCap = bounds.magnitude;
                    alignmentIndicator.transform.localScale = new Vector3(widthCap, widthCap, 1f); // Width, Height, Depth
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

            // A turn still in progress at release is completed at once, so the object always ends
            // on a whole 90-degree step.
            if (isRotating)
            {
                _currentAligningObjectGO.transform.rotation = endRotation;
                isRotating = false;
            }

            Vector3 difference = Vector3.zero;
            // The object moves by the gap between the hit point and the chosen side's position so
            // the two coincide. The side is recorded as aligned, so the next grab holds it against
            // this surface.
            if (isAlignmentSnapLocated)
            {
                switch (bestAlignmentDirection)
                {
                    case AlignmentDirection.Right:
                        difference = bestRay.point - _currentAligningObject.GetPositionOfSide(0);
                        _currentAligningObject.AddAlignedSide(0);
                        break;
                    case AlignmentDirection.Left:
                        difference = bestRay.point - _currentAligningObject.GetPositionOfSide(1);
                        _currentAligningObject.AddAlignedSide(1);
                        break;
                    case AlignmentDirection.Top:
                        difference = bestRay.point - _currentAligningObject.GetPositionOfSide(2);
                        _currentAligningObject.AddAlignedSide(2);
                        break;
                    case AlignmentDirection.Bottom:
                        difference = bestRay.point - _currentAligningObject.GetPositionOfSide(3);
                        _currentAligningObject.AddAlignedSide(3);
                        break;
                    case AlignmentDirection.Front:
                        difference = bestRay.point - _currentAligningObject.GetPositionOfSide(4);
                        _currentAligningObject.AddAlignedSide(4);
                        break;
                    case AlignmentDirection.Back:
                        difference = bestRay.point - _currentAligningObject.GetPositionOfSide(5);
                        _currentAligningObject.AddAlignedSide(5);
                        break;
                }
                _currentAligningObjectGO.transform.position += difference;
                
                // Rulers are refreshed from the final, snapped position.
                _currentModelRulerManager.PollRays();
            }

            // Release cleanup: snapping state, arrow pad handlers, indicator and network tracking
            // are all reset.
            _alignmentSnappingManager.DisableAlignment();

            _gestureManager.ArrowPadPressedDown -= TouchDownHandler;
            _gestureManager.ArrowPadPressed -= TouchHandler;

            alignmentIndicator.SetActive(false);

            if (BaseNetworkClientMain.Instance)
            {
                _grabbedInstance.SetTracking(false);
            }

            yield return null;
        }


        /// <summary>
        /// Drops the grab handlers and turns network tracking on for _grabbedInstance, which an
        /// earlier grab must have set; EndEditingDimension reverses both.
        /// </summary>
        private void BeginEditingDimension()
        {
            _gestureManager.PointerTriggerPressed -= StartGripping;
            _gestureManager.PointerTriggerReleased -= StopGripping;
            _gestureManager.GripFollowButtonDown -= StartGrabbing;
            _gestureManager.GripFollowButtonUp -= StopGripping;

            if (BaseNetworkClientMain.Instance)
            {
                _grabbedInstance.SetTracking(true);
            }
        }

        private void EndEditingDimension()
        {
            // Clearing the focused object makes MonitorAlignHover treat the next gazed object as
            // new and pick up its AlignableObject again.
            _currentModelRulerManager = null;
            _focusedObject = null;

            if (BaseNetworkClientMain.Instance)
            {
                _grabbedInstance.SetTracking(false);
            }

            _gestureManager.PointerTriggerPressed += StartGripping;
            _gestureManager.PointerTriggerReleased += StopGripping;
            _gestureManager.GripFollowButtonDown += StartGrabbing;
            _gestureManager.GripFollowButtonUp += StopGripping;
        }

        /// <summary>
        /// The manager references used by EnabledAlignment and the grab coroutines are only set
        /// here, so alignment must not be enabled before Start has run.
        /// </summary>
        void Start()
        {
            _gazeManager = XR.General.BaseGazeManager.Instance;
            _gestureManager = XR.General.BaseGestureManager.Instance;
            _alignmentSnappingManager = AlignmentSnappingManager.Instance;

            _trackingPoint = new GameObject("AlignmentTrackingPoint").transform;
            // Passing false keeps the point at the anchor's local origin, so it moves with the
            // follow anchor.
            _trackingPoint.SetParent(_gestureManager.FollowAnchor, false);

            _actionListener = ApplicationManager.Instance.LayoutActionListener;

            alignmentIndicator.SetActive(false);
        }

        void OnDestroy()
        {
            if (_hasEvents)
            {
                _gestureManager.PointerTriggerPressed -= StartGripping;
                _gestureManager.PointerTriggerReleased -= StopGripping;
                _gestureManager.GripFollowButtonDown -= StartGrabbing;
                _gestureManager.GripFollowButtonUp -= StopGripping;
            }

            // The tracking point lives under the follow anchor, not under this object, so it has
            // to be destroyed explicitly.
            if (_trackingPoint != null)
            {
                //remove the tracking point from the follow anchor
                Destroy(_trackingPoint.gameObject);
            }
        }
    }

}
