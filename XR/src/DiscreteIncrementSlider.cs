/*
 * Wraps a Unity Slider so it moves in whole steps from 0 to the increment count, and maps each
 * step to min plus step times increment size. Initialise finds the Slider, hooks its change event
 * and pushes that step range on first use. Every public entry point calls Initialise first, so
 * access before Awake still works. Changing the minimum or the increment settings reapplies the
 * Slider settings.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[RequireComponent(typeof(Slider))]
public class DiscreteIncrementSlider : MonoBehaviour
{
    [SerializeField] private float _minValue = 0.0f;
    [SerializeField] private float _incrementSize = 0.25f;
    [SerializeField] private int _numberOfIncrements = 5;
    /// <summary>
    /// Invoked with no arguments on every Slider change, including a change from
    /// SetValueToNearestPossibleIncrement with notify on.
    /// </summary>
    [SerializeField] private UnityEvent IncrementSliderValueChanged;

    private Slider _linkedSlider;
    private bool _hasInitialised = false;

    public float Value
    {
        get
        {
            Initialise();
            return ConvertSliderValueToDiscreteValue(_linkedSlider.value);
        }
    }

    public float MinValue
    {
        get => _minValue;
        set
        {
            _minValue = value; 
            EnsureSliderSettings();
        }
    }

    /// <summary>
    /// Example: min 0, size 0.25 and 5 increments give a maximum of 1.25.
    /// </summary>
    public float MaxValue => _minValue + _numberOfIncrements * _incrementSize;

    public void SetDiscreteSliderValues(float minValue, float incrementSize, int numberOfIncrements)
    {
        _minValue = minValue;
        _incrementSize = incrementSize;
        _numberOfIncrements = numberOfIncrements;
        EnsureSliderSettings();
    }

    public void SetValueToNearestPossibleIncrement(float value, bool withNotify = true)
    {
        Initialise();
        float sliderValue = ConvertDiscreteValueToSliderValue(value);
        if (withNotify)
            _linkedSlider.value = sliderValue;
        else
            _linkedSlider.SetValueWithoutNotify(sliderValue);
    }

    /// <summary>
    /// The flag is set before EnsureSliderSettings runs, because that method calls back into
    /// Initialise; in the other order the two would recurse without end.
    /// </summary>
    private void Initialise()
    {
        if (!_hasInitialised)
        {
            _linkedSlider = GetComponent<Slider>();
            _linkedSlider.onValueChanged.AddListener(OnSliderValueChanged);
            _hasInitialised = true;
            EnsureSliderSettings();
        }
    }

    private void EnsureSliderSettings()
    {
        Initialise();
        _linkedSlider.wholeNumbers = true;
        _linkedSlider.minValue = 0;
        _linkedSlider.maxValue = _numberOfIncrements;
    }

    private void OnSliderValueChanged(float value)
    {
        if (IncrementSliderValueChanged != null)
            IncrementSliderValueChanged.Invoke();
    }

    private float ConvertSliderValueToDiscreteValue(float sliderActualValue)
    {
        return _minValue + (sliderActualValue * _incrementSize);
    }

    private float ConvertDiscreteValueToSliderValue(float value)
    {
        float clampedValue = Mathf.Clamp(value, this.MinValue, this.MaxValue);
        // Clamps to the range, rounds to the nearest multiple of the increment size, then
        // subtracts the minimum and divides to get a step index. Example: min 0, size 0.25 and
        // value 0.6 give round(2.4) = 2, so 0.5, so step 2.
        float rejigged = Mathf.Round(clampedValue / _incrementSize) * _incrementSize - this.MinValue;
        return rejigged / _incrementSize;
    }

    private void Awake()
    {
        Initialise();
    }
}
