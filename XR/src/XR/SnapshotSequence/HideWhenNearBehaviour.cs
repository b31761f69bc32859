/*
 * Hides a set of objects, stops the eye beams and disables this object's collider when the main
 * camera comes within offset of centrePoint, and undoes all three once the camera moves back out.
 * The offset is multiplied by this object's lossy x scale, so offset 0.4 at scale 0.5 gives a 0.2
 * threshold. _isHidden makes each change happen once per crossing rather than every frame.
 */
using UnityEngine;

namespace XR.SnapshotSequence 
{
    [RequireComponent(typeof(Collider))]
    public class HideWhenNearBehaviour : MonoBehaviour
    {
        [SerializeField]
        private GameObject[] objectsToHide = null;
        
        [SerializeField]
        private float offset = 0.4f;

        [SerializeField]
        private AvatarEyeBeamBehaviour eyeBeams = null;

        [SerializeField]
        private Transform centrePoint = null;

        private Transform _camera = null;
        private Collider _collider = null;
        private bool _isHidden = false;

        private void Start()
        {
            _camera = Camera.main.transform;
            _collider = GetComponent<Collider>();
        }

        void Update()
        {
            var distance = Vector3.Distance(centrePoint.position, _camera.position);
            if (_isHidden) {
                // Exactly at the threshold counts as near, so an object hidden there stays hidden.
                if (distance > offset * transform.lossyScale.x) {
                    // unhide
                    foreach (var gameObject in objectsToHide) {
                        gameObject.SetActive(true);
                    }
                    eyeBeams.StartBeams();
                    _collider.enabled = true;
                    _isHidden = false;
                }
            }
            else {
                if (distance <= offset * transform.lossyScale.x) {
                    // hide
                    foreach (var gameObject in objectsToHide) {
                        gameObject.SetActive(false);
                    }
                    eyeBeams.StopBeams();
                    _collider.enabled = false;
                    _isHidden = true;
                }
            }
        }
    }
}
