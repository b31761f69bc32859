using UnityEngine;
using UnityEngine.EventSystems;

namespace XR.General
{
    /// <summary>
    /// Shared gaze focus logic. A subclass supplies the ray each frame through OnUpdate and
    /// registers itself through OnAwake.
    /// </summary>
    public abstract class BaseGazeManager : MonoBehaviour
    {
        /// <summary>
        /// Singleton pattern that ensures only one instance of the class is created at a time. In most cases only one 
        /// gaze manager should ever be present.
        /// </summary>
        public static GazeManagerDesktop Instance { get; private set; }

        /// <summary>
        /// True when the raycast hit a hologram.
        /// </summary>
        public bool IsOnHologram { get; private set; }

        /// <summary>
        /// Current raycast result.
        /// </summary>
        public bool IsOnUI { get; set; }

        /// <summary>
        /// Current raycast result.
        /// </summary>
        public bool IsOnDraggableUI { get; set; }

        /// <summary>
        /// Position of the raycast hit.
        /// </summary>
        public Vector3 Position { get; private set; }

        /// <summary>
        /// Normal of the hit position.
        /// </summary>
        public Vector3 Normal { get; private set; }

        /// <summary>
        /// GameObject hit by the raycast.
        /// </summary>
        public GameObject FocusedObject { get; private set; }

        /// <summary>
        /// The GameObject that was FocusedObject last frame (may have been null).
        /// </summary>
        public GameObject FocusedObjectLastFrame
        {
            get { return _previousFocusedObject; }
        }

        /// <summary>
        /// Represents the current origin of the gaze.
        /// </summary>
        public Vector3 Origin { get; private set; }

        /// <summary>
        /// Represents the current direction of the gaze.
        /// </summary>
        public Vector3 GazeDirection { get; private set; }

        /// <summary>
        /// Represents the current distance of the gazeRaycast.
        /// </summary>
        public float Distance { get; private set; }

        /// <summary>
        /// Can set an object that will always be the focused object.
        /// </summary>
        public GameObject FocusedObjectOverride { get; set; }

        private GameObject _previousFocusedObject;
        private IGazeEnterExitHandler _gazeHandler = null;
        private IPointerExitHandler _exitHandler = null;
        private int _layerUI;

        /// <summary>
        /// Static, so Unity does not serialize it despite the attribute. One value is shared by all
        /// gaze managers.
        /// </summary>
        [SerializeField] protected static float MaxFocusDistance = 10; //meters


        /// <summary>
        /// Sets the height of the viewer's eyes above the floor.
        /// </summary>
        public abstract void SetCameraHeight(float height);

        /// <summary>
        /// Called by subclasses
        /// </summary>
        protected void OnAwake(GazeManagerDesktop instance)
        {
            Instance = instance;
            FocusedObject = null;
            // The result is -1 if no UI layer is defined.
            _layerUI = LayerMask.NameToLayer("UI");
        }

        /// <summary>
        /// Called by subclasses
        /// </summary>
        protected void OnUpdate(Vector3 origin, Vector3 direction, bool isHit, RaycastHit _hitInfo)
        {
            _previousFocusedObject = FocusedObject;
            Origin = origin;
            GazeDirection = direction;
            // A hit whose transform is null still counts as no hit.
            IsOnHologram = isHit && (_hitInfo.transform != null);

            if (IsOnHologram)
            {
                Position = _hitInfo.point;
                Normal = _hitInfo.normal;
                Distance = _hitInfo.distance;

                // Requires NavigationBehaviourDesktop.Instance to be set. While a teleport target
                // is being chosen, no object takes focus.
                if (!NavigationBehaviourDesktop.Instance.IsPerformingTeleportSelection)
                {
                    FocusedObject = _hitInfo.transform.gameObject;
                }
                else
                {
                    FocusedObject = null;
                }
            }
            else
            {
                // Free-roam world space gaze position
                Position = (Origin + (GazeDirection * (MaxFocusDistance / 2f)));
                Normal = GazeDirection;
                Distance = MaxFocusDistance / 2f;
                FocusedObject = null;
            }

            // The override applies after the raycast, so it wins even over a hit or a teleport
            // selection.
            if (FocusedObjectOverride != null)
            {
                FocusedObject = FocusedObjectOverride;
            }

            // Exit and enter fire only when focus changes, never every frame on the same object.
            if (FocusedObject != _previousFocusedObject)
            {

                // Clear focus on the previously focused GameObject.
                if (_previousFocusedObject != null)
                {

                    // Check if the object has a handler using the IGazeEnterExitHandler
                    if (_gazeHandler != null)
                    {

                        // Call the OnGazeExit method from the handler interface
                        _gazeHandler.OnGazeExit(null); // Pass an empty PointerEventData for now
                    }
                    // If it does not have a handler, it may implement IPointerExitHandler
                    else if (_exitHandler != null)
                    {

                        // Call the OnPointerExit method from the UI enter exit handlers
                        _exitHandler.OnPointerExit(null); // Pass an empty PointerEventData for now
                        // The gaze handler is not cleared here; it is replaced or cleared when the
                        // next focus is set up below.
                        _exitHandler = null;
                    }
                }

                // If the object is hit, prepare for input
                if (FocusedObject != null)
                {

                    _gazeHandler = FocusedObject.GetComponent<IGazeEnterExitHandler>();
                    // Perform a lookup from all parent components of FocusedObject.
                    if (_gazeHandler == null)
                    {
                        // The gaze handler is found through the parents too, but the pointer
                        // handlers only on the object itself.
                        _gazeHandler = FocusedObject.GetComponentInParent<IGazeEnterExitHandler>();
                    }
                    // If it has a gaze handler, it will be used to switch actions during input
                    if (_gazeHandler != null)
                    {
                        _gazeHandler.OnGazeEnter(null); // Pass an empty PointerEventData for now.
                    }
                    else
                    {
                        // If it does not have a gaze handler, it may implement the pointer handlers
                        IPointerEnterHandler enterHandler = FocusedObject.GetComponent<IPointerEnterHandler>();
                        if (enterHandler != null)
                        {
                            enterHandler.OnPointerEnter(null); // Pass an empty PointerEventData for now.
                        }
                        // The exit handler is stored for the next focus change, even when no enter
                        // handler exists.
                        _exitHandler = FocusedObject.GetComponent<IPointerExitHandler>();
                    }
                }
                else
                {
                    _gazeHandler = null;
                }
            }
        }
    }
}
