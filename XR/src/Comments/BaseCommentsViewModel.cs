using System;
using System.Collections;
using System.ComponentModel;
using System.Threading.Tasks;
using Solrelia.InteractionMenu;
using Unity.Netcode;
using UnityEngine;
using XR.CADLoad;
using XR.External;

namespace Comments
{
    /// <summary>
    /// Base model for Comments to handle data state and actions
    /// </summary>
    public class BaseCommentsViewModel : MonoBehaviour
    {
        /// <summary>
        /// the current state of the commenting
        /// </summary>
        public enum CommentingState
        {
            None,
            Recording,
            Saving,
            Reviewing
        }

        [Header("Comments")]
        [SerializeField]
        protected CommentsManager commentsManager;

        [SerializeField]
        private AvatarViewModel avatarVM;

        [Header("Comment Type Sprites")]
        [SerializeField]
        private Sprite screenshotImage;
        [SerializeField]
        private Sprite textImage;
        [SerializeField]
        private Sprite audioImage;
        [SerializeField]
        private Sprite videoImage;
        [SerializeField]
        private Sprite stickyNoteImage;
        [SerializeField]
        private Sprite checklistImage;

        /// <summary>
        /// A reference to the linked comments panel that this will trigger
        /// </summary>
        protected CommentsPanel _commentsPanel;

        /// <summary>
        /// The type of comment that is being handled
        /// </summary>
        protected CommentType _commentType = CommentType.None;

        /// <summary>
        /// String value to store and display any error upon upload
        /// </summary>
        protected string _error = string.Empty;

        /// <summary>
        /// Flag to decide if panel closes after upload
        /// </summary>
        protected bool _closeAfterUpload = false;

        /// <summary>
        /// Set only by shown code to null, so PageBack always treats the view as the full listing
        /// when no component name is held either.
        /// </summary>
        private SessionComment[] _comments;
        private string _componentName = string.Empty;

        private CommentingState _currentCommentingState = CommentingState.None;
        public CommentingState CurrentCommentingState
        {
            get => _currentCommentingState;
            private set
            {
                _currentCommentingState = value;

                // Host changes are blocked only while a comment is being recorded or saved; None
                // and Reviewing both allow them again, so every state change goes through this
                // setter.
                ApplicationManager.Instance.CanChangeHost = _currentCommentingState != CommentingState.Recording && _currentCommentingState != CommentingState.Saving;
            }
        }
        public CommentType CurrentCommentType => _commentType;

        public bool IsSpectatingComment { get; private set; }

        public bool IsRecordMode { get; private set; }

        public bool IsPlayMode { get; private set; }

        public bool IsRecording => CurrentCommentingState == CommentingState.Recording;

        public CommentsPanel LinkedCommentsPanel => _commentsPanel;

        /// <summary>
        /// Never assigned in the shown code; upload completion is reported through the comments
        /// manager's latest upload guid instead.
        /// </summary>
        private Guid _uploadedCommentGUID = Guid.Empty;

        /// <summary>
        /// Invoked with Guid.Empty when a comment is rejected, so listeners must treat an empty
        /// guid as "no comment uploaded".
        /// </summary>
        public Action<Guid> CommentUploadCompleted;

        public virtual void Enable()
        {
           avatarVM.SetVisualsEnabledState(true);
        }

        public void Disable()
        {
            avatarVM.SetVisualsEnabledState(false);
        }

        /// <summary>
        /// Sets flag to take picture
        /// </summary>
        public virtual void PictureComment()
        {
            // Recording must be set before the panel switches so host changes are already blocked
            // when the creation interface appears.
            CurrentCommentingState = CommentingState.Recording;
            _commentType = CommentType.Picture;

            // Part selections are ignored while recording so clicks used to capture the comment do
            // not reselect components.
            commentsManager.IgnoreSelections(true);

            _commentsPanel.SetInterfaceStateForCommentCreation(_commentType);
        }

        /// <summary>
        /// Sets flag to record video
        /// </summary>
        public virtual void VideoComment()
        {
            CurrentCommentingState = CommentingState.Recording;
            _commentType = CommentType.Video;

            commentsManager.IgnoreSelections(true);

            _commentsPanel.SetInterfaceStateForCommentCreation(_commentType);
        }

        /// <summary>
        /// Sets flag to record voice audio
        /// </summary>
        public virtual void AudioComment()
        {
            CurrentCommentingState = CommentingState.Recording;
            _commentType = CommentType.Audio;

            commentsManager.IgnoreSelections(true);

            _commentsPanel.SetInterfaceStateForCommentCreation(_commentType);
        }

        /// <summary>
        /// Sets flag to write text comment
        /// </summary>
        public void TextComment()
        {
            CurrentCommentingState = CommentingState.Recording;
            _commentType = CommentType.Text;

            commentsManager.IgnoreSelections(true);

            // Set the comments panel to record text
            _commentsPanel.SetInterfaceStateForCommentCreation(_commentType);

            // Get the user position and direction
            commentsManager.CaptureUserAndPointer();

            // Inform comment inputer to use user position for comment (instead of pointer position) when ready
            _commentsPanel.ReviewTextCommentSubmission();
        }

        public virtual void SetRecordModeState(bool isRecordMode)
        {
            // Only a change of value is stored; repeated calls with the same flag do nothing.
            if (isRecordMode != IsRecordMode)
            {
                IsRecordMode = isRecordMode;
            }
        }

        public virtual void PlaybackMode(bool isOn)
        {
            // Guarding on a change keeps repeated calls from starting another refresh coroutine or
            // clearing the viewed comment twice.
            if (isOn != IsPlayMode)
            {
                IsPlayMode = isOn;

                if (isOn)
                {
                    // The refresh runs over later frames, so the state below is set to Reviewing
                    // before the comments have finished loading.
                    StartCoroutine(UpdateComments());
                    CurrentCommentingState = CommentingState.Reviewing;
                }
                else
                {
                    StopViewingComment();
                    CurrentCommentingState = CommentingState.None;
                }
            }
        }

        public void ViewComments(bool isOn)
        {
            // Enable and disable comment playback
            ApplicationManager.Instance.SetCommentsPartSelectMode(isOn);

            PlaybackMode(isOn);
        }

        /// <summary>
        /// Restart the comment recording process
        /// </summary>
        public void RejectComment()
        {
            // Clear the data
            ClearReviewingCommentData();
            // Inform the listeners that their comment upload request has not been completed
            CommentUploadCompleted?.Invoke(Guid.Empty);

            CurrentCommentingState = CommentingState.None;
        }

        /// <summary>
        /// Accept the new comment to be saved and uploaded
        /// </summary>
        public void AcceptComment(BasePlacedComment basePlacedComment = null, bool shouldOverwrite = false)
        {
            // The upload runs as a coroutine; the state only returns to None once the worker
            // finishes, even if it fails.
            StartCoroutine(MonitorUploadComment(basePlacedComment, shouldOverwrite));
        }

        /// <summary>
        /// Accept new sticky note comment to be saved and uploaded
        /// </summary>
        public void AcceptStickyNoteComment(StickyNoteComment stickyNoteComment)
        {
            StartCoroutine(MonitorUploadStickyNoteComment(stickyNoteComment));
        }

        /// <summary>
        /// Update the display offset for the comment
        /// </summary>
        public void UpdateCommentDisplayOffset(Guid commentID, Vector3 newDisplayOffset)
        {
            StartCoroutine(MonitorUpdateCommentDisplayOffset(commentID, newDisplayOffset));
        }

        /// <summary>
        /// Stop recording and move to review
        /// </summary>
        public virtual void StopRecording()
        {
            // Picture and text comments have nothing to stop here; only audio and video capture
            // managers are told to finish.
            if (_commentType == CommentType.Audio)
            {
                if (commentsManager.CurrentAudioCaptureManager != null)
                {
                    commentsManager.CurrentAudioCaptureManager.StopRecordingAudio();
                }
            }
            else if (_commentType == CommentType.Video)
            {
                if (commentsManager.CurrentVideoCaptureManager != null)
                {
                    commentsManager.CurrentVideoCaptureManager.StopRecordingVideo();
                }
            }
        }

        /// <summary>
        /// Leave the 'list view' of comments
        /// </summary>
        public void PageBack()
        {
            // Spectating is stopped in both branches, so leaving either view never keeps following
            // a recorded viewpoint.
            MultiUserSpectate.Instance.StopSpectating();

            // If we're not referencing a component name (this would indicate we're viewing a list of comments for a component)
            // and we're not referencing an anonymous hardcoded session comment list. Go back to the comment listing view
            if (string.IsNullOrEmpty(_componentName) && _comments == null)
            {
                commentsManager.ShowAllComments();
                RefreshComments();
            }
            else // leave the selected comment view
            {
                StopViewingComment();
            }
        }

        /// <summary>
        /// Switches to list view for given comments
        /// </summary>
         public void ListComments(string componentName, SessionComment[] comments)
        {
            // Create a local copy of comments, as another script may
            // clear the array if they perform their own actions
            System.Collections.Generic.List<SessionComment> commentsList = new System.Collections.Generic.List<SessionComment>();
            for (int i = 0; i < comments.Length; ++i)
            {
                // Exclude 'Checklist' type comments, as these should not be stored in the listing and displayed normally
                if (comments[i].Type != "Checklist")
                {
                    commentsList.Add(comments[i]);
                }
            }

            _commentsPanel.DisplayCommentsListing(commentsList.ToArray(), componentName);
        }

        internal void SelectComponent(MeshNodeViewModel mesh)
        {
            commentsManager.ComponentSelect(mesh);
        }

        public void RecordingStateChanged(bool isRecording)
        {
            CurrentCommentingState = isRecording ? CommentingState.Recording : CommentingState.None;
        }

        public void ReviewingStateChanged(bool isReviewing)
        {
            CurrentCommentingState = isReviewing ? CommentingState.Reviewing : CommentingState.None;
        }

        /// <summary>
        /// Finish the text comment input
        /// </summary>
        public void OnTextCommentDoneButton()
        {
            ReviewTextComment();
        }

        /// <summary>
        /// Get the sprite icon to represent the comment by it's type
        /// </summary>
        /// <returns></returns>
        public Sprite GetIconForCommentType(SessionComment comment)
        {
            // The type strings are compared case-sensitively; any unknown type returns a null
            // sprite, which callers must accept.
            switch (comment.Type)
            {
                case "Voice":
                case "AudioFile":
                    return audioImage;

                case "ImageFile":
                    return screenshotImage;

                case "Text":
                case "TextFile":
                    // A Text comment is shown as a sticky note only when its placement type is
                    // exactly "StickyNote"; empty or other placements get the text icon.
                    if (!string.IsNullOrEmpty(comment.PlacementType))
                    {
                        if (comment.PlacementType == "StickyNote")
                        {
                            return stickyNoteImage;
                        }
                        else
                        {
                            return textImage;
                        }
                    }
                    else
                    {
                        return textImage;
                    }

                case "Video":
                case "VideoFile":
                    return videoImage;

                case "Checklist":
                    return checklistImage;

                default:
                    return null;
            }
        }

        /// <summary>
        /// Get the sprite icon to represent the comment by it's type
        /// </summary>
        /// <returns></returns>
        public Sprite GetIconForCommentType(CommentType type)
        {
            // Only the four creatable types have icons here; None and any other value give null.
            switch (type)
            {
                case CommentType.Audio:
                    return audioImage;

                case CommentType.Picture:
                    return screenshotImage;

                case CommentType.Text:
                    return textImage;

                case CommentType.Video:
                    return videoImage;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Reset the comment recording process
        /// </summary>
        public virtual void CancelCommentRecording()
        {
            // Clear the data
            ClearReviewingCommentData();

            CurrentCommentingState = CommentingState.None;

            // Return to select record type interface
            _commentsPanel.ReturnToSelectRecordType();
        }

        /// <summary>
        /// Finish creation of text comment data and go to data review
        /// </summary>
        protected void ReviewTextComment()
        {
            // Saving keeps host changes blocked while the text is reviewed before upload.
            CurrentCommentingState = CommentingState.Saving;

            _commentsPanel.ReviewTextCommentSubmission();
        }

        /// <summary>
        /// Assign data from screenshot and go to submission review
        /// </summary>
        /// <param name="screenshot"></param>
        public void ReviewScreenshot(Texture2D screenshot)
        {
            CurrentCommentingState = CommentingState.Saving;

            _commentsPanel.ReviewPictureCommentSubmission(screenshot);
        }

        /// <summary>
        /// Manages stopping recording audio and begining review
        /// </summary>
        protected void ReviewAudioComment()
        {
            CurrentCommentingState = CommentingState.Saving;

            _commentsPanel.ReviewAudioCommentSubmission(commentsManager.AudioClip);
            MenuRowMiscellaneous.Instance.ResetMicState();
        }

        /// <summary>
        /// Manages stopping recording audio and begining review
        /// </summary>
        protected void ReviewVideoComment()
        {
            CurrentCommentingState = CommentingState.Saving;

            _commentsPanel.ReviewVideoCommentSubmission(commentsManager.VideoDataFilePath);
            MenuRowMiscellaneous.Instance.ResetMicState();
        }

        /// <summary>
        /// Go into data review of an uploaded comment
        /// </summary>
        public void AcquireCommentToView(SessionComment comment)
        {
            // Set the mode to playback
            IsPlayMode = true;

            // Highlight the asset attached to the comment
            if (comment.PlacementType == "SelectedPart" || string.IsNullOrEmpty(comment.PlacementType) && !string.IsNullOrEmpty(comment.ComponentInstanceId))
            {
                commentsManager.SetCommentHighlight(comment.ComponentInstanceId);             
            }

            // Sticky note comments have no avatar to display
            if (comment.PlacementType != "StickyNote")
            {
                avatarVM.Show(comment);
            }

            // Show comments contents
            if (!_commentsPanel.IsShowing)
            {
                _commentsPanel.SetPanelIsShowing(true);
            }

            // Text comments need no download and are shown at once; every other type goes through
            // the background download.
            if (comment.Type == "TextFile" || comment.Type == "Text")
            {
                // Handle text viewing
                _commentType = CommentType.Text;
                _commentsPanel.DisplayTextComment(comment);
            }
            else
            {
                StartCoroutine(DownloadComment(comment));
            }

            CurrentCommentingState = CommentingState.Reviewing;
        }

        /// <summary>
        /// Get the latest version of comments
        /// </summary>
        public void RefreshComments()
        {
            StartCoroutine(UpdateComments());
        }

        /// <summary>
        /// Retrieve comment in background
        /// </summary>
        private IEnumerator UpdateComments()
        {
            // The progress panel is always closed in finally, even when the coroutine is stopped
            // while waiting for playback to be ready.
            _commentsPanel.ProgressPanel.ShowProgress("Refreshing comments...", null, false);

            try
            {
                // Download all comments from server
                commentsManager.RefreshComments();

                // Wait until all comment meshes are created
                do
                {
                    yield return null;
                }
                while (commentsManager.IsPlaybackReady == false);

                // Show all assest in record mode
                IsRecordMode = false;
                commentsManager.ShowAllComments();
            }
            finally
            {
                _commentsPanel.ProgressPanel.SetProgress(1, true);
            }
        }

        /// <summary>
        /// Retrieve comment in background
        /// </summary>
        private IEnumerator DownloadComment(SessionComment comment)
        {
            try
            {
                _commentsPanel.ProgressPanel.ShowProgress("Retrieving comment...", null, true);

                // Download comment
                var worker = new BackgroundWorker();
                worker.DoWork += DownloadComment;
                // Id and type are packed in this order; the worker handler unpacks index 0 as a
                // Guid and index 1 as a string.
                worker.RunWorkerAsync(new object[] { comment.Id, comment.Type });

                // Wait until download is finshed
                do
                {
                    yield return null;
                }
                while (worker.IsBusy);

                // Check for comment upload
                if (!string.IsNullOrEmpty(_error))
                {
                    _commentsPanel.ErrorPanel.ShowError("Comment Download", _error, true);
                }
            }
            finally
            {
                _commentsPanel.ProgressPanel.SetProgress(1, true);
            }

            // The media is shown after the progress panel closes; an unknown type shows nothing
            // and leaves the comment type unchanged.
            switch (comment.Type)
            {
                // Handle viewing other file types
                case "Text":
                case "TextFile":
                    _commentType = CommentType.Text;
                    _commentsPanel.DisplayTextComment(comment);
                    break;

                case "ImageFile":
                    _commentType = CommentType.Picture;
                    Texture2D screenshot = commentsManager.DownloadToTexture(comment.Id);
                    // The created sprite is not kept; the panel receives the texture itself.
                    Sprite.Create(screenshot, new Rect(0, 0, screenshot.width, screenshot.height), new Vector2(0.5f, 0.5f), 100);
                    _commentsPanel.DisplayPictureComment(comment, screenshot);
                    break;

                case "Voice":
                case "AudioFile":
                    _commentType = CommentType.Audio;
                    AudioClip clip = null;
                    yield return StartCoroutine(commentsManager.DownloadToAudio(comment.Id, (result) =>
                    {
                        clip = result;
                    }));
                    // One extra frame is waited after the audio download before the clip is handed
                    // to the panel.
                    yield return null;
                    _commentsPanel.DisplayAudioComment(comment, clip);
                    break;

                case "Video":
                //Added as a catch for our custom video format earlier
                case "VideoFile":
                    _commentType = CommentType.Video;
                    _commentsPanel.DisplayVideoComment(comment, commentsManager.CommentFile(comment.Id, comment.Type));
                    break;
            }
        }

        /// <summary>
        /// Coroutine to download a comment and update a given CommentAttachment's video player with it (or activate an audio player on it)
        /// </summary>
        public IEnumerator DownloadCommentWithoutPanel(SessionComment comment, CommentAttachment commentAttachment, Action onCompleteCallback)
        {
            // Download comment
            var worker = new BackgroundWorker();
            worker.DoWork += DownloadComment;
            worker.RunWorkerAsync(new object[] { comment.Id, comment.Type });

            // Wait until download is finshed
            do
            {
                yield return null;
            }
            while (worker.IsBusy);

            // Unlike DownloadComment, this path shows no progress or error, and reports completion
            // through the callback even when a type is not matched.
            switch (comment.Type)
            {
                // Handle viewing other file types
                case "Text":
                case "TextFile":
                    _commentType = CommentType.Text;

                    //We applied the text earlier in a different manner for these comments, so don't need to do anything here
                    break;

                case "ImageFile":
                    _commentType = CommentType.Picture;

                    Texture2D screenshot = commentsManager.DownloadToTexture(comment.Id);
                    Sprite screenshotSprite = Sprite.Create(screenshot, new Rect(0, 0, screenshot.width, screenshot.height), new Vector2(0.5f, 0.5f), 100);
                    commentAttachment.CommentsMediaDisplay.ActivateCommentImage(screenshotSprite);
                    break;

                case "Voice":
                case "AudioFile":
                    _commentType = CommentType.Audio;

                    AudioClip clip = null;
                    yield return StartCoroutine(commentsManager.DownloadToAudio(comment.Id, (result) =>
                    {
                        clip = result;
                    }));
                    yield return null;

                    commentAttachment.CommentsMediaDisplay.ShowAudioPlayback(clip);
                    break;

                case "Video":
                //Added as a catch for our custom video format earlier
                case "VideoFile":
                    _commentType = CommentType.Video;
                    string videoPath = commentsManager.CommentFile(comment.Id, comment.Type);

                    commentAttachment.CommentsMediaDisplay.ShowVideoPlayback(videoPath);
                    commentAttachment.SetVideoFilePath(videoPath);
                    break;
            }

            // The media display is given the comment type set by the switch above, so an unmatched
            // type passes the previous value.
            commentAttachment.CommentsMediaDisplay.ViewComment(_commentType, comment.Text, false);

            onCompleteCallback?.Invoke();
        }

        /// <summary>
        /// Wipes current data from comment
        /// </summary>
        private void ClearReviewingCommentData()
        {
            commentsManager.ClearData();
            // The panel may not be linked yet, so it is checked before clearing playback files.
            if(_commentsPanel != null)
            {
                _commentsPanel.ClearPlaybackFiles();
            }
            commentsManager.ClearHighlightToggle();
            _commentType = CommentType.None;
        }

        /// <summary>
        /// Stop reviewing current comment
        /// </summary>
        public void StopViewingComment()
        {
            // The spectate singleton may be absent, for example during teardown, so it is checked
            // before use.
            if (MultiUserSpectate.Instance != null)
            {
                MultiUserSpectate.Instance.StopSpectating();
            }

            if(_commentsPanel != null)
            {
                _commentsPanel.ClearPlaybackFiles();
            }
            _commentType = CommentType.None;

            avatarVM.Hide();

            // Clear mesh part selection
            commentsManager.SetCommentHighlight(null);

            // While still in play mode the state stays Reviewing so the comment list remains
            // browsable after one comment closes.
            if (IsPlayMode == false)
            {
                CurrentCommentingState = CommentingState.None;
            }
        }

        /// <summary>
        /// Sends current state of attached comment to be uploaded
        /// </summary>
        protected virtual void UploadComment(object sender, DoWorkEventArgs e)
        {
            BasePlacedComment basePlacedComment = null;
            bool shouldOverwrite = false;

            // A null argument means a fresh comment with no placed object and no overwrite.
            if (e.Argument != null)
            {
                object[] args = (object[])e.Argument;
                basePlacedComment = (BasePlacedComment)args[0];
                shouldOverwrite = (bool)args[1];
            }

            // This runs on a worker thread and only stores an error string; the UI is updated
            // afterwards by the monitoring coroutine on the main thread.
            switch (_commentType)
            {
                case CommentType.Picture:
                    _error = commentsManager.AttachScreenshot(_commentsPanel.CommentInputFieldText, basePlacedComment, shouldOverwrite);
                    break;

                case CommentType.Text:
                    _error = commentsManager.AttachText(_commentsPanel.CommentInputFieldText, basePlacedComment, shouldOverwrite);
                    break;

                case CommentType.Audio:
                    _error = commentsManager.AttachAudio(_commentsPanel.CommentInputFieldText, basePlacedComment, shouldOverwrite);
                    break;

                case CommentType.Video:
                    _error = commentsManager.AttachVideo(_commentsPanel.CommentInputFieldText, basePlacedComment, shouldOverwrite);
                    break;

                default:
                    _error = "Invalid comment type: " + _commentType;
                    break;
            }
        }

        /// <summary>
        /// Uploads passed sticky note as a comment
        /// </summary>
        private void UploadStickyNoteComment(object sender, DoWorkEventArgs e)
        {
            // The argument is cast with as, so a non-sticky-note argument leaves this null and the
            // next line throws.
            var stickyNoteComment = e.Argument as StickyNoteComment;

            // An already uploaded sticky note is overwritten rather than posted as a new comment.
            _error = commentsManager.AttachText(stickyNoteComment.Text, stickyNoteComment, stickyNoteComment.IsUploadedComment);
        }

        /// <summary>
        /// Download a comment
        /// </summary>
        private void DownloadComment(object sender, DoWorkEventArgs e)
        {
            Guid id = (Guid)((object[])e.Argument)[0];
            string type = (string)((object[])e.Argument)[1];

            commentsManager.Download(id, type);
        }

        /// <summary>
        /// Perform the upload in background
        /// </summary>
        private IEnumerator MonitorUploadComment(BasePlacedComment basePlacedComment = null, bool shouldOverwrite = false)
        {
            try
            {
                _commentsPanel.ProgressPanel.ShowProgress("Uploading comment...", null, true);

                // Upload comment in worker thread
                var worker = new BackgroundWorker();
                worker.DoWork += UploadComment;
                worker.RunWorkerAsync(new object[] { basePlacedComment, shouldOverwrite });

                // Wait until upload is finshed
                do
                {
                    yield return null;
                }
                while (worker.IsBusy);

                // Check for comment upload
                if (!string.IsNullOrEmpty(_error))
                {
                    // The error is cleared after showing so the next upload does not report it
                    // again.
                    _commentsPanel.ErrorPanel.ShowError("Upload Comment", _error, true);
                    _error = string.Empty;
                }
            }
            finally
            {
                _commentsPanel.ProgressPanel.SetProgress(1, true);

                // Back to normal
                CurrentCommentingState = CommentingState.None;

                // Attachment comments are reported with the manager's latest upload guid, which is
                // set by the upload call itself.
                if (BaseCommentsManager.Instance.CurrentCommentAttachment != null)
                {
                    BaseCommentsManager.Instance.OnAttachmentCommentUploadComplete(BaseCommentsManager.Instance.LatestCommentUploadGuid);
                }

                // Clear data
                ClearReviewingCommentData();

                // Shrink panel back to small
                if (_closeAfterUpload)
                {
                    SetRecordModeState(false);

                    _closeAfterUpload = false;
                }

                // If we edited an existing comment, display the main comments listing afterwards
                if (CommentsPanel.Instance.EditingExistingComment)
                {
                    CommentsPanel.Instance.SetInterfaceState(CommentsPanel.InterfaceState.CommentListing);
                }
            }
        }

        private IEnumerator MonitorUploadStickyNoteComment(StickyNoteComment stickyNoteComment)
        {
            bool uploadSucceeded = false;
            try
            {
                var worker = new BackgroundWorker();
                // Perform sticky note comment upload
                worker.DoWork += UploadStickyNoteComment;
                worker.RunWorkerAsync(stickyNoteComment);

                // Wait until commment upload is finished
                do
                {
                    yield return null;
                }
                while (worker.IsBusy);

                uploadSucceeded = string.IsNullOrEmpty(_error);

                // Show any error that is present in the upload process
                if (!string.IsNullOrEmpty(_error))
                {
                    stickyNoteComment.ShowError("Upload Comment", _error);
                    _error = string.Empty;
                }
            }
            finally
            {
                // Store the placed comments guid for reference in the comments manager
                if (uploadSucceeded)
                {
                    if(!stickyNoteComment.IsUploadedComment)
                    BaseCommentsManager.Instance.LinkPlacedComment(BaseCommentsManager.Instance.LatestCommentUploadGuid, stickyNoteComment);

                    // Specify that the sticky note comment has now been uploaded
                    stickyNoteComment.SetHasBeenUploadedState(true);
                }

                CommentsPanel.Instance.RefreshCommentsListing(false);
            }
        }

        private IEnumerator MonitorUpdateCommentDisplayOffset(Guid commentID, Vector3 newDisplayOffset)
        {
            string error = string.Empty;
            try
            {
                // The offset update runs on a thread-pool task; its error string is collected but
                // not shown.
                Task task = Task.Run(() =>
                {
                    error = commentsManager.UpdateCommentDisplayOffset(commentID, newDisplayOffset);
                });

                // Wait until next frame if the task has not completed
                yield return new WaitUntil(() => task.IsCompleted == true);
            }
            finally
            {
                CommentsPanel.Instance.RefreshCommentsListing(false);
            }
        }

        public void StartSpectatingComment()
        {
            // Without an avatar there is no viewpoint to follow, so spectating is refused and the
            // flag stays false.
            if(avatarVM == null)
            {
                Debug.LogError("NO AVATAR VM TO SPECTATE");

                return;
            }

            if (MultiUserSpectate.Instance != null)
            {
                MultiUserSpectate.Instance.StartSpectatingComment(avatarVM);

                IsSpectatingComment = true;
            }
        }

        public void StopSpectatingComment()
        {
            if (MultiUserSpectate.Instance != null)
            {
                MultiUserSpectate.Instance.StopSpectating();
            }

            IsSpectatingComment = false;
        }

        /// <summary>
        /// Assigns the linked comments panel
        /// </summary>
        /// <param name="commentsPanel"></param>
        public void SetLinkedPanel(CommentsPanel commentsPanel)
        {
            _commentsPanel = commentsPanel;

            // Audio comments are offered as soon as a panel is linked.
            _commentsPanel.SetAudioCommentAvailable(true);
        }

        public string GetStartRecordingHintText(CommentType type)
        {
            switch(type)
            {
                case CommentType.Picture:
                    return "Press the Left Mouse Button to take a picture";
                case CommentType.Video:
                    return "Press the Left Mouse Button to start recording video";
                case CommentType.Audio:
                    return "Press the Left Mouse Button to start recording audio";
                case CommentType.Text:
                    return "TEXT";
            }

            return "";
        }
    }
}
