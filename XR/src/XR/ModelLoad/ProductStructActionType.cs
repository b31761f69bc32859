namespace XR.ModelLoad
{
    /// <summary>Action ids of the product-structure actions sent between session members</summary>
    public enum ProductStructActionType
    {
        Visibility,
        Color,
        Reset
    }
}
