/*
 * Turns a slider position into a whole-number step shown in a text label, scaling by ten in
 * millimetre mode so slider 5 reads "50mm" and Value is 50, while inch mode keeps 5.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.ProductionLayout
{
    public class CustomValueInput : MonoBehaviour
    {
        [SerializeField]
        private Text valueText;

        public int Value { get; private set; }

        public void SliderValueChanged(float value)
        {
            // The cast truncates toward zero, so 4.9 becomes 4.
            int intValue = (int)value;
            if (ProductionLayoutConfiguration.DimensionUnits == ProductionLayoutConfiguration.UnitType.Millimeters)
            {
                intValue *= 10;
                valueText.text = string.Format("{0}mm", intValue);
            }
            else
            {
                valueText.text = string.Format("{0}\"", intValue);
            }
            Value = intValue;
        }

        public void Refresh()
        {
            // Re-reads the child slider so the label follows a change of units.
            SliderValueChanged(GetComponentInChildren<Slider>().value);
        }
    }
}
