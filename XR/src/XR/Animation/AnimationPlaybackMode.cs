namespace XR.Animation
{
    /// <summary>
    /// The list of the different animation playback modes available in the system
    /// </summary>
    public enum AnimationPlaybackMode
    {
        /// <summary>
        /// The values are explicit. None = 0 is the default of an unset mode.
        /// </summary>
        None = 0,
        FastRewind = 1,
        Rewind = 2,
        Previous = 3,
        Pause = 4,
        Next = 5,
        Play = 6,
        FastForward = 7,
        Beginning = 8,
        End = 9
    }
}
