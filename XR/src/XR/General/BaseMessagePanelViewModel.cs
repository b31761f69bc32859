using System;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using XR.Utility;

namespace XR.General
{
    /// <summary>
    /// Base message panel view model for showing messages
    /// </summary>
    public class BaseMessagePanelViewModel : MonoBehaviour
    {
        [FormerlySerializedAs("titleText"), SerializeField] private TMP_Text _titleText;
        [FormerlySerializedAs("messageText"), SerializeField] private TMP_Text _messageText;

        /// <summary>
        /// When set, closing deactivates the parent hierarchy instead of only this panel.
        /// </summary>
        [SerializeField] private bool isClosingParents = false;
        Action _onClose;

        /// <summary>
        /// Sets the action to be invoked when the close button is pressed
        /// </summary>
        /// <param name="onClose">Action to invoke on the close button</param>
        public void SetCloseAction(Action onClose)
        {
            _onClose = onClose;
        }

        /// <summary>
        /// Show a panel with an error message
        /// </summary>
        /// <param name="title">The message title</param>
        /// <param name="message">The error message</param>
        public virtual void ShowMessage(string title, string message)
        {
            _titleText.text = title;

            _messageText.text = message;

            // EnsureActive is used only when the panel or an ancestor is inactive, so an already
            // visible panel is left as it is.
            if (!gameObject.activeInHierarchy)
            {
                gameObject.EnsureActive();
            }
        }

        /// <summary>
        /// Called from a button press to close the panel
        /// </summary>
        public void OnClose()
        {
            Close();
        }

        /// <summary>
        /// Closes the panel
        /// </summary>
        public void Close()
        {
            
            if( isClosingParents)
            {
                gameObject.DeactivateParentHierarchy();
            }
            else
            {
                gameObject.SetActive(false);
            }
            
            // The close callback runs after deactivation, so it sees the panel already hidden. It
            // is kept and runs again on every later close.
            if (_onClose != null)
            {
                _onClose();
            }
        }
    }
}
