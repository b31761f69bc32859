/*
 * Drives the incremental move options panel and turns the chosen step into metres through
 * IncrementValue. Settings 0 to 2 are fixed presets from _values, 3 uses the slider value and 4
 * the typed custom value; each setter also switches the layout into increment mode. The slider and
 * typed values are held in the current display unit, millimetres or inches, and OnEnable relabels
 * the presets and converts the typed value when the unit changed since the panel was last shown.
 */
using TMPro;
using Solrelia.InteractionMenu;
using UnityEngine;
using UnityEngine.UI;
using XR.General;

namespace Tallafen.ProductionLayout
{
    public class IncrementalOptionsViewModel : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI smallLabel;
        [SerializeField] private TextMeshProUGUI mediumLabel;
        [SerializeField] private TextMeshProUGUI largeLabel;

        [SerializeField] private TMP_InputField _customInputField;
        [SerializeField] private TextMeshProUGUI _customValueLabel;

        [SerializeField] private Toggle mediumToggle;
        [SerializeField] private Toggle customToggle;
        [SerializeField] private Toggle _customTextToggle;

        [SerializeField] private TextMeshProUGUI _incrementalMoveValueText;
        [SerializeField] private Slider _incrementalMoveSlider;

        [SerializeField] private LayoutBehaviour layoutBehaviour;
        [SerializeField] private InteractionMenuSelectable _incrementalToggle;

        private const float MM_INCH_CONVERSION_VALUE = 25.4f;

        /// <summary>
        /// Row 0 holds millimetre presets and row 1 inch presets, each ordered small, medium,
        /// large.
        /// </summary>
        private readonly int[][] _values = new int[][]
{
            new int[] { 20, 100, 500 },
            new int[]{ 1, 6, 12 }
};

        private int _incrementSetting;
        private int _incrementMoveSliderValue;
        private float _incrementMoveTextFieldValue;

        /// <summary>
        /// Unit row seen by OnEnable last time, 0 for millimetres; starts at 0.
        /// </summary>
        private int _previousUnits = 0;

        public float IncrementValue
        {
            get
            {
                int unitCheck = ProductionLayoutConfiguration.DimensionUnits ==
                    ProductionLayoutConfiguration.UnitType.Millimeters ? 0 : 1;

                // Millimetres with medium gives 100 × 0.001 = 0.1 metres; inches with large gives
                // 12 × 0.0254 = 0.3048 metres.
                if (_incrementSetting < 3)
                {
                    return _values[unitCheck][_incrementSetting] *
                        (unitCheck == 0 ? 0.001f : 0.0254f);
                }
                else
                {
                    // Setting 3 reads the slider value, already scaled to millimetres by
                    // OnIncrementalMoveSliderValueChanged; any setting above 3 reads the typed
                    // value.
                    return (_incrementSetting == 3 ? _incrementMoveSliderValue : _incrementMoveTextFieldValue) *
                        (unitCheck == 0 ? 0.001f : 0.0254f);
                }

            }
        }
        public void SetSmallValue()
        {
            _incrementSetting = 0;
            layoutBehaviour.SetIncrementModeOn();
        }

        public void SetMediumValue()
        {
            _incrementSetting = 1;
            layoutBehaviour.SetIncrementModeOn();
        }

        public void SetLargeValue()
        {
            _incrementSetting = 2;
            layoutBehaviour.SetIncrementModeOn();
        }

        public void SetCustomValue()
        {
            _incrementSetting = 3;
            layoutBehaviour.SetIncrementModeOn();
        }

        public void SetCustomValueText()
        {
            _incrementSetting = 4;
            layoutBehaviour.SetIncrementModeOn();
        }

        public void OnIncrementalMoveSliderValueChanged(float value)
        {
            int intValue = (int)value;
            if (ProductionLayoutConfiguration.DimensionUnits ==
                ProductionLayoutConfiguration.UnitType.Millimeters)
            {
                // In millimetre mode each slider step is 10 mm, so slider 7 gives 70mm; in inches
                // each step is one inch.
                intValue *= 10;
                _incrementalMoveValueText.text = string.Format("{0}mm", intValue);
            }
            else
            {
                _incrementalMoveValueText.text = string.Format("{0}\"", intValue);
            }
            _incrementMoveSliderValue = intValue;
        }

        public void OnIncrementalCustomValueChanged(string value)
        {
            float inputValue;
            // Text that does not parse leaves the stored value and the toggle as they were.
            if (float.TryParse(value, out inputValue))
            {
                // Any parsable entry selects the typed option's toggle, even one that is then
                // clamped.
                _customTextToggle.isOn = true;

                // If the units are mm the value is converted to mm
                float maxInputValue = ProductionLayoutConfiguration.DimensionUnits ==
                    ProductionLayoutConfiguration.UnitType.Millimeters ? _incrementalMoveSlider.maxValue * 10 :
                    _incrementalMoveSlider.maxValue;
                // The minimum is the raw slider minimum in both units, not scaled by ten.
                float minInputValue = _incrementalMoveSlider.minValue;

                // With a slider maximum of 50 in millimetres the cap is 500, so typing 800 stores
                // 500 and rewrites the field.
                if (inputValue > maxInputValue)
                {
                    inputValue = maxInputValue;
                    _customInputField.text = inputValue.ToString();
                }
                else if (inputValue < minInputValue)
                {
                    inputValue = minInputValue;
                    _customInputField.text = inputValue.ToString();
                }

                _incrementMoveTextFieldValue = inputValue;
            }
        }

        private void Awake()
        {
            // Medium is the starting preset.
            _incrementSetting = 1;
            mediumToggle.isOn = true;
        }

        private void OnEnable()
        {
            int unitCheck = ProductionLayoutConfiguration.DimensionUnits ==
                    ProductionLayoutConfiguration.UnitType.Millimeters ? 0 : 1;

            string label = unitCheck == 0 ? "mm" : "\"";

            smallLabel.text = _values[unitCheck][0].ToString() + label; ;
            mediumLabel.text = _values[unitCheck][1].ToString() + label;
            largeLabel.text = _values[unitCheck][2].ToString() + label;

            _customValueLabel.text = label;

            if (_previousUnits != unitCheck)
            {
                // Switching to millimetres multiplies by 25.4 and switching to inches divides, so
                // 2 inches becomes 50.8 mm; the result is then clamped to the same limits as typed
                // input.
                _incrementMoveTextFieldValue = unitCheck == 0 ? _incrementMoveTextFieldValue * MM_INCH_CONVERSION_VALUE : _incrementMoveTextFieldValue / MM_INCH_CONVERSION_VALUE;

                float maxValue = unitCheck == 0 ? (int)_incrementalMoveSlider.maxValue * 10 : (int)_incrementalMoveSlider.maxValue;
                _incrementMoveTextFieldValue = Mathf.Clamp(_incrementMoveTextFieldValue, _incrementalMoveSlider.minValue, maxValue);

                _customInputField.text = _incrementMoveTextFieldValue.ToString();
                _previousUnits = unitCheck;
            }

            // Re-formats the slider label in the current unit.
            Refresh();

            // The menu toggle's tooltip is off while the panel is open and turned back on in
            // OnDisable.
            _incrementalToggle.HasTooltip = false;
            TooltipManagerDesktop.Instance.HideTooltip();
        }

        private void OnDisable()
        {
            _incrementalToggle.HasTooltip = true;
        }

        public void Refresh()
        {
            OnIncrementalMoveSliderValueChanged(_incrementalMoveSlider.value);
        }

        public void OnIncrementalMoveSliderReleased()
        {
            // Acts only when the slider option is not already selected.
            if (!customToggle.isOn)
            {
                customToggle.isOn = true;
                SetCustomValue();
            }

        }
    }
}
