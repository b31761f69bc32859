using UnityEngine;

namespace Tallafen.ProductionLayout
{
    /// <summary>
    /// Global unit choice for dimensions; the default is Millimeters, the first enum value.
    /// </summary>
    public static class ProductionLayoutConfiguration
    {
        public enum UnitType
        {
            Millimeters,
            Inches
        }
        
        #region Public Properties

        public static UnitType DimensionUnits { get; set; }

        #endregion
    }
}
