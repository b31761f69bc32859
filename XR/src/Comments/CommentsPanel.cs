using System;
using System.Collections;
using Comments;
using TMPro;
using Solrelia.InteractionMenu;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XRServer;

namespace Comments
{
    /// <summary>
    /// Comments Panel class handles adding Comments interface to a Panel
    /// and containins logic to handle updating canvas elements as necessary
    /// </summary>
    public class CommentsPanel : BasePanelBehaviour
    {
        /// <summary>
        /// This enum is used to control and keep track of the state of the Comments Interface
        /// </summary>
        public enum InterfaceState { SelectRecordType, StartRecording, Recording, ReviewBeforeSubmission, CommentListing, ViewingComment, None }

        [Header("Comments Panel Specific Fields")]
        [SerializeField] Image _reviewPageTabImage = null;
        [SerializeField] Image _recordPageTabImage = null;
        [SerializeField] ButtonBehaviour _reviewPageTabButton = null;
        [SerializeField] CommentsListingInterface _commentsListingPage = null;
        [SerializeField] GameObject _selectRecordTypePage = null;
        [SerializeField] GameObject _startRecordingPage = null;
        [SerializeField] CommentsRecordingInterface _recordingInProgressPage = null;
        [SerializeField] CommentsReviewInterface _reviewCommentPage = null;
        [SerializeField] InteractionMenuToggle _partSelectToggle = null;
        [SerializeField] InteractionMenuToggle _partAttachToggle = null;
        [SerializeField] InteractionMenuToggle _stickyNoteToggle = null;
        [SerializeField] Image _startRecordingCommentTypeIndicatorImage = null;
        [SerializeField] TextMeshProUGUI _startRecordingHintText = null;

        [Header("Overlay Panels")]
        [SerializeField] GameObject _passiveUserRecordBlockingPanel = null;
        [SerializeField] DictationPanel _dictationPanel = null;
        [SerializeField] CommentsSettingsPanel _commentsSettingsPanel = null;
        [SerializeField] QuestionDialogViewModel _questionDialog = null;
        [SerializeField] XR.General.ProgressPanelViewModel _progressPanel = null;
        [SerializeField] XR.General.ErrorPanelViewModel _errorPanel = null;

        [Header("Audio Comment Button")]
        [SerializeField] Image _audioButtonIconImage = null;
        [SerializeField] Sprite _audioCommentAvailableSprite = null;
        [SerializeField] Sprite _audioCommentUnavailableSprite = null;

        //Serialized for debug
        [Header("Serialized for debug")]
        [SerializeField] InterfaceState _currentInterfaceState = InterfaceState.None;
        [SerializeField] string _activeActionKey = string.Empty;

        //Internal Refs
        CommentsViewModel _commentsVM = null;

        //Internal Data
        bool _initialCommentsListingAcquired = false;
        bool _shouldRefreshCommentsListing = false;
        bool _audioCommentAvailable = true;
        bool _hasInitialised = false;
        /// <summary>
        /// Starts true so the blocking panel stays hidden before the first state change picks a
        /// tab.
        /// </summary>
        bool _inReviewTab = true;
        /// <summary>
        /// Starts true so a first presenter callback reporting false is treated as a downgrade and
        /// clears unsubmitted comments.
        /// </summary>
        bool _isHost = true;
        public static CommentsPanel Instance { get; private set; }

        public CommentsViewModel CommentsVM { get { return _commentsVM; } }

        public string CommentInputFieldText => _reviewCommentPage.CommentInputFieldText;

        public SessionComment CurrentViewingComment => _reviewCommentPage.CurrentViewingComment;

        public bool EditingExistingComment => _reviewCommentPage.EditingExisitingComment;

        public DictationPanel DictationPanel => _dictationPanel;

        public XR.General.ProgressPanelViewModel ProgressPanel => _progressPanel;

        public XR.General.ErrorPanelViewModel ErrorPanel => _errorPanel;

        public bool PartAttachToggleOn => _partAttachToggle.LinkedToggle.isOn;

        public bool StickyNoteToggleOn => _stickyNoteToggle.LinkedToggle.isOn;

        public bool HasIncompleteComment
        {
            get
            {
                // States in which a draft exists that has not been uploaded; used to warn when
                // comment permission is revoked mid-creation.
                switch (_currentInterfaceState)
                {
                    case InterfaceState.StartRecording:
                    case InterfaceState.Recording:
                    case InterfaceState.ReviewBeforeSubmission:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Public property used to trigger the coroutine to change the interface state
        /// </summary>
        public InterfaceState CurrentInterfaceState
        {
            get
            {
                return _currentInterfaceState;
            }
            set
            {
                SetInterfaceState(value);
            }
        }

        /// <summary>
        /// Read live from the local user each time, so it reflects the latest permission change.
        /// </summary>
        public bool CanWriteComments => BaseNetworkClientMain.Instance.LocalUserBehaviour.CanWriteComments; 

        /// <summary>
        /// Sets up the base singleton instance part of the comments panel when the parent panel object is initialised
        /// </summary>
        public void InitialiseInstance()
        {
            Instance = this;            
        }

        /// <summary>
        /// Sets up the functionality of the comments panel
        /// </summary>
        /// <param name="commentsVM"></param>
        public void Initialise(CommentsViewModel commentsVM)
        {
            // Guards against double subscription to the menu and network events if Initialise is
            // called again.
            if (!_hasInitialised)
            {
                Instance = this;
                base.InitialisePanel();
                _commentsVM = commentsVM;
                // The view model is linked before the sub-pages initialise, since they may reach
                // it through this panel.
                _commentsVM.SetLinkedPanel(this);

                _commentsListingPage.Initialise(this);
                _recordingInProgressPage.Initialise(this);
                _reviewCommentPage.Initialise(this);

                InteractionMenuManager.Instance.MenuModeChanged += OnMenuModeChanged;
                // Called once directly so availability matches the current menu mode without
                // waiting for the next change.
                OnMenuModeChanged(InteractionMenuManager.Instance.InteractionMenuMode);

                BaseNetworkClientMain.Instance.OnPresenterStateChange += OnPresenterStateChanged;
                // Applies the current presenter state immediately, which also sets the blocking
                // panel.
                OnPresenterStateChanged(BaseNetworkClientMain.Instance.IsPresenter);
                BaseNetworkClientMain.Instance.OnCommentsPermissionsChanged += OnCommentsPermissionsChanged;
                BaseNetworkClientMain.Instance.OnNotifyCommentsChanged += NotifyCommentsChanged;
                BaseNetworkClientMain.Instance.OnNotifyCommentsChangedWithID += NotifyCommentsChanged;

                // The listing is the entry state; it requests comments if none have been acquired
                // yet.
                SetInterfaceState(InterfaceState.CommentListing);

                // Closing the error panel turns all interaction toggles off, so part select,
                // attach and sticky note modes end with the error.
                ErrorPanel.SetCloseAction(() => { ClearMenuToggles(); });

                _hasInitialised = true;
            }
        }

        /// <summary>
        /// Function used to enable or disable panels; also triggers Dictation Functionality to stop or prepare itself to receive results from comments text entry fields
        /// </summary>
        /// <param name="enabled"></param>
        public override void SetPanelIsShowing(bool enabled)
        {
            base.SetPanelIsShowing(enabled);

            if (enabled)
            {
                // The view model is enabled after the base panel is shown and disabled before
                // toggles are cleared on hide.
                _commentsVM.Enable();
            }
            else
            {
                _commentsVM.Disable();
                ClearMenuToggles();
            }

            switch (_currentInterfaceState)
            {
                case InterfaceState.CommentListing:
                    // The first time the panel is shown on the listing, comments are fetched if
                    // Initialise did not already get them.
                    if (!_initialCommentsListingAcquired)
                    {
                        RefreshCommentsListing();
                    }
                    break;
            }
        }

        public override void DestroyPanel()
        {
            InteractionMenuManager.Instance.MenuModeChanged -= OnMenuModeChanged;
            BaseNetworkClientMain.Instance.OnPresenterStateChange -= OnPresenterStateChanged;
            BaseNetworkClientMain.Instance.OnCommentsPermissionsChanged -= OnCommentsPermissionsChanged;
            BaseNetworkClientMain.Instance.OnNotifyCommentsChanged -= NotifyCommentsChanged;
            BaseNetworkClientMain.Instance.OnNotifyCommentsChangedWithID -= NotifyCommentsChanged;
            // Unsubscribes before the base destroy so no event reaches a destroyed panel.
            base.DestroyPanel();
        }
        void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            bool enablePanel = false;

            switch (newMenuMode)
            {
                case InteractionMenuMode.CursorOnPerm:
                case InteractionMenuMode.CursorOnTemp:
                case InteractionMenuMode.CursorOff:
                    // Only the cursor modes can make the panel available, and only with a comments
                    // licence; every comments-specific mode disables it.
                    if (XR.General.BaseLicensingManager.Instance.CommentsLicense)
                    {
                        enablePanel = true;
                    }
                    break;
                case InteractionMenuMode.CommentsPartSelect:
                case InteractionMenuMode.CommentsPartAttach:
                case InteractionMenuMode.CommentsStickyNote:
                default:
                    break;
            }

            SetPanelIsAvailable(enablePanel);
        }
        void OnPresenterStateChanged(bool isHost)
        {
            bool wasHost = _isHost;

            // Only the host-to-non-host transition clears local drafts; becoming host, or staying
            // in the same role, leaves them alone.
            if (wasHost && !isHost) //If we were host but we are now "downgraded" clear old session data
            {
                //Clear menu toggles
                ClearMenuToggles();

                //Display will have its session loaded clear and refreshed so remove unsubmitted
                foreach (BasePlacedComment unsubmittedComment in BaseCommentsManager.Instance.UnsubmittedComments)
                {
                    Destroy(unsubmittedComment);
                }
            }

            // Uses the local user's permission, not the presenter flag, to decide blocking.
            SetCommentsBlockingPanel(CanWriteComments);
            // Stored after handling so the next call can compare the old role with the new one.
            _isHost = isHost;
        }
        void OnCommentsPermissionsChanged(CommentsPermissions permissions)
        {
            /// restrict client
            SetCommentsBlockingPanel(permissions != CommentsPermissions.None);
            _reviewCommentPage.OnCommentsPermissionsChanged(permissions);
        }

        void SetCommentsBlockingPanel(bool canWriteComments)
        {
            /// restrict client
            if (!canWriteComments && HasIncompleteComment)
            {
                _errorPanel.ShowError("Comments Permissions", "Permission to write comments has been revoked.", true);
            }
            // The blocking panel covers only the record tab; review-tab pages stay usable without
            // write permission.
            _passiveUserRecordBlockingPanel.SetActive(!_inReviewTab && !canWriteComments);
        }

        /// <summary>
        /// Sets the interface display back to the "Comments List" interface state
        /// </summary>
        public void ReturnToCommentsListing()
        {
            SetInterfaceState(InterfaceState.CommentListing);
            // Guid.Empty clears which comment is marked as under review.
            BaseCommentsManager.Instance.SetCurrentCommentInReview(Guid.Empty);
        }

        public void ReturnToSelectRecordType()
        {
            SetInterfaceState(InterfaceState.SelectRecordType);
        }

        /// <summary>
        /// Populates the comments listing page with the comments and sets it as the current interface state
        /// </summary>
        /// <param name="comments"></param>
        public void DisplayCommentsListing(SessionComment[] comments, string componentName)
        {
            _commentsListingPage.SetComments(comments, componentName);
            SetInterfaceState(InterfaceState.CommentListing);

            // Set after SetInterfaceState so that call can still request a refresh if one was
            // pending.
            _initialCommentsListingAcquired = true;
            _shouldRefreshCommentsListing = false;
        }

        //Select Record Type Page
        public void OnCommentTextButtonPressed()
        {
            StartCommentCreation(CommentType.Text);
        }
        public void OnCommentPictureButtonPressed()
        {
            StartCommentCreation(CommentType.Picture);
        }
        public void OnCommentVideoButtonPressed()
        {
            StartCommentCreation(CommentType.Video);
        }
        public void OnCommentAudioButtonPressed()
        {
            StartCommentCreation(CommentType.Audio);
        }

        void StartCommentCreation(CommentType commentType)
        {
            // The "as" cast returns null for attachments of another type, so only
            // CommentAttachment instances get the overlay message.
            if (BaseCommentsManager.Instance.CurrentCommentAttachment as CommentAttachment != null)
            {
                CommentAttachment commentAttachment = (CommentAttachment)BaseCommentsManager.Instance.CurrentCommentAttachment;
                //Update text in attachment panel
                commentAttachment.SetOverlayMessage("Follow the steps on the panel to complete and upload comment");
            }

            switch (commentType)
            {
                case CommentType.Picture:
                    _commentsVM.PictureComment();
                    break;
                case CommentType.Video:
                    _commentsVM.VideoComment();
                    break;
                case CommentType.Audio:
                    _commentsVM.AudioComment();
                    break;
                case CommentType.Text:
                    _commentsVM.TextComment();
                    break;
                default:
                    Debug.LogError("Unhandled Comment Type");
                    break;
            }

            // The view model is told the type first so the StartRecording page can read
            // CurrentCommentType for its icon and hint.
            SetInterfaceStateForCommentCreation(commentType);
        }

        public void SetInterfaceStateForCommentCreation(CommentType type)
        {
            if (!IsShowing)
            {
                SetPanelIsShowing(true);
            }

            // Text comments need no recording and go straight to review; every other type passes
            // through StartRecording first.
            if (type == CommentType.Text)
            {
                SetInterfaceState(InterfaceState.ReviewBeforeSubmission);
            }
            else
            {
                SetInterfaceState(InterfaceState.StartRecording);
            }
        }

        //Review Before Submission Page
        /// <summary>
        /// Populates and sets the review before submission page as the current interface state
        /// </summary>
        /// <param name="imageTexture"></param>
        public void ReviewPictureCommentSubmission(Texture2D imageTexture)
        {
            _reviewCommentPage.ReviewPicture(imageTexture, true, string.Empty);
            SetInterfaceState(InterfaceState.ReviewBeforeSubmission);
        }
        /// <summary>
        /// Populates and sets the review before submission page as the current interface state
        /// </summary>
        public void ReviewTextCommentSubmission()
        {
            _reviewCommentPage.ReviewText(string.Empty, true);
            SetInterfaceState(InterfaceState.ReviewBeforeSubmission);
        }
        /// <summary>
        /// Populates and sets the review before submission page as the current interface state
        /// </summary>
        /// <param name="audioClip"></param>
        public void ReviewAudioCommentSubmission(AudioClip audioClip)
        {
            _reviewCommentPage.ReviewAudio(audioClip, true, string.Empty);
            SetInterfaceState(InterfaceState.ReviewBeforeSubmission);
        }

        /// <summary>
        /// Populates and sets the review before submission page as the current interface state
        /// </summary>
        /// <param name="videoFilePath"></param>
        public void ReviewVideoCommentSubmission(string videoFilePath)
        {
            _reviewCommentPage.ReviewVideo(videoFilePath, true, string.Empty);
            SetInterfaceState(InterfaceState.ReviewBeforeSubmission);
        }

        //Comment Listing Page
        /// <summary>
        /// Build the comments VM and begin viewing the selected comment
        /// </summary>
        /// <param name="comment"></param>
        public void RequestComment(SessionComment comment)
        {
            _commentsSettingsPanel.SetPanelIsShowing(false);
            _commentsVM.AcquireCommentToView(comment);
            BaseCommentsManager.Instance.SetCurrentCommentInReview(comment.Id);
        }

        /// <summary>
        /// Shows the Comment review playback page for the text comment specified
        /// </summary>
        /// <param name="comment"></param>
        public void DisplayTextComment(SessionComment comment)
        {
            _reviewCommentPage.ViewTextComment(comment);
            SetInterfaceState(InterfaceState.ViewingComment);
        }

        /// <summary>
        /// Shows the Comment review playback page for the picture comment specified
        /// </summary>
        /// <param name="comment"></param>
        /// <param name="commentTexture"></param>
        public void DisplayPictureComment(SessionComment comment, Texture2D commentTexture)
        {
            _reviewCommentPage.ViewPictureComment(commentTexture, comment);
            SetInterfaceState(InterfaceState.ViewingComment);
        }

        /// <summary>
        /// Shows the Comment review playback page for the audio comment specified
        /// </summary>
        /// <param name="comment"></param>
        /// <param name="audioClip"></param>
        public void DisplayAudioComment(SessionComment comment, AudioClip audioClip)
        {
            _reviewCommentPage.ViewAudioComment(audioClip, comment);
            SetInterfaceState(InterfaceState.ViewingComment);
        }

        /// <summary>
        /// Shows the Comment review playback page for the video comment specified
        /// </summary>
        /// <param name="comment"></param>
        /// <param name="fileName"></param>
        public void DisplayVideoComment(SessionComment comment, string fileName)
        {
            _reviewCommentPage.ViewVideoComment(fileName, comment);
            SetInterfaceState(InterfaceState.ViewingComment);
        }

        /// <summary>
        /// Sets whether audio commenting is available on the device
        /// </summary>
        /// <param name="isAvailable"></param>
        public void SetAudioCommentAvailable(bool isAvailable)
        {
            _audioCommentAvailable = isAvailable;
            _audioButtonIconImage.sprite = _audioCommentAvailable ? _audioCommentAvailableSprite : _audioCommentUnavailableSprite;            
        }

        /// <summary>
        /// Sets the overall comments interface state which is used to determine which pages should be active and what they should be populated with
        /// </summary>
        /// <param name="state"></param>
        public void SetInterfaceState(InterfaceState state)
        {
            // Selections are ignored in every state except SelectRecordType, which re-enables them
            // below.
            BaseCommentsManager.Instance.IgnoreSelections(true);

            //Reset part selection mode if in selection state
            if ((_currentInterfaceState == InterfaceState.SelectRecordType) && _partSelectToggle.LinkedToggle.isOn)
            {
                _partSelectToggle.SetToggleState(false, false);
            }

            bool inReviewState = false;

            switch (state)
            {
                case InterfaceState.SelectRecordType:
                    BaseCommentsManager.Instance.IgnoreSelections(false);
                    break;
                case InterfaceState.StartRecording:
                    _startRecordingCommentTypeIndicatorImage.sprite = _commentsVM.GetIconForCommentType(_commentsVM.CurrentCommentType);
                    _startRecordingHintText.text = _commentsVM.GetStartRecordingHintText(_commentsVM.CurrentCommentType);
                    break;
                case InterfaceState.Recording:
                    _recordingInProgressPage.DisplayProgress(_commentsVM.CurrentCommentType);
                    break;
                case InterfaceState.CommentListing:
                    // Refreshes when nothing has been fetched yet or a change was flagged since
                    // the last visit.
                    if (!_initialCommentsListingAcquired || _shouldRefreshCommentsListing)
                    {
                        RefreshCommentsListing();
                    }
                    inReviewState = true;
                    break;
                case InterfaceState.ViewingComment:
                    inReviewState = true;
                    break;
            }

            //Reset listing boolean, as we should be up to date with comments by the time we get to this point
            _shouldRefreshCommentsListing = false;

            // Show the required page and hide all others
            _commentsListingPage.SetPageActive(state == InterfaceState.CommentListing);
            _selectRecordTypePage.SetActive(state == InterfaceState.SelectRecordType);
            _startRecordingPage.SetActive(state == InterfaceState.StartRecording);
            _recordingInProgressPage.gameObject.SetActive(state == InterfaceState.Recording);
            _reviewCommentPage.SetPageActive((state == InterfaceState.ViewingComment) || (state == InterfaceState.ReviewBeforeSubmission));
            _reviewPageTabImage.enabled = inReviewState;
            _recordPageTabImage.enabled = !inReviewState;
            // The review tab is locked during Recording; the user must stop or cancel first.
            _reviewPageTabButton.interactable = (state != InterfaceState.Recording);
            _inReviewTab = inReviewState;

            // Run after _inReviewTab is updated, since the blocking panel depends on which tab is
            // active, but before the new state is stored, so HasIncompleteComment reflects the
            // state being left.
            SetCommentsBlockingPanel(CanWriteComments);

            _currentInterfaceState = state;
        }

        /// <summary>
        /// Triggers the comment recording interface to start showing its current
        /// progress based on the recording started earlier
        /// </summary>
        public void DisplayRecordingInProgressInterface()
        {
            SetInterfaceState(InterfaceState.Recording);
        }

        /// <summary>
        /// Triggers the creation of a comment from the comments recording that just took place
        /// </summary>
        public void StopRecordingRequested()
        {
            _commentsVM.StopRecording();
        }

        /// <summary>
        /// Triggers the comment recording to be destroyed and the comment interface
        /// back to an open state (comment type select screen)
        /// </summary>
        public void CommentRejected()
        {
            // The state is changed before the view model discards the draft.
            SetInterfaceState(InterfaceState.SelectRecordType);
            _partAttachToggle.SetToggleState(false, false);
            _commentsVM.RejectComment();
        }
        /// <summary>
        /// Triggers the comment recording to be uploaded to the server and added to the commenting display
        /// </summary>
        public void CommentAccepted()
        {
            SetInterfaceState(InterfaceState.SelectRecordType);
            // Set after SetInterfaceState, which clears the flag, so the next visit to the listing
            // refreshes.
            _shouldRefreshCommentsListing = true;
            if (BaseCommentsManager.Instance.CurrentCommentAttachment != null)
            {
                // Confirms the attachment's position before the comment is accepted with it.
                BaseCommentsManager.Instance.CurrentCommentAttachment.OnAcceptDraggableRepositionButtonPressed();
                _commentsVM.AcceptComment(BaseCommentsManager.Instance.CurrentCommentAttachment);
            }
            else
            {
                _commentsVM.AcceptComment();
            }
        }

        /// <summary>
        /// Triggers the comment recording to be uploaded to the server and updated on the commenting display
        /// </summary>
        public void CommentEditAccepted()
        {
            // Editing stays on the current page; only the refresh flag changes.
            _shouldRefreshCommentsListing = true;

            if (BaseCommentsManager.Instance.CurrentCommentAttachment != null)
            {
                BaseCommentsManager.Instance.CurrentCommentAttachment.OnAcceptDraggableRepositionButtonPressed();
                _commentsVM.AcceptComment(BaseCommentsManager.Instance.CurrentCommentAttachment, true);
            }
            else
            {
                _commentsVM.AcceptComment(null, true);
            }
        }

        /// <summary>
        /// Marks the comments listing for a refresh after a comment has been moved
        /// </summary>
        public void CommentMoveAccepted()
        {
            _shouldRefreshCommentsListing = true;
        }

        /// <summary>
        /// Request a comment replay for the session comment that is up for review/playback
        /// </summary>
        public void SpectateCommentRequested()
        {
            _commentsVM.StartSpectatingComment();
        }

        /// <summary>
        /// Request to stop comment replay for the session comment that is up for review/playback
        /// </summary>
        public void StopSpectatingCommentRequested()
        {
            _commentsVM.StopSpectatingComment();
        }

        /// <summary>
        /// Request that the current video file is cleared from local storage
        /// </summary>
        public void ClearPlaybackFiles()
        {
            _reviewCommentPage.ClearVideoFile();
        }

        /// <summary>
        /// Triggers the current session comment under review to be removed from the  commenting display and the commenting display back to an open state (comment select screen)
        /// </summary>
        public void StopViewingComment()
        {
            _commentsVM.StopViewingComment();
        }

        /// <summary>
        /// Tells the host instance and comments panel instance that comments have updated and we should refresh the listing
        /// </summary>
        public void NotifyCommentsChanged()
        {
            _shouldRefreshCommentsListing = true;
            // Only the presenter autosaves the session; all clients refresh the listing
            // immediately.
            if (BaseNetworkClientMain.Instance.IsPresenter)
            {
                MainThreadDispatcher.Instance.StartCoroutine(SaveCurrentSession());
            }
            RefreshCommentsListing();
        }

        public void NotifyCommentsChanged(ulong clientID, bool commentsListingChanged)
        {
            // Non-short-circuit & evaluates both sides; the result equals && here.
            if (BaseNetworkClientMain.Instance.IsPresenter & commentsListingChanged)
            {
                MainThreadDispatcher.Instance.StartCoroutine(SaveCurrentSession());
            }

            //Don't need to do anything if its a change we just made
            if (clientID == BaseNetworkClientMain.Instance.LocalUserBehaviour.OwnerClientId)
            {
                return;
            }

            _shouldRefreshCommentsListing = true;
            // Passes false so the refresh happens only if the listing is on screen; otherwise it
            // is deferred.
            RefreshCommentsListing(false);
        }

        /// <summary>
        /// Requests that we refresh the display of comments files match the stored SessionComments on the server
        /// </summary>
        public void RefreshCommentsListing(bool forceRefresh = true)
        {
            //Listing refresh request to server/host
            if (forceRefresh || _currentInterfaceState == InterfaceState.CommentListing)
            {
                _commentsVM.RefreshComments();
            }
            else //If not on listing set as true for now so that next time we hit listing we refresh
            {
                _shouldRefreshCommentsListing = true;
            }
        }

        /// <summary>
        /// Function called to trigger recording progress bar to be updated whilst a comment is recording
        /// </summary>
        /// <param name="progress"></param>
        public void SetRecordingProgress(float progress)
        {
            _recordingInProgressPage.SetProgress(progress);
        }

        public void OnCancelRecordingCreationButtonPressed()
        {
            CancelRecordingCreation();
        }

        void CancelRecordingCreation()
        {
            //Reset and cancel part selector and comment creation
            _partAttachToggle.SetToggleState(false, false);
            _commentsVM.CancelCommentRecording();
        }

        /// <summary>
        /// Asks the user whether to discard the current comment, and runs the given action if they agree
        /// </summary>
        /// <param name="leaveRecordingAction"></param>
        void PresentLeavingRecordingQuestion(Action leaveRecordingAction)
        {
            // Only Yes runs the action; No does nothing and leaves the draft in place.
            _questionDialog.Show("Do you want to discard this Comment?", QuestionDialogViewModel.Buttons.YesNo, leaveRecordingAction, null, null);
        }

        /// <summary>
        /// Make sure all interactions menu toggles are off - and with no animation
        /// </summary>
        public void ClearMenuToggles()
        {
            _partSelectToggle.SetToggleState(false, false);
            _partAttachToggle.SetToggleState(false, false);
            _stickyNoteToggle.SetToggleState(false, false);
        }

        public void OnReviewPageTabButtonPressed()
        {
            // Re-entering the current tab does nothing, so a draft is not cancelled by a repeated
            // press.
            if (_inReviewTab) //We are already in the review page
            {
                return;
            }

            switch (_currentInterfaceState)
            {
                case InterfaceState.StartRecording:
                    //Reset and cancel part selector and comment creation
                    CancelRecordingCreation();
                    SetInterfaceState(InterfaceState.CommentListing);
                    break;
                case InterfaceState.Recording:
                case InterfaceState.ReviewBeforeSubmission:
                    // Recorded or drafted content is discarded only after the user confirms.
                    PresentLeavingRecordingQuestion(() =>
                    {
                        CommentRejected();
                        // CommentRejected moves to SelectRecordType first, so this second call
                        // overrides it with the listing.
                        SetInterfaceState(InterfaceState.CommentListing);
                        _partAttachToggle.SetToggleState(false, false);
                        _stickyNoteToggle.SetToggleState(false, false);
                    });
                    break;
                default:
                    SetInterfaceState(InterfaceState.CommentListing);
                    break;
            }
        }

        public void OnRecordPageTabButtonPressed()
        {
            if (!_inReviewTab) //We are already in the record page
            {
                return;
            }

            // The settings panel is hidden because it belongs to the review tab.
            _commentsSettingsPanel.SetPanelIsShowing(false);
            //Jump straight to record page
            SetInterfaceState(InterfaceState.SelectRecordType);
        }

        public void EstablishActionGroupLinking(string activeActionKey)
        {
            _activeActionKey = activeActionKey;

            _partSelectToggle.SetInteractionToggleGroupKey(_activeActionKey);
            _partAttachToggle.SetInteractionToggleGroupKey(_activeActionKey);
            _stickyNoteToggle.SetInteractionToggleGroupKey(_activeActionKey);

            // All three toggles share one group key so the menu manager can treat them as one
            // group.
            InteractionMenuManager.Instance.AddToInteractionToggleGroup(_activeActionKey, new System.Collections.Generic.List<InteractionMenuToggle>() { _partSelectToggle, _partAttachToggle, _stickyNoteToggle });
        }

        public void DisbandActionGroupLinking(string activeActionKey)
        {
            // Takes the key as a parameter rather than the stored one, so the caller must pass the
            // key it linked with.
            InteractionMenuManager.Instance.RemoveFromInteractionToggleGroup(activeActionKey, new System.Collections.Generic.List<InteractionMenuToggle>() { _partSelectToggle, _partAttachToggle, _stickyNoteToggle });
        }

        public void OnPartSelectToggleValueChanged(bool isOn)
        {
            ApplicationManager.Instance.SetCommentsPartSelectMode(isOn);
        }

        public void OnPartAttachToggleValueChanged(bool isOn)
        {
            ApplicationManager.Instance.SetCommentsPartAttachMode(isOn);
        }

        public void OnStickyNoteToggleValueChanged(bool isOn)
        {
            ApplicationManager.Instance.SetCommentsStickyNoteMode(isOn);
        }

        public void ListingPanelCommentSelected(SessionComment comment)
        {
            _commentsSettingsPanel.SetPanelIsShowing(false);
            _commentsListingPage.CommentSelected(comment);
        }

        public void OnSettingsButtonPressed()
        {
            _commentsSettingsPanel.SetPanelIsShowing(true);
        }

        IEnumerator SaveCurrentSession()
        {
            // Runs on the main-thread dispatcher so the save continues independently of this
            // panel's lifetime.
            yield return MultiUserManager.Instance.AutoSaveCurrentSession();
        }
    }
}
