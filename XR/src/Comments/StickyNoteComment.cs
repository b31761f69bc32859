using TMPro;
using UnityEngine;
using XR.External;

namespace Comments
{
    /// <summary>
    /// Sticky note that stays in an input state until its text is accepted, then shows the posted
    /// text and author; a note linked to a session comment is treated as already posted.
    /// </summary>
    public class StickyNoteComment : BasePlacedComment
    {
        // Text comment input fields
        [Header("Sticky Note Comment Fields")]
        [Header("Text Comment Input")]
        [SerializeField] private GameObject _inputFieldContainer;
        [SerializeField] private InputFieldBehaviour _inputField;
        
        // Text comment display fields
        [Header("Text Comment Display")]
        [SerializeField] private GameObject _uploadedTextContainer;
        [SerializeField] private TextMeshProUGUI _uploadedText;
        [SerializeField] private TextMeshProUGUI _authorNameText;
        
        private string _commentText;
        private bool _hasBeenUploaded;
        private bool _isCurrentlyUploading;
        private bool _isUploadedComment;

        public string Text => _commentText;
        public bool IsUploadedComment => _isUploadedComment;
        
        protected override void Initialise()
        {
            // Guards against subscribing to PopUpActivated twice, since the handler is only
            // removed once in OnDestroy.
            if(!_hasInitialised)
            {
                base.Initialise();
                
                // Make pop up button only appear when comment has been created or uploaded
                DraggableAnnotationHandler.PopUpActivated += OnPopUpActivated;

                UpdateInterface();
            }
        }

        public override void SetLinkedComment(SessionComment comment, string instanceName)
        {
            base.SetLinkedComment(comment, instanceName);
            
            _authorNameText.text = comment.Author;
            _isUploadedComment = true;
        }

        public void SetInputFieldFocused()
        {
            _inputField.SetInputFieldSelected();
        }

        /// <summary>
        /// Updates TMPro with input text and goes to uploaded text state
        /// <param name="text"> text to display </param>
        /// <param name="successfullyUploaded"></param>
        /// </summary>
        public void SetCommentText(string text, bool successfullyUploaded)
        {
            SetHasBeenUploadedState(successfullyUploaded);
            
            UpdateCommentText(text);
            UpdateInterface();
        }

        public void SetHasBeenUploadedState(bool hasBeenUploaded)
        {
            _hasBeenUploaded = hasBeenUploaded;
            
            if(_hasBeenUploaded)
            {
                _isCurrentlyUploading = false;
            }
            
            UpdateInterface();
        }
        
        // ------ Accept / Reject Functions ------
        
        // Function attached to unity event in inspector > return key pressed
        public void OnAcceptButtonPressed()
        {
            OnAcceptDraggableRepositionButtonPressed();

            // Read before anything else changes so both branches below act on the state at the
            // moment the button was pressed.
            var isUploadedComment = _isUploadedComment;
            // Set before SetCommentText so the UpdateInterface calls inside it already hide the
            // accept and reject buttons while the upload is pending.
            _isCurrentlyUploading = true;

            if (!isUploadedComment)
            {
                // Passes false because the upload has not been confirmed yet;
                // SetHasBeenUploadedState(true) is expected once it succeeds, which also clears
                // the uploading flag.
                SetCommentText(_inputField.text, false);
                BaseCommentsManager.Instance.CommentsViewModel.AcceptStickyNoteComment(this);
            }
            else
            {
                // An already posted note only had its position changed, so only the display offset
                // is refreshed.
                UpdateCommentDisplayOffset();
            }

            if (!isUploadedComment)
            {
                UpdateInterface();
            }
        }

        public void OnRejectButtonPressed()
        {
            // Uploaded text comment cannot be undone
            if (_isUploadedComment)
            {
                // A posted note only cancels the pending reposition and keeps the note.
                OnRejectDraggableRepositionButtonPressed();
                return;
            }
         
            // Destroy text comment before it is uploaded
            Destroy(this.gameObject);
        }
        
        // --------------------------------------

        // Called by event system if value in field is dragged or autofilled
        public void OnCommentInputFieldValueChanged()
        {
            UpdateInterface();
        }
        
        // Called by event system if value is confirmed through enter or deselecting the input field
        public void OnCommentInputFieldEndEdit()
        {
            UpdateInterface();
        }

        public override void UpdateCommentText(string text)
        {
            _uploadedText.text = text;
            _commentText = text;
        }
        
        public override void UpdateCommentDetails(SessionComment sessionComment)
        {
            base.UpdateCommentDetails(sessionComment);
            
            var commentText = sessionComment.Text;
            _uploadedText.text = commentText;
            _commentText = commentText;
        }

        private void OnPopUpActivated()
        {
            // Return if not the host or local user matches text comment author
            if(!IsCurrentlyHost && !BaseCommentsManager.Instance.CheckCurrentUserMatchesCommentAuthor(LinkedCommentAuthorEmail)) return;
            
            // A note that is not yet uploaded never opens the popup, even for its author.
            if (_hasBeenUploaded)
            {
                DraggableAnnotationHandler.SetPopupVisibility(true);
            }
        }

        /// <summary>
        /// Turns on or off input field and text based on upload state
        /// </summary>
        private void UpdateInterface()
        {
            _inputField.gameObject.SetActive(!_hasBeenUploaded);
            // Buttons stay hidden from the moment accept is pressed until the upload result
            // arrives, so the same note cannot be sent twice.
            _acceptAndRejectButtonContainer.SetActive(!_hasBeenUploaded && !_isCurrentlyUploading);

            var inputFieldEmpty = string.IsNullOrEmpty(_inputField.text);
            // Accept is disabled while the input field is null or empty, so an empty note cannot
            // be posted.
            _acceptButton.interactable = !inputFieldEmpty;

            var commentEmpty = string.IsNullOrEmpty(_commentText);
            
            // Switches on the stored comment text rather than the upload flag, so a note with text
            // shows its display even while its upload is still pending.
            _inputFieldContainer.gameObject.SetActive(commentEmpty);
            _uploadedTextContainer.gameObject.SetActive(!commentEmpty);
        }

        protected override void OnDestroy()
        {
            DraggableAnnotationHandler.PopUpActivated -= OnPopUpActivated;

            base.OnDestroy();
        }

        #region Update Cycle Functions

        private void Awake()
        {
            Initialise();
        }

        #endregion
    }
}
