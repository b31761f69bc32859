/*
 * Concrete CAD model view that turns gesture-manager state into model transforms each frame. These
 * include zoom, move, axis translation and rotation, surface positioning and gaze or mouse
 * following, plus a one-second animated scale reset. Update processes at most one gesture per
 * frame in a fixed priority order, and a running scale transition blocks all gestures. It
 * subscribes to the drop-to-floor button only while an unowned follow gesture is active, and it
 * reports x-scale changes through OnScaleChanged. Standard views pick a target rotation and let
 * the base class animate toward it.
 */
using System.Collections;
using Solrelia.Minimap;
using Solrelia.ModelManipulation;
using UnityEngine;
using XR.CADLoad;
using XR.General;
using XR.Utility;

namespace XR.CADModel
{
    public class CADModelViewModel : BaseCADModelViewModel
    {
        private ApplicationManager _appManager;
        private PositionModelBehaviour _positionModel;
        /// <summary>
        /// Scale that ResetScale returns to after having scaled the model to one.
        /// </summary>
        private Vector3 _previousScale = Vector3.one;
        private float _previousScaleX = 1;

        /// <summary>
        /// Invoked from Update with the new x scale whenever that scale changes.
        /// </summary>
        public System.Action<float> OnScaleChanged;

        private System.Action _showSelectMenuAction;
        /// <summary>
        /// True while StartDropToFloor is subscribed, so it is added once and removed once.
        /// </summary>
        private bool _isGripDropping;

        private Vector3 _lastMovePosition;
        private Vector3 _rotate;
        private float _modelDistance;
        private float _adjustBaseScale;
        private RaycastHit _hitInfo;
        private int _positionMask;
        private Vector3 _position;
        private float _angle;
        private float _rotateVelocity;
        private Vector3 _scaleVelocity;

        /// <summary>
        /// After the base sets the minimum scale, Reset clears scale and rotation. With a fixed
        /// origin, the model is pinned to local zero and the positioning behaviour is disabled.
        /// </summary>
        public override void ShowModel()
        {
            base.ShowModel();
            Reset();

            if (ApplicationManager.Instance.IsFixedOrigin)
            {
                transform.localPosition = Vector3.zero;
                _positionModel.enabled = false;
            }
            else
            {
                _positionModel.enabled = true;
            }
        }

        public override bool SetView(ViewDirection view)
        {
            // Maps each view to its target rotation. A value not listed keeps the previous
            // _endRotation.
            switch (view)
            {
                case ViewDirection.Front:
                    _endRotation = Quaternion.identity;
                    break;
                case ViewDirection.Right:
                    _endRotation = Quaternion.Euler(0, 90, 0);
                    break;
                case ViewDirection.Back:
                    _endRotation = Quaternion.Euler(0, 180, 0);
                    break;
                case ViewDirection.Left:
                    _endRotation = Quaternion.Euler(0, 270, 0);
                    break;
                case ViewDirection.Top:
                    _endRotation = Quaternion.Euler(270, 0, 0);
                    break;
                case ViewDirection.Bottom:
                    _endRotation = Quaternion.Euler(90, 0, 0);
                    break;
            }

            return base.SetView(view);
        }

        public void SetModel()
        {
            _scaleFactor = 1;
            transform.localScale = Vector3.one;
        }

        public void SetActions(System.Action showSelectMenuAction)
        {
            _showSelectMenuAction = showSelectMenuAction;
        }

        public void HideMenu()
        {
            _appManager.SetInteractionMenuActive(false);
        }

        public void ShowMenu(bool hasCarousel)
        {
            _appManager.SetInteractionMenuActive(true);

            Debug.LogError("SetVisualisationState was called here, not sure why, now commented out");
        }

        public void SwitchToModelView()
        {
            InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuMode.SelectModel);
        }

        public void Clear()
        {
            ApplicationManager.Instance.SetInteractionMenuActive(false);
        }

        /// <summary>
        /// SetActions must have been called first, because Invoke on a null delegate throws.
        /// </summary>
        public void ShowSelectMenu()
        {
            _appManager.SetInteractionMenuActive(false);

            _showSelectMenuAction.Invoke();
        }

        /// <summary>
        /// Toggles the scale. When the model is not at one, it remembers the current scale and
        /// animates to one. When it is at one, it animates back to the remembered scale, for
        /// example 0.3 → 1 → 0.3. The call is ignored while a transition runs.
        /// </summary>
        public void ResetScale()
        {
            if (_isScaling == false)
            {
                if (transform.localScale != Vector3.one)
                {
                    _previousScale = transform.localScale;

                    // Scaling to 1 so we have consistent start/end points
                    _scaleTo = Vector3.one;
                }
                else
                    _scaleTo = _previousScale;

                _scaleFrom = transform.localScale;
                _scaleTime = Time.time;
                _autoScaleStart = _scaleFrom.x;
                _isScaling = true;

                // Walk down the single-child chain to the first mesh node and restore its original scale
                Transform node = transform;
                // The walk stops at a node with zero or several children. Only the first
                // MeshNodeViewModel found is refit.
                while (node.childCount == 1)
                {
                    node = node.GetChild(0);
                    MeshNodeViewModel meshNode = node.GetComponent<MeshNodeViewModel>();
                    if (meshNode != null)
                    {
                        meshNode.FitToOriginalScale(1);
                        return;
                    }
                }
            }
        }

        public void ResetTransform()
        {
            transform.localPosition = Vector3.zero;
            transform.localScale = Vector3.one;
            transform.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// _originalScale accumulates across calls. Starting from 1, factors of 2 and then 0.5 give
        /// targets of 2 and then 1. SmoothScale in Update animates the change over one second.
        /// </summary>
        public void TransitionToScale(float scaleFactor)
        {
            _originalScale *= scaleFactor;
            _scaleFrom = transform.localScale;
            _scaleTo = Vector3.one * _originalScale;
            _scaleTime = Time.time;
            _autoScaleStart = _scaleFrom.x;
            _isScaling = true;
        }

        public void ResetOrientation()
        {
            transform.localRotation = Quaternion.identity;

            // Sectioning is refreshed only when a manipulation manager exists.
            if (ManipulationManager.Instance != null)
                ManipulationManager.Instance.SectionBoxUpdater.UpdateSectioning();
        }

        public override void OnSelect(IGazeRay a = null)
        {
            base.OnSelect();

            Debug.LogError("ShowOptionsMenu was called here, not sure why, now commented out");
        }

        /// <summary>
        /// Shifts the target height by the root model's bounds min y. For example, a min of 0.3
        /// moves the model down 0.3 and a min of −0.2 moves it up 0.2. Without a root node the
        /// bounds are empty at the origin, so the target does not change.
        /// </summary>
        private IEnumerator DropToFloor()
        {
            Vector3 velocity = Vector3.zero;
            Vector3 target = transform.position;
            Bounds aabb = new Bounds();
            MeshNodeViewModel rootNode = AssemblyManager.Instance.RootNode;

            if (rootNode != null)
            {
                Transform rootModelTransform = rootNode.transform;
                bool includeInactiveChildren = true;
                aabb = UnityHelpers.GetCADModelAABB(rootModelTransform, aabb, ref includeInactiveChildren);
            }

            target.y -= aabb.min.y;

            // Eases toward the target with a 0.4 s smooth time until within 0.002 units, then
            // snaps to the exact target.
            while (Mathf.Abs(transform.position.y - target.y) > 0.002)
            {
                transform.position = Vector3.SmoothDamp(transform.position, target, ref velocity, 0.4f);
                yield return null;
            }

            transform.position = target;
        }

        private void StartDropToFloor()
        {
            StartCoroutine(DropToFloor());
        }

        private void Reset()
        {
            _scaleFactor = 1;
            transform.localScale = Vector3.one;
            transform.localRotation = Quaternion.identity;
            _appManager.SetInteractionMenuActive(true);
        }

        private void Awake()
        {
            OnAwake();

            _positionModel = GetComponent<PositionModelBehaviour>();
        }

        private void Start()
        {
            OnStart();

            // Only the highest bit is set, so positioning raycasts hit only layer 31.
            _positionMask = int.MinValue;
            _appManager = ApplicationManager.Instance;
        }

        private void Update()
        {
            // The drop-to-floor handler is subscribed only during an unowned follow gesture and
            // unsubscribed as soon as that ends.
            if (_gestureManager.CurrentGesture == GestureAction.Follow && _gestureManager.GestureOwner == null)
            {
                if (_isGripDropping == false)
                {
                    _gestureManager.DropBoxToFloorButtonPressed += StartDropToFloor;
                    _isGripDropping = true;
                }
            }
            else
            {
                if (_isGripDropping == true)
                {
                    _gestureManager.DropBoxToFloorButtonPressed -= StartDropToFloor;
                    _isGripDropping = false;
                }
            }

            // Only the first matching branch runs each frame. A scale transition takes precedence,
            // and several gestures apply only when no other object owns the gesture.
            if (_isScaling == true)
            {
                SmoothScale();
            }
            else if (_gestureManager.IsZooming && _gestureManager.GestureOwner == null)
            {
                HandleZoomGesture();
            }
            else if (_gestureManager.IsMoving)
            {
                // The delta is measured from _lastMovePosition, which is zero on the first frame
                // of a move because of the reset below.
                transform.localPosition += _gestureManager.GesturePosition - _lastMovePosition;
                _lastMovePosition = _gestureManager.GesturePosition;
            }
            else if (_gestureManager.IsTranslatingX && _gestureManager.GestureOwner == null)
            {
                transform.Translate(_gestureManager.GestureValue * Time.deltaTime, 0, 0);
            }
            else if (_gestureManager.IsTranslatingY && _gestureManager.GestureOwner == null)
            {
                transform.Translate(0, _gestureManager.GestureValue * Time.deltaTime, 0);
            }
            else if (_gestureManager.IsTranslatingZ && _gestureManager.GestureOwner == null)
            {
                transform.Translate(0, 0, _gestureManager.GestureValue * Time.deltaTime);
            }
            else if (_gestureManager.IsRotatingAboutX)
            {
                // Rotation about the world axes in degrees per second times sensitivity. The Y and
                // Z directions are negated, X is not.
                _rotate = new Vector3(_gestureManager.GestureValue * rotationSensitivity * Time.deltaTime, 0,
                    0);
                transform.Rotate(_rotate, Space.World);
            }
            else if (_gestureManager.IsRotatingAboutY)
            {
                _rotate = new Vector3(0, -_gestureManager.GestureValue * rotationSensitivity * Time.deltaTime,
                    0);
                transform.Rotate(_rotate, Space.World);
            }
            else if (_gestureManager.IsRotatingAboutZ)
            {
                _rotate = new Vector3(0, 0, -_gestureManager.GestureValue * rotationSensitivity * Time.deltaTime);
                transform.Rotate(_rotate, Space.World);
            }
            else if (_gestureManager.IsRotating)
            {
                // Free rotation maps the gesture (x, y) to (y, −x, 0) in camera space, so a
                // horizontal drag rotates around the camera's up axis.
                _rotate = _camera.TransformVector(new Vector3(_gestureManager.GesturePosition.y,
                    -_gestureManager.GesturePosition.x, 0)) * rotationSensitivity * Time.deltaTime;

                transform.Rotate(_rotate, Space.World);
            }
            else if (_gestureManager.IsPositioning && _gestureManager.GestureOwner == null)
            {
                // On entry, records the scale per distance factor d·(0.18 + 0.004d). At scale 1
                // and d = 2, the factor is 0.376, so the base is about 2.66. At d = 4 the factor
                // is 0.784, so the later scale becomes about 2.08 and the apparent size stays
                // similar.
                if (!_isPositioning)
                {
                    _isPositioning = true;
                    modelFrame.SetActive(true);

                    _modelDistance = Vector3.Magnitude(_camera.position - transform.position);
                    _adjustBaseScale = transform.localScale.x / (_modelDistance * (0.18f + 0.004f * _modelDistance));
                }

                // A hit within 10 units places the model 0.52 × its world scale off the surface
                // and yaws it to face along the normal. A miss keeps the current distance along
                // the camera's forward axis and yaws the model to face the camera.
                if (Physics.Raycast(_camera.position, _camera.forward, out _hitInfo, 10, _positionMask))
                {
                    _position = _hitInfo.point + _hitInfo.normal * 0.52f * transform.lossyScale.x;
                    _angle = Mathf.Atan2(_hitInfo.normal.x, _hitInfo.normal.z) * Mathf.Rad2Deg;
                }
                else
                {
                    _followDistance = Vector3.Magnitude(_camera.position - transform.position);
                    _position = _camera.position + _camera.forward * _followDistance;
                    _angle = 180 + _camera.eulerAngles.y;
                }

                transform.position = Vector3.SmoothDamp(transform.position, _position, ref _moveVelocity, 0.2f);
                transform.rotation = Quaternion.Euler(0,
                    Mathf.SmoothDampAngle(transform.eulerAngles.y, _angle, ref _rotateVelocity, 0.2f), 0);

                // If its not full scale, we update scale
                if (!ApplicationManager.Instance.IsFullScale)
                {
                    _modelDistance = Vector3.Magnitude(_camera.position - transform.position);
                    _scale = Vector3.one * _adjustBaseScale * (_modelDistance * (0.18f + 0.004f * _modelDistance));
                    transform.localScale = Vector3.SmoothDamp(transform.localScale, _scale, ref _scaleVelocity, 0.2f);

                    UpdateScale();
                }
                // Else the scale is full scale so therefore we do not need to update.
            }
            else if (_gestureManager.IsFollowing && _gestureManager.GestureOwner == null)
            {
                if (!_isFollowing)
                {
                    StartFollowing();
                }

                if (_gestureManager.IsFollowZ)
                {
                    _followDistance += _gestureManager.GestureValue * followSensitivity * Time.deltaTime;
                }

                // Follow distance never goes below 0.5, even when IsFollowZ pushes it lower.
                if (_followDistance < .5f)
                {
                    _followDistance = .5f;
                }

                // A mouse gesture keeps the model on the line from the camera through its current
                // position and snaps it there. Otherwise the model eases along the gaze ray.
                if (_gestureManager.IsMouseGesture)
                {
                    Vector3 cameraPosition = MouseGesture.Instance.CurrentCamera.transform.position;
                    Vector3 cameraToModel = transform.position - cameraPosition;
                    Vector3 direction = cameraToModel / cameraToModel.magnitude;

                    _position = cameraPosition + (direction * _followDistance);

                    transform.position = _position;
                }
                else
                {
                    _position = _gazeManager.Origin + _gazeManager.GazeDirection * _followDistance;
                    transform.position = Vector3.SmoothDamp(transform.position, _position, ref _moveVelocity, 0.2f);
                }
            }
            else if (_isPositioning || _isFollowing)
            {
                _isPositioning = false;
                _isFollowing = false;
                modelFrame.SetActive(false);
                MinimapManager.Instance.UpdateMapRender();
            }

            if (!_gestureManager.IsMoving && _lastMovePosition != Vector3.zero)
            {
                _lastMovePosition = Vector3.zero;
            }

            if (this.transform.hasChanged)
            {
                // Fires only when the x scale differs from the last reported value.
                if (this.transform.localScale.x != _previousScaleX && (OnScaleChanged != null))
                {
                    _previousScaleX = this.transform.localScale.x;
                    OnScaleChanged(_previousScaleX);
                }
            }
        }

        private void OnDestroy()
        {
            // Removes the drop subscription if present and ends the current gesture.
            if (_isGripDropping == true)
            {
                _gestureManager.DropBoxToFloorButtonPressed -= StartDropToFloor;
                _isGripDropping = false;
            }

            _gestureManager.EndGesture();
        }
    }
}
