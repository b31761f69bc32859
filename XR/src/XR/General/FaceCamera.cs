/*
 * Keeps the base face-camera behaviour aimed at the current view camera. Start takes the camera in
 * use and subscribes to view camera changes, and OnDestroy removes that subscription.
 */
using UnityEngine;

namespace XR.General
{
    public class FaceCamera : BaseFaceCamera
    {
        // Use this for initialization
        protected override void Start()
        {
            _camera = ApplicationManager.Instance.CurrentViewCamera.transform;
            ApplicationManager.Instance.OnViewingCameraChanged += SetTargetCamera;

        }

        private void SetTargetCamera(Camera newTarget)
        {
            // Each later camera switch replaces the target transform.
            _camera = newTarget.transform;
        }

        ///////////////////////////////////////////////////////////////////////////////////////////////////////////
        /// OnDestroy use to unsubscribe from Action(s).
        /// <remarks> 
        /// Called when the object is destroyed.
        /// </remarks>
        ///////////////////////////////////////////////////////////////////////////////////////////////////////////
        private void OnDestroy()
        {
            ApplicationManager.Instance.OnViewingCameraChanged -= SetTargetCamera;
        }
    }
}
