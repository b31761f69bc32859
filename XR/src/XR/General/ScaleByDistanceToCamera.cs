using UnityEngine;

namespace XR.General
{
    /// <summary>
    /// Modifies the scale of a GameObject based on its proximity to the main camera in the scene.
    /// As the GameObject moves closer or farther from the camera, its scale is adjusted linearly
    /// between defined near and far distance thresholds. This creates a dynamic scaling effect
    /// that can enhance user interaction and visual feedback, such as zooming in or out.
    /// </summary>
    public class ScaleByDistanceToCamera : MonoBehaviour
    {
        [SerializeField] private float _scaleWhenNear = 0.1f;
        [SerializeField] private float _scaleWhenFar = 1f;
        [SerializeField] private float _nearDistance = 1f;
        [SerializeField] private float _farDistance = 10f;
        [SerializeField] private bool _ignoreParentScale = true;

        private Transform _cameraTransform;
        private float _scalingDistance;
        private Vector3 _scale;

        private void Start()
        {
            _cameraTransform = Camera.main.transform;
            // Cached once, so inspector edits to the distances at runtime leave the lerp range
            // stale. Equal near and far distances divide by zero, but the branches above catch
            // that case.
            _scalingDistance = _farDistance - _nearDistance;
        }

        private void Update()
        {
            float scale;
            float distanceToCamera = Vector3.Distance(_cameraTransform.position, this.transform.position);
            if (distanceToCamera <= _nearDistance)
            {
                scale = _scaleWhenNear;
            }
            else if (distanceToCamera >= _farDistance)
            {
                scale = _scaleWhenFar;
            }
            else
            {
                // Linear between thresholds. With defaults, 5.5 m gives t 0.5 and a scale of 0.55.
                scale = Mathf.Lerp(_scaleWhenNear, _scaleWhenFar,
                    (distanceToCamera - _nearDistance) / _scalingDistance);
            }

            if (_ignoreParentScale)
            {
                // Divides by the parent's world x scale, so the world size stays as computed. This
                // assumes uniform scale and needs a parent.
                scale /= this.transform.parent.lossyScale.x;
            }
            _scale.Set(scale, scale, scale);
            this.transform.localScale = _scale;
        }
    }
}
