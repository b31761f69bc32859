using UnityEngine;
using UnityEngine.EventSystems;

namespace XR.General
{
    /// <summary>
    /// Shared gesture state for desktop input: only one gesture is current at a time, and an
    /// optional owner component can reserve it so other callers cannot take it over.
    /// </summary>
    public abstract class BaseGestureManager : MonoBehaviour
    {
        protected GazeManagerDesktop _gazeManager;

        /// <summary> 
        /// The gesture that was most recently detected. 
        /// </summary>
        public GestureAction CurrentGesture => _gesture;

        /// <summary>
        /// Starts as Tap, so IsTap is true and IsPositioning is false until a gesture is
        /// recognized.
        /// </summary>
        protected GestureAction _gesture = GestureAction.Tap;

        /// <summary>
        /// Every Start, End and Clear call funnels through here; implementations are expected to
        /// update _gesture and the Is* flags.
        /// </summary>
        protected abstract void RecognizeGesture(GestureAction gesture);

        /// <summary>
        /// The current movement input.
        /// </summary>
        public Vector2 MovementInput { get; protected set; }

        /// <summary>
        /// The current flight (vertical movement) input.
        /// </summary>
        public float FlightInput { get; protected set; }

        /// <summary>
        /// Gets a value indicating whether the user is sprinting.
        /// </summary>
        public bool IsSprinting { get; protected set; }

        /// <summary>
        /// Gets or sets a value indicating whether an input field has focus.
        /// </summary>
        public bool InputFieldFocused { get; set; }

        /// <summary>
        /// Gets a value indicating whether the current gesture comes from the mouse.
        /// </summary>
        public bool IsMouseGesture { get; protected set; }

        /// <summary>
        /// The owner of the current gesture. Currently only used for manipulation gestures.
        /// </summary>
        public Component GestureOwner { get; private set; }

        /// <summary>
        /// The movement of the hand since the manipulation gesture began.
        /// </summary>
        public Vector3 GesturePosition { get; protected set; }

        /// <summary> 
        /// The state value of the gesture if applicable.  
        /// </summary>
        public float GestureValue { get; protected set; }

        /// <summary>
        /// True while any continuous manipulation flag is set; Tap, Position and Follow do not
        /// count unless an implementation also sets one of these flags.
        /// </summary>
        public bool IsGesturing => IsZooming || IsRotating || IsMoving || IsRotatingAboutY || IsRotatingAboutX
            || IsRotatingAboutZ || IsTranslatingX || IsTranslatingY || IsTranslatingZ || IsFollowZ;

        /// <summary> 
        /// Gets a value indicating whether the gesture has been held down. 
        /// </summary>
        public bool IsHold { get; protected set; }

        /// <summary> 
        /// Gets a value indicating whether the gesture is zooming. 
        /// </summary>
        public bool IsZooming { get; protected set; }

        /// <summary> 
        /// Gets a value indicating whether the gesture is moving. 
        /// </summary>
        public bool IsMoving { get; protected set; }

        /// <summary> 
        /// Gets a value indicating whether the gesture is moving along the X axis. 
        /// </summary>
        public bool IsTranslatingX { get; protected set; }

        /// <summary> 
        /// Gets a value indicating whether the gesture is moving along the Y axis. 
        /// </summary>
        public bool IsTranslatingY { get; protected set; }

        /// <summary> 
        /// Gets a value indicating whether the gesture is moving along the Z axis. 
        /// </summary>
        public bool IsTranslatingZ { get; protected set; }

        /// <summary> 
        /// Gets a value indicating whether the gesture is rotating. 
        /// </summary>
        public bool IsRotating { get; protected set; }

        /// <summary> 
        /// Gets a value indicating whether the gesture is rotating about the X axis. 
        /// </summary>
        public bool IsRotatingAboutX { get; protected set; }

        /// <summary> 
        /// Gets a value indicating whether the gesture is rotating about the Y axis. 
        /// </summary>
        public bool IsRotatingAboutY { get; protected set; }

        /// <summary> 
        /// Gets a value indicating whether the gesture is rotating about the Z axis. 
        /// </summary>
        public bool IsRotatingAboutZ { get; protected set; }

        /// <summary>
        /// Gets a value indicating whether the gesture is following along the Z axis.
        /// </summary>
        public bool IsFollowZ { get; protected set; }
        public bool IsPositioning => _gesture == GestureAction.Position;

        public virtual bool IsFollowing { get; protected set; }
        public bool IsTap => _gesture == GestureAction.Tap;

        /// <summary>
        /// The desktop gesture manager instance, assigned when it awakes.
        /// </summary>
        public static GestureManagerDesktop Instance { get; private set; }

        /// <summary>
        /// Reused between calls; each selection event overwrites these arrays.
        /// </summary>
        private ISelectionHandler[] _selectHandler;
        private IPointerClickHandler[] _clickHandler;


        /// <summary>
        /// Ignored when another owner already holds the gesture; the same owner, or a null request
        /// while no owner is set, may restart it.
        /// </summary>
        public void StartZoomGesture(Component gestureOwner = null)
        {
            if (SetGestureOwner(gestureOwner)) RecognizeGesture(GestureAction.Zoom);
        }

        public void StartMoveGesture(Component gestureOwner = null)
        {
            if (SetGestureOwner(gestureOwner)) RecognizeGesture(GestureAction.Move);
        }

        /// <summary>
        /// Rotation gestures drop any owner unconditionally, so they can take over a gesture
        /// reserved by another component.
        /// </summary>
        public void StartRotateGesture()
        {
            GestureOwner = null;
            RecognizeGesture(GestureAction.RotateHV);
        }

        public void StartRotateXGesture()
        {
            GestureOwner = null;
            RecognizeGesture(GestureAction.RotateAboutX);
        }

        public void StartRotateYGesture()
        {
            GestureOwner = null;
            RecognizeGesture(GestureAction.RotateAboutY);
        }

        public void StartRotateZGesture()
        {
            GestureOwner = null;
            RecognizeGesture(GestureAction.RotateAboutZ);
        }

        public void StartTranslateXGesture(Component gestureOwner = null)
        {
            if (SetGestureOwner(gestureOwner)) RecognizeGesture(GestureAction.TranslateX);
        }

        public void StartTranslateYGesture(Component gestureOwner = null)
        {
            if (SetGestureOwner(gestureOwner)) RecognizeGesture(GestureAction.TranslateY);
        }

        public void StartTranslateZGesture(Component gestureOwner = null)
        {
            if (SetGestureOwner(gestureOwner)) RecognizeGesture(GestureAction.TranslateZ);
        }

        /// <summary>
        /// Returns false if already positioning or if another owner holds the gesture, so a second
        /// call does not restart it.
        /// </summary>
        public bool StartPositionGesture(Component gestureOwner = null)
        {
            if (_gesture == GestureAction.Position || !SetGestureOwner(gestureOwner))
                return false;

            RecognizeGesture(GestureAction.Position);
            return true;
        }

        /// <summary>
        /// Same rules as StartPositionGesture: false if already following or owned by someone else.
        /// </summary>
        public bool StartFollowGesture(Component gestureOwner = null)
        {
            if (_gesture == GestureAction.Follow || !SetGestureOwner(gestureOwner))
                return false;

            RecognizeGesture(GestureAction.Follow);
            return true;
        }

        /// <summary>
        /// Returning to Tap, not None, leaves IsTap true after any gesture ends.
        /// </summary>
        public void EndGesture()
        {
            GestureOwner = null;
            RecognizeGesture(GestureAction.Tap);
        }

        /// <summary>
        /// Turning off only ends the gesture if it is still the zoom; a different gesture started
        /// meanwhile is left running.
        /// </summary>
        public void ToggleZoomGesture(bool toggleValue, Component gestureOwner = null)
        {
            if (toggleValue) StartZoomGesture(gestureOwner);
            else if (CurrentGesture == GestureAction.Zoom) EndGesture();
        }

        public void ToggleRevolveGesture(bool toggleValue, Component gestureOwner = null)
        {
            // Rotation start ignores gestureOwner, so the argument here has no effect.
            if (toggleValue) StartRotateYGesture();
            else if (CurrentGesture == GestureAction.RotateAboutY) EndGesture();
        }

        public void ToggleRotateGesture(bool toggleValue, Component gestureOwner = null)
        {
            if (toggleValue) StartRotateGesture();
            else if (CurrentGesture == GestureAction.RotateHV) EndGesture();
        }

        public void ToggleFollowGesture(bool toggleValue, Component gestureOwner = null)
        {
            // The owner argument is not passed on, so follow started here is never reserved for a
            // component.
            if (toggleValue) StartFollowGesture();
            else if (CurrentGesture == GestureAction.Follow) EndGesture();
        }

        /// <summary>
        /// Unlike EndGesture this leaves no gesture active, so IsTap becomes false.
        /// </summary>
        protected void Clear()
        {
            GestureOwner = null;
            RecognizeGesture(GestureAction.None);
        }

        /// <summary>
        /// Both Instance and _gazeManager are set only here, so derived classes must call this from
        /// Awake before any gesture or selection is processed.
        /// </summary>
        protected void OnAwake(GestureManagerDesktop instance)
        {
            Instance = instance;
            _gazeManager = BaseGazeManager.Instance;
        }

        /// <summary>
        /// If an input is processed, send a Selection event
        /// </summary>
        protected void ProcessSelectionEvent()
        {
            // Requires a focused hologram; FocusedObject is dereferenced without a null check, so
            // IsOnHologram must imply a focused object.
            if (PlayerManager.Instance != null && PlayerManager.Instance.AllowSelectionEvent && _gazeManager.IsOnHologram)
            {
                // Check if the focused object has an ISelectHandler
                _selectHandler = _gazeManager.FocusedObject.GetComponents<ISelectionHandler>();

                // If ISelectHandler is missing from focused object, check it's parent
                if ((_selectHandler == null || _selectHandler.Length == 0) &&
                    _gazeManager.FocusedObject.transform.parent != null)
                {
                    // Only one parent level is searched, not the whole ancestor chain.
                    _selectHandler = _gazeManager.FocusedObject.transform.parent.GetComponents<ISelectionHandler>();
                }

                // Send the select event
                if (_selectHandler != null && _selectHandler.Length != 0)
                {
                    // Selection handlers take priority: when any exist, click handlers are never
                    // invoked for the same input.
                    for (int index = 0; index < _selectHandler.Length; index++)
                    {
                        // Handlers receive null event data and must not read from it.
                        _selectHandler[index].OnSelect(null);
                    }
                    return;
                }

                // Check if the focused object is a button (IPointerClickHandler)
                _clickHandler = _gazeManager.FocusedObject.GetComponents<IPointerClickHandler>();

                // If IClickHandler is missing from focused object, check it's parent
                if ((_clickHandler == null || _clickHandler.Length == 0) &&
                    _gazeManager.FocusedObject.transform.parent != null)
                {
                    _clickHandler = _gazeManager.FocusedObject.transform.parent.GetComponents<IPointerClickHandler>();
                }

                // Send the click event
                if (_clickHandler != null && _clickHandler.Length != 0)
                {
                    for (int index = 0; index < _clickHandler.Length; index++)
                    {
                        // Click handlers also receive null event data.
                        _clickHandler[index].OnPointerClick(null);
                    }
                }
            }
        }

        /// <summary>
        /// Reserves the gesture for gestureOwner; fails only when a different non-null owner
        /// already holds it. Passing null while an owner is set fails too.
        /// </summary>
        private bool SetGestureOwner(Component gestureOwner)
        {
            // If the gesture owner is already taken
            if (GestureOwner != null && GestureOwner != gestureOwner) return false;

            GestureOwner = gestureOwner;
            return true;
        }
    }
}
