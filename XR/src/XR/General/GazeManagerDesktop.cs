using UnityEngine;
using XR.General;

/// <summary>
/// The desktop gaze: each frame a ray is cast from the first-person pointer (the centre of the
/// screen) and handed to BaseGazeManager, which sets the focused object and raises the gaze events.
/// </summary>
public class GazeManagerDesktop : BaseGazeManager, IGazeRay
{
    [SerializeField] private Camera _fpsCamera;
    [SerializeField] private Camera _uiCamera;
    [SerializeField] private Transform _fpsPointerManagerTransform;
    [SerializeField] private GameObject _fadeCanvas;
    [SerializeField] private float _emulatedHeight = 1.7f;
    [SerializeField] private int _raycastLayers = ~0;

    private RaycastHit _hit;

    /// <summary>
    /// The first-person camera the desktop player looks through.
    /// </summary>
    public Camera FPSCamera => _fpsCamera;

    /// <summary>
    /// The camera the world-space UI canvases are drawn for.
    /// </summary>
    public Camera UICamera => _uiCamera != null ? _uiCamera : _fpsCamera;

    /// <summary>
    /// The camera currently viewed through; on desktop always the first-person camera.
    /// </summary>
    public Camera CurrentCamera => _fpsCamera;

    /// <summary>
    /// The transform the gaze ray starts from and points along; the FPS camera's when none is set.
    /// </summary>
    public Transform FPSPointerManagerTransform =>
        _fpsPointerManagerTransform != null ? _fpsPointerManagerTransform : (_fpsCamera != null ? _fpsCamera.transform : transform);

    /// <summary>
    /// The full-screen canvas shown while scenes change.
    /// </summary>
    public GameObject FadeCanvas => _fadeCanvas;

    /// <summary>
    /// The eye height of the emulated (non-tracked) desktop head above the floor.
    /// </summary>
    public float EmulatedHeight => _emulatedHeight;

    /// <summary>
    /// True when this frame's ray hit a collider.
    /// </summary>
    public bool IsHit { get; private set; }

    /// <summary>
    /// This frame's raycast result; only meaningful while IsHit.
    /// </summary>
    public RaycastHit Hit => _hit;

    /// <summary>
    /// The layer of the object hit this frame, or -1 when nothing was hit.
    /// </summary>
    public int HitLayer => IsHit && _hit.transform != null ? _hit.transform.gameObject.layer : -1;

    /// <summary>
    /// The orientation of the gaze as Euler angles.
    /// </summary>
    public Vector3 GazeOrientation => FPSPointerManagerTransform.eulerAngles;

    /// <summary>
    /// Shows or hides the fade canvas.
    /// </summary>
    public void SetFadeCanvasState(bool state)
    {
        if (_fadeCanvas != null)
        {
            _fadeCanvas.SetActive(state);
        }
    }

    /// <summary>
    /// Sets the emulated eye height and raises the first-person camera to it.
    /// </summary>
    public override void SetCameraHeight(float height)
    {
        _emulatedHeight = height;
        if (_fpsCamera != null)
        {
            Vector3 position = _fpsCamera.transform.localPosition;
            _fpsCamera.transform.localPosition = new Vector3(position.x, height, position.z);
        }
    }

    private void Awake()
    {
        OnAwake(this);
    }

    private void Update()
    {
        Transform pointer = FPSPointerManagerTransform;
        Vector3 origin = pointer.position;
        Vector3 direction = pointer.forward;
        IsHit = Physics.Raycast(origin, direction, out _hit, MaxFocusDistance, _raycastLayers);
        OnUpdate(origin, direction, IsHit, _hit);
    }
}
