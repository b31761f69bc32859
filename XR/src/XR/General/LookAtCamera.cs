/*
 * Aims the base look-at behaviour at the current view camera and follows view camera changes from
 * Start until OnDestroy. While the gaze is over UI, the offset distance shrinks to 0.03.
 */
using UnityEngine;

namespace XR.General
{
    public class LookAtCamera : BaseLookAtCamera
    {
        protected override float OffsetDistance
        {
            get
            {
                // The check runs on every read, so the offset switches as soon as the gaze moves
                // onto or off UI.
                if (BaseGazeManager.Instance.IsOnUI)
                {
                    return 0.03f;
                }

                return base.OffsetDistance;
            }
        }
        private void SetTargetCamera(Camera newTarget)
        {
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

        protected override void Start()
        {
            // The current view camera is assigned after the base Start has run, and later switches
            // come through SetTargetCamera.
            base.Start();
            _camera = ApplicationManager.Instance.CurrentViewCamera.transform;
            ApplicationManager.Instance.OnViewingCameraChanged += SetTargetCamera;
        }
    }
}
