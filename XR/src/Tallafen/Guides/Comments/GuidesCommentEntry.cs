/*
 * Fills one row in the comments list and handles selecting and deleting it. Initialise wires the
 * row to its panel and a selection callback. Show then reads the step, author, date and type icon
 * for a comment id from the guide data and makes the row visible. Selecting the row hands that id
 * back through the callback. Deleting removes the comment through the comments manager and then
 * calls the panel's ReviewCommentsClicked.
 */
using System;

using UnityEngine;
using UnityEngine.UI;
using TMPro;

using Tallafen.Guides.UI;

namespace Tallafen.Guides.Comments
{
    public class GuidesCommentEntry : MonoBehaviour
    {
        [SerializeField] private Image typeImage;
        [SerializeField] private TextMeshProUGUI stepNumber;
        [SerializeField] private TextMeshProUGUI authorText;
        [SerializeField] private TextMeshProUGUI dateText;
        [SerializeField] private Button _deleteButton;
        [SerializeField] private GameObject _deletePrompt;

        GuidesManager _guidesManager;
        GuidesCommentsPanel _commentsPanel;

        Guid _commentId;
        /// <summary>
        /// Callback supplied by the panel; Initialise must run before Select, or invoking it throws
        /// on null.
        /// </summary>
        Action<Guid> OnSelected;

        public void Initialise(GuidesCommentsPanel commentsPanel, Action<Guid> onSelectedAction)
        {
            _guidesManager = GuidesManager.Instance;
            _commentsPanel = commentsPanel;
            OnSelected = onSelectedAction;
        }

        public void Show(Guid commentId)
        {
            _commentId = commentId;

            // The comment stores only a step id; StepTracker turns it into the task-and-step label
            // that is displayed.
            stepNumber.text = StepTracker.Instance.GetTaskAndStepStringFromStepId(_guidesManager.DataManager.GetCommentStepId(commentId));
            authorText.text = _guidesManager.DataManager.GetCommentAuthor(commentId);
            dateText.text = _guidesManager.DataManager.GetCommentDate(commentId).ToString("dd MMM yyyy HH:mm:ss");

            typeImage.sprite = _commentsPanel.GetIconForCommentType(commentId);
            typeImage.preserveAspect = true;

            // Delete is offered only in author mode, and the confirmation prompt starts hidden
            // each time the row is shown.
            _deleteButton.gameObject.SetActive(GuidesManager.Instance.IsAuthorMode);
            _deletePrompt.SetActive(false);

            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        public void Select()
        {
            OnSelected(_commentId);
        }

        public void DeleteComment()
        {
            GuidesCommentsManager.Instance.DeleteComment(_commentId);
            // The panel is called after the data change, so it reads the comment list without this
            // comment.
            _commentsPanel.ReviewCommentsClicked(false);
        }
    }
}
