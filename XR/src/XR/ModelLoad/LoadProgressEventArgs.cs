using System;

namespace XR.ModelLoad
{
    /// <summary>
    /// Provides data for progress event.
    /// </summary>
    public class LoadProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Current progress stage
        /// </summary>
        public EProgressStage stage;

        /// <summary>
        /// Progress percentage, from 0 to 100.
        /// </summary>
        public int progress;

        /// <summary>Default constructor</summary>
        public LoadProgressEventArgs() { }
    }
}
