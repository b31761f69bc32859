namespace XR.SnapshotSequence
{
    /// <summary>
    /// Snapshot action broadcaster
    /// </summary>
    public interface ISnapshotActionListener
    {
        /// <summary>
        /// Sets the action handler
        /// </summary>
        /// <param name="handler"></param>
        void SetActionHandler(ISnapshotActionHandler handler);

        #region Contructor events
        /// <summary>
        /// Next and Back take a stage index, while Home takes none.
        /// </summary>
        void Home();
        void Next(int stage);
        void Back(int stage);
       
        void ShowStage(int stage);
        
        void Annotations(bool isOn);
      
        void ShowAll(bool isOn);
       
        void HideAll(bool isOn);
        #endregion
    }
}
