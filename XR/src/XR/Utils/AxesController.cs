/*
 * Drives a desktop transform gizmo from the gaze pointer. ShowOnTransform places the gizmo on a
 * target and records the target's rotation relative to it. Manipulate then starts a per-frame
 * coroutine that moves or turns the gizmo and copies the result onto the target. Both drag
 * coroutines share the target, the local flag and the rotation offset, so ShowOnTransform must run
 * before Manipulate. Each drag runs until the AxesBehaviour on the same object reports that no
 * axis is grabbed.
 */
using System.Collections;
using UnityEngine;
using XR.General;

namespace XR.Utils
{
    [RequireComponent(typeof(AxesBehaviour))]
    public class AxesController : MonoBehaviour
    {
        [SerializeField]
        private Transform _axesTransform;
        [SerializeField]
        private GameObject _testObject;

        private AxesBehaviour _axesBehaviour;

        private GazeManagerDesktop _gazeManager;
        private GestureManagerDesktop _gestureManager;

        private Transform _targetTransform;

        // _rotationOffset is the relative rotation difference between the global axis orienation and the target transform orientation
        // -> only applies when the axis is not local to the object
        private Quaternion _rotationOffset = Quaternion.identity;
        /// <summary>
        /// When true, drag axes come from the target's own directions; otherwise they come from the
        /// gizmo's.
        /// </summary>
        private bool _isLocal;

        public void ShowOnTransform(Transform transform, bool local = false)
        {
            _isLocal = local;

            _targetTransform = transform;
            _axesTransform.position = _targetTransform.position;

            // Looking along the target's forward with its up makes the gizmo match the target's
            // orientation; in world mode the gizmo is reset to no rotation.
            if (local)
                _axesTransform.LookAt(_targetTransform.position + _targetTransform.forward, _targetTransform.up);
            else
            {
                _axesTransform.eulerAngles = Vector3.zero;
            }
            // Taken after placing the gizmo, so the offset is inverse gizmo rotation times
            // target rotation. It is recomputed in both modes.
            _rotationOffset = Quaternion.Inverse(_axesTransform.rotation) * _targetTransform.rotation;
        }

        public void Manipulate(AxisType axis)
        {
            // Any axis other than the three translate values goes to the rotate coroutine.
            if (axis == AxisType.TranslateX || axis == AxisType.TranslateY || axis == AxisType.TranslateZ)
                StartCoroutine(MonitorTranslateAxisGrab(axis));
            else
                StartCoroutine(MonitorRotateAxisGrab(axis));
        }

        private IEnumerator MonitorTranslateAxisGrab(AxisType axis)
        {
            // Scroll wheel movement is muted for the drag and unmuted when the grab ends.
            _gestureManager.MuteScrollWheelMovement = true;

            // The grab distance is fixed at the moment of the grab, so the grab point is always
            // this far along the current gaze ray.
            float pointerDistance = _gazeManager.Distance;
            Vector3 initialGrabPoint = _gazeManager.Origin + _gazeManager.GazeDirection * pointerDistance;
            Vector3 currentGrabPoint = initialGrabPoint;

            Vector3 initialPointerPosition = _gazeManager.Origin + _gazeManager.GazeDirection * pointerDistance;
            Vector3 currentManipulationAxis = Vector3.right;

            // The axis is picked once per drag and is not updated while the drag runs.
            switch (axis)
            {
                case AxisType.TranslateX:
                    currentManipulationAxis = _isLocal ? _targetTransform.right : _axesTransform.right;
                    break;
                case AxisType.TranslateY:
                    currentManipulationAxis = _isLocal ? _targetTransform.up : _axesTransform.up;
                    break;
                case AxisType.TranslateZ:
                    currentManipulationAxis = _isLocal ? _targetTransform.forward : _axesTransform.forward;
                    break;
            }

            do
            {
                Vector3 newPointerPosition = _gazeManager.Origin + _gazeManager.GazeDirection * pointerDistance;
                Vector3 prevGrabPoint = currentGrabPoint;
                // Because the initial grab point and the initial pointer position are computed
                // alike, the grab point tracks the pointer at the fixed distance.
                currentGrabPoint = initialGrabPoint + newPointerPosition - initialPointerPosition;
                Vector3 prevVec = prevGrabPoint - _axesTransform.position;
                Vector3 newVec = currentGrabPoint - _axesTransform.position;
                // Only the part of the frame's pointer movement along the unit axis is applied;
                // for example, a 0.1 step at 60 degrees to the axis moves the gizmo 0.05.
                float dot = Vector3.Dot(currentManipulationAxis, newVec - prevVec);
                _axesTransform.position += currentManipulationAxis * dot;
                _targetTransform.position = _axesTransform.position;

                yield return null;
            } while (_axesBehaviour.AxisGrabbed);

            _gestureManager.MuteScrollWheelMovement = false;
        }

        private IEnumerator MonitorRotateAxisGrab(AxisType axis)
        {
            _gestureManager.MuteScrollWheelMovement = true;

            float pointerDistance = _gazeManager.Distance;
            Vector3 initialGrabPoint = _gazeManager.Origin + _gazeManager.GazeDirection * pointerDistance;
            Vector3 currentGrabPoint = initialGrabPoint;

            Vector3 initialPointerPosition = _gazeManager.Origin + _gazeManager.GazeDirection * pointerDistance;
            Vector3 currentManipulationAxis = Vector3.right;

            switch (axis)
            {
                case AxisType.RotateX:
                    currentManipulationAxis = _isLocal ? _targetTransform.right : _axesTransform.right;
                    break;
                case AxisType.RotateY:
                    currentManipulationAxis = _isLocal ? _targetTransform.up : _axesTransform.up;
                    break;
                case AxisType.RotateZ:
                    currentManipulationAxis = _isLocal ? _targetTransform.forward : _axesTransform.forward;
                    break;
            }

            do
            {
                Vector3 newPointerPosition = _gazeManager.Origin + _gazeManager.GazeDirection * pointerDistance;
                Vector3 prevGrabPoint = currentGrabPoint;
                currentGrabPoint = initialGrabPoint + newPointerPosition - initialPointerPosition;

                // Both grab points are flattened onto the plane across the axis and normalised, so
                // only their angle about the axis matters.
                Vector3 prevVec = Vector3.ProjectOnPlane((prevGrabPoint - _axesTransform.position), currentManipulationAxis).normalized;
                Vector3 newVec = Vector3.ProjectOnPlane((currentGrabPoint - _axesTransform.position), currentManipulationAxis).normalized;

                // The turn between the two vectors is split into degrees and an axis, which lies
                // along or against the manipulation axis. It is applied about the gizmo's own
                // position, so the gizmo does not move.
                Quaternion dRot = Quaternion.FromToRotation(prevVec, newVec);
                dRot.ToAngleAxis(out float angle, out Vector3 axisl);

                _axesTransform.RotateAround(_axesTransform.position, axisl, angle);

                // Reapplying the stored offset keeps the target's rotation relative to the gizmo
                // as it was at ShowOnTransform; in local mode the offset is near identity.
                _targetTransform.rotation = _axesTransform.rotation * _rotationOffset;

                yield return null;
            } while (_axesBehaviour.AxisGrabbed);

            _gestureManager.MuteScrollWheelMovement = false;
        }

        private void Awake()
        {
            // Both managers are fetched once from their singletons, and AxesBehaviour is
            // guaranteed by RequireComponent.
            _gazeManager = XR.General.BaseGazeManager.Instance;
            _gestureManager = XR.General.BaseGestureManager.Instance;

            _axesBehaviour = GetComponent<AxesBehaviour>();
        }

        //Testing only
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Space))
            {
                ShowOnTransform(_testObject.transform, true);
            }
            if (Input.GetKeyDown(KeyCode.B))
            {
                ShowOnTransform(_testObject.transform);
            }
        }
    }
}
