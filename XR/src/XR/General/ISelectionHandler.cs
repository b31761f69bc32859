namespace XR.General
{
    /// <summary>
    /// Selection handler
    /// </summary>
    public interface ISelectionHandler
    {
        /// <summary>
        /// On select object
        /// </summary>
        /// <param name="rayHandler"></param>
        void OnSelect(IGazeRay rayHandler = null);
    }
}
