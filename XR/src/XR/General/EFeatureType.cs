/*
 * Product features numbered 0 to 10, with Unsupported as 0, from product build through to time and
 * motion.
 */
namespace XR.General
{
    public enum EFeatureType
    {
        Unsupported = 0,
        ProductBuild = 1,
        ProductionLayout = 2,
        Visualization = 3,
        FactoryLayout = 4,
        DesignReview = 5,
        GuidesAuthor = 6,
        GuidesOperator = 7,
        VisualDigitalTwin = 8,
        Caldedor = 9,
        TimeAndMotion = 10
    }
}
