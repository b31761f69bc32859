/*
 * Shared MonoBehaviour base for a CAD model view, holding the scale, rotation and follow state
 * that subclasses drive from their own Update. It animates standard-view rotations in a coroutine
 * and steps a one-second smooth scale each frame. It also clamps zoom-gesture scaling to a minimum
 * that depends on the loaded file. Subclasses must call OnAwake and OnStart from their Unity
 * lifecycle methods to capture the camera, the gaze manager and the gesture manager. Each rotation
 * or scale step refreshes the section box so sectioning stays aligned with the model.
 */
using System.Collections;
using UnityEngine;
using XR.CADLoad;
using XR.General;
using XR.Utility;

namespace XR.CADModel
{
    public abstract class BaseCADModelViewModel : MonoBehaviour, ISelectionHandler
    {
        [SerializeField]
        private float zoomSensitivity = 4;
        [SerializeField]
        protected float rotationSensitivity = 180;
        [SerializeField]
        protected float followSensitivity = 1;
        [Tooltip("The speed of rotation for standard views.")]
        [SerializeField]
        private float rotationSpeed = 2;
        [SerializeField]
        protected GameObject modelFrame;
        [Tooltip("The Section Box Updater to ensure accuracy whilst performing Views logic")]
        [SerializeField]
        private SectionBoxUpdater _sectionBoxUpdater;

        protected GazeManagerDesktop _gazeManager;
        protected GestureManagerDesktop _gestureManager;

        // Behaviours
        protected Quaternion _endRotation;
        private Quaternion _startRotation;
        private Coroutine _rotateMethod;
        protected Transform _camera;

        protected Vector3 _scaleFrom;
        protected Vector3 _scaleTo;
        protected Vector3 _scale;
        protected Vector3 _moveVelocity;

        protected float _originalScale;
        protected float _scaleTime;
        protected float _autoScaleStart;
        private float _minScale;
        protected float _scaleFactor;
        protected float _followDistance;
        private float _scaleProgress;
        private float _startTime;
        private float _rotateValue;

        protected bool _isPositioning;
        protected bool _isScaling;
        private bool _isRotating;
        protected bool _isFollowing;

        /// <summary>
        /// Minimum zoom scale: in full-scale mode with a positive diameter it is 0.02 / diameter,
        /// so diameter 4 gives 0.005. Otherwise it is 0.02, the same value OnStart sets.
        /// </summary>
        public virtual void ShowModel()
        {
            _minScale = ApplicationManager.Instance.IsFullScale && ApplicationManager.Instance.CurrentBaseCADFile.Diameter > 0 
                ? 0.02f / ApplicationManager.Instance.CurrentBaseCADFile.Diameter 
                : 0.02f;
        }

        public virtual void ResetRotation()
        {
            transform.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Callers must set _endRotation first. Any running rotation is cancelled. Speed is scaled
        /// so that 180 degrees takes 1 / rotationSpeed seconds: with 90 degrees and a rotationSpeed
        /// of 2, the speed is 4, so the rotation finishes in 0.25 s. Returns false, and starts
        /// nothing, when the model is already at the target.
        /// </summary>
        public virtual bool SetView(ViewDirection view)
        {
            if (_isRotating == true)
            {
                StopCoroutine(_rotateMethod);
                _isRotating = false;
            }
            
            _startRotation = transform.rotation;

            var angle = Quaternion.Angle(_startRotation, _endRotation);

            if (angle > 0)
            {
                _rotateMethod = StartCoroutine(Rotate(rotationSpeed * 180 / angle)); // rotationSpeed in terms of 180 degrees per second
            }

            return angle > 0;
        }

        /// <summary>
        /// Ends positioning if it is active, otherwise ends following, and hides the model frame in
        /// either case.
        /// </summary>
        public virtual void OnSelect(IGazeRay a = null)
        {
            if (_isPositioning == true)
            {
                _isPositioning = false;
                modelFrame.SetActive(false);
            }
            else
            {
                if (_isFollowing == true)
                {
                    _isFollowing = false;
                    modelFrame.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Progress is the number of seconds since _scaleTime, so a transition lasts one second. At
        /// 1 it clamps and clears _isScaling, which ends the per-frame calls.
        /// </summary>
        protected virtual void SmoothScale()
        {
            _scaleProgress = Time.time - _scaleTime;

            if (_scaleProgress >= 1.0f)
            {
                _scaleProgress = 1.0f;
                _isScaling = false;
            }

            transform.localScale = Vector3.Slerp(_scaleFrom, _scaleTo, _scaleProgress);
            _sectionBoxUpdater.UpdateSectioning();
        }

        protected virtual void UpdateScale()
        {
        }

        protected virtual void HandleZoomGesture()
        {
            // Multiplies the current uniform x scale by 1 + value·dt·zoomSensitivity. For example,
            // a value of 0.5 with dt 0.02 and sensitivity 4 gives ×1.04. The result is then
            // clamped to the range from _minScale to 1000.
            _scaleFactor = (1 + (_gestureManager.GestureValue * Time.deltaTime * zoomSensitivity)) * transform.localScale.x;

            if (_scaleFactor < _minScale)
            {
                _scaleFactor = _minScale;
            }

            if (_scaleFactor > 1000)
            {
                _scaleFactor = 1000;
            }

            transform.localScale = new Vector3(_scaleFactor, _scaleFactor, _scaleFactor);
        }

        /// <summary>
        /// Records the current distance from the gaze origin so that following keeps it. Zeroing
        /// the velocity restarts SmoothDamp without momentum.
        /// </summary>
        protected virtual void StartFollowing()
        {
            _isFollowing = true;
            _moveVelocity = Vector3.zero;
            _followDistance = Vector3.Magnitude(_gazeManager.Origin - transform.position);
        }

        /// <summary>
        /// Moves the model by half the scale change since the last call, back along its forward
        /// axis and up along its up axis. For example, a scale going from 1 to 1.4 moves it 0.2
        /// back and 0.2 up. The current scale then becomes the baseline for the next call.
        /// </summary>
        protected void UpdateDistanceToScale()
        {
            float transition = (transform.localScale.x - _autoScaleStart) / 2f;
            _autoScaleStart = transform.localScale.x;
            transform.position -= transform.forward * transition;
            transform.position += transform.up * transition;
        }

        /// Set the rotation to a certain angle from a starting angle.
        protected virtual IEnumerator Rotate(float speed)
        {
            // _rotateValue is elapsed time times speed, and Slerp clamps it at 1, so the final
            // step lands on _endRotation. The finally block clears the flag and refreshes
            // sectioning once the loop ends.
            _isRotating = true;

            try
            {
                _startTime = Time.time;
                do
                {
                    yield return null;
                    _rotateValue = (Time.time - _startTime) * speed;
                    transform.rotation = Quaternion.Slerp(_startRotation, _endRotation, _rotateValue);
                    _sectionBoxUpdater.UpdateSectioning();
                }
                while (_rotateValue < 1f);
            }
            finally
            {
                _isRotating = false;
                _sectionBoxUpdater.UpdateSectioning();
            }
        }

        /// <summary>
        /// Caches the main camera, the starting uniform scale used by TransitionToScale, and the
        /// gaze manager.
        /// </summary>
        protected void OnAwake()
        {
            _camera = Camera.main.transform;
            _originalScale = transform.localScale.x;
            _gazeManager = BaseGazeManager.Instance;
        }

        protected void OnStart()
        {
            _gestureManager = BaseGestureManager.Instance;
            _minScale = 0.02f;
        }
    }
}
