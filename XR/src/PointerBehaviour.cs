/*
 * Drives a laser pointer and cursor on its networked parent object. On the hosting side with
 * authority it hides its own visuals and, every sixth frame, copies the gaze origin, orientation
 * and distance onto the parent, then sends them by server RPC when they have changed. On other
 * instances SetTransform supplies the target pose and length, which Update eases toward while
 * stretching the laser and placing the cursor. The laser visual state follows the
 * PointerNetworkBehaviour network variable, which the owner also writes.
 */
using UnityEngine;
using XR.General;
using XRServer;

public class PointerBehaviour : MonoBehaviour, IPointerBehaviour
{
    [SerializeField] private GameObject visuals;
    [SerializeField] private Transform pointer;
    [SerializeField] private Transform cursor;
    [SerializeField] private GameObject pointerStart;
    [SerializeField] private GameObject pointerEnd;
    
    public PointerNetworkBehaviour PointerNetworkBehaviour
    {
        get { return _pointerNetworkBehaviour; }
    }

    private const int UPDATE_FRAMES = 6;
    /// <summary>
    /// Starting at 1 makes the first hosted frame send at once; after that a send happens once
    /// every UPDATE_FRAMES frames.
    /// </summary>
    private int _updateFrame = 1;

    private GazeManagerDesktop _gazeManager;

    /// <summary>
    /// x and y give the beam its thin cross-section; z is overwritten with the length on each
    /// update.
    /// </summary>
    private Vector3 _pointerScale = new Vector3(0.002f, 0.002f, 0.0f);
    private Vector3 _pointerPosition = new Vector3(0.0f, 0.0f, 0.0f);
    private Vector3 _cursorPosition = new Vector3(0.0f, 0.0f, 0.0f);

    private Transform _networkTransform;
    private PointerNetworkBehaviour _pointerNetworkBehaviour;
    private Vector3 _position;
    private Quaternion _rotation;
    private float _length;
    
    private Vector3 _positionVel = Vector3.zero;
    private Vector3 _lastPositionSent = Vector3.zero;
    private Vector3 _lastRotationSent = Vector3.zero;
    private float _lastDistanceSent = 0.0f;
    
    public bool IsHosting { get; set; }

    /// <summary>
    /// Only stores the target; Update eases the parent toward it over the following frames.
    /// </summary>
    public void SetTransform(Vector3 position, Vector3 rotation, float length)
    {
        _position = position;
        _rotation = Quaternion.Euler(rotation);
        _length = length;
    }

    private void OnLaserVisualStateChanged(PointerNetworkBehaviour.LaserVisualState previousLaserVisualState, PointerNetworkBehaviour.LaserVisualState currentLaserVisualState)
    {
        SetLaserVisualState(currentLaserVisualState);
    }

    public void SetLaserVisualState(PointerNetworkBehaviour.LaserVisualState laserVisualState)
    {
        // The owner writes the network variable so that other instances receive the same visual
        // state.
        if (_pointerNetworkBehaviour != null && _pointerNetworkBehaviour.IsOwner)
        {
            _pointerNetworkBehaviour.CurrentLaserVisualState.Value = laserVisualState;
        }
        
        // FullLaser shows the beam and cursor, PartialLaser the start and end pieces,
        // LaserWithCursor the cursor only; any other state hides all four.
        pointer.gameObject.SetActive(laserVisualState == PointerNetworkBehaviour.LaserVisualState.FullLaser);
        pointerStart.gameObject.SetActive(laserVisualState == PointerNetworkBehaviour.LaserVisualState.PartialLaser);
        pointerEnd.gameObject.SetActive(laserVisualState == PointerNetworkBehaviour.LaserVisualState.PartialLaser);
        
        bool showCursor = laserVisualState == PointerNetworkBehaviour.LaserVisualState.FullLaser ||
                          laserVisualState == PointerNetworkBehaviour.LaserVisualState.LaserWithCursor;

        cursor.gameObject.SetActive(showCursor);
    }

    // Start is called before the first frame update
    void Start()
    {
        _gazeManager = BaseGazeManager.Instance;

        // The component must sit under the networked object, since the pose is applied to the
        // parent and its PointerNetworkBehaviour is read there.
        _networkTransform = transform.parent;

        _pointerNetworkBehaviour = _networkTransform.GetComponent<PointerNetworkBehaviour>();
        
        // Applies the current value before subscribing, so the first visual state is shown even if
        // it never changes.
        SetLaserVisualState(_pointerNetworkBehaviour.CurrentLaserVisualState.Value);
        _pointerNetworkBehaviour.CurrentLaserVisualState.OnValueChanged += OnLaserVisualStateChanged;
    }

    private void OnDestroy()
    {
        _pointerNetworkBehaviour.CurrentLaserVisualState.OnValueChanged -= OnLaserVisualStateChanged;
    }

    void Update()
    {
        if (!BaseNetworkClientMain.Instance.IsConnected)
        {
            // Once disconnected the component turns itself off, and Update stops until it is
            // enabled again.
            enabled = false;
            return;
        }

        if (IsHosting && gameObject.HasAuthority())
        {
            // With UPDATE_FRAMES at 6: 1 goes to 0 and sends, resets to 6, then five frames count
            // 5 to 1 and the sixth sends again.
            if (--_updateFrame == 0)
            {
                _updateFrame = UPDATE_FRAMES;
                
                if (visuals.activeInHierarchy)
                {
                    visuals.SetActive(false);
                }
                
                _networkTransform.position = _gazeManager.Origin;
                _networkTransform.eulerAngles = _gazeManager.GazeOrientation;
                
                // Local values are sent so that receivers apply them relative to their own parent
                // hierarchy.
                Vector3 position = _networkTransform.localPosition;
                Vector3 rotation = _networkTransform.localEulerAngles;
                float distance = _gazeManager.Distance;

                // Skips the RPC when nothing moved since the last send.
                if (position != _lastPositionSent || rotation != _lastRotationSent || distance != _lastDistanceSent)
                {
                    _lastPositionSent = position;
                    _lastRotationSent = rotation;
                    _lastDistanceSent = distance;

                    _pointerNetworkBehaviour.SetClientTransformServerRpc(position, rotation, distance);
                }
            }
        }
        else
        {
            if (!visuals.activeInHierarchy)
            {
                visuals.SetActive(true);
            }
            
            // SmoothDamp with a 0.1 s smoothing time eases the parent toward the latest received
            // position.
            _networkTransform.localPosition = Vector3.SmoothDamp(_networkTransform.localPosition, _position, ref _positionVel, 0.1f);
            // At 60 fps the blend factor is about 0.33 of the remaining angle each frame; above 1
            // it snaps to the target.
            _networkTransform.localRotation = Quaternion.Lerp(_networkTransform.localRotation, _rotation, Time.deltaTime * 20.0f);
            
            if (_pointerNetworkBehaviour.CurrentLaserVisualState.Value == PointerNetworkBehaviour.LaserVisualState.FullLaser)
            {
                // The beam is scaled to the length and centered at its midpoint, so a length of 4
                // gives z scale 4 at z 2, spanning the parent origin to the tip.
                _pointerScale.z = _length;
                _pointerPosition.z = _length / 2.0f;

                pointer.localScale = _pointerScale;
                pointer.localPosition = _pointerPosition;
            }

            // The cursor sits at the tip in every state, even when it is hidden.
            _cursorPosition.z = _length;
            cursor.localPosition = _cursorPosition;
        }
    }
}
