/*
 * Lets the user drag an annotation with the gaze or mouse pointer. Entering the annotation with
 * the gaze subscribes to trigger presses. A press records the pointer distance and a grab point
 * along the gaze ray, then subscribes to the release. After a short hold threshold, each DoUpdate
 * moves the text canvas by how far the grab point moved since the last frame. The mouse lock state
 * comes from PlayerManager and decides both the pointer distance and whether popups are allowed.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace XR.General
{
    public class DraggableAnnotationHandler : BaseDraggableAnnotationHandler, IGazeEnterExitHandler
    {
        private float _pointerDistance;
        private Vector3 _initialPointerPosition;
        private Vector3 _initialGrabPoint;
        private Vector3 _currentGrabPoint;
        private GazeManagerDesktop _gazeManager;
        private GestureManagerDesktop _gestureManager;
        private bool _mouseLockedState = true;

        [SerializeField]
        private float _dragTimeThreshold = 0.1f;
        private float _remainingDragThresholdTime;

        public System.Action<PointerEventData> PointerExitedPanel;

        public void MouseLockedState(bool state)
        {
            _mouseLockedState = state;
        }

        /// <summary>
        /// The text canvas is shifted here first, and the base MoveOffset then runs with the same
        /// offset.
        /// </summary>
        public override void MoveOffset(Vector3 movementValue, bool userMovement = true)
        {
            // move the textCanvas object with the offset for desktop
            _textCanvas.gameObject.transform.position += movementValue;

            base.MoveOffset(movementValue, userMovement);
        }


        public void OnGazeEnter(IGazeRay gazeRay)
        {
            // Trigger presses are only listened for while the annotation is gazed at, and only
            // when EnterHandler allows it.
            if (EnterHandler())
            {
                _gestureManager.PointerTriggerPressed += ProcessDraggableAnnotationStart;
            }
        }

        public void OnGazeExit(IGazeRay gazeRay)
        {
            // When CanExit refuses, the press subscription stays in place and no exit event is
            // raised.
            if (CanExit())
            {
                ExitHandler();
                _gestureManager.PointerTriggerPressed -= ProcessDraggableAnnotationStart;
                // Listeners receive null because no pointer event data exists for a gaze exit.
                PointerExitedPanel?.Invoke(null);
            }
        }

        public string GetName() => null;

        protected override void ProcessDraggableAnnotationStart()
        {
            // Presses while the gaze is over UI, or while a blocker has flagged this handler,
            // return early, so no release handler is subscribed.
            if (_gazeManager.IsOnUI || _isBlocked)
            {
                return;
            }

            if (_mouseLockedState)
            {
                _pointerDistance = _gazeManager.Distance;
                //Distance of mouse projection on the hologram. Required for MoveOffset.
            }
            else
            {
                //distance from the annotation itself
                _pointerDistance = (transform.position - _gazeManager.Origin).magnitude;
            }

            // The hold countdown restarts on every press, and DoUpdate moves nothing until it has
            // run down.
            _remainingDragThresholdTime = _dragTimeThreshold;
            // The initial grab point and the initial pointer position are the same point on the
            // gaze ray, at _pointerDistance from its origin.
            _initialGrabPoint = _gazeManager.Origin + (_gazeManager.GazeDirection * _pointerDistance);
            _currentGrabPoint = _initialGrabPoint; 
            _initialPointerPosition = _gazeManager.Origin + (_gazeManager.GazeDirection * _pointerDistance);

            // This pairs with the removal in ProcessDraggableAnnotationEnd.
            _gestureManager.PointerTriggerReleased += ProcessDraggableAnnotationEnd;

            base.ProcessDraggableAnnotationStart();
        }

        private void ProcessDraggableAnnotationEnd()
        {
            // The release handler is removed only when the base reports that the drag ended;
            // otherwise the next release tries again.
            if (base.ProcessDraggableAnnotationEnd())
            {
                _gestureManager.PointerTriggerReleased -= ProcessDraggableAnnotationEnd;
            }
        }


        protected override bool CanSetPopupVisibility()
        {
            // Popup visibility changes only while the mouse is unlocked, and then only if the base
            // also allows them.
            return !_mouseLockedState && base.CanSetPopupVisibility();
        }

        protected override bool CanActivatePopup()
        {
            return !_mouseLockedState;
        }
        protected override void DoUpdate()
        {
            if (_remainingDragThresholdTime > 0f)
            {
                _remainingDragThresholdTime -= Time.deltaTime;
            }
            else
            {
                _currentPointerPosition = _gazeManager.Origin + (_gazeManager.GazeDirection * _pointerDistance);
                Vector3 previousGrabPoint = _currentGrabPoint;
                // The grab point follows the pointer's displacement since the press; if the
                // pointer moved 0.2 along X, the grab point is the initial grab point plus 0.2 on
                // X.
                _currentGrabPoint = _initialGrabPoint + _currentPointerPosition - _initialPointerPosition;

                Vector3 previousCenterGrabOffset = previousGrabPoint - _textCanvas.position;
                // The canvas position cancels out, leaving the current grab point minus the
                // previous one; a grab point that moved from (1,0,0) to (1.1,0,0) gives an offset
                // of (0.1,0,0).
                Vector3 currentCenterGrabOffset = _currentGrabPoint - _textCanvas.position - previousCenterGrabOffset;

                MoveOffset(currentCenterGrabOffset, true);
            }
        }

        protected override void DoLateUpdate()
        {
            // This was changed from Update() to LateUpdate() to fix issues where
            // the update call was moving the annotations after the LateUpdate
            // in the SelectionLinesManager which was causing the lines to catch up
            // to the annotations leading to the annotations dragging instead of the lines
            RepositionTextCanvas();
        }

        void Start()
        {
            _gazeManager = BaseGazeManager.Instance;
            _gestureManager = BaseGestureManager.Instance;

            // The current camera is applied once here, and the subscription then follows later
            // camera changes.
            OnCurrentViewingCameraChanged(ApplicationManager.Instance.CurrentViewCamera);
            ApplicationManager.Instance.OnViewingCameraChanged += OnCurrentViewingCameraChanged;

            UpdateLabelRotation();
            // Seeds the lock state before subscribing, so the handler is correct before the first
            // change event.
            _mouseLockedState = PlayerManager.Instance.MouseLocked;
            PlayerManager.Instance.MouseLockStateChanged += MouseLockedState;
        }

        void OnDestroy()
        {
            if (_annotationLineStartTransform != null && _annotationLineStartTransform.gameObject != null)
            {
                Destroy(_annotationLineStartTransform.gameObject);
            }

            if (PlayerManager.Instance != null)
            {
                PlayerManager.Instance.MouseLockStateChanged -= MouseLockedState;
            }

            if (ApplicationManager.Instance != null)
            {
                ApplicationManager.Instance.OnViewingCameraChanged -= OnCurrentViewingCameraChanged;
            }

            // Removing a delegate that was never added is a no-op in C#, so both removals are
            // harmless here.
            if (_gestureManager != null)
            {
                _gestureManager.PointerTriggerPressed -= ProcessDraggableAnnotationStart;
                _gestureManager.PointerTriggerReleased -= ProcessDraggableAnnotationEnd;
            }
        }
    }
}
