/*
 * Owns the desktop player's mouse-lock, UI-hover and teleport state as a scene singleton. Awake
 * wires the input module and gaze manager and reports readiness to ApplicationManager, Start
 * subscribes to gesture buttons, and OnDestroy undoes both. Each Update uses the EventSystem to
 * decide whether the pointer is over blocking or draggable UI, passes that to the gaze manager,
 * and unlocks the mouse when spectating begins. Teleport calls convert head targets to feet and
 * hand them to the navigation behaviour.
 */
using System.Collections;
using System.Collections.Generic;
using Tallafen.ProductionLayout;
using SolreliaDesktop.InteractionSystem;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using XR.General;
using XR.Utility;

public class PlayerManager : MonoBehaviour
{
    /// <summary>
    /// Layers whose focused UI objects count as draggable; Update does not treat such objects as
    /// blocking UI.
    /// </summary>
    [SerializeField] private LayerMask _draggableUILayer;
    
    private ApplicationManager _appManager;
    private GestureManagerDesktop _gestureManager;
    private DesktopInputModule _DIM;
    private Player _player;
    private NavigationBehaviourDesktop _navBehaviour;
    private CrosshairBehaviour _crosshair;
    
    /// <summary>
    /// Canvas groups dimmed to alpha 0.5 while the mouse is locked and restored to 1 when it is
    /// unlocked.
    /// </summary>
    [SerializeField] private List<CanvasGroup> _canvasGroupsToFade = new List<CanvasGroup>();
    
    private bool _mouseLocked = true;
    private bool _mouseOverUI = true;
    private bool _mouseOverDraggableUI = false;
    private bool _allowSelectionEvent = true;
    private bool _blockSelectionThisFrame = false;
    
    private bool _teleportIsAllowed = true;
    private bool _isSpectating = false;

    const float FLOOR_HEIGHT = 0f;

    public static PlayerManager Instance { get; private set; }

    /// <summary>
    /// Whether or not the mouse is locked and click looking is enabled.
    /// </summary>
    public bool MouseLocked
    {
        get { return _mouseLocked; }
        // Unlike TeleportIsAllowed, this setter reapplies the lock side effects and raises
        // MouseLockStateChanged even when the value is unchanged.
        set 
        {
            _mouseLocked = value;
            OnMouseLockValueChanged();
            if (MouseLockStateChanged != null)
                MouseLockStateChanged(_mouseLocked);
        }
    }

    /// <summary>
    /// Whether or not the mouse is over a you interface element. If true clicks on enviroment should not be acted on.
    /// </summary>
    public bool MouseOverUI
    {
        get { return _mouseOverUI; }
    }

    /// <summary>
    /// Whether or not the mouse is over a UI element that is draggable by the player.
    /// </summary>
    public bool MouseOverDraggableUI
    {
        get { return _mouseOverDraggableUI; }
    }

    /// <summary>
    /// Whether or not to allow selection events. This will be false if the mouse is over UI. Selection events would then be rejected on the selection managers.
    /// </summary>
    public bool AllowSelectionEvent
    {
        get { return _allowSelectionEvent; }
    }

    /// <summary>
    /// Lets other code suppress selection for a frame; Update folds it into AllowSelectionEvent and
    /// then clears it.
    /// </summary>
    public bool BlockSelectionEventThisFrame
    {
        get
        {
            return _blockSelectionThisFrame;
        }

        set
        {
            _blockSelectionThisFrame = value;
        }
    }

    public System.Action<bool> MouseLockStateChanged;

    /// <summary>
    /// Has the user enabled teleportaion within the scene.
    /// </summary>
    public bool TeleportIsAllowed
    {
        get
        {
            return _teleportIsAllowed;
        }

        set
        {
            if (value != _teleportIsAllowed)
            {
                _teleportIsAllowed = value;
                if (TeleportIsAllowedStateChanged != null)
                    TeleportIsAllowedStateChanged(_teleportIsAllowed);
            }
        }
    }

    public System.Action<bool> TeleportIsAllowedStateChanged;

    /// <summary>
    /// Sets Instance first, so PlayerManager.Instance refers to the most recently woken
    /// PlayerManager. ApplicationManager, BaseGazeManager and a DesktopInputModule on the player
    /// transform must already exist.
    /// </summary>
    private void Awake()
    {
        Instance = this;

        _appManager = ApplicationManager.Instance;

        //Setup gaze pointer emitter
        BaseGazeManager gazeManager = BaseGazeManager.Instance;
        gazeManager.SetCameraHeight(_appManager.PlayerHeight);

        _gestureManager = BaseGestureManager.Instance;

        //We'd like some controls for the user
        _DIM = _appManager.PlayerTransform.gameObject.GetComponent<DesktopInputModule>();
        _DIM.ResetViewAngle();
        _DIM.MouseLookEnabled = true;
        _DIM.MouseLook.SetCursorLock(true);

        //Lets disable the escape key from switching off the mouse lock
        EventSystem.current.sendNavigationEvents = false;

        //Set the app manager to ready
        ApplicationManager.Instance.SetPlayerManagerReadyStatus(true, this);
    }

    private void Start()
    {
        _gestureManager.MouseLockButtonPressed += ToggleMouseLocked;
        _gestureManager.ReturnToFloorButtonPressed += ReturnToFloor;

        // The cast throws InvalidCastException unless the EventSystem's current input module is a
        // StandaloneInputModuleWrapper, which Update needs in order to read the focused object.
        _standaloneInputModule = (StandaloneInputModuleWrapper)EventSystem.current.currentInputModule;
    }


    /// <summary>
    /// Reverses Awake and Start: it disables mouse look, unsubscribes the gesture handlers,
    /// restores navigation events and clears the ready status.
    /// </summary>
    private void OnDestroy()
    {
        _DIM.ResetViewAngle();
        _DIM.MouseLookEnabled = false;
        _DIM.MouseLook.SetCursorLock(false);

        _gestureManager.MouseLockButtonPressed -= ToggleMouseLocked;
        _gestureManager.ReturnToFloorButtonPressed -= ReturnToFloor;
        
        if (EventSystem.current != null)
            EventSystem.current.sendNavigationEvents = true;

        ApplicationManager.Instance.SetPlayerManagerReadyStatus(false, null);
    }

    StandaloneInputModuleWrapper _standaloneInputModule;

    private void Update()
    {
        // This is computed before _mouseOverUI is refreshed below, so selection permission
        // reflects the previous frame's hover state and any block requested since then.
        _allowSelectionEvent = !_mouseOverUI && !_blockSelectionThisFrame;
        _mouseOverDraggableUI = false;

        // Starts from the raw EventSystem hit test; the branches below clear it for draggable and
        // Ignore Raycast objects, so those do not block clicks on the environment.
        _mouseOverUI = EventSystem.current.IsPointerOverGameObject();

        if (_mouseOverUI)
        {
            if (_standaloneInputModule.GetFocusedObject() != null)
            {
                if (_draggableUILayer.ContainsLayer(_standaloneInputModule.GetFocusedObject().layer))
                {
                    _mouseOverDraggableUI = true;

                    // An existing override is replaced only when the RulerLine above the focused
                    // object differs from the one above the override, so dragging within the same
                    // ruler keeps it; a null override stays null.
                    if (BaseGazeManager.Instance.FocusedObjectOverride != null)
                    {
                        if (BaseGazeManager.Instance.FocusedObjectOverride.GetComponentInParent<RulerLine>() != _standaloneInputModule.GetFocusedObject().GetComponentInParent<RulerLine>())
                        {
                            BaseGazeManager.Instance.FocusedObjectOverride = _standaloneInputModule.GetFocusedObject();
                        }
                    }
                    else
                    {
                        BaseGazeManager.Instance.FocusedObjectOverride = null;
                    }

                    _mouseOverUI = false;
                }

                // Objects on the Ignore Raycast layer also stop counting as UI.
                if(_standaloneInputModule.GetFocusedObject().layer == LayerMask.NameToLayer("Ignore Raycast"))
                {
                    _mouseOverUI = false;
                }
            }
            else
            {
                BaseGazeManager.Instance.FocusedObjectOverride = null;
            }
        }
        else
        {
            BaseGazeManager.Instance.FocusedObjectOverride = null;
        }




        // The one-frame block has already been consumed above, so it is cleared here.
        _blockSelectionThisFrame = false;

        // Only a switch to spectating has an effect: OnSpectatingValueChanged unlocks the mouse,
        // but nothing relocks it when spectating ends.
        if (_appManager.IsSpectating != _isSpectating)
        {
            _isSpectating = _appManager.IsSpectating;
            OnSpectatingValueChanged();
        }

        // These are written after the adjustments above, so the gaze manager sees draggable and
        // Ignore Raycast objects as non-UI.
        BaseGazeManager.Instance.IsOnDraggableUI = _mouseOverDraggableUI;
        BaseGazeManager.Instance.IsOnUI = MouseOverUI;
    }

    public void ToggleMouseLocked()
    {
        MouseLocked = !MouseLocked;
    }

    public void ReturnToFloor()
    {
        // Keeps x and z and drops y to FLOOR_HEIGHT; feet at (3, 4.2, -1) give a target of (3, 0,
        // -1). Nothing happens if teleport is disallowed.
        Vector3 playerPosition = GetPosition(PlayerPositioningType.FeetPosition);

        TeleportToPoint(new Vector3(playerPosition.x, FLOOR_HEIGHT, playerPosition.z), PlayerPositioningType.FeetPosition);
    }

    /// <summary>
    /// When locked, the cursor is locked and hidden, the UI fades to 0.5, DesktopInputModule is
    /// enabled and the crosshair is shown; unlocking does the reverse. The crosshair singleton is
    /// fetched on first use.
    /// </summary>
    private void OnMouseLockValueChanged()
    {
        if (!_mouseLocked)
            Cursor.lockState = CursorLockMode.None;
        else
        {
            Cursor.lockState = CursorLockMode.Locked;
        }

        SetAlphaOfUIElements((_mouseLocked) ? 0.5f : 1);

        Cursor.visible = !_mouseLocked;
        _DIM.enabled = _mouseLocked;

        if (_crosshair == null)
            _crosshair = CrosshairBehaviour.Instance;

        _crosshair.SetActiveState(_mouseLocked);
    }

    private void OnSpectatingValueChanged()
    {
        if (_isSpectating)
            MouseLocked = false;
    }

    /// <summary>
    /// Sets the alpha of UI canvas group elements.
    /// </summary>
    /// <param name="newAlpha">New alpha value.</param>
    private void SetAlphaOfUIElements(float newAlpha)
    {
        foreach(CanvasGroup canvas in _canvasGroupsToFade)
        {
            canvas.alpha = newAlpha;
        }
    }

    /// <summary>
    /// Get the world space coordinate based on whether we're requesting its head to floor or floor to head.
    /// </summary>
    /// <param name="positioningType">The type of positioning we're requesting - either from head to floor or floor to head.</param>
    /// <returns>The world position of the player.</returns>
    public Vector3 GetPosition(PlayerPositioningType positioningType)
    {
        if(!_player)
            _player = Player.Instance;

        // FeetPosition returns the player root; any other type returns the gaze camera position,
        // which is the head.
        if (positioningType == PlayerPositioningType.FeetPosition)
        {
            return _player.transform.position;
        }

        return BaseGazeManager.Instance.CurrentCamera.transform.position;
    }

    public float GetYRotation()
    {
        if (!_player)
            _player = Player.Instance;

        return _player.transform.eulerAngles.y;
    }

    public void SetRotation(float viewAngle)
    {
        _DIM.SetViewAngle(viewAngle);
    }

    public void SetRotation(Vector3 viewRotation)
    {
        _DIM.SetViewRotation(viewRotation);
    }

    /// <summary>
    /// Moves first and then rotates, using the full Euler rotation when useFullRotation is set and
    /// only the yaw otherwise. When teleport is disallowed, neither is applied.
    /// </summary>
    public void TeleportToPoint(Vector3 worldPos, Quaternion rotation, PlayerPositioningType positioningType, bool useFullRotation = false)
    {
        if(!TeleportIsAllowed)
        {
            Debug.LogWarning("TeleportToPoint was requested when TeleportIsAllowed is false, return");
            return;
        }

        TeleportToPoint(worldPos, positioningType);

        if (useFullRotation)
        {
            SetRotation(rotation.eulerAngles);
        }
        else
        {
            SetRotation(rotation.eulerAngles.y);
        }
    }

    public void TeleportToPoint(Vector3 worldPos, PlayerPositioningType positioningType)
    {
        if (!TeleportIsAllowed)
        {
            Debug.LogWarning("TeleportToPoint was requested when TeleportIsAllowed is false, return");
            return;
        }

        // Navigation takes a feet position, so a head target is lowered by the emulated height;
        // with EmulatedHeight 1.7, a head target at y 2.5 becomes feet at y 0.8.
        switch (positioningType)
        {
            case PlayerPositioningType.HeadPosition:
                worldPos.y -= BaseGazeManager.Instance.EmulatedHeight;
                break;

            case PlayerPositioningType.FeetPosition:
                // Don't modify - worldPos is the Feet position
                break;
        }

        if (_navBehaviour == null)
        {
            _navBehaviour = NavigationBehaviourDesktop.Instance;
        }

        _navBehaviour.SetPlayerPosition(worldPos);
    }

    /// <summary>
    /// Each frame of delay waits for one end of frame. With frameDelay 0 or less the loop is
    /// skipped, and the lock is set synchronously inside StartCoroutine.
    /// </summary>
    public void SetMouseLockAfterFrameDelay(bool mouseLocked, int frameDelay)
    {
        StartCoroutine(SetMouseLockAfterFrameDelayAsync(mouseLocked, frameDelay));
    }

    IEnumerator SetMouseLockAfterFrameDelayAsync(bool mouseLocked, int frameDelay)
    {
        for (int i = 0; i < frameDelay; i++)
        {
            yield return new WaitForEndOfFrame();
        }

        MouseLocked = mouseLocked;
    }
}
