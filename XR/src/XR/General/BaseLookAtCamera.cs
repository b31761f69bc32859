/*
 * Turns an object toward the camera every frame and can first pull it a set distance from its
 * parent toward the camera. Start caches the parent, and Update moves the object before rotating
 * it, so the facing is computed from the new position.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace XR.General
{
    public class BaseLookAtCamera : MonoBehaviour
    {


        [FormerlySerializedAs("offsetDistance"), Tooltip("Offset relative to parent, towards the camera.")]
        [SerializeField] private float _offsetDistance = 0.2f;

        [SerializeField]
        private bool _flipChildren;

        Transform _parent;
        protected Transform _camera;

        protected virtual float OffsetDistance => _offsetDistance;

        protected virtual void Start()
        {
            _parent = transform.parent;
        }

        private void Update()
        {
            // Only the serialized field is tested here, so an OffsetDistance override in a
            // subclass takes effect only while this field is nonzero; MoveTowards never
            // overshoots, so a camera closer than the offset puts the object at the camera's
            // position.
            if (_offsetDistance != 0f)
            {
                // Offsets the parent object towards the camera by some amount
                transform.position = Vector3.MoveTowards(_parent.position, _camera.position, OffsetDistance);
            }
            if (_flipChildren)
            {
                Vector3 directionToCamera = (_camera.transform.position - transform.position);
                // Looking at the point mirrored through the object points the local forward axis
                // away from the camera instead of toward it.
                transform.LookAt(transform.position - directionToCamera, Vector3.up);
            }
            else
            {
                transform.LookAt(_camera);
            }
        }
    }
}
