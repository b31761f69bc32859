/*
 * Drives one placed pointer pin: it colours the pin and its minimap entry, shows a name tooltip
 * after a gaze dwell, and keeps the pin readable as the CAD model is scaled. Start records the
 * unscaled sizes and then subscribes to the model's scale event, so AdjustPinScale always divides
 * those recorded sizes rather than the current ones. Gaze enter starts a delayed reveal coroutine
 * and gaze exit hides the tooltip at once; both share the _hovered flag, which the coroutine
 * rechecks every frame. OnDestroy removes the scale subscription.
 */
using Solrelia.Minimap;
using TMPro;
using UnityEngine;
using XR.General;
using XR.CADLoad;
using XR.CADModel;
using System.Collections;
using Tallafen.ProductionLayout;

public class PointerPinBehaviour : MonoBehaviour, IGazeEnterExitHandler
{
    [SerializeField] private float _delayTime = 0.5f;
    [SerializeField] private Transform _pointerPinNameAnchor = default;
    [SerializeField] private GameObject _pointerPinNameCanvas = default;
    [SerializeField] private TextMeshProUGUI _pointerPinName = default;
    [SerializeField] private LookAtCamera _lookAtCamera = default;

    private bool _hovered = false;
    private bool _isClientPin = false;

    private Vector3 _originalPointerScale = default;
    private Vector3 _originalTooltipScale = default;
    private CADModelViewModel _scaleActionSubscriptionReference = null;

    public void SetPointerPinName(string username)
    {
        // Marks the pin as belonging to a named user, which lets OnGazeEnter show its name
        // regardless of placement mode.
        _isClientPin = true;
        _pointerPinName.text = username;

        MinimapElement element = GetComponent<MinimapElement>();
        if (element != null)
        {
            element.SetElementTooltip("Pin", username);
        }
    }

    public void SetMaterial(Material pinMaterial)
    {
        // Assigning .material gives this renderer its own material instance; the minimap element
        // takes the same colour.
        _ = GetComponentInChildren<MeshRenderer>().material = pinMaterial;

        MinimapElement element = GetComponent<MinimapElement>();
        if (element != null)
        {
            element.SetElementColor(pinMaterial.color);
        }
    }

    public void SetAsLocalPin()
    {
        MinimapElement element = GetComponent<MinimapElement>();
        if (element != null)
        {
            element.SetElementTooltip("Pin", "Placed by you");
        }
    }

    public void SubscribeToCADAction()
    {
        // The view model is looked up on the hierarchy root, so the pin must already be parented
        // under the model when this runs.
        CADModelViewModel CADModelViewModel = transform.root.GetComponent<CADModelViewModel>();
        if (CADModelViewModel != null)
        {
            CADModelViewModel.OnScaleChanged += AdjustPinScale;
            _scaleActionSubscriptionReference = CADModelViewModel;

            // Applies the current model scale immediately, using its x component as the uniform
            // factor.
            AdjustPinScale(CADModelViewModel.transform.localScale.x);
        }
    }

    public void UnsubscribeFromCADAction()
    {
        if (_scaleActionSubscriptionReference != null)
        {
            _scaleActionSubscriptionReference.OnScaleChanged -= AdjustPinScale;
        }
    }

    public void OnGazeEnter(IGazeRay gazeRay)
    {
        // Pins without a username only reveal their name while pointer placement is active and the
        // local user is not the presenter.
        if(!_isClientPin)
        { 
            if(!PointerPlacementBehaviour.Instance.Active || (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter))
            {
                return;
            }
        }

        BeginDisplayingName();
    }

    public void OnGazeExit(IGazeRay gazeRay)
    {
        BeginHidingName();
    }

    public string GetName()
    {
        return this.name;
    }

    private void BeginDisplayingName()
    {
        _hovered = true;
        _lookAtCamera.enabled = true;
        StartCoroutine(ShowPointerName());
    }

    private void BeginHidingName()
    {
        _hovered = false;
        _lookAtCamera.enabled = false;
        _pointerPinNameCanvas.SetActive(false);
    }

    private IEnumerator ShowPointerName()
    {
        // Counts the delay down by frame time; for example, 0.5 s at 60 fps takes about 30 frames.
        // Leaving gaze ends the wait, and the canvas stays hidden.
        float remainingTimeToShow = _delayTime;
        while (remainingTimeToShow > 0 && _hovered)
        {
            remainingTimeToShow -= Time.deltaTime;
            yield return null;
        }

        if (_hovered)
        {
            _pointerPinNameCanvas.SetActive(true);
        }
    }

    private IEnumerator ForcedCanvasClose()
    {
        // Runs after the frame, so a canvas left active from a previous enable is hidden unless
        // the pin is hovered by then.
        yield return new WaitForEndOfFrame();

        if (_pointerPinNameCanvas.activeInHierarchy && !_hovered)
        {
            _pointerPinNameCanvas.SetActive(false);
        }
    }

    private void AdjustPinScale(float scale)
    {
        // A zero or negative scale would divide by zero or flip the pin, so it is rejected.
        if (scale <= 0)
        {
            Debug.LogError("PointerPinBehaviour AdjustPinScale");
            return;
        }

        Vector3 inverse = new Vector3(1.0f / scale, 1.0f / scale, 1.0f / scale);

        // Above 1 the whole pin shrinks by the inverse, so scale 2 turns an original (1,1,1) into
        // (0.5,0.5,0.5). At or below 1, only the name anchor is resized instead: scale 0.5 doubles
        // its original size, and the pin keeps whatever size it last had.
        if (scale > 1)
        {
            transform.localScale = Vector3.Scale(_originalPointerScale, inverse);
        }
        else if(_pointerPinNameAnchor != null)
        {
            _pointerPinNameAnchor.localScale = Vector3.Scale(_originalTooltipScale, inverse);
        }
    }

    private void OnEnable()
    {
        StartCoroutine(ForcedCanvasClose());
    }

    private void Start()
    {
        // Must run before SubscribeToCADAction, because the immediate AdjustPinScale call scales
        // from these stored values.
        _originalPointerScale = transform.localScale;
        if(_pointerPinNameAnchor != null)
        {
            _originalTooltipScale = _pointerPinNameAnchor.localScale;
        }

        SubscribeToCADAction();
    }

    private void OnDestroy()
    {
        UnsubscribeFromCADAction();
    }
}
