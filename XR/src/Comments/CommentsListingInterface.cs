/*
 * A paged listing of session comments, shown on a fixed pool of CommentReviewButton children that
 * Initialise collects once. SetComments stores the array, resets to the first page and writes a
 * header of the component's last name plus the comment count. UpdateCommentButtons fills the
 * current page's buttons and hides the rest. A selected comment is forwarded to the CommentsPanel
 * passed to Initialise, which also handles refresh requests.
 */
namespace Comments
{
    using System.Collections.Generic;
    using System.Linq;
    using TMPro;
    using UnityEngine;
    using XR.External;

    public class CommentsListingInterface : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _headerText;

        [SerializeField] private Transform _commentReviewButtonsParent;

        [SerializeField] private ButtonBehaviour _pageBackButton;

        [SerializeField] private ButtonBehaviour _pageNextButton;

        [SerializeField] private GameObject _noCommentsIndicator;

        private SessionComment[] _comments;

        private List<CommentReviewButton> _commentReviewButtons;

        private CommentsPanel _commentsPanel;

        private int _commentPage;

        private bool _hasInitialised;

        /// <summary>
        /// Prepares all comment review buttons with the needed linked information
        /// </summary>
        /// <param name="commentsPanel"></param>
        public void Initialise(CommentsPanel commentsPanel)
        {
            if (!_hasInitialised)
            {
                _commentsPanel = commentsPanel;

                // Passing true includes inactive children, so hidden buttons join the pool. The
                // pool size is the page size.
                _commentReviewButtons = _commentReviewButtonsParent.GetComponentsInChildren<CommentReviewButton>(true).ToList();

                for (int i = 0; i < _commentReviewButtons.Count; i++)
                {
                    _commentReviewButtons[i].Initialise(commentsPanel.CommentsVM, CommentSelected);
                }

                _hasInitialised = true;
            }
        }

        public void SetPageActive(bool active)
        {
            this.gameObject.SetActive(active);

            if (active)
            {
                UpdateCommentButtons();
            }
        }

        /// <summary>
        /// Called by a CommentReviewButton when a known comment is selected - i.e. one that needs to be viewed, not a Create New button or comment location
        /// </summary>
        /// <param name="comment"></param>
        public void CommentSelected(SessionComment comment)
        {
            // Null selections are ignored.
            if (comment != null)
            {
                _commentsPanel.RequestComment(comment);
            }
        }

        public void SetComments(SessionComment[] sessionComments, string componentName)
        {
            // A null array becomes an empty one, so the header shows a count of 0 and the empty
            // indicator appears.
            if (sessionComments == null)
            {
                sessionComments = new SessionComment[] { };
            }

            _comments = sessionComments;
            _commentPage = 0;
            _headerText.text = string.Format("{0} ({1})", BaseCommentsManager.Instance.ExtractLastName(componentName), sessionComments.Length);

            UpdateCommentButtons();
        }

        private void UpdateCommentButtons()
        {
            int commentButtonCount = _commentReviewButtons.Count;
            // Example with 5 buttons and 12 comments: page 1 starts at index 5 with 7 remaining,
            // so 5 are shown and Next stays enabled because 7 > 5. Page 2 starts at 10, shows 2
            // and hides 3, and Next is disabled.
            int commentStartIndex = commentButtonCount * _commentPage;
            int commentsToShow = 0;
            if (_comments != null)
            {
                commentsToShow = _comments.Length - commentStartIndex;
            }

            for (int i = 0; i < commentsToShow && i < commentButtonCount; i++)
            {
                SessionComment commentToShow = _comments[i + commentStartIndex];
                string cleanedComponentInstanceId = commentToShow.ComponentInstanceId;
                // For these placement types, the last path segment is dropped before the last name
                // is taken, so the button names the owning component.
                if (commentToShow.PlacementType == "AttachedToPart" || commentToShow.PlacementType == "StickyNote")
                {
                    cleanedComponentInstanceId = BaseCommentsManager.Instance.RemoveLastComponentFromPath(cleanedComponentInstanceId);
                }

                _commentReviewButtons[i].Show(commentToShow, BaseCommentsManager.Instance.ExtractLastName(cleanedComponentInstanceId));
            }

            for (int i = commentsToShow; i < commentButtonCount; i++)
            {
                _commentReviewButtons[i].Hide();
            }

            _pageBackButton.interactable = _commentPage > 0;
            _pageNextButton.interactable = commentsToShow > commentButtonCount;

            // Depends on the total number of comments, not on the current page.
            _noCommentsIndicator.gameObject.SetActive(_comments == null || _comments.Length < 1);
        }

        #region Button Methods

        public void OnPageBackButtonPressed()
        {
            // Page bounds are enforced only by the back and next buttons' interactable state.
            _commentPage--;
            UpdateCommentButtons();
        }

        public void OnPageNextButtonPressed()
        {
            _commentPage++;
            UpdateCommentButtons();
        }

        public void OnRefreshButtonPressed()
        {
            _commentsPanel.RefreshCommentsListing(true);
        }

        #endregion
    }
}
