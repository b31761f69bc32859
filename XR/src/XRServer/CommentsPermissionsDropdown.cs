/*
 * Drives a comments-permissions picker made of three toggles. The toggle for the current choice is
 * hidden and its label is copied into a summary text, while the other two stay visible and
 * unchecked. Each toggle's value-changed handler acts only when its toggle turns on: it updates
 * the display, then forwards the choice to an ICommentsPermissions component fetched from
 * _handlerGameObject in Awake.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XRServer
{
    /// <summary>
    /// The dropdown on the comments tab that allows users to configure their comments permissions.
    /// </summary>
    public class CommentsPermissionsDropdown : MonoBehaviour
    {
        [Header("Comments Permissions Toggles")]
        [SerializeField]
        private Toggle _noneToggle = null;
        [SerializeField]
        private Toggle _writeToggle = null;
        [SerializeField]
        private Toggle _editToggle = null;

        [SerializeField]
        private TextMeshProUGUI _noneText = null;
        [SerializeField]
        private TextMeshProUGUI _writeText = null;
        [SerializeField]
        private TextMeshProUGUI _editText = null;
        [SerializeField]
        private TextMeshProUGUI _currentPermissionsText = null;

        [SerializeField]
        private GameObject _handlerGameObject = null;

        private ICommentsPermissions _permissionsHandler = null;

        /// <summary>
        /// Starts as the enum's default value, so the first display change re-shows and unchecks
        /// whichever toggle matches that value.
        /// </summary>
        private CommentsPermissions _currentPermissions;

        private void Awake()
        {
            _permissionsHandler = _handlerGameObject.GetComponent<ICommentsPermissions>();
        }

        #region Toggle Events

        /// <summary>
        /// Turn-off events are ignored. SetIsOnWithoutNotify in the display update keeps the
        /// unchecking of the previous toggle from calling back into these handlers.
        /// </summary>
        public void OnNoneCommentsPermissionToggleValueChanged(bool active)
        {
            if (active)
            {
                ChangeCommentsPermissionDisplayState(CommentsPermissions.None);
                FireToggleLogic(CommentsPermissions.None);
            }
        }

        public void OnWriteCommentsPermissionToggleValueChanged(bool active)
        {
            if (active)
            {
                ChangeCommentsPermissionDisplayState(CommentsPermissions.Write);
                FireToggleLogic(CommentsPermissions.Write);
            }
        }

        public void OnEditCommentsPermissionToggleValueChanged(bool active)
        {
            if (active)
            {
                ChangeCommentsPermissionDisplayState(CommentsPermissions.Edit);
                FireToggleLogic(CommentsPermissions.Edit);
            }
        }

        #endregion

        #region Private

        /// <summary>
        /// Updates only the UI and _currentPermissions and never notifies the handler. Example:
        /// current is Write and Edit is picked. The Write toggle is shown and unchecked, the Edit
        /// toggle is hidden, the summary shows _editText, and _currentPermissions becomes Edit.
        /// Picking the current value again shows and then hides the same toggle, so it ends hidden.
        /// </summary>
        public void ChangeCommentsPermissionDisplayState(CommentsPermissions permissions)
        {
            switch (_currentPermissions)
            {
                case CommentsPermissions.None:
                    _noneToggle.gameObject.SetActive(true);
                    _noneToggle.SetIsOnWithoutNotify(false);
                    break;
                case CommentsPermissions.Write:
                    _writeToggle.gameObject.SetActive(true);
                    _writeToggle.SetIsOnWithoutNotify(false);
                    break;
                case CommentsPermissions.Edit:
                    _editToggle.gameObject.SetActive(true);
                    _editToggle.SetIsOnWithoutNotify(false);
                    break;
            }

            switch (permissions)
            {
                case CommentsPermissions.None:
                    _noneToggle.gameObject.SetActive(false);
                    _currentPermissionsText.text = _noneText.text;
                    break;
                case CommentsPermissions.Write:
                    _writeToggle.gameObject.SetActive(false);
                    _currentPermissionsText.text = _writeText.text;
                    break;
                case CommentsPermissions.Edit:
                    _editToggle.gameObject.SetActive(false);
                    _currentPermissionsText.text = _editText.text;
                    break;
            }

            _currentPermissions = permissions;
        }

        private void FireToggleLogic(CommentsPermissions permissions)
        {
            // Null when the handler object has no ICommentsPermissions component. The display has
            // still changed, but nothing is forwarded.
            if (_permissionsHandler != null)
            {
                _permissionsHandler.SetCommentsPermissions(permissions);
            }
        }

        #endregion
    }
}
