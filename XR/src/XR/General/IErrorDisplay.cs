using System;

namespace XR.General
{
    /// <summary>
    /// Error display
    /// </summary>
    public interface IErrorDisplay
    {
        /// <summary>
        /// Sets the close action
        /// </summary>
        void SetCloseAction(Action onClose);

        /// <summary>
        /// Shows the error
        /// </summary>
        /// <param name="title"></param>
        /// <param name="message"></param>
        /// <param name="forceActiveRecursively"></param>
        void ShowError(string title, string message, bool forceActiveRecursively = true);
    }
}
