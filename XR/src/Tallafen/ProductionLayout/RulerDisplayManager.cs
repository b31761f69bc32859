/*
 * Singleton that formats ruler distances for display and holds shared label sizes. Awake publishes
 * the instance, and rulers read it in their own Awake, so this object must wake first.
 * GetDistanceString divides a world length by the global scale, converts it to the configured
 * unit, formats it with the set number of decimals and appends the unit suffix.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Tallafen.ProductionLayout
{
    public class RulerDisplayManager : MonoBehaviour
    {
        public static RulerDisplayManager Instance { get; private set; }

        [SerializeField, Range(0, 6)]
        int m_decimalPlaces = 3;

        [SerializeField]
        float m_labelAboveNodeHeight = 0.075f;

        [SerializeField]
        float _lineHeight = 0.01f;

        public float LabelAboveNodeHeight => m_labelAboveNodeHeight;

        public float LabelHeight => _lineHeight;

        private float _scale = 1f;

        public bool IsDeleteMode { get; set; }

        public void SetGlobalScale(float scale)
        {
            // A zero or negative scale falls back to 1, so the division in GetDistanceString never
            // divides by zero or flips the sign.
            _scale = scale > 0 ? scale : 1f;
        }

        public string GetDistanceString(float value)
        {
            float multiplier = 1f;
            string unit = "m";

            switch (ProductionLayoutConfiguration.DimensionUnits)
            {
                case ProductionLayoutConfiguration.UnitType.Meters:
                    break;
                case ProductionLayoutConfiguration.UnitType.Millimeters:
                    multiplier = 1000f;
                    unit = "mm";
                    break;
                case ProductionLayoutConfiguration.UnitType.Inches:
                    // Meters to inches: at three decimals 1 m is shown as "39.37in" after
                    // trimming.
                    multiplier = 39.37008f;
                    unit = "in";
                    break;
            }

            // Example: scale 0.1, value 0.25 and millimeters give 0.25 / 0.1 * 1000 = 2500.
            float valueInDisplayUnit = value / _scale * multiplier;
            string displayUnit = unit;
            // A new NumberFormatInfo is culture-independent, so the decimal separator is always a
            // point, which the trim below depends on. Only the digit count is set here.
            var numberFormat = new NumberFormatInfo() { NumberDecimalDigits = m_decimalPlaces };

            // Trailing zeros and then a bare point are trimmed, so "2.000" becomes "2". A value
            // such as "10" formatted with zero decimals has no point, so it is left untrimmed.
            string formatted = string.Format(numberFormat, "{0:F}", valueInDisplayUnit);
            return (m_decimalPlaces > 0 ? formatted.TrimEnd('0').TrimEnd('.') : formatted) + displayUnit;

        }

        private void Awake()
        {
            Instance = this;
        }
    }
}
