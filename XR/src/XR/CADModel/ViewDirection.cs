namespace XR.CADModel
{
    /// <summary>
    /// Used to define the orthoganol (snapshot) view of the model
    /// </summary>
    public enum ViewDirection
    {
        /// <summary>
        /// The values are explicit, in pairs of opposite views: 0 and 1, 2 and 3, 4 and 5.
        /// </summary>
        Front = 0,
        Back = 1,
        Left = 2,
        Right = 3,
        Top = 4,
        Bottom = 5,
    }
}
