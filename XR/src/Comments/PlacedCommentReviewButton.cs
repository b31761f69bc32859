/*
 * Review button for a placed comment; selecting it passes the comment to the comments panel's
 * listing selection, and it can blank the comment's ComponentInstanceId.
 */
using XR.External;
using UnityEngine;

namespace Comments
{
    public class PlacedCommentReviewButton : CommentReviewButton
    {
        public SessionComment Comment => _comment;

        private void Awake() => OnSelected = (SessionComment _comment) => CommentsPanel.Instance.ListingPanelCommentSelected(_comment);

        public void ClearComponentInstanceId()
        {
            if (_comment != null)
            {
                _comment.ComponentInstanceId = string.Empty;
            }
        }
    }
}
