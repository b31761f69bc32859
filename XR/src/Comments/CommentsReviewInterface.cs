/*
 * Drives the page that shows one comment: either a new capture waiting to be attached or rejected,
 * or an existing comment being viewed, spectated or edited. Each View* method stores the comment
 * and then calls the matching Review* method. That method stores the media, sets a type header and
 * runs PrepareUIForDisplay, which lays out the buttons, the text field mode and edit permission.
 * GetCommentHeader then replaces the header with the author and date. Initialise must run first,
 * because the header, spectating and button handlers all use the panel it stores.
 * LeaveCommentView, which is also reached by hiding the page, stops spectating and drops the
 * stored media.
 */
using System.IO;
using XR.External;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Comments
{
    public class CommentsReviewInterface : MonoBehaviour
    {
        /// <summary>
        /// Sets the comment text field's state: CommentCreation makes it editable, ReviewComment
        /// shows it read-only, and Off hides it.
        /// </summary>
        private enum TextCommentDisplayMode
        {
            CommentCreation,
            ReviewComment,
            Off
        }

        [SerializeField]
        private GameObject _backButton;

        [SerializeField]
        private GameObject _rejectButton;

        [SerializeField]
        private ButtonBehaviour _attachButton;

        [SerializeField]
        private SpectateCommentButton _spectateCommentButton;

        [SerializeField]
        private TextMeshProUGUI _headerText;

        [SerializeField]
        private Image _commentTypeIndicatorImage;

        [SerializeField]
        private CommentsMediaDisplay _commentsMediaDisplay;

        [SerializeField]
        private ButtonBehaviour _dictateTextButton;

        /// <summary>
        /// Comment being viewed, set to null by ClearCommentPlayback; when it is set,
        /// PrepareUIForDisplay also lets that comment's author edit it.
        /// </summary>
        [SerializeField]
        private SessionComment _currentViewingComment;

        [SerializeField]
        private GameObject _editButton;

        [SerializeField]
        private GameObject _acceptEditButton;

        private CommentsPanel _commentsPanel;

        private CommentType _currentCommentType;

        /// <summary>
        /// Media from the most recent Review* call, kept so OnAcceptEditButtonPressed can pass it
        /// to the comments manager; ClearCommentPlayback clears all three together.
        /// </summary>
        private Texture2D _attachedImage;

        private AudioClip _attachedAudio;

        private string _attachedVideoFileName;

        /// <summary>
        /// Last mode passed to SetTextCommentDisplayMode; OnCommentsPermissionsChanged only changes
        /// the edit button while this is ReviewComment.
        /// </summary>
        private TextCommentDisplayMode _currentDisplayMode;

        /// <summary>
        /// Makes Initialise run once, so later calls keep the first panel and do not reset the
        /// buttons again.
        /// </summary>
        private bool _hasInitialised = false;

        public string CommentInputFieldText => _commentsMediaDisplay.CommentInputFieldText;

        public SessionComment CurrentViewingComment => _currentViewingComment;

        public bool EditingExisitingComment { get; set; }

        public void Initialise(CommentsPanel commentsPanel)
        {
            // Dictation visibility follows the user preference; reject and attach stay hidden
            // until a review lays out the page.
            if (_hasInitialised) return;

            _commentsPanel = commentsPanel;
            _dictateTextButton.gameObject.SetActive(PreferenceManager.Instance.EnableTextDictation);
            _rejectButton.SetActive(false);
            _attachButton.gameObject.SetActive(false);
            _hasInitialised = true;
        }

        public void SetPageActive(bool active)
        {
            gameObject.SetActive(active);

            // Hiding the page while a comment is open tears the view down; showing it, or hiding
            // it with no comment, only changes activation.
            if (!active && _currentViewingComment != null)
            {
                LeaveCommentView();
            }
        }

        public void ViewTextComment(SessionComment commentData)
        {
            // The comment is stored before ReviewText because PrepareUIForDisplay reads it for the
            // author edit check. False lays the page out for viewing, and GetCommentHeader runs
            // last so it overwrites the generic header ReviewText sets.
            _currentViewingComment = commentData;
            ReviewText(commentData.Text, false);

            GetCommentHeader(commentData);
        }

        public void ViewPictureComment(Texture2D imageTexture, SessionComment commentData)
        {
            // Same order as ViewTextComment: store the comment, lay out for viewing, then replace
            // the header.
            _currentViewingComment = commentData;
            ReviewPicture(imageTexture, false, commentData.Text);

            GetCommentHeader(commentData);
        }

        public void ViewAudioComment(AudioClip audioClip, SessionComment commentData)
        {
            // Same order as ViewTextComment: store the comment, lay out for viewing, then replace
            // the header.
            _currentViewingComment = commentData;
            ReviewAudio(audioClip, false, commentData.Text);

            GetCommentHeader(commentData);
        }

        public void ViewVideoComment(string fileName, SessionComment commentData)
        {
            // Same order as ViewTextComment: store the comment, lay out for viewing, then replace
            // the header.
            _currentViewingComment = commentData;
            ReviewVideo(fileName, false, commentData.Text);

            GetCommentHeader(commentData);
        }

        public void ReviewText(string commentText, bool reviewingBeforeCreation)
        {
            // When reviewingBeforeCreation is true, the page gets reject, attach and an editable
            // field; when false, it gets back, spectate, header and possibly edit.
            _currentCommentType = CommentType.Text;
            _headerText.text = "Text Comment";

            PrepareUIForDisplay(reviewingBeforeCreation, commentText);
        }

        public void ReviewPicture(Texture2D imageTexture, bool reviewingBeforeCreation, string commentText = "")
        {
            _currentCommentType = CommentType.Picture;
            _headerText.text = "Screenshot Comment";
            _attachedImage = imageTexture;

            // The sprite spans the whole texture with a centred pivot at 100 pixels per unit, so a
            // 1920 by 1080 screenshot becomes 19.2 by 10.8 units.
            var imageSprite = Sprite.Create(imageTexture, new Rect(0, 0, imageTexture.width, imageTexture.height), new Vector2(0.5f, 0.5f), 100f);
            _commentsMediaDisplay.ActivateCommentImage(imageSprite);

            PrepareUIForDisplay(reviewingBeforeCreation, commentText);
        }

        public void ReviewAudio(AudioClip audioClip, bool reviewingBeforeCreation, string commentText = "")
        {
            _currentCommentType = CommentType.Audio;

            // A null clip is reported in the header, and mediaValid false hides the text field and
            // the attach button, so nothing can be attached.
            if (audioClip != null)
            {
                _headerText.text = "Audio Comment";
                _attachedAudio = audioClip;

                PrepareUIForDisplay(reviewingBeforeCreation, commentText);
                _commentsMediaDisplay.ShowAudioPlayback(audioClip);
            }
            else
            {
                _headerText.text = "No audio was recorded!";

                PrepareUIForDisplay(reviewingBeforeCreation, commentText, false);
            }
        }

        public void ReviewVideo(string fileName, bool reviewingBeforeCreation, string commentText = "")
        {
            _currentCommentType = CommentType.Video;

            // A missing file and a zero-length file are both shown as failed recordings, with the
            // text field and attach button hidden.
            if (File.Exists(fileName))
            {
                if (new FileInfo(fileName).Length > 0)
                {
                    _headerText.text = "Video Comment";
                    _attachedVideoFileName = fileName;

                    PrepareUIForDisplay(reviewingBeforeCreation, commentText);
                    _commentsMediaDisplay.ShowVideoPlayback(fileName);
                }
                else
                {
                    _headerText.text = "Video Comment: failed to record!";

                    PrepareUIForDisplay(reviewingBeforeCreation, commentText, false);
                }
            }
            else
            {
                _headerText.text = "Video Comment: failed to record!";

                PrepareUIForDisplay(reviewingBeforeCreation, commentText, false);
            }
        }

        private void PrepareUIForDisplay(bool reviewingBeforeCreation, string commentText, bool mediaValid = true)
        {
            _commentsMediaDisplay.ViewComment(_currentCommentType, commentText, reviewingBeforeCreation);

            // Valid media gives creation or review mode depending on reviewingBeforeCreation;
            // invalid media switches the field off.
            if (mediaValid)
            {
                SetTextCommentDisplayMode(reviewingBeforeCreation ? TextCommentDisplayMode.CommentCreation : TextCommentDisplayMode.ReviewComment);
            }
            else
            {
                SetTextCommentDisplayMode(TextCommentDisplayMode.Off);
            }

            // The two layouts are opposites: creation shows reject and attach (attach only with
            // valid media) and hides back, spectate, header and type icon, while viewing does the
            // reverse.
            _backButton.SetActive(!reviewingBeforeCreation);
            _rejectButton.SetActive(reviewingBeforeCreation);
            _attachButton.gameObject.SetActive(reviewingBeforeCreation && mediaValid);
            _spectateCommentButton.gameObject.SetActive(!reviewingBeforeCreation);
            _headerText.gameObject.SetActive(!reviewingBeforeCreation);
            _commentTypeIndicatorImage.gameObject.SetActive(!reviewingBeforeCreation);

            // Editing is granted by the CanEditComments right, or failing that to the author of
            // the stored comment; with no stored comment only the right counts. Edit never shows
            // during creation, and accept-edit stays hidden until EditComment.
            var editingPermission = BaseNetworkClientMain.Instance.LocalUserBehaviour.CanEditComments;
            if (_currentViewingComment != null && !editingPermission)
            {
                editingPermission = BaseCommentsManager.Instance.CheckCurrentUserMatchesCommentAuthor(_currentViewingComment.AuthorEmail);
            }
            _editButton.SetActive(!reviewingBeforeCreation && editingPermission);
            _acceptEditButton.SetActive(false);

            // Runs last so the attach button reflects the text now in the field.
            UpdateAttachButtonInteractableState();
        }

        public void GetCommentHeader(SessionComment comment)
        {
            // Rich text puts the author in bold and, below it at size 12, the date as two-digit
            // day, short month name, four-digit year and 24-hour time with seconds; the type icon
            // comes from the panel's view model.
            _headerText.text = $"<b>{comment.Author}</b>\n<size=\"12\">({comment.CreatedDate.ToString("dd MMM yyyy HH:mm:ss")})</size>";
            _commentTypeIndicatorImage.gameObject.SetActive(true);
            _commentTypeIndicatorImage.sprite = _commentsPanel.CommentsVM.GetIconForCommentType(comment);
        }

        private void SetTextCommentDisplayMode(TextCommentDisplayMode displayMode)
        {
            // The defaults match ReviewComment, visible and read-only; CommentCreation turns on
            // editing and Off hides the field. Dictation is offered only when the field is
            // editable and the preference is on.
            var interactable = false;
            var fieldActive = true;

            switch (displayMode)
            {
                case TextCommentDisplayMode.CommentCreation:
                    interactable = true;
                    break;
                case TextCommentDisplayMode.Off:
                    fieldActive = false;
                    break;
            }

            _commentsMediaDisplay.CommentTextInputField.interactable = interactable;
            _commentsMediaDisplay.CommentTextInputField.gameObject.SetActive(fieldActive);
            _dictateTextButton.gameObject.SetActive(interactable && PreferenceManager.Instance.EnableTextDictation);
            _currentDisplayMode = displayMode;
        }

        private void ClearCommentPlayback()
        {
            // Spectating is stopped first, and the button is then set from the view model's actual
            // state rather than assumed to be off.
            _commentsPanel.StopSpectatingCommentRequested();
            _spectateCommentButton.SetIsSpectating(_commentsPanel.CommentsVM.IsSpectatingComment);
            SetTextCommentDisplayMode(TextCommentDisplayMode.Off);
            _commentsMediaDisplay.ClearMediaDisplay();

            _currentViewingComment = null;
            _attachedImage = null;
            _attachedAudio = null;
            _attachedVideoFileName = null;
        }

        /// <summary>
        /// Also re-enables selections in the comments manager, tells the view model viewing ended
        /// and resets EditingExisitingComment.
        /// </summary>
        public void LeaveCommentView()
        {
            ClearCommentPlayback();
            BaseCommentsManager.Instance.IgnoreSelections(false);
            _commentsPanel.CommentsVM.StopViewingComment();
            EditingExisitingComment = false;
        }

        public void ClearVideoFile() => _commentsMediaDisplay.ClearVideoFile();

        public void OnPageBackButtonPressed()
        {
            _commentsPanel.ReturnToCommentsListing();
        }

        public void OnRejectButtonPressed()
        {
            _commentsPanel.CommentRejected();
        }

        public void OnAcceptButtonPressed()
        {
            _commentsPanel.CommentAccepted();
        }

        public void OnAcceptEditButtonPressed()
        {
            var manager = BaseCommentsManager.Instance;
            // Set before the panel is notified at the end; only media still held is forwarded, so
            // a text comment forwards none.
            EditingExisitingComment = true;

            if (_attachedImage != null)
                manager.SetEditImageData(_attachedImage);

            if (_attachedAudio != null)
            {
                // The clip is encoded as WAV into a memory stream, and those bytes are passed
                // along with the clip itself.
                byte[] bytes;
                using (var stream = SavWav.ConvertToWAV(_attachedAudio) as MemoryStream)
                {
                    bytes = stream.ToArray();
                }
                manager.SetAudioData(bytes, _attachedAudio);
            }

            if (_attachedVideoFileName != null)
                manager.SetVideoDataFilePath(_attachedVideoFileName);

            _commentsPanel.CommentEditAccepted();
        }

        public void OnDictateButtonPressed()
        {
            _commentsPanel.DictationPanel.StartDictationForInputField(_commentsMediaDisplay.CommentTextInputField, null);
        }

        public void OnSpectateButtonPressed()
        {
            if (!_commentsPanel.CommentsVM.IsSpectatingComment)
            {
                _commentsPanel.SpectateCommentRequested();
            }
            else
            {
                _commentsPanel.StopSpectatingCommentRequested();
            }

            // The button follows the view model's state after the request, not the state that was
            // asked for.
            _spectateCommentButton.SetIsSpectating(_commentsPanel.CommentsVM.IsSpectatingComment);
        }

        public void OnTextInputValueChanged()
        {
            UpdateAttachButtonInteractableState();
        }

        public void EditComment()
        {
            // Turns a viewed comment into an editable one: the field and its container show, back
            // and accept-edit are the only action buttons left, and the header and icon hide.
            SetTextCommentDisplayMode(TextCommentDisplayMode.CommentCreation);
            _commentsMediaDisplay.CommentTextInputContainer.SetActive(true);

            _backButton.SetActive(true);
            _rejectButton.SetActive(false);
            _attachButton.gameObject.SetActive(false);
            _spectateCommentButton.gameObject.SetActive(false);
            _headerText.gameObject.SetActive(false);
            _commentTypeIndicatorImage.gameObject.SetActive(false);
            _editButton.SetActive(false);
            _acceptEditButton.SetActive(true);
        }

        private void UpdateAttachButtonInteractableState()
        {
            // Only text comments need text: an empty field disables attach for them, while
            // picture, audio and video comments can be attached with no text.
            _attachButton.interactable = true;
            if (_currentCommentType == CommentType.Text && string.IsNullOrEmpty(_commentsMediaDisplay.CommentTextInputField.text))
                _attachButton.interactable = false;
        }

        public void OnCommentsPermissionsChanged(XRServer.CommentsPermissions permissions)
        {
            // Acts only in ReviewComment mode; here only the Edit permission shows the button,
            // without the author check PrepareUIForDisplay makes.
            if (_currentDisplayMode == TextCommentDisplayMode.ReviewComment)
                _editButton.SetActive(permissions == XRServer.CommentsPermissions.Edit);
        }
    }
}
