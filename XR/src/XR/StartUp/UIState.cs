namespace XR.StartUp
{
    /// <summary>
    /// Ui state
    /// </summary>
    public enum UIState
    {
        /// <summary>
        /// The values are explicit, from StartUp = 0 to MultiUserLobby = 1.
        /// </summary>
        StartUp = 0,
        MultiUserLobby = 1
    }
}
