using System;
using UnityEngine;
using XR.General;

/// <summary>
/// The desktop gestures: the left mouse button is the pointer trigger, the scroll wheel gives the
/// gesture value, and keys stand for the controller buttons. Each frame's input is raised as events.
/// </summary>
public class GestureManagerDesktop : BaseGestureManager
{
    [SerializeField] private Transform _followAnchor;
    [SerializeField] private float _scrollSensitivity = 1f;
    [SerializeField] private float _anaglyphStep = 0.01f;

    [Header("Keys")]
    [SerializeField] private KeyCode _hideKey = KeyCode.H;
    [SerializeField] private KeyCode _showKey = KeyCode.J;
    [SerializeField] private KeyCode _showAllKey = KeyCode.K;
    [SerializeField] private KeyCode _gripKey = KeyCode.G;
    [SerializeField] private KeyCode _dropToFloorKey = KeyCode.F;
    [SerializeField] private KeyCode _returnToFloorKey = KeyCode.R;
    [SerializeField] private KeyCode _mouseLockKey = KeyCode.L;
    [SerializeField] private KeyCode _overlayMenuKey = KeyCode.M;
    [SerializeField] private KeyCode _cycleSceneKey = KeyCode.N;
    [SerializeField] private KeyCode _anaglyphKey = KeyCode.P;

    public event Action PointerTriggerPressed;
    public event Action PointerTriggerReleased;
    public event Action<bool> PointerTriggerDownStateChanged;
    public event Action ArrowPadPressedDown;
    public event Action<Vector2> ArrowPadPressed;
    public event Action GripFollowButtonDown;
    public event Action GripFollowButtonUp;
    public event Action HideButtonPressed;
    public event Action ShowButtonPressed;
    public event Action ShowAllButtonPressed;
    public event Action DropBoxToFloorButtonPressed;
    public event Action ReturnToFloorButtonPressed;
    public event Action MouseLockButtonPressed;
    public event Action OverlayMenuButtonPressed;
    public event Action CycleSceneButtonPressed;
    public event Action ToggleAnaglyph3DButtonPressed;
    public event Action<float> EyeSeparationChanged;
    public event Action<float> FocalDistanceChanged;

    /// <summary>
    /// While set, the scroll wheel does not change the gesture value.
    /// </summary>
    public bool MuteScrollWheelMovement { get; set; }

    /// <summary>
    /// True while the pointer trigger (left mouse button) is held.
    /// </summary>
    public bool PrimaryTriggerHeld { get; private set; }

    /// <summary>
    /// True between one press of the grip key and the next.
    /// </summary>
    public bool IsGripping { get; private set; }

    /// <summary>
    /// True in a frame where an arrow key went down.
    /// </summary>
    public bool IsTouchpadDown { get; private set; }

    /// <summary>
    /// The arrow keys pressed this frame as a pad value, each axis -1, 0 or 1.
    /// </summary>
    public Vector2 ArrowPadValue { get; private set; }

    /// <summary>
    /// The transform that followed objects are attached to.
    /// </summary>
    public Transform FollowAnchor =>
        _followAnchor != null ? _followAnchor : (_gazeManager != null ? _gazeManager.FPSPointerManagerTransform : transform);

    private bool _inputActive = true;
    private Action _replacedPointerTriggerPressed;
    private OverlayMenuManager _overlayMenuManager;
    private Vector3 _gestureStartPosition;

    /// <summary>
    /// Turns the processing of input on or off; a gesture in progress is cleared when turned off.
    /// </summary>
    public void SetActive(bool state)
    {
        _inputActive = state;
        if (!state)
        {
            PrimaryTriggerHeld = false;
            Clear();
        }
    }

    /// <summary>
    /// Blocks or restores pointer input on the interaction menu's UI.
    /// </summary>
    public void SetBlockUIInteractionState(bool state)
    {
        if (InteractionMenuManager.Instance != null)
        {
            InteractionMenuManager.Instance.SetBlockUIInteractionState(state);
        }
    }

    /// <summary>
    /// Makes handler the only receiver of the pointer trigger until RestorePointerTriggerPressed is
    /// called with it.
    /// </summary>
    public void ReplacePointerTriggerPressed(Action handler)
    {
        _replacedPointerTriggerPressed = PointerTriggerPressed;
        PointerTriggerPressed = handler;
    }

    /// <summary>
    /// Removes handler and gives the pointer trigger back to the receivers it replaced.
    /// </summary>
    public void RestorePointerTriggerPressed(Action handler)
    {
        PointerTriggerPressed -= handler;
        PointerTriggerPressed += _replacedPointerTriggerPressed;
        _replacedPointerTriggerPressed = null;
    }

    /// <summary>
    /// Keeps the overlay menu whose button this manager raises.
    /// </summary>
    public void LinkOverlayMenuManager(OverlayMenuManager overlayMenuManager)
    {
        _overlayMenuManager = overlayMenuManager;
    }

    protected override void RecognizeGesture(GestureAction gesture)
    {
        _gesture = gesture;
        IsZooming = gesture == GestureAction.Zoom;
        IsMoving = gesture == GestureAction.Move;
        IsTranslatingX = gesture == GestureAction.TranslateX;
        IsTranslatingY = gesture == GestureAction.TranslateY;
        IsTranslatingZ = gesture == GestureAction.TranslateZ;
        IsRotating = gesture == GestureAction.RotateHV;
        IsRotatingAboutX = gesture == GestureAction.RotateAboutX;
        IsRotatingAboutY = gesture == GestureAction.RotateAboutY;
        IsRotatingAboutZ = gesture == GestureAction.RotateAboutZ;
        IsFollowing = gesture == GestureAction.Follow;
        IsHold = gesture == GestureAction.Hold;
        // On desktop every gesture beyond a tap is driven by the mouse.
        IsMouseGesture = gesture != GestureAction.None && gesture != GestureAction.Tap;
        GestureValue = 0f;
        // The gesture position is the pointer's movement since the gesture was recognised.
        _gestureStartPosition = _gazeManager != null ? _gazeManager.Position : Vector3.zero;
        GesturePosition = Vector3.zero;
    }

    private void Awake()
    {
        OnAwake(this);
    }

    private void Update()
    {
        if (!_inputActive || InputFieldFocused)
        {
            return;
        }

        if (_gazeManager != null)
        {
            GesturePosition = _gazeManager.Position - _gestureStartPosition;
        }

        // The gesture value is this frame's rate from the scroll wheel; callers scale it by the
        // frame time.
        GestureValue = MuteScrollWheelMovement ? 0f : Input.mouseScrollDelta.y * _scrollSensitivity;

        bool triggerDown = Input.GetMouseButton(0);
        if (triggerDown != PrimaryTriggerHeld)
        {
            PrimaryTriggerHeld = triggerDown;
            PointerTriggerDownStateChanged?.Invoke(triggerDown);
            if (triggerDown)
            {
                PointerTriggerPressed?.Invoke();
                if (_gazeManager != null && !_gazeManager.IsOnUI)
                {
                    ProcessSelectionEvent();
                }
            }
            else
            {
                PointerTriggerReleased?.Invoke();
            }
        }

        UpdateArrowPad();

        // The grip key toggles the grip on and off.
        if (Input.GetKeyDown(_gripKey))
        {
            IsGripping = !IsGripping;
            if (IsGripping) GripFollowButtonDown?.Invoke();
            else GripFollowButtonUp?.Invoke();
        }

        if (Input.GetKeyDown(_hideKey)) HideButtonPressed?.Invoke();
        if (Input.GetKeyDown(_showKey)) ShowButtonPressed?.Invoke();
        if (Input.GetKeyDown(_showAllKey)) ShowAllButtonPressed?.Invoke();
        if (Input.GetKeyDown(_dropToFloorKey)) DropBoxToFloorButtonPressed?.Invoke();
        if (Input.GetKeyDown(_returnToFloorKey)) ReturnToFloorButtonPressed?.Invoke();
        if (Input.GetKeyDown(_mouseLockKey)) MouseLockButtonPressed?.Invoke();
        if (Input.GetKeyDown(_cycleSceneKey)) CycleSceneButtonPressed?.Invoke();
        if (Input.GetKeyDown(_anaglyphKey)) ToggleAnaglyph3DButtonPressed?.Invoke();
        if (_overlayMenuManager != null && Input.GetKeyDown(_overlayMenuKey)) OverlayMenuButtonPressed?.Invoke();

        // Page up/down change the anaglyph eye separation, plus/minus its focal distance.
        if (Input.GetKeyDown(KeyCode.PageUp)) EyeSeparationChanged?.Invoke(_anaglyphStep);
        if (Input.GetKeyDown(KeyCode.PageDown)) EyeSeparationChanged?.Invoke(-_anaglyphStep);
        if (Input.GetKeyDown(KeyCode.KeypadPlus)) FocalDistanceChanged?.Invoke(_anaglyphStep);
        if (Input.GetKeyDown(KeyCode.KeypadMinus)) FocalDistanceChanged?.Invoke(-_anaglyphStep);
    }

    private void UpdateArrowPad()
    {
        Vector2 pad = new Vector2(
            (Input.GetKeyDown(KeyCode.RightArrow) ? 1f : 0f) - (Input.GetKeyDown(KeyCode.LeftArrow) ? 1f : 0f),
            (Input.GetKeyDown(KeyCode.UpArrow) ? 1f : 0f) - (Input.GetKeyDown(KeyCode.DownArrow) ? 1f : 0f));
        bool padDown = pad != Vector2.zero;
        ArrowPadValue = pad;
        if (padDown && !IsTouchpadDown)
        {
            ArrowPadPressedDown?.Invoke();
        }
        IsTouchpadDown = padDown;
        if (padDown)
        {
            ArrowPadPressed?.Invoke(pad);
        }
    }
}
