/*
 * Builds a range picker from two Sliders that each run from 0 to 1, with the max slider reversed
 * so that its value 0 means the top of the range. Each handle's slide handler clamps the other
 * slider so the two values never sum past 1. OnSlide then lerps both values into the value range
 * and refreshes the labels. The middle label and the max background are sized to the gap between
 * the handles.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Implements dual handles to a slider and lerps between them.</summary>
public class TwoHandleSlider : MonoBehaviour
{
    [SerializeField] protected Slider _sliderMin;
    [SerializeField] protected Slider _sliderMax;
    [SerializeField] protected float _minValue;
    [SerializeField] protected float _maxValue;
    [SerializeField] protected Vector2 _valueRange = new(0, 100000000);
    [SerializeField] private RectTransform _sliderMaxBackground;

    [Header("Value Labels")]
    [SerializeField] protected TextMeshProUGUI _minValueLabel;
    [SerializeField] protected string _minLabelFormatString = "{0:N0}MB";
    [SerializeField] protected Canvas _minValueLabelPanel;
    [SerializeField] protected TextMeshProUGUI _maxValueLabel;
    [SerializeField] protected string _maxLabelFormatString = "{0:N0}MB";
    [SerializeField] protected Canvas _maxValueLabelPanel;
    [SerializeField] protected bool _castValuesToInt = true;

    [Header("Region Labels")]
    [SerializeField] private TextMeshProUGUI _midRegionLabel;
    [SerializeField] private RectTransform _midRegionLabelRect;

    public event System.Action<float, float> SliderValuesChanged;

    #region Interface
    public float minSliderValue
    {
        get => _minValue;
        set
        {
            _minValue = value;
            _sliderMin.SetValueWithoutNotify((_minValue - _valueRange.x) / (_valueRange.y - _valueRange.x));
            UpdateMinLabel();
        }
    }

    public float maxSliderValue
    {
        get => _maxValue;
        set
        {
            _maxValue = value;
            // Reversed mapping: with a range of 0 to 100 and a max of 80, the slider is set to 1 -
            // 0.8 = 0.2.
            _sliderMax.SetValueWithoutNotify(1 - (_maxValue - _valueRange.x) / (_valueRange.y - _valueRange.x));
            UpdateMaxLabel();
        }
    }

    #endregion

    #region Unity Lifecycles

    public void Start()
    {
        // The higher sorting order draws that label panel on top; each slide handler raises its
        // own handle's label.
        _minValueLabelPanel.sortingOrder = 2;
        _maxValueLabelPanel.sortingOrder = 1;
        OnSlide();
    }

    public void OnMinHandleSlide()
    {
        _minValueLabelPanel.sortingOrder = 2;
        _maxValueLabelPanel.sortingOrder = 1;
        // Keeps min plus max at 1 or less, so the max handle never passes the min. Example: min
        // 0.7 limits max to 0.3, which is 70% of the range.
        _sliderMax.SetValueWithoutNotify(Mathf.Clamp(_sliderMax.value, 0.0f, 1.0f - _sliderMin.value));
        OnSlide();
    }

    public void OnMaxHandleSlide()
    {
        _maxValueLabelPanel.sortingOrder = 2;
        _minValueLabelPanel.sortingOrder = 1;
        _sliderMin.SetValueWithoutNotify(Mathf.Clamp(_sliderMin.value, _sliderMin.minValue, 1.0f - _sliderMax.value));
        OnSlide();
    }

    #endregion

    #region Private Methods

    private void OnSlide()
    {
        this._minValue = Mathf.Lerp(_valueRange.x, _valueRange.y, _sliderMin.value);
        // Undoes the reversal: a max slider value of 0.3 over a range of 0 to 100 gives 70.
        this._maxValue = Mathf.Lerp(_valueRange.x, _valueRange.y, 1 - _sliderMax.value);
        UpdateBothLabels();
    }

    protected void UpdateBothLabels()
    {
        this.UpdateMinLabel();
        this.UpdateMaxLabel();
    }

    protected void UpdateMinLabel()
    {
        // With the cast on, the value is truncated before formatting, so 1234.9 is formatted as
        // 1234.
        if (_minValueLabel != null)
            _minValueLabel.text = string.Format(_minLabelFormatString,
                _castValuesToInt ? (int)_minValue : _minValue);
        this.UpdateMidRegionLabel();
    }

    protected void UpdateMaxLabel()
    {
        if (_maxValueLabel != null)
            _maxValueLabel.text = string.Format(_maxLabelFormatString,
                _castValuesToInt ? (int)_maxValue : _maxValue);
        this.UpdateMidRegionLabel();
    }

    private void UpdateMidRegionLabel()
    {
        float containerWidth = _midRegionLabelRect.rect.width;

        // distance from left to min handle
        float paddingLeft =  containerWidth * ((_minValue - _valueRange.x) / (_valueRange.y - _valueRange.x));
        // distance from right to max handle
        float paddingRight =  containerWidth - (containerWidth * ((_maxValue - _valueRange.x) / (_valueRange.y - _valueRange.x)));
        // distance from separate handle to the other
        float region = containerWidth - (paddingLeft + paddingRight);
        
        // Example: width 200, range 0 to 100, min 20 and max 70 give a left inset of 40, a right
        // inset of 60 and a region of 100. The mid label starts 40 from the left and is 100 wide,
        // and the max background reaches 110 in from the right, to the middle of the gap.
        _midRegionLabel.rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, paddingLeft, region);
        _sliderMaxBackground.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Right, 0, paddingRight + region / 2);
    }

    #endregion
}
