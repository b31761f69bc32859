/*
 * Points a pulsing world-space indicator at a single attention target once that target has stayed
 * off-screen long enough. Each frame Update projects the target into the viewport of the current
 * camera, which follows ApplicationManager's camera-change event. While the target exists, is
 * active and is out of view a timer grows, and past the target's TimeBeforeGrabAttention the
 * indicator fades along a curve while facing it. Any other case resets both timers and hides the
 * indicator.
 */
using System.Collections.Generic;
using UnityEngine;

public class WorldSpaceDirectionIndicator : MonoBehaviour
{
    public static WorldSpaceDirectionIndicator Instance { get; private set; }

    [SerializeField] private Transform _indicator;
    [SerializeField] private Material _originalIndicatorMaterial;
    [SerializeField] private AnimationCurve _fadePulseCurve;

    private WorldSpaceAttentionGrabber _target;
    private Camera _currentCamera;
    private Vector3 _targetScreenPoint;
    private bool _targetInView = false;
    [SerializeField] private float _displayIndicatorTimer;
    [SerializeField] private float _displayPulseTimer;

    private bool TargetIsValid => _target != null && !_targetInView && _target.gameObject.activeInHierarchy;
    private bool ShouldDisplayTargetIndicator => TargetIsValid && (_displayIndicatorTimer > _target.TimeBeforeGrabAttention);

    private Material _materialInstance;
    
    private List<Renderer> _indicatorRenderers;

    private void Awake()
    {
        Instance = this;
        PrepareMaterials();
        _indicator.gameObject.SetActive(false);
    }

    private void Start()
    {
        _currentCamera = Camera.main;
        ApplicationManager.Instance.OnViewingCameraChanged += OnCameraChanged;
    }

    private void OnDestroy()
    {
        ApplicationManager.Instance.OnViewingCameraChanged -= OnCameraChanged;
    }

    private void Update()
    {
        if (_target != null)
        {
            _targetScreenPoint = _currentCamera.WorldToViewportPoint(_target.transform.position); 
            // In view means in front of the camera (z > 0) and strictly inside the 0..1 viewport
            // square: (0.5, 0.5, 3) is in view, (1.2, 0.5, 3) and (0.5, 0.5, -2) are not.
            _targetInView = _targetScreenPoint.z > 0 && _targetScreenPoint.x > 0 && _targetScreenPoint.x < 1 && _targetScreenPoint.y > 0 && _targetScreenPoint.y < 1;
        }

        if (TargetIsValid)
        {
            _targetScreenPoint = _currentCamera.WorldToViewportPoint(_target.transform.position); 
            _targetInView = _targetScreenPoint.z > 0 && _targetScreenPoint.x > 0 && _targetScreenPoint.x < 1 && _targetScreenPoint.y > 0 && _targetScreenPoint.y < 1;
            // Grown before the check, so with a 5 second threshold the indicator appears on the
            // first frame after more than 5 continuous seconds out of view.
            _displayIndicatorTimer += Time.deltaTime;
            if (ShouldDisplayTargetIndicator)
            {
                _displayPulseTimer += Time.deltaTime;
                // PulseFrequency acts as the pulse period in seconds: with 2, a pulse timer of 3.5
                // gives 1.5 / 2 = 0.75 as the curve input.
                float time = (_displayPulseTimer % _target.PulseFrequency) / _target.PulseFrequency;
                SetIndicatorAlpha(_fadePulseCurve.Evaluate(time));
                _indicator.LookAt(_target.transform);
            }
        }
        else // no target, target in view or target inactive
        {
            _displayIndicatorTimer = 0.0f;
            _displayPulseTimer = 0.0f;
            SetIndicatorAlpha(0.0f);
        }
    }

    public void SetTarget(WorldSpaceAttentionGrabber attentionGrabber)
    {
        // One target is tracked; each call replaces the previous one.
        _target = attentionGrabber;
    }

    public void NotifyActiveStateChanged(WorldSpaceAttentionGrabber attentionGrabber)
    {
        if (_target == attentionGrabber)
        {
            _target = null;
        }
    }
    
    public void NotifyDestroyed(WorldSpaceAttentionGrabber attentionGrabber)
    {
        if (_target == attentionGrabber)
        {
            _target = null;
        }
    }

    private void OnCameraChanged(Camera newCamera)
    {
        _currentCamera = newCamera;
    }

    private void PrepareMaterials()
    {
        // One material copy is shared by all child renderers, so a single colour write fades the
        // whole indicator without altering the asset.
        _materialInstance = new Material(_originalIndicatorMaterial);
        _materialInstance.name = "Direction Indicator Material Instance";
        _indicatorRenderers = new List<Renderer>();
        foreach (Renderer indicatorRenderer in _indicator.GetComponentsInChildren<Renderer>())
        {
            if (indicatorRenderer != null)
            {
                indicatorRenderer.material = _materialInstance;
                _indicatorRenderers.Add(indicatorRenderer);
            }
        }
    }

    private void SetIndicatorAlpha(float alpha)
    {
        _materialInstance.color = new Color(_materialInstance.color.r, _materialInstance.color.g, _materialInstance.color.b, alpha);
        // Active only while alpha is nonzero, so a curve value of exactly 0 also hides it.
        _indicator.gameObject.SetActive(alpha != 0);
    }
}
