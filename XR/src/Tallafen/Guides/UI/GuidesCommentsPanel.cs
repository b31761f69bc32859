/*
 * Drives a comments panel. Outside author mode, users record text or picture comments; in author
 * mode, they page through stored comments six at a time. Most view methods first call
 * DeactivateAll and ClearComment, then switch on only the sections their view needs and force a
 * layout rebuild, so the previous view's sections are hidden first. The comment being recorded is
 * tracked by _commentType and, for pictures, _picture. AcceptComment hands these to the comments
 * manager, animates the progress panel, and then either returns to the start view or restores the
 * editing controls. Start assigns _guidesManager, which the review and paging methods read.
 */
using System;
using System.Threading.Tasks;
using Tallafen.Guides.Comments;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.General;

namespace Tallafen.Guides.UI
{
    public class GuidesCommentsPanel : GuidesBasePanel
    {
        [Header("Comments Manager")]
        [SerializeField] private GuidesCommentsManager _commentsManager;

        [Header("Panel Object")]
        [SerializeField] private RectTransform[] _layoutRects;
        
        [Header("Scripts")]
        [SerializeField] private ErrorPanelViewModel _errorPanel;
        [SerializeField] private ProgressPanelViewModel _progressPanel;
        [SerializeField] private DictationPanel _dictationPanel;

        [Header("Picture Comment")]
        [SerializeField] private RawImage _pictureDisplay;

        [Header("GameObjects")]
        [SerializeField] private GameObject _detailsPanel;
        [SerializeField] private GameObject _detailsHeaderPanel;
        [SerializeField] private GameObject _detailsFooterPanel;
        [SerializeField] private GameObject _commentSavedFooter;
        [SerializeField] private GameObject _reviewHeaderPanel;

        [SerializeField] private GameObject _instructionsTextContainer;

        [SerializeField] private GameObject _textCommentContainer;
        [SerializeField] private GameObject _textCommentButtons;
        [SerializeField] private GameObject _photoCommentContainer;
        [SerializeField] private GameObject _commentListContainer;
        [SerializeField] private GameObject _authorAndDateInfo;

        [Header("Buttons")]
        [SerializeField] private Button _maximiseImageButton;
        [SerializeField] private Button _nextPageButton;
        [SerializeField] private Button _previousPageButton;
        [SerializeField] private Button _reviewButton;
        [SerializeField] private Button _pictureCommentButton;
        [SerializeField] private Button _textCommentButton;

        [Header("Text Fields")]
        [SerializeField] private TMP_InputField _commentText;
        [SerializeField] private TextMeshProUGUI _instructionsText;
        [SerializeField] private TextMeshProUGUI _detailsPanelHeaderText;
        [SerializeField] private TextMeshProUGUI _authorInfo;
        [SerializeField] private TextMeshProUGUI _dateInfo;

        [Header("Comment Entry Prefab")]
        [SerializeField] private GuidesCommentEntry[] _commentButtons;
        
        [Header("Images for Comment Entries")] 
        [SerializeField] private Sprite _textImage;
        [SerializeField] private Sprite _pictureImage;
        [SerializeField] private Sprite _videoImage;
        
        
        /// <summary>
        /// Kind of comment being recorded. It is None while reviewing or after a successful save,
        /// and AcceptComment uses it to choose which save call to make.
        /// </summary>
        private GuideCommentType _commentType;
        private GuidesManager _guidesManager;
        
        /// <summary>
        /// Picture for the new or reviewed picture comment; AcceptComment saves it, and the
        /// maximise button in the stored-comment view shows it.
        /// </summary>
        private Texture2D _picture;
        
        private const string TEXT_HEADERTEXT = "Text Comment";
        private const string PICTURE_HEADERTEXT = "Picture Comment";
        private const string VIDEO_HEADERTEXT = "Video Comment";

        /// <summary>
        /// Chosen once when the panel instance is created, using the platform reported at that
        /// moment.
        /// </summary>
        private string PICTURE_INSTRUCTIONS = PlatformHandler.IsVR ? "Click the right trigger button to take a photo." : "Click the mouse button to take a photo.";
        private string VIDEO_INSTRUCTIONS = PlatformHandler.IsVR ? "Click the right trigger button to start recording." : "Click the mouse button to start recording.";
        
        /// <summary>
        /// Page size of the review list and divisor for page counts. For example, 13 comments give
        /// Ceiling(13 / 6f) = 3 pages, numbered 0 to 2.
        /// </summary>
        private const int COMMENTS_PER_PAGE = 6;
        /// <summary>
        /// Zero-based review page. ReviewCommentsClicked keeps it only when returning from a single
        /// comment; otherwise it restarts at 0.
        /// </summary>
        private int _page = 0;

        public GuideCommentType CommentType => _commentType;

        /// <summary>
        /// Resets to the start view: all sections hidden and the input cleared. The review button
        /// is enabled only in author mode, and the two record buttons only outside it.
        /// </summary>
        public override void ShowPanel()
        {
            DeactivateAll();
            ClearComment();

            _reviewButton.interactable = GuidesManager.Instance.IsAuthorMode;
            _textCommentButton.interactable = !GuidesManager.Instance.IsAuthorMode;
            _pictureCommentButton.interactable = !GuidesManager.Instance.IsAuthorMode;
            
            base.ShowPanel();
            
            RebuildLayout();
        }

        /// <summary>
        /// Saves the current comment while its editing controls and mode buttons are locked. Video
        /// and None fall through the switch with result false, so they take the failure path and
        /// show the save error.
        /// </summary>
        public async void AcceptComment()
        {            
            StartProgressPanel();

            _commentText.interactable = false;
            _detailsFooterPanel.SetActive(false);
            _maximiseImageButton.enabled = false;
            _reviewButton.interactable = false;
            _textCommentButton.interactable = false;
            _pictureCommentButton.interactable = false;

            bool result = false;
            switch (_commentType)
            {
                case GuideCommentType.Text:
                    result = await _commentsManager.SaveTextComment(_commentText.text);
                    break;
                case GuideCommentType.Picture:
                    result = await _commentsManager.SavePictureComment(_commentText.text, _picture);
                    break;
                default:
                    break;
            }

            // Waits for the progress animation; on success this ends by calling ShowPanel, which
            // resets the view and clears the text.
            await UpdateProgressPanel(result);

            // Buttons are restored by mode for both outcomes. On success ShowPanel has already set
            // the same values.
            _reviewButton.interactable = GuidesManager.Instance.IsAuthorMode;
            _textCommentButton.interactable = !GuidesManager.Instance.IsAuthorMode;
            _pictureCommentButton.interactable = !GuidesManager.Instance.IsAuthorMode;
            if (!result)
            {
                // Keep the comment and its type so the user can try again or reject it.
                _commentText.interactable = true;
                _detailsFooterPanel.SetActive(true);
                // The maximise button is re-enabled only for a picture comment.
                _maximiseImageButton.enabled = _commentType == GuideCommentType.Picture;
                return;
            }
            _commentType = GuideCommentType.None;
        }
        
        /// <summary>
        /// Drops the manager's pending comment and returns to the start view.
        /// </summary>
        public void RejectComment()
        {
            _commentsManager.DiscardComment();
            _commentType = GuideCommentType.None;
            ShowPanel();
        }
                
        /// <summary>
        /// Shows the review list. fromComment is true when coming back from a single comment, which
        /// keeps the current page instead of resetting it.
        /// </summary>
        public void ReviewCommentsClicked(bool fromComment = false)
        {
            DeactivateAll();
            ClearComment();

            if (!fromComment)
            {
                _page = 0;
            }

            PopulateReviewPanel();

            _commentType = GuideCommentType.None;

            // With 7 comments, Ceiling(7 / 6f) = 2 pages, so the next button shows only on page 0.
            // With no comments maxPages is 0 and the button stays hidden.
            var maxPages = (int)Math.Ceiling(_guidesManager.DataManager.Comments.Count / (float)COMMENTS_PER_PAGE);

            _nextPageButton.gameObject.SetActive(_page < maxPages -1);

            // When the previous page button is pressed, go to the previous page
            _previousPageButton.onClick.RemoveAllListeners();
            // ReviewExistingComment reuses this button as its return button, so the listener is
            // replaced in both places rather than added to.
            _previousPageButton.onClick.AddListener(() => PreviousPage());
            _previousPageButton.gameObject.SetActive(_page > 0);
            
            _reviewHeaderPanel.SetActive(true);
            _commentListContainer.SetActive(true);

            _detailsPanel.SetActive(true);

            RebuildLayout();
        }

        /// <summary>
        /// Opens an empty, editable text comment with its save and reject footer.
        /// </summary>
        public void RecordTextCommentClicked()
        {
            DeactivateAll();
            ClearComment();

            _commentType = GuideCommentType.Text;
            _detailsPanelHeaderText.SetText(TEXT_HEADERTEXT);

            _detailsPanel.SetActive(true);
            _detailsHeaderPanel.SetActive(true);
            _detailsFooterPanel.SetActive(true);

            _textCommentContainer.SetActive(true);
            _textCommentButtons.SetActive(true);
            _commentText.interactable = true;

            RebuildLayout();
        }

        /// <summary>
        /// Shows only the capture instructions; the editable picture view with the captured image
        /// is built later by ReviewNewPictureComment.
        /// </summary>
        public void RecordPictureCommentClicked()
        {
            DeactivateAll();
            ClearComment();

            _commentType = GuideCommentType.Picture;
            _detailsPanelHeaderText.SetText(PICTURE_HEADERTEXT);
            _instructionsText.SetText(PICTURE_INSTRUCTIONS);

            _detailsPanel.SetActive(true);
            _detailsHeaderPanel.SetActive(true);
            _instructionsTextContainer.SetActive(true);

            RebuildLayout();

            _commentsManager.PrepareToRecordComment();
        }

        public void RecordVideoCommentClicked()
        {
            DeactivateAll();
            ClearComment();

            _commentType = GuideCommentType.Video;
            _detailsPanelHeaderText.SetText(VIDEO_HEADERTEXT);
            _instructionsText.SetText(VIDEO_INSTRUCTIONS);

            _detailsPanel.SetActive(true);
            
            _instructionsTextContainer.SetActive(true);

            RebuildLayout();
        }
        
        /// <summary>
        /// Read-only view of a stored comment, looked up by id through the data manager. The header
        /// names the task and step the comment belongs to.
        /// </summary>
        public void ReviewExistingComment(Guid commentId)
        {
            DeactivateAll();
            ClearComment();

            // Get the comment data
            var stepId = _guidesManager.DataManager.GetCommentStepId(commentId);
            var author = _guidesManager.DataManager.GetCommentAuthor(commentId);
            var date = _guidesManager.DataManager.GetCommentDate(commentId);
            GuideCommentType type = _guidesManager.DataManager.GetCommentType(commentId);
            string text = _guidesManager.DataManager.GetCommentText(commentId);

            // Set the header text
            var headerText = StepTracker.Instance.GetTaskAndStepStringFromStepId(stepId);
            _detailsPanelHeaderText.SetText(headerText);

            // Set the author and date info
            _authorInfo.SetText(author);
            // Day, abbreviated month, four-digit year and 24-hour time to the second.
            _dateInfo.SetText(date.ToString("dd MMM yyyy HH:mm:ss"));
            _authorAndDateInfo.SetActive(true);
            
            // Set the comment content
            switch (type)
            {
                case GuideCommentType.Text:
                    _commentText.SetTextWithoutNotify(text);
                    _textCommentContainer.SetActive(true);
                    _textCommentButtons.SetActive(false);
                    break;
                case GuideCommentType.Picture:
                    // The texture is kept in _picture because the maximise listener below reads
                    // that field when clicked.
                    _picture = _commentsManager.GetTextureFromComment(commentId);
                    _pictureDisplay.texture = _picture;

                    _maximiseImageButton.enabled = true;
                    _maximiseImageButton.onClick.RemoveAllListeners();
                    // The lambda reads the _picture field at click time, not the value it holds
                    // now.
                    _maximiseImageButton.onClick.AddListener(() => MaximiseImage(_picture, PICTURE_HEADERTEXT));

                    _textCommentButtons.SetActive(false);
                    // The text box is shown only when the picture has a caption.
                    _textCommentContainer.SetActive(text != string.Empty);
                    _commentText.SetTextWithoutNotify(text);
                    _photoCommentContainer.SetActive(true);
                    break;
                case GuideCommentType.Video:
                    _textCommentContainer.SetActive(text != string.Empty);
                    break;
            }

            _detailsHeaderPanel.SetActive(true);
            _reviewHeaderPanel.SetActive(true);
            
            // When the return button is pressed, go back to the review panel
            _previousPageButton.onClick.RemoveAllListeners();
            _previousPageButton.onClick.AddListener(() => ReviewCommentsClicked(true));
            // Always shown here because it serves as the return to the list, unlike in the list
            // itself, where it depends on the page.
            _previousPageButton.gameObject.SetActive(true);
            // Stored comments are shown read-only.
            _commentText.interactable = false;
            
            _detailsPanel.SetActive(true);
            RebuildLayout();
        }
        
        public void DictationButtonClicked()
        {
            StartDictation();
        }
        
        /// <summary>
        /// Assigning text through the property, rather than SetTextWithoutNotify, lets the input
        /// field raise its change events.
        /// </summary>
        public void ClearComment()
        {
            _commentText.text = string.Empty;
        }
        
        /// <summary>
        /// Builds the editable view for a freshly captured picture. Unlike the other views, it does
        /// not clear the input, and it opens a caption box alongside the photo.
        /// </summary>
        public void ReviewNewPictureComment(Texture2D picture)
        {
            DeactivateAll();
            
            _picture = picture;
            
            _maximiseImageButton.enabled = true;
            _maximiseImageButton.onClick.RemoveAllListeners();
            // Here the lambda captures the parameter, so this button keeps showing this texture
            // even if _picture later changes.
            _maximiseImageButton.onClick.AddListener(() => MaximiseImage(picture, PICTURE_HEADERTEXT));

            _pictureDisplay.texture = picture;
            _photoCommentContainer.SetActive(true);
            
            _textCommentContainer.SetActive(true);

            _textCommentButtons.SetActive(true);
            _detailsHeaderPanel.SetActive(true);
            _detailsFooterPanel.SetActive(true);

            _detailsPanel.SetActive(true);

            _commentText.interactable = true;
            
            RebuildLayout();
        }

        public void ReviewNewVideoComment()
        {

        }
        
        /// <summary>
        /// Resets the bar to zero before showing the saving message; UpdateProgressPanel then
        /// animates it.
        /// </summary>
        public void StartProgressPanel()
        {
            _progressPanel.SetProgress(0f, true);
            _progressPanel.ShowProgress("Saving comment...", null, true);
        }
        
        /// <summary>
        /// Icon for an entry in the review list, chosen by stored type. Any other type yields null.
        /// </summary>
        public Sprite GetIconForCommentType(Guid commentId)
        {
            switch (_guidesManager.DataManager.GetCommentType(commentId))
            {
                case GuideCommentType.Text:
                    return _textImage;
                case GuideCommentType.Picture:
                    return _pictureImage;
                case GuideCommentType.Video:
                    return _videoImage;
                default:
                    return null;
            }
        }
        
        /// <summary>
        /// Advances one page, clamped to the last. For example, 12 comments give 2 pages, so
        /// pressing next on page 1 stays on page 1.
        /// </summary>
        public void NextPage()
        {
            _page++;
            
            var maxPages = (int)Math.Ceiling(_guidesManager.DataManager.Comments.Count / (float)COMMENTS_PER_PAGE);
            if (_page > maxPages - 1)
            {
                _page = maxPages - 1;
            }
            
            PopulateReviewPanel();
            
            _nextPageButton.gameObject.SetActive(_page < maxPages -1);
            _previousPageButton.gameObject.SetActive(_page > 0);
        }
        
        /// <summary>
        /// Steps back one page, never below 0.
        /// </summary>
        public void PreviousPage()
        {
            _page--;

            if (_page < 0)
            {
                _page = 0;
            }
            
            PopulateReviewPanel();
            
            var maxPages = (int)Math.Ceiling(_guidesManager.DataManager.Comments.Count / (float)COMMENTS_PER_PAGE);
            _nextPageButton.gameObject.SetActive(_page < maxPages -1);
            _previousPageButton.gameObject.SetActive(_page > 0);
        }

        /// <summary>
        /// Animates the bar over about 1.5 seconds of frame time, then completes it. On success it
        /// shows the saved footer for 900 ms before returning to the start view; on failure it
        /// shows an error.
        /// </summary>
        private async Task UpdateProgressPanel(bool result)
        {
            float t = 0;
            while (t < 1.5f)
            {
                // Mathf.Lerp clamps t to 0..1, so the bar reaches 0.99 after one second and holds
                // there for the last half second.
                var progress = Mathf.Lerp(0f, 0.99f, t);
                
                t += Time.deltaTime;
                _progressPanel.SetProgress(progress, true);
                // Hands control back each iteration so the loop advances across frames, with
                // Time.deltaTime measuring elapsed time.
                await Task.Yield();
            }
            
            if (result)
            {
                _progressPanel.SetProgress(1f, true);
                _commentSavedFooter.SetActive(true);
                _detailsFooterPanel.SetActive(false);
                await Task.Delay(900);
                ShowPanel();
            }
            else
            {
                _progressPanel.SetProgress(1f, true);
                _errorPanel.ShowError("Error:", "Comment saving failed. \n Try again.", true);
            }
        }

        /// <summary>
        /// The full-size viewer is used only outside VR; in VR the click has no effect.
        /// </summary>
        private void MaximiseImage(Texture2D texture, string title)
        {
            if (!PlatformHandler.IsVR)
            {
                MediaViewer.Instance.ShowImage(texture, title);
            }
        }

        /// <summary>
        /// Hides every section a view can show, plus the next page button. The previous page button
        /// and the text comment buttons are not touched here.
        /// </summary>
        private void DeactivateAll()
        {
            _detailsPanel.SetActive(false);
            _detailsHeaderPanel.SetActive(false);
            _detailsFooterPanel.SetActive(false);
            _reviewHeaderPanel.SetActive(false);
            _textCommentContainer.SetActive(false);
            _photoCommentContainer.SetActive(false);
            _instructionsTextContainer.SetActive(false);
            _commentListContainer.SetActive(false);
            _commentSavedFooter.SetActive(false);
            _authorAndDateInfo.SetActive(false);
            
            _nextPageButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// Opens dictation targeting the comment input, so dictated text lands in the same field
        /// AcceptComment saves.
        /// </summary>
        private void StartDictation()
        {
            _dictationPanel.gameObject.SetActive(true);
            _dictationPanel.StartDictationForInputField(_commentText, null);
        }

        /// <summary>
        /// Forces an immediate rebuild so sizes update this frame instead of at the next canvas
        /// layout pass.
        /// </summary>
        private void RebuildLayout()
        {
            foreach (var rect in _layoutRects)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
            }
        }

        /// <summary>
        /// Fills entry slots for the current page. With 6 per page, page 2 starts at comment 12 and
        /// shows at most comments 12 to 17; slots past the end of the list stay hidden.
        /// </summary>
        private void PopulateReviewPanel()
        {
            var commentIndex = COMMENTS_PER_PAGE * _page;

            // Deactivate all of the comment buttons
            foreach (var commentButton in _commentButtons)
            {
                commentButton.Hide();
            }

            // Enable the comments we need to display
            for (int i = 0; i < COMMENTS_PER_PAGE; i++)
            {
                if (commentIndex >= _guidesManager.DataManager.Comments.Count)
                {
                    break;
                }
                
                _commentButtons[i].Show(_guidesManager.DataManager.Comments[commentIndex].CommentId);
                commentIndex++;
            }
            
            RebuildLayout();
        }

        /// <summary>
        /// Hides the panel whenever GuidesManager raises a mode change, since which buttons are
        /// enabled depends on the mode.
        /// </summary>
        private void OnModeChange()
        {
            SetPanelIsShowing(false);
        }

        /// <summary>
        /// Initialise runs in Awake, so the panel is hidden before any Start runs.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            
            Initialise();
        }

        /// <summary>
        /// Assigns the manager used by the review methods and wires each entry to open
        /// ReviewExistingComment with its comment id.
        /// </summary>
        private void Start()
        {
            _guidesManager = GuidesManager.Instance;

            foreach (var comment in _commentButtons)
            {
                comment.Initialise(this, ReviewExistingComment);
                comment.Hide();
            }

            _guidesManager.OnModeChange += OnModeChange;
        }

        protected override void OnDestroy()
        {
            GuidesManager.Instance.OnModeChange -= OnModeChange;
            base.OnDestroy();
        }
    }
}
