/*
 * A placed comment that carries media: a review button, an overlay message and a media display
 * that downloads on first view. Its Initialise adds hiding the message panel and media display,
 * and shows the delete button to the presenter only. Linking or a presenter change also shows the
 * delete button to the comment's author. The view toggle downloads the comment once through the
 * comments view model and afterwards just shows or hides the media display. Each show or hide
 * rebuilds the canvas layout over two frames. OnDestroy also deletes any video file whose path was
 * given to it.
 */
namespace Comments
{
    using System.Collections;
    using System.IO;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;
    using XR.General;
    using XR.External;

    public class CommentAttachment : BasePlacedComment
    {
        [Header("Comment Attachment")]
        [SerializeField] private PlacedCommentReviewButton _placedCommentReviewButton;

        [SerializeField] private MessagePanelViewModel _messagePanel;

        [SerializeField] private CommentsMediaDisplay _commentsMediaDisplay;

        [SerializeField] private GameObject _messageDisplay;

        [SerializeField] private TextMeshProUGUI _messageText;

        [SerializeField] private Button _deleteButton;

        [Header("View Comment Button")]
        [SerializeField] private Image _viewCommentButtonIconImage;

        [SerializeField] private Sprite _viewCommentMaximiseIcon;

        [SerializeField] private Sprite _viewCommentMinimiseIcon;

        /// <summary>
        /// Mirrors whether the media display is active. It is set only by
        /// SetCommentsMediaDisplayActive.
        /// </summary>
        private bool _displayingCommentMedia;

        /// <summary>
        /// Becomes true when the first download completes, so later toggles skip the download.
        /// </summary>
        private bool _commentSetUpToView;

        /// <summary>
        /// Set through SetVideoFilePath. OnDestroy deletes the file if it still exists.
        /// </summary>
        private string _videoFilePath;

        public CommentsMediaDisplay CommentsMediaDisplay => _commentsMediaDisplay;

        #region Unity Functions
        protected override void Initialise()
        {
            // The flag is checked before calling the base because the base sets it, so this extra
            // setup also runs only once.
            if (!_hasInitialised)
            {
                base.Initialise();

                _messagePanel.gameObject.SetActive(false);
                SetCommentsMediaDisplayActive(false);
                // Before linking, only the presenter sees the delete button. SetLinkedComment
                // widens this to the comment's author.
                _deleteButton.gameObject.SetActive(IsCurrentlyHost);
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (!string.IsNullOrEmpty(_videoFilePath) && System.IO.File.Exists(_videoFilePath))
            {
                File.Delete(_videoFilePath);
            }

            _placedCommentReviewButton.ClearComponentInstanceId();
        }
        #endregion

        #region External Placed Comment Methods
        public override void SetLinkedComment(SessionComment comment, string instanceName)
        {
            base.SetLinkedComment(comment, instanceName);
            _placedCommentReviewButton.Show(comment, instanceName);

            SetOverlayMessageDisplayActive(false);

            // The author check uses LinkedCommentAuthorEmail, which is valid here because the base
            // has just assigned _linkedComment.
            _deleteButton.gameObject.SetActive(IsCurrentlyHost || BaseCommentsManager.Instance.CheckCurrentUserMatchesCommentAuthor(LinkedCommentAuthorEmail));
        }

        public void SetOverlayMessage(string message)
        {
            // The overlay is activated directly, but SetCanvasActive still shows the canvas only
            // under FullyVisible.
            _messageText.text = message;
            SetOverlayMessageDisplayActive(true);
            SetCanvasActive(true);
        }

        public void SetVideoFilePath(string videoFilePath)
        {
            _videoFilePath = videoFilePath;
        }
        #endregion

        protected override void PresenterChanged(bool isNowHost)
        {
            base.PresenterChanged(isNowHost);

            _deleteButton.gameObject.SetActive(isNowHost || BaseCommentsManager.Instance.CheckCurrentUserMatchesCommentAuthor(LinkedCommentAuthorEmail));
        }

        #region Button Methods
        /// <summary>
        /// There are three cases. If the media is hidden and not yet downloaded, a download starts
        /// and the media shows on completion. If it is hidden and already downloaded, it shows at
        /// once. If it is shown, it is hidden.
        /// </summary>
        public void OnViewCommentToggleButtonPressed()
        {
            if (!_displayingCommentMedia)
            {
                if (!_commentSetUpToView)
                {
                    // Takes the comment held by the review button rather than _linkedComment.
                    SessionComment linkedComment = _placedCommentReviewButton.Comment;
                    DownloadComment(linkedComment);
                }
                else
                {
                    SetCommentsMediaDisplayActive(true);
                }
            }
            else
            {
                SetCommentsMediaDisplayActive(false);
            }
        }

        public void OnViewCommentInPanelButtonPressed()
        {
            // Viewing in the main panel is refused while that panel holds a comment being created.
            if (CommentsPanel.Instance.HasIncompleteComment)
            {
                _messagePanel.ShowMessage("Unable to view Comment", "Can not view Comment in main panel as there is currently a Comment being created.");
                return;
            }

            CommentsPanel.Instance.RequestComment(_placedCommentReviewButton.Comment);
        }

        public void OnCloseCommentButtonPressed()
        {
            this.SetCommentsMediaDisplayActive(false);
        }
        #endregion

        public override void UpdateCommentText(string text)
        {
            _messageText.text = text;

            // Maps the Type string to a CommentType and re-renders the media display with the new
            // text.
            CommentType commentType = BaseCommentsManager.GetCommentTypeFromText(_linkedComment.Type);
            CommentsMediaDisplay.ViewComment(commentType, text, false);
        }

        #region Repositioning Methods
        public override void UpdateCommentDetails(SessionComment sessionComment)
        {
            // The base runs first, so the offset difference is computed against the old
            // DisplayOffset before the linked comment is replaced.
            base.UpdateCommentDetails(sessionComment);

            _linkedComment = sessionComment;
            _placedCommentReviewButton.UpdateCommentDetails(sessionComment);

            string text = sessionComment.Text;
            // Captured before the text is overwritten. For example, "" to "Hello" gives true,
            // while "Hi" to "Hello" gives false.
            bool textsHaveDifferentEmptyState = string.IsNullOrEmpty(_messageText.text) != string.IsNullOrEmpty(text);

            _messageText.text = text;

            CommentType commentType = BaseCommentsManager.GetCommentTypeFromText(_linkedComment.Type);
            CommentsMediaDisplay.ViewComment(commentType, text, false);

            // Refreshes only while media is open. Video types download again if the local file for
            // the id and type is missing. Other types rebuild the layout only when the text has
            // switched between empty and non-empty.
            if (_displayingCommentMedia && _commentSetUpToView)
            {
                // If the type is video, it must be refreshed with a new video file
                if (_linkedComment.Type == "Video" || _linkedComment.Type == "VideoFile")
                {
                    if (!File.Exists(BaseCommentsManager.Instance.CommentFile(_linkedComment.Id, _linkedComment.Type)))
                    {
                        DownloadComment(_linkedComment);
                    }
                }
                else if (textsHaveDifferentEmptyState)
                {
                    StartCoroutine(RebuildLayoutNextFrame());
                }
            }
        }

        public void OnAcceptButtonPressed()
        {
            // Stores the dragged offset as DisplayOffset first, because UpdateCommentDisplayOffset
            // reads DisplayOffset.Value.
            OnAcceptDraggableRepositionButtonPressed();
            UpdateCommentDisplayOffset();
        }

        public void OnRejectButtonPressed()
        {
            OnRejectDraggableRepositionButtonPressed();
        }
        #endregion

        private void SetOverlayMessageDisplayActive(bool active)
        {
            _messageDisplay.gameObject.SetActive(active);
        }

        private void SetCommentsMediaDisplayActive(bool active)
        {
            _displayingCommentMedia = active;
            _commentsMediaDisplay.gameObject.SetActive(active);
            // The icon shows minimise while the media is open and maximise while it is closed.
            _viewCommentButtonIconImage.sprite = active ? _viewCommentMinimiseIcon : _viewCommentMaximiseIcon;

            StartCoroutine(RebuildLayoutNextFrame());
        }

        private IEnumerator RebuildLayoutNextFrame()
        {
            // Two end-of-frame passes force a layout rebuild after the content change has settled.
            int repeat = 2;
            for (int i = 0; i < repeat; i++)
            {
                yield return new WaitForEndOfFrame();
                LayoutRebuilder.ForceRebuildLayoutImmediate(this._canvas.transform as RectTransform);
            }
        }

        private void DownloadComment(SessionComment comment)
        {
            // The coroutine is started on this component, so it stops if this GameObject is
            // deactivated or destroyed.
            StartCoroutine(BaseCommentsManager.Instance.CommentsViewModel.DownloadCommentWithoutPanel(comment, this, OnDownloadCommentComplete));

            _progressPanel.ShowProgress("Downloading Comment...");
        }

        private void OnDownloadCommentComplete()
        {
            // The bar is filled before the media is marked ready and shown.
            _progressPanel.SetProgress(1f);

            _commentSetUpToView = true;

            SetCommentsMediaDisplayActive(true);
        }
    }
}
