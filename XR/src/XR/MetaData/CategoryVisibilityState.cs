namespace XR.MetaData
{
    /// <summary>
    /// Stores the visibility state of categories
    /// </summary>
    public enum CategoryVisibilityState
    { 
        /// <summary>
        /// Mixed = 2 covers a set of categories that is partly on and partly off.
        /// </summary>
        AllOn = 0,
        AllOff = 1,
        Mixed = 2
    }
}
