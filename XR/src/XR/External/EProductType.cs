namespace XR.External
{
    /// <summary>
    /// Product types named by experience Type strings.
    /// </summary>
    public enum EProductType
    {
        ProductionLayout,
        Guide,
        PanoramicImages
    }
}
