using System;

namespace XR.General
{
    /// <summary>
    /// Loading progress indicator
    /// </summary>
    public interface IProgressIndicator
    {
        /// <summary>
        /// The message
        /// </summary>
        string Message { get; }

        /// <summary>
        /// Shows progress status
        /// </summary>
        /// <param name="message"></param>
        /// <param name="cancelCallback"></param>
        /// <param name="forceActiveRecursively"></param>
        void ShowProgress(string message, Action cancelCallback = null, bool forceActiveRecursively = true);

        /// <summary>
        /// Sets progress value
        /// </summary>
        /// <param name="value"></param>
        /// <param name="forceActiveRecursively"></param>
        void SetProgress(float value, bool forceActiveRecursively = true);
    }
}
