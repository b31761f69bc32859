namespace Solrelia.SwapComponent
{
    /// <summary>
    /// SwapComponent broadcaster
    /// </summary>
    public interface ISwapComponentActionListener
    {
        /// <summary>
        /// Sets the action handler
        /// </summary>
        /// <param name="handler"></param>
        void SetActionHandler(ISwapComponentActionHandler handler);

        /// <summary>
        /// Requests to load a model
        /// </summary>
        /// <param name="instanceID"></param>
        /// <param name="alternativeIndex"></param>
        /// <param name="alternativeGUID"></param>
        void LoadAlternativeModel(int instanceID, int alternativeIndex, string alternativeGUID);

        /// <summary>
        /// Resets the requested model to the original given model
        /// </summary>
        /// <param name="instanceID"></param>
        void ResetToOriginal(int instanceID);

        /// <summary>
        /// Removes the requested model
        /// </summary>
        /// <param name="instanceeID"></param>
        void RemoveModel(int instanceeID);

        /// <summary>
        /// This sends one segment of the configuration XML, and the handler's
        /// ReceiveConfigurationXMLStringSegment takes the same three values on the receiving side.
        /// </summary>
        void SetConfigurationXMLString(int totalSegments, int segmentIndex, string configurationXMLString);
    }
}
