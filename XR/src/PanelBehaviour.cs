/*
 * Lets a desktop user grab a gazed-at panel, push or pull it along the gaze and resize it with the
 * arrow pad. Gaze enter subscribes the trigger and arrow pad handlers and gaze exit removes them,
 * so input reaches the panel under the gaze. A trigger press with the mouse locked reparents the
 * panel to the pointer transform, keeping its world pose, so it follows the view; release or gaze
 * exit returns it to its initial parent. Arrow pad events store one frame's push and scale
 * amounts, which Update applies and then clears.
 */
using UnityEngine;
using XR.General;

public class PanelBehaviour : MonoBehaviour, IGazeEnterExitHandler
{
    [Header("Default Panel Behaviour Properties")]
    [SerializeField] private bool _movable = true;
    [SerializeField] private bool _resizable = true;
    [SerializeField] private float _pushPullSensitivity = 1.0f;
    [SerializeField] private float _scaleSensitivity = 1.0f;
    [SerializeField] private float _minScale = 0.1f;

    private GazeManagerDesktop _gazeManager;
    private GestureManagerDesktop _gestureManagerDesktop;
    private Transform _initialParent;
    private bool _gazeOverPanel;
    private bool _isGrabbed;
    private float _pushPullValue;
    private float _scaleValue;
    private float _initialScale;
    
    protected virtual void Start()
    {
        _gazeManager = GazeManagerDesktop.Instance;
        _gestureManagerDesktop = GestureManagerDesktop.Instance;
        _initialParent = transform.parent;
        // The x component stands for the whole scale, since resizing writes all three axes by the
        // same amount.
        _initialScale = transform.localScale.x;
    }
    
    protected virtual void Update()
    {
        if (_isGrabbed)
        {
            if (_movable && _pushPullValue != 0)
            {
                transform.position += _gazeManager.GazeDirection * (_pushPullValue * _pushPullSensitivity * Time.deltaTime);
            }
            if (_resizable && _scaleValue != 0)
            {
                // Growth is relative to the starting scale: with initial scale 2, input 0.4 and
                // sensitivity 1, the scale rises by 0.8 per second.
                transform.localScale += Vector3.one * _initialScale *(_scaleValue * _scaleSensitivity * Time.deltaTime);
                // The floor is the initial scale times _minScale, e.g. 2 × 0.1 = 0.2.
                if (transform.localScale.x < _initialScale * _minScale)
                {
                    transform.localScale = Vector3.one * _initialScale * _minScale;
                }
            }
        }
        // Cleared every frame, so motion continues only while arrow pad events keep arriving.
        _pushPullValue = 0;
        _scaleValue = 0;
    }

    protected virtual void OnDestroy()
    {
        GestureManagerDesktop.Instance.PointerTriggerPressed  -= OnPointerTriggerPressed;
        GestureManagerDesktop.Instance.PointerTriggerReleased  -= OnPointerTriggerReleased;
        GestureManagerDesktop.Instance.ArrowPadPressed  -= OnArrowPadPressed;
    }

    public void ClosePanel()
    {
        Debug.LogError("Some inherited class called PanelBehaviour ClosePanel");
    }

    public void ForceDockPanel()
    {
        Debug.LogError("Some inherited class called PanelBehaviour ForceDockPanel");
    }

    public void ReInitializePanel()
    {
        Debug.LogError("Some inherited class called PanelBehaviour ReInitializePanel");
    }

    private void OnPointerTriggerPressed()
    {
        if (_movable)
        {
            if (_gazeOverPanel)
            {
                if(PlayerManager.Instance.MouseLocked)
                {
                    transform.SetParent(_gazeManager.FPSPointerManagerTransform, true);
                    _isGrabbed = true;
                }
            }
        }
    }

    private void OnPointerTriggerReleased()
    {
        transform.SetParent(_initialParent, true);
        _isGrabbed = false;
    }

    public void OnGazeEnter(IGazeRay a)
    {
        _gazeOverPanel = true;
        _gestureManagerDesktop.PointerTriggerPressed += OnPointerTriggerPressed;
        _gestureManagerDesktop.PointerTriggerReleased += OnPointerTriggerReleased;
        _gestureManagerDesktop.ArrowPadPressed += OnArrowPadPressed;
    }

    public void OnGazeExit(IGazeRay a)
    {
        _gazeOverPanel = false;
        // Losing gaze also drops any grab and restores the original parent.
        OnPointerTriggerReleased();
        _gestureManagerDesktop.PointerTriggerPressed -= OnPointerTriggerPressed;
        _gestureManagerDesktop.PointerTriggerReleased -= OnPointerTriggerReleased;
        _gestureManagerDesktop.ArrowPadPressed -= OnArrowPadPressed;
    }

    public string GetName() => name;

    public void OnArrowPadPressed(Vector2 arrowPadValue)
    {
        if (_isGrabbed)
        {
            // Only the dominant axis counts, and the 0.1 dead zone is subtracted: (0, 0.5) gives
            // push 0.4, (0.3, 0.5) still gives push 0.4 but no scale, and (-0.5, 0) gives scale
            // -0.4.
            if (arrowPadValue.y > 0.1f && arrowPadValue.y > 0.1f + Mathf.Abs(arrowPadValue.x))
            {
                _pushPullValue = arrowPadValue.y - 0.1f;
            }
            else if (arrowPadValue.y < 0.1f && arrowPadValue.y < -0.1f -Mathf.Abs(arrowPadValue.x))
            {
                _pushPullValue = arrowPadValue.y + 0.1f;
            }
            if (arrowPadValue.x > 0.1f && arrowPadValue.x > 0.1f + Mathf.Abs(arrowPadValue.y))
            {
                _scaleValue = arrowPadValue.x - 0.1f;
            }
            else if (arrowPadValue.x < 0.1f && arrowPadValue.x < -0.1f -Mathf.Abs(arrowPadValue.y))
            {
                _scaleValue = arrowPadValue.x + 0.1f;
            }
        }
    }
}
