using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A two-handle slider for one rotation axis that reports handle moves to
/// TransformConstraintsPanel. A range whose min exceeds its max is shown by swapping the slider
/// values and inverting the colours, with the sides coloured on and the middle off. While the
/// colours are inverted, the handles are mapped the other way: the min handle sets the max limit
/// and the max handle sets the min limit. _colorsInversed therefore decides both what is drawn and
/// which limit each handle writes. Disabling the component greys it out and locks its child
/// sliders.
/// </summary>
public class TwoHandleSliderRotConstraints : TwoHandleSlider
{
    public enum RotationAxis
    {
        X,
        Y,
        Z
    }

    [Header("Two Handle Slider Rotational Constraints")]
    [SerializeField]
    private TransformConstraintsPanel _constraintsPanel = default;

    [SerializeField]
    private Image _leftSideImage = default;

    [SerializeField]
    private Image _middleImage = default;

    [SerializeField]
    private Image _rightSideImage = default;

    [SerializeField]
    private Color _onColor = default;

    [SerializeField]
    private Color _offColor = default;

    [SerializeField]
    private RotationAxis _axis = default;

    private bool _colorsInversed = default;
    
    /// <summary>
    /// Flips the mapping, then re-sends both handle values so that the stored limits swap to match
    /// the new colours.
    /// </summary>
    public void InverseColors()
    {
        SetColorsInversed(!_colorsInversed);
        
        OnMinHandleSlide();
        OnMaxHandleSlide();
    }

    public void SetColorsInversed(bool inverse)
    {
        _colorsInversed = inverse;

        // Inverted: both outer segments are coloured on and the middle off; otherwise the middle
        // is on and the sides off.
        if (_colorsInversed)
        {
            _leftSideImage.color = _onColor;
            _middleImage.color = _offColor;
            _rightSideImage.color = _onColor;
        }
        else
        {
            _leftSideImage.color = _offColor;
            _middleImage.color = _onColor;
            _rightSideImage.color = _offColor;
        }
    }

    public void UpdateWithLimits(float minValue, float maxValue)
    {
        // Example: limits 300 and 60 are stored as slider values 60 and 300, and the colours are
        // inverted.
        if (minValue > maxValue)
        {
            minSliderValue = maxValue;
            maxSliderValue = minValue;
        }
        else
        {
            minSliderValue = minValue;
            maxSliderValue = maxValue;
        }

        SetColorsInversed(minValue > maxValue);
    }

    public void OnMinHandleSlide()
    {
        // The dragged handle's label is drawn above the other one.
        _minValueLabelPanel.sortingOrder = 2;
        _maxValueLabelPanel.sortingOrder = 1;

        // Mathf.Lerp clamps the handle value to 0..1; with a 0 to 360 range, a value of 0.25 gives
        // 90.
        _minValue = Mathf.Lerp(_valueRange.x, _valueRange.y, _sliderMin.value);

        switch (_axis)
        {
            case RotationAxis.X:
                // Not inverted: the min handle sets the min limit. Inverted: it sets the max
                // limit.
                if (!_colorsInversed)
                {
                    _constraintsPanel.OnRotationLimitXMinSet(_minValue);
                }
                else
                {
                    _constraintsPanel.OnRotationLimitXMaxSet(_minValue);
                }
                break;
            case RotationAxis.Y:
                if (!_colorsInversed)
                {
                    _constraintsPanel.OnRotationLimitYMinSet(_minValue);
                }
                else
                {
                    _constraintsPanel.OnRotationLimitYMaxSet(_minValue);
                }
                break;
            case RotationAxis.Z:
                if (!_colorsInversed)
                {
                    _constraintsPanel.OnRotationLimitZMinSet(_minValue);
                }
                else
                {
                    _constraintsPanel.OnRotationLimitZMaxSet(_minValue);
                }
                break;
        }

        // Keeps the handles ordered by pushing max 0.01 beyond min when the min handle passes it.
        if (minSliderValue > maxSliderValue)
        {
            maxSliderValue = minSliderValue + 0.01f;
        }
        
        UpdateBothLabels();
    }

    public void OnMaxHandleSlide()
    {
        _maxValueLabelPanel.sortingOrder = 2;
        _minValueLabelPanel.sortingOrder = 1;

        // The max handle is measured from the far end: a value of 0.25 gives 270 on a 0 to 360
        // range.
        _maxValue = Mathf.Lerp(_valueRange.x, _valueRange.y, 1 - _sliderMax.value);

        switch (_axis)
        {
            case RotationAxis.X:
                if (!_colorsInversed)
                {
                    _constraintsPanel.OnRotationLimitXMaxSet(_maxValue);
                }
                else
                {
                    _constraintsPanel.OnRotationLimitXMinSet(_maxValue);
                }
                break;
            case RotationAxis.Y:
                if (!_colorsInversed)
                {
                    _constraintsPanel.OnRotationLimitYMaxSet(_maxValue);
                }
                else
                {
                    _constraintsPanel.OnRotationLimitYMinSet(_maxValue);
                }
                break;
            case RotationAxis.Z:
                if (!_colorsInversed)
                {
                    _constraintsPanel.OnRotationLimitZMaxSet(_maxValue);
                }
                else
                {
                    _constraintsPanel.OnRotationLimitZMinSet(_maxValue);
                }
                break;
        }

        // The mirror rule: min is pulled 0.01 below max when the max handle passes it.
        if (maxSliderValue < minSliderValue)
        {
            minSliderValue = maxSliderValue - 0.01f;
        }

        UpdateBothLabels();
    }
    
    private void OnDisable()
    {
        foreach (Slider slider in GetComponentsInChildren<Slider>())
        {
            slider.enabled = false;
        }
        // A CanvasGroup must be on this object, or GetComponent returns null and setting alpha
        // throws.
        GetComponent<CanvasGroup>().alpha = 0.3f;
    }
    
    private void OnEnable()
    {
        foreach (Slider slider in GetComponentsInChildren<Slider>())
        {
            slider.enabled = true;
        }
        GetComponent<CanvasGroup>().alpha = 1f;
    }
}
