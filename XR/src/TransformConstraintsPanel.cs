/*
 * Binds UI controls to the transform constraints of one IConstrainable object. Each control
 * callback forwards its edit to TransformConstraintHandler for the active object. The panel then
 * reads the object's TransformConstraints back into toggles, the pivot label and sliders, using
 * SetIsOnWithoutNotify so the refresh does not fire the callbacks again.
 * UpdateActiveConstrainableObject has to run first, because most callbacks read _activeObject or
 * its constraints without a null check. An axis's limit controls are enabled only when that axis
 * is not rotation-locked and neither of the other axes has a limit, so at most one axis is limited
 * at a time.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;

public class TransformConstraintsPanel : MonoBehaviour
{
    [Header("Transform Constraints Handler")]
    [SerializeField]
    private TransformConstraintHandler _handler = default;

    [Header("Manipulation Lock Toggles")]
    [SerializeField]
    protected Toggle _lockManipulationInXToggle = default;
    [SerializeField]
    protected Toggle _lockManipulationInYToggle = default;
    [SerializeField]
    protected Toggle _lockManipulationInZToggle = default;

    [Header("Pivot Button")]
    [SerializeField]
    private Button _pivotToggle = default;
    [SerializeField]
    private TextMeshProUGUI _pivotToggleText = default;

    [Header("Rotational Lock Toggles")]
    [SerializeField]
    private Toggle _lockRotationInXToggle = default;

    [SerializeField]
    private Toggle _lockRotationInYToggle = default;

    [SerializeField]
    private Toggle _lockRotationInZToggle = default;

    [Header("Rotational Limit Sliders")]
    [SerializeField]
    private TwoHandleSliderRotConstraints _xLimitSlider = default;

    [SerializeField]
    private TwoHandleSliderRotConstraints _yLimitSlider = default;

    [SerializeField]
    private TwoHandleSliderRotConstraints _zLimitSlider = default;

    [Header("Other Rotational Limit Buttons")]
    [SerializeField]
    private ButtonBehaviour _flipXLimitsButton = default;

    [SerializeField]
    private ButtonBehaviour _flipYLimitsButton = default;

    [SerializeField]
    private ButtonBehaviour _flipZLimitsButton = default;

    [SerializeField]
    private ButtonBehaviour _refreshXLimitsButton = default;

    [SerializeField]
    private ButtonBehaviour _refreshYLimitsButton = default;

    [SerializeField]
    private ButtonBehaviour _refreshZLimitsButton = default;

    /// <summary>
    /// The object being edited; null until UpdateActiveConstrainableObject runs.
    /// </summary>
    protected IConstrainable _activeObject;
    /// <summary>
    /// Read again on each access, so it always reflects the object's current constraints; it throws
    /// while _activeObject is null.
    /// </summary>
    private TransformConstraints _activeConstraints => _activeObject.Constraints;

    /// <summary>
    /// obj must not be null: both refresh steps read its Constraints.
    /// </summary>
    public virtual void UpdateActiveConstrainableObject(IConstrainable obj)
    {
        _activeObject = obj;
        
        UpdateTogglesAndFieldswithCorrectValues();
        UpdateSliders();
    }

    /// <summary>
    /// Manipulation locks do not affect any other control, so nothing is refreshed; the toggle
    /// already shows the new state.
    /// </summary>
    public virtual void OnLockManipulationInXToggled(bool isOn)
    {
        _handler.ConstrainMX(_activeObject, isOn);
    }

    public virtual void OnLockManipulationInYToggled(bool isOn)
    {
        _handler.ConstrainMY(_activeObject, isOn);
    }

    public virtual void OnLockManipulationInZToggled(bool isOn)
    {
        _handler.ConstrainMZ(_activeObject, isOn);
    }

    /// <summary>
    /// A rotation lock changes which axis may be limited, so the toggles and limit buttons are
    /// refreshed and any limit visualisation is cleared.
    /// </summary>
    public virtual void OnLockRotationInXToggled(bool isOn)
    {
        _handler.ConstrainRX(_activeObject, isOn);
        UpdateTogglesAndFieldswithCorrectValues();
        _handler.ClearVisuals();
    }

    public virtual void OnLockRotationInYToggled(bool isOn)
    {
        _handler.ConstrainRY(_activeObject, isOn);
        UpdateTogglesAndFieldswithCorrectValues();
        _handler.ClearVisuals();
    }

    public virtual void OnLockRotationInZToggled(bool isOn)
    {
        _handler.ConstrainRZ(_activeObject, isOn);
        UpdateTogglesAndFieldswithCorrectValues();
        _handler.ClearVisuals();
    }

    /// <summary>
    /// Resets the X limits to the full 0 to 360 range, passing false as the last argument where
    /// slider edits pass true. The sliders are then redrawn, because the change did not come from
    /// them.
    /// </summary>
    public virtual void OnRefreshXLimitsPressed()
    {
        _handler.SetRxMin(_activeObject, 0, false);
        _handler.SetRxMax(_activeObject, 360, false);

        UpdateSliders();
        _handler.ClearVisuals();
    }

    public virtual void OnRefreshYLimitsPressed()
    {
        _handler.SetRyMin(_activeObject, 0, false);
        _handler.SetRyMax(_activeObject, 360, false);

        UpdateSliders();
        _handler.ClearVisuals();
    }

    public virtual void OnRefreshZLimitsPressed()
    {
        _handler.SetRzMin(_activeObject, 0, false);
        _handler.SetRzMax(_activeObject, 360, false);

        UpdateSliders();
        _handler.ClearVisuals();
    }

    /// <summary>
    /// Clamps to 0..360, so 372.5 becomes 360 and -3 becomes 0. Only toggles and limit buttons are
    /// refreshed, since the slider is the source of this value. Setting a limit can disable the
    /// other axes' limit controls.
    /// </summary>
    public virtual void OnRotationLimitXMinSet(float value)
    {
        if (_activeObject != null)
        {
            value = Mathf.Clamp(value, 0, 360);
            _handler.SetRxMin(_activeObject, value, true);
            UpdateTogglesAndFieldswithCorrectValues();
        }
    }

    public virtual void OnRotationLimitXMaxSet(float value)
    {
        if (_activeObject != null)
        {
            value = Mathf.Clamp(value, 0, 360);
            _handler.SetRxMax(_activeObject, value, true);
            UpdateTogglesAndFieldswithCorrectValues();
        }
    }

    public virtual void OnRotationLimitYMinSet(float value)
    {
        if (_activeObject != null)
        {
            value = Mathf.Clamp(value, 0, 360);
            _handler.SetRyMin(_activeObject, value, true);
            UpdateTogglesAndFieldswithCorrectValues();
        }
    }

    public virtual void OnRotationLimitYMaxSet(float value)
    {
        if (_activeObject != null)
        {
            value = Mathf.Clamp(value, 0, 360);
            _handler.SetRyMax(_activeObject, value, true);
            UpdateTogglesAndFieldswithCorrectValues();
        }
    }

    public virtual void OnRotationLimitZMinSet(float value)
    {
        if (_activeObject != null)
        {
            value = Mathf.Clamp(value, 0, 360);
            _handler.SetRzMin(_activeObject, value, true);
            UpdateTogglesAndFieldswithCorrectValues();
        }
    }

    public virtual void OnRotationLimitZMaxSet(float value)
    {
        if (_activeObject != null)
        {
            value = Mathf.Clamp(value, 0, 360);
            _handler.SetRzMax(_activeObject, value, true);
            UpdateTogglesAndFieldswithCorrectValues();
        }
    }

    /// <summary>
    /// The label shows whatever text SwapPivot returns for the new pivot.
    /// </summary>
    public void OnPivotButtonPressed()
    {
        if (_activeObject != null)
        {
            _pivotToggleText.text = _handler.SwapPivot(_activeObject);
        }
    }

    public virtual void SetRotationPivotToCentre(bool isOn)
    {
        // Only a call with isOn true acts, so a toggle turning off changes nothing.
        if (_activeObject != null & isOn)
        {
            _handler.SetRotationPivot(_activeObject, TransformConstraintHandler.PivotType.Centre);
        }
    }

    public virtual void SetRotationPivotToPivot(bool isOn)
    {
        if (_activeObject != null & isOn)
        {
            _handler.SetRotationPivot(_activeObject, TransformConstraintHandler.PivotType.Pivot);
        }
    }

    public void OnVisualiseRotationInXPressed()
    {
        _handler.VisualiseXLimits(_activeObject);
    }

    public void OnVisualiseRotationInYPressed()
    {
        _handler.VisualiseYLimits(_activeObject);
    }

    public void OnVisualiseRotationInZPressed()
    {
        _handler.VisualiseZLimits(_activeObject);
    }

    /// <summary>
    /// All writes use SetIsOnWithoutNotify, so refreshing cannot re-enter OnLockRotationInXToggled
    /// or the other toggle callbacks.
    /// </summary>
    protected void UpdateTogglesAndFieldswithCorrectValues()
    {
        _lockManipulationInXToggle.SetIsOnWithoutNotify(_activeConstraints.LockManipulationInX);
        _lockManipulationInYToggle.SetIsOnWithoutNotify(_activeConstraints.LockManipulationInY);
        _lockManipulationInZToggle.SetIsOnWithoutNotify(_activeConstraints.LockManipulationInZ);

        _lockRotationInXToggle.SetIsOnWithoutNotify(_activeConstraints.LockRotationInX);
        _lockRotationInYToggle.SetIsOnWithoutNotify(_activeConstraints.LockRotationInY);
        _lockRotationInZToggle.SetIsOnWithoutNotify(_activeConstraints.LockRotationInZ);

        // The label shows the pivot enum's name.
        _pivotToggleText.text = _activeConstraints.PivotType.ToString();
        SetLimitButtonsEnabled();
    }

    protected void UpdateSliders()
    {
        // UpdateWithLimits swaps a pair whose min exceeds its max and draws it inverted.
        _xLimitSlider.UpdateWithLimits(_activeConstraints.LocalMinXRotation, _activeConstraints.LocalMaxXRotation);
        _yLimitSlider.UpdateWithLimits(_activeConstraints.LocalMinYRotation, _activeConstraints.LocalMaxYRotation);
        _zLimitSlider.UpdateWithLimits(_activeConstraints.LocalMinZRotation, _activeConstraints.LocalMaxZRotation);

        SetLimitButtonsEnabled();
    }

    /// <summary>
    /// Resets the controls to unlocked, "Centre" and the full range without touching any object.
    /// SetLimitButtonsEnabled returns early while no object is set, so the limit buttons keep their
    /// previous state.
    /// </summary>
    protected void SetPanelToDefaults()
    {
        _lockManipulationInXToggle.SetIsOnWithoutNotify(false);
        _lockManipulationInYToggle.SetIsOnWithoutNotify(false);
        _lockManipulationInZToggle.SetIsOnWithoutNotify(false);

        _lockRotationInXToggle.SetIsOnWithoutNotify(false);
        _lockRotationInYToggle.SetIsOnWithoutNotify(false);
        _lockRotationInZToggle.SetIsOnWithoutNotify(false);

        _pivotToggleText.text = "Centre";
        SetLimitButtonsEnabled();

        _xLimitSlider.UpdateWithLimits(0f, 360f);
        _yLimitSlider.UpdateWithLimits(0f, 360f);
        _zLimitSlider.UpdateWithLimits(0f, 360f);
    }

    private void SetLimitButtonsEnabled()
    {
        if (_activeObject == null)
        {
            return;
        }
        // Example: with a Y limit set and no axis locked, X and Z limiting are disabled and Y
        // stays enabled, so only the already limited axis can be edited.
        bool xlimitingEnabled = !_activeConstraints.LockRotationInX && !_activeConstraints.LimitRotationInY && !_activeConstraints.LimitRotationInZ;
        bool ylimitingEnabled = !_activeConstraints.LockRotationInY && !_activeConstraints.LimitRotationInX && !_activeConstraints.LimitRotationInZ;
        bool zlimitingEnabled = !_activeConstraints.LockRotationInZ && !_activeConstraints.LimitRotationInX && !_activeConstraints.LimitRotationInY;
        SetLimitButtonEnabled(TransformConstraintHandler.Axis.X, xlimitingEnabled);
        SetLimitButtonEnabled(TransformConstraintHandler.Axis.Y, ylimitingEnabled);
        SetLimitButtonEnabled(TransformConstraintHandler.Axis.Z, zlimitingEnabled);
    }
    
    private void SetLimitButtonEnabled(TransformConstraintHandler.Axis axis, bool enabled)
    {
        switch (axis)
        {
            case TransformConstraintHandler.Axis.X:
                // Disabling the slider runs its OnDisable, which disables its child sliders and
                // dims it to 0.3 alpha.
                _xLimitSlider.enabled = enabled;
                _refreshXLimitsButton.interactable = enabled;
                _flipXLimitsButton.interactable = enabled;
                break;
            case TransformConstraintHandler.Axis.Y:
                _yLimitSlider.enabled = enabled;
                _refreshYLimitsButton.interactable = enabled;
                _flipYLimitsButton.interactable = enabled;
                break;
            case TransformConstraintHandler.Axis.Z:
                _zLimitSlider.enabled = enabled;
                _refreshZLimitsButton.interactable = enabled;
                _flipZLimitsButton.interactable = enabled;
                break;
        }
        
        if (!enabled)
        {
            TwoHandleSliderRotConstraints slider = GetSliderForAxis(axis);
            // A disabled axis always displays the full 0 to 360 range, whatever limits the object
            // holds.
            slider.UpdateWithLimits(0f, 360f);
        }
    }
    
    private TwoHandleSliderRotConstraints GetSliderForAxis(TransformConstraintHandler.Axis axis)
    {
        switch (axis)
        {
            case TransformConstraintHandler.Axis.X:
                return _xLimitSlider;
            case TransformConstraintHandler.Axis.Y:
                return _yLimitSlider;
            case TransformConstraintHandler.Axis.Z:
                return _zLimitSlider;
            default:
                // Any axis value other than X, Y or Z falls back to the X slider.
                return _xLimitSlider;
        }
    }
}
