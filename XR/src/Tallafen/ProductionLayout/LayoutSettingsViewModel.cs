/*
 * Two toggles mirror the static dimension unit setting. Start turns on the toggle matching the
 * current unit, and each handler writes the unit only when its toggle turns on, so the off event
 * from the other toggle leaves the setting alone.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.ProductionLayout
{
    public class LayoutSettingsViewModel : MonoBehaviour
    {
        [SerializeField] private Toggle inchesToggle;
        [SerializeField] private Toggle millimeterToggle;

        public void Close()
        {
            gameObject.SetActive(false);
        }

        public void Inches(bool isOn)
        {
            if (isOn)
                ProductionLayoutConfiguration.DimensionUnits = ProductionLayoutConfiguration.UnitType.Inches;
        }

        public void Millimeters(bool isOn)
        {
            if (isOn)
                ProductionLayoutConfiguration.DimensionUnits =
                    ProductionLayoutConfiguration.UnitType.Millimeters;
        }

        private void Start()
        {
            // Any unit other than inches selects the millimetre toggle.
            if (ProductionLayoutConfiguration.DimensionUnits == ProductionLayoutConfiguration.UnitType.Inches)
                inchesToggle.isOn = true;
            else
                millimeterToggle.isOn = true;
        }
    }
}
