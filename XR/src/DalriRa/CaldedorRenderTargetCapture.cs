/*
 * Renders a camera into a render texture at a fixed interval while capture is on. When
 * _computeTexture is set, it also reads the pixels back and hands them to the interaction
 * manager's visibility buffer. SetRenderCaptureState keeps at most one polling coroutine running.
 * Start parents the capture camera to the main camera through a ParentConstraint so the capture
 * follows the viewer.
 */
using System;
using System.Collections;
using UnityEngine;
using XR.Utility;

namespace DalriRa
{
    public class CaldedorRenderTargetCapture : MonoBehaviour
    {
        [SerializeField] private CaldedorInteractionManager _caldedorInteractionManager;
        [SerializeField] private Camera _renderTargetCamera;
        [SerializeField] private RenderTexture _renderTexture;
        [SerializeField] private UnityEngine.Animations.ParentConstraint _parentConstraint;
        [SerializeField] private bool _computeTexture;

        /// <summary>
        /// Seconds between captures; it is read on every tick, so changing it takes effect on the
        /// next wait.
        /// </summary>
        [SerializeField] private float _pollRate = 1f;
        private Coroutine _renderTextureCoroutine;
        /// <summary>
        /// Time at which the current polling run started. Every capture deadline is measured from
        /// it, not from the previous capture.
        /// </summary>
        private DateTime _nextRenderCaptureTime;

        private bool _renderCaptureState = false;

        public void SetRenderCaptureState(bool renderCaptureState)
        {
            // Repeating the current state returns early, so the running schedule is not restarted.
            if (_renderCaptureState == renderCaptureState)
                return;

            _renderCaptureState = renderCaptureState;
            if (_renderCaptureState)
            {
                if (_renderTextureCoroutine == null)
                {
                    _renderTextureCoroutine = StartCoroutine(MonitorRenderTargetCapture());
                }
            }
            else
            {
                if (_renderTextureCoroutine != null)
                {
                    StopCoroutine(_renderTextureCoroutine);
                }
                _renderTextureCoroutine = null;
            }
        }

        public void SetRenderCaptureCameraFOV(float fov)
        {
            _renderTargetCamera.fieldOfView = fov;
        }

        private IEnumerator MonitorRenderTargetCapture()
        {
            int elapsedPollTicks = 0;
            _nextRenderCaptureTime = DateTime.UtcNow;

            while (_renderCaptureState)
            {
                // Tick n waits until start + pollRate × (n + 1), so delays don't add up. With
                // pollRate 1, captures fall due at 1 s, 2 s and 3 s. A capture that runs late at
                // 2.5 s is still followed by one at 3 s. If several deadlines have already passed,
                // the next wait ends immediately.
                TimeSpan timeToAdd = TimeSpan.FromSeconds(_pollRate * (elapsedPollTicks + 1));
                yield return new WaitUntil(() => { return DateTime.UtcNow >= _nextRenderCaptureTime.Add(timeToAdd); });

                CaptureRenderTexture();
                if (_computeTexture)
                {
                    ComputeRenderTexture();
                }

                elapsedPollTicks++;
            }
        }

        private void CaptureRenderTexture()
        {
            // Camera.Render draws one frame into the camera's target texture on demand.
            _renderTargetCamera.Render();
        }

        private void ComputeRenderTexture()
        {
            // The temporary Texture2D is destroyed as soon as GetPixels32 has returned its array,
            // so a texture does not pile up on each poll.
            var pixelData = _renderTexture.ToTexture2D();
            Color32[] data = pixelData.GetPixels32();
            Destroy(pixelData);
            _caldedorInteractionManager.UpdateVisibilityBuffer(ref data);
        }

        #region unity event funcs

        private void Start()
        {
            Camera cameraMain = Camera.main;

            UnityEngine.Animations.ConstraintSource constraintSource = new UnityEngine.Animations.ConstraintSource();
            constraintSource.sourceTransform = cameraMain.transform;
            constraintSource.weight = 1f;
            _parentConstraint.AddSource(constraintSource);
        }

        private void OnDestroy()
        {
            if (_renderTargetCamera != null)
            {
                // The camera is detached from the texture before the texture is released, so the
                // camera isn't left targeting a released texture.
                _renderTargetCamera.targetTexture = null;
            }
            _renderTexture.Release();
        }

        #endregion
    }
}
