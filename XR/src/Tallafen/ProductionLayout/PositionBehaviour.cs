/*
 * Lets the pointer trigger drive a positioning session for the first scenery object.
 * StartPositioning hooks BeginPositioning and EndPositioning to the gesture manager's trigger
 * press and release events. A press finds the scenery and, if there is one, sets _isPositioning
 * and starts MonitorPositioning, which shows the scenery's bounding box and moves it to its
 * bottom-left world corner. The coroutine waits until a release or StopPositioning clears
 * _isPositioning, then hides the box. Start must run before StartPositioning, because Start fills
 * _gestureManager.
 */
using System.Collections;
using UnityEngine;
using XR.General;

namespace Tallafen.ProductionLayout
{
    /// <summary>
    /// Position the layout.
    /// </summary>
    public class PositionBehaviour : MonoBehaviour
    {
        #region Variables

        [SerializeField] private Material boxMaterial;

        private Transform _camera;

        #endregion

        #region Managers

        private GestureManagerDesktop _gestureManager;

        #endregion

        #region State Information

        /// <summary>
        /// Records whether the handlers are subscribed, so repeated StartPositioning calls
        /// subscribe only once, and StopPositioning and OnDestroy only remove handlers that were
        /// added.
        /// </summary>
        private bool _hasEvents;
        /// <summary>
        /// Shared with MonitorPositioning, whose loop runs while this is true; EndPositioning
        /// clears it to end the session.
        /// </summary>
        private bool _isPositioning;

        #endregion

        private GameObject _sceneryObject;

        /// <summary>
        /// Start positioning.
        /// </summary>
        public void StartPositioning()
        {
            if (!_hasEvents)
            {
                _hasEvents = true;

                _gestureManager.PointerTriggerPressed += BeginPositioning;
                _gestureManager.PointerTriggerReleased += EndPositioning;
            }
        }

        /// <summary>
        /// Stop positioning.
        /// </summary>
        public void StopPositioning()
        {
            if (_hasEvents)
            {
                _hasEvents = false;

                _gestureManager.PointerTriggerPressed -= BeginPositioning;
                _gestureManager.PointerTriggerReleased -= EndPositioning;
            }

            // Runs even when no handlers were subscribed, so any running MonitorPositioning loop
            // ends on its next frame and hides its box.
            EndPositioning();
        }

        /// <summary>
        /// Begin positioning.
        /// </summary>
        private void BeginPositioning()
        {
            // Get the scenery object.
            _sceneryObject = BaseComponentManager.Instance.FirstScenery;

            if (_sceneryObject != null)
            {
                _isPositioning = true;
                StartCoroutine(MonitorPositioning());
            }
        }

        /// <summary>
        /// End positioning.
        /// </summary>
        private void EndPositioning()
        {
            _isPositioning = false;
        }

        /// <summary>
        /// Monitor positioning.
        /// </summary>
        private IEnumerator MonitorPositioning()
        {
            _ = BaseComponentManager.Instance.WorldScale;

            ComponentInstance instance = _sceneryObject.GetComponent<ComponentInstance>();
            instance.ShowBoundingBox(boxMaterial);

            Vector3 position = instance.WorldBottomLeftCorner();

            Vector3 forward = _camera.position + new Vector3(_camera.forward.x, 0f, _camera.forward.z).normalized;
            forward.y = 0f;
            _sceneryObject.transform.position = position;

            // The do-while yields one frame before its first check, so the box is shown for at
            // least one frame even if the trigger is released at once.
            do
            {
                yield return null;
            }
            while (_isPositioning);

            instance.HideBoundingBox();
        }

        /// <summary>
        /// Called when the script is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            if (_hasEvents)
            {
                _gestureManager.PointerTriggerPressed -= BeginPositioning;
                _gestureManager.PointerTriggerReleased -= EndPositioning;
            }
        }

        /// <summary>
        /// Start this instance.
        /// </summary>
        private void Start()
        {
            // Retrieve a reference to the manager.
            _gestureManager = BaseGestureManager.Instance;

            // Retrieve a reference to the camera.
            Camera reference = Camera.main;
            _camera = reference.transform;
        }
    }
}
