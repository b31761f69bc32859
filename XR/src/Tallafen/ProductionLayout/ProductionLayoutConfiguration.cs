/*
 * Holds the dimension unit choice as global static state; until it is set, it is Millimeters, the
 * enum's zero value.
 */
using UnityEngine;

namespace Tallafen.ProductionLayout
{
    public static class ProductionLayoutConfiguration
    {
        public enum UnitType
        {
            Millimeters,
            Inches,
            Meters
        }
        
        #region Public Properties

        public static UnitType DimensionUnits { get; set; }

        #endregion
    }
}
