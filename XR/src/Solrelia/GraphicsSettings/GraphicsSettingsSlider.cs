/*
 * Settings control backed by a DiscreteIncrementSlider. SetUI configures the slider's minimum,
 * increment size and number of increments from the interface entry. Values from the preset are
 * pushed in through SetSliderValue and SetTextValue, and OnSliderValueChanged forwards the
 * slider's value together with this control's option.
 */
using System;
using TMPro;
using UnityEngine;

namespace Solrelia.GraphicsSettings
{
    public class GraphicsSettingsSlider : GraphicsSettingsControl
    {
        [Header("Slider UI")]
        [SerializeField]
        DiscreteIncrementSlider _discreteIncrementSlider;
        [SerializeField]
        TextMeshProUGUI _sliderText;
        public Action<GraphicsSettingsInterfaceOptionTypeEnum, float> OnValueChanged;
        /// <summary>
        /// Stays false until SetUI has configured the slider; OnSliderValueChanged drops any
        /// notification that arrives before then.
        /// </summary>
        private bool _initialized = false;

        public override GraphicsSettingsInterfaceControlTypeEnum ControlType => GraphicsSettingsInterfaceControlTypeEnum.Slider;

        public override void SetUI(GraphicsSettingsInterfaceControl controlDetails, 
                                   GraphicsSettingsPresetHelper graphicsSettingsPresetHelper)
        {
            base.SetUI(controlDetails, graphicsSettingsPresetHelper);
            GraphicsSettingsInterfaceControlSlider graphicsSettingsSliderControlDetails = (GraphicsSettingsInterfaceControlSlider)controlDetails;
            _discreteIncrementSlider.SetDiscreteSliderValues(graphicsSettingsSliderControlDetails.MinValue,
                                                             graphicsSettingsSliderControlDetails.IncrementSize,
                                                             graphicsSettingsSliderControlDetails.NumberOfIncrements);
            _initialized = true;
        }

        public void SetSliderValue(float value)
        {
            // Moves the slider to the increment nearest the given value rather than to the raw
            // value.
            _discreteIncrementSlider.SetValueToNearestPossibleIncrement(value, false);
        }

        public void SetTextValue(string text)
        {
            _sliderText.text = text;
        }

        public void OnSliderValueChanged()
        {
            if (!_initialized)
            {
                return;
            }

            // Reports the slider's own current Value together with the option this control was set
            // up for.
            OnValueChanged?.Invoke(_controlOptionEnum, _discreteIncrementSlider.Value);
        }

    }
}
