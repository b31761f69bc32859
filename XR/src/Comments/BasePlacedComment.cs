/*
 * Base behaviour for a comment placed in the scene. It ties a draggable annotation to a canvas, a
 * pop-up handler and BaseCommentsManager.Instance. Initialise runs once, from Start or earlier
 * from SetLinkedComment. It reads scale and visibility from the manager, subscribes to annotation
 * and presenter events, and registers the comment as unsubmitted unless the manager already lists
 * it as placed. SetInitialValues and UpdateCommentDetails copy a SessionComment's location strings
 * into the nullable location fields. A drag raises accept/reject buttons that either keep the new
 * offset as DisplayOffset or move the annotation back to it. OnDestroy undoes the subscriptions
 * and manager entries.
 */
namespace Comments
{
    using UnityEngine;
    using UnityEngine.UI;
    using XR.General;
    using XR.Utility;
    using XR.External;

    /// <summary>
    /// Subclasses must implement UpdateCommentText. Subclasses that override Initialise should
    /// check _hasInitialised before calling the base, so that their own setup also runs only once.
    /// </summary>
    public abstract class BasePlacedComment : MonoBehaviour
    {
        /// <summary>
        /// Owns the annotation line start, which is the attachment point, and the current display
        /// offset. Nearly all positioning here is delegated to it.
        /// </summary>
        [Header("Base Placed Comment")]
        [SerializeField] private DraggableAnnotationHandler _draggableAnnotationHandler;

        /// <summary>
        /// Shown by OnAnnotationRepositioned after a drag, and hidden again by the accept and
        /// reject handlers.
        /// </summary>
        [SerializeField] protected GameObject _acceptAndRejectButtonContainer;

        [SerializeField] protected ButtonBehaviour _acceptButton;

        /// <summary>
        /// Toggled together with this whole GameObject by SetAttachmentNodeActive.
        /// </summary>
        [SerializeField] private Transform _attachmentNode;

        /// <summary>
        /// Scaled uniformly by SetCanvasScale. SetCanvasActive shows it only under FullyVisible,
        /// while DisplayCanvas toggles it regardless of the setting.
        /// </summary>
        [SerializeField] protected Canvas _canvas;

        /// <summary>
        /// Hidden under VisibleOnHover and shown under FullyVisible or through DisplayCanvas.
        /// </summary>
        [SerializeField] private Transform _attachedCommentContainer;

        /// <summary>
        /// Moved to the attachment point's world position by UpdatePopUpHandlerPosition.
        /// </summary>
        [SerializeField] private PlacedCommentPopUpHandler _popUpHandler;

        [SerializeField] protected ProgressPanelViewModel _progressPanel;

        [SerializeField] private ErrorPanelViewModel _errorPanel;

        // Comment Location Data
        [HideInInspector] public Vector3? UserPosition;

        /// <summary>
        /// Each location field stays null until SetInitialValues finds a non-empty string for it.
        /// </summary>
        [HideInInspector] public Vector3? UserRotation;

        [HideInInspector] public Vector3? ModelPosition;

        [HideInInspector] public Vector3? ModelRotation;

        /// <summary>
        /// The last accepted offset. The reposition methods treat null as Vector3.zero, but
        /// UpdateCommentDisplayOffset reads Value, so it needs a value by then.
        /// </summary>
        [HideInInspector] public Vector3? DisplayOffset;

        [HideInInspector] public string ComponentName;

        /// <summary>
        /// Filled from SessionComment.ComponentInstanceId by SetInitialValues.
        /// </summary>
        [HideInInspector] public string ComponentPathExtension;

        [HideInInspector] public string ComponentInstance;

        /// <summary>
        /// Null until SetLinkedComment runs. OnDestroy and DeleteLinkedComment check for null, but
        /// LinkedCommentAuthorEmail and UpdateCommentDisplayOffset dereference it directly.
        /// </summary>
        protected SessionComment _linkedComment;

        /// <summary>
        /// Start and SetLinkedComment both call Initialise. This flag keeps the subscriptions and
        /// the manager registration from happening twice.
        /// </summary>
        protected bool _hasInitialised;

        private BaseCommentsManager _baseCommentsManager;

        private PlacedCommentsVisibility _currentVisibilitySetting;

        /// <summary>
        /// Cached from IsPresenter during Initialise and then kept current by PresenterChanged.
        /// </summary>
        private bool _isCurrentlyHost;

        public PlacedCommentsVisibility CurrentVisibilitySetting => _currentVisibilitySetting;

        public DraggableAnnotationHandler DraggableAnnotationHandler => _draggableAnnotationHandler;

        protected bool IsCurrentlyHost => _isCurrentlyHost;

        public string LinkedCommentAuthorEmail => _linkedComment.AuthorEmail;

        public SessionComment LinkedComment => _linkedComment;

        #region Unity Functions

        /// <summary>
        /// Runs when the draggable handler's object is inactive in the hierarchy. In that case the
        /// attachment node and pop-up are repositioned every frame here. While the handler is
        /// active, its DraggableAnnotationUpdated event drives UpdatePopUpHandlerPosition instead.
        /// </summary>
        private void LateUpdate()
        {
            if (!_draggableAnnotationHandler.gameObject.activeInHierarchy)
            {
                _draggableAnnotationHandler.UpdateAttachmentNodePosition();
                UpdatePopUpHandlerPosition();
            }
        }

        /// <summary>
        /// Run Initialise in its own method, so it can be called before Start is reached (such as from SetLinkedComment)
        /// </summary>
        private void Start()
        {
            Initialise();
        }

        /// <summary>
        /// Reverses Initialise by unsubscribing both events. It then removes this comment from the
        /// manager's unsubmitted list and, if one is linked, from the placed comments by id. The
        /// annotation line start is destroyed separately because SetAttachmentPointParent can move
        /// it outside this object's hierarchy, where destroying this object would not reach it.
        /// </summary>
        protected virtual void OnDestroy()
        {
            _draggableAnnotationHandler.DraggableAnnotationUpdated -= UpdatePopUpHandlerPosition;

            BaseNetworkClientMain.Instance.OnPresenterStateChange -= PresenterChanged;

            BaseCommentsManager.Instance.RemoveUnsubmittedComment(this);

            if (_linkedComment != null)
            {
                BaseCommentsManager.Instance.RemovePlacedComment(_linkedComment.Id);
            }

            if (_draggableAnnotationHandler.AnnotationLineStart != null)
            {
                Destroy(_draggableAnnotationHandler.AnnotationLineStart.gameObject);
            }

            if (this.gameObject != null)
            {
                Destroy(this.gameObject);
            }
        }
        #endregion

        #region Public Setup Methods

        /// <summary>
        /// To ensure programmatically created Comments do not raise unassigned reference errors
        /// </summary>
        protected virtual void Initialise()
        {
            if (!_hasInitialised)
            {
                _baseCommentsManager = BaseCommentsManager.Instance;

                // Applies the manager's shared scale. SetCanvasScale(0.5f) gives the canvas a
                // local scale of (0.5, 0.5, 0.5).
                SetCanvasScale(_baseCommentsManager.PlacedCommentsScale);
                _draggableAnnotationHandler.DraggableAnnotationUpdated += UpdatePopUpHandlerPosition;
                // Assigned with = rather than +=, so any callback already on the handler is
                // replaced by this one.
                _draggableAnnotationHandler.OnAnnotationRepositioned = OnAnnotationRepositioned;

                _currentVisibilitySetting = _baseCommentsManager.PlacedCommentsVisibilitySetting;

                // PlacedComments is searched by value. Only comments the manager has not already
                // placed are tracked as unsubmitted.
                if (!_baseCommentsManager.PlacedComments.ContainsValue(this)) // Only applies on comments that have not been submitted yet
                {
                    _baseCommentsManager.AddUnsubmittedComment(this);
                }

                // The flag passed in depends on the runtime type. Attachments follow
                // ShowAttachedCommentsSetting, and all other subclasses follow
                // ShowStickyNoteCommentsSetting.
                if (this is CommentAttachment)
                {
                    SetCommentVisibility(_currentVisibilitySetting, _baseCommentsManager.ShowAttachedCommentsSetting);
                }
                else
                {
                    SetCommentVisibility(_currentVisibilitySetting, _baseCommentsManager.ShowStickyNoteCommentsSetting);
                }

                // Shows the canvas only if the visibility setting is FullyVisible.
                SetCanvasActive(true);

                _isCurrentlyHost = BaseNetworkClientMain.Instance.IsPresenter;
                BaseNetworkClientMain.Instance.OnPresenterStateChange += PresenterChanged;
                _hasInitialised = true;
            }
        }

        /// <summary>
        /// Used to populate the PlacedComment with all of the required information, which should occur once it has been received from the WebAPI
        /// </summary>
        /// <param name="comment"></param>
        /// <param name="instanceName"></param>
        public virtual void SetLinkedComment(SessionComment comment, string instanceName)
        {
            // Initialise runs first so the manager reference and subscriptions exist even if Start
            // has not run yet. An empty instanceName destroys the object without linking, so
            // OnDestroy later sees a null _linkedComment.
            Initialise();

            if (string.IsNullOrEmpty(instanceName))
            {
                Destroy(gameObject);
                return;
            }

            _linkedComment = comment;

            SetCanvasActive(true);
        }

        public void SetCanvasScale(float scale)
        {
            _canvas.gameObject.transform.localScale = Vector3.one * scale;
        }

        public void SetCanvasActive(bool active)
        {
            // Both conditions must hold. For example, SetCanvasActive(true) under VisibleOnHover
            // still hides the canvas.
            _canvas.gameObject.SetActive(active && _currentVisibilitySetting == PlacedCommentsVisibility.FullyVisible);
        }

        public void DisplayCanvas(bool enabled)
        {
            // Unlike SetCanvasActive, this ignores the visibility setting and also toggles the
            // attached comment container.
            _canvas.gameObject.SetActive(enabled);
            _attachedCommentContainer.gameObject.SetActive(enabled);
        }

        public void SetAttachmentPointParent(Transform parent)
        {
            // The single-argument Transform.SetParent keeps the attachment point's world position
            // while it changes parent.
            _draggableAnnotationHandler.AnnotationLineStart.SetParent(parent);
        }

        public void SetAttachmentPointLocalPosition(Vector3 position)
        {
            _draggableAnnotationHandler.AnnotationLineStart.localPosition = position;
        }

        public void SetAttachmentDisplayOffsetPosition(Vector3 offset)
        {
            _draggableAnnotationHandler.MoveOffset(offset, false);
        }

        public void SetInitialValues(SessionComment sessionComment)
        {
            // Each location string overwrites its field only when it is non-empty, so an empty
            // value keeps the earlier Vector3. ComponentPathExtension, in contrast, is copied
            // unconditionally, null included.
            if (!string.IsNullOrEmpty(sessionComment.UserPosition))
            {
                UserPosition = sessionComment.UserPosition.ToVector3();
            }

            if (!string.IsNullOrEmpty(sessionComment.UserRotation))
            {
                UserRotation = sessionComment.UserRotation.ToVector3();
            }

            if (!string.IsNullOrEmpty(sessionComment.ModelPosition))
            {
                ModelPosition = sessionComment.ModelPosition.ToVector3();
            }

            if (!string.IsNullOrEmpty(sessionComment.DisplayOffset))
            {
                DisplayOffset = sessionComment.DisplayOffset.ToVector3();
            }

            ComponentPathExtension = sessionComment.ComponentInstanceId;
        }

        /// <summary>
        /// Returns the world space position of the annotations attachment point
        /// </summary>
        /// <returns></returns>
        public Vector3 GetAttachmentPointPosition()
        {
            return _draggableAnnotationHandler.AnnotationLineStart.position;
        }

        /// <summary>
        /// Returns the local space position of the annotations attachment point
        /// </summary>
        /// <returns></returns>
        public Vector3 GetAttachmentPointLocalPosition()
        {
            return _draggableAnnotationHandler.AnnotationLineStart.localPosition;
        }

        /// <summary>
        /// This method is used to prepare the placed comment as a condition for whether certain comments should display as fully active, show on hover or not display at all
        /// </summary>
        /// <param name="visibilitySetting">What type visibility setting is being set</param>
        /// <param name="commentTypeCurrentlyShowing">Determine by a comment's place type if it should update or not</param>
        public void SetCommentVisibility(PlacedCommentsVisibility visibilitySetting, bool commentTypeCurrentlyShowing)
        {
            // When this comment type is hidden, the node and the whole GameObject are deactivated.
            // _currentVisibilitySetting is left unchanged, so later canvas checks still use the
            // previous setting.
            if (!commentTypeCurrentlyShowing)
            {
                SetAttachmentNodeActive(false);
                return;
            }

            _currentVisibilitySetting = visibilitySetting;

            switch (_currentVisibilitySetting)
            {
                // FullyVisible shows the node, the container and the canvas.
                case PlacedCommentsVisibility.FullyVisible:
                    SetAttachmentNodeActive(true);
                    _attachedCommentContainer.gameObject.SetActive(true);
                    _canvas.gameObject.SetActive(true);
                    break;
                // VisibleOnHover keeps the node but hides the container, and leaves the canvas in
                // whatever state it was in.
                case PlacedCommentsVisibility.VisibleOnHover:
                    SetAttachmentNodeActive(true);
                    _attachedCommentContainer.gameObject.SetActive(false);
                    break;
                // NotVisible deactivates the node and this GameObject, which also stops
                // LateUpdate.
                case PlacedCommentsVisibility.NotVisible:
                    SetAttachmentNodeActive(false);
                    break;
                default:
                    Debug.LogWarning("PlacedCommentVisibility Setting: " + visibilitySetting + " not currently handled in SetCommentVisibility.");
                    break;
            }
        }

        private void SetAttachmentNodeActive(bool active)
        {
            _attachmentNode.gameObject.SetActive(active);
            this.gameObject.SetActive(active); // The GameObject is also set to inactive so that LateUpdate / Start isn't run, preventing the comment from showing when it shouldn't
        }

        private void UpdatePopUpHandlerPosition()
        {
            // The pop-up is placed on the attachment point first, and then the handler repositions
            // its text canvas. This runs from the drag event and from LateUpdate.
            _popUpHandler.transform.position = _draggableAnnotationHandler.AnnotationLineStart.position;
            _draggableAnnotationHandler.RepositionTextCanvas();
        }
        #endregion

        #region Host Methods
        /// <summary>
        /// Subclasses extend this to refresh host-only controls and must call the base to keep
        /// IsCurrentlyHost current.
        /// </summary>
        protected virtual void PresenterChanged(bool isNowHost)
        {
            _isCurrentlyHost = isNowHost;
        }
        #endregion

        #region Server Communication

        /// <summary>
        /// An async void method, so callers such as OnDeleteButtonPressed do not wait for it to
        /// finish.
        /// </summary>
        protected async void DeleteLinkedComment()
        {
            if (_linkedComment == null)
            {
                Debug.LogError("DeleteLinkedComment requested, but _linkedComment is null, returning");
                return;
            }

            // Waits for the web request without blocking the calling thread.
            string errorMessage = await WebClientManager.Instance.DeleteCommentAsync(_linkedComment.Id);

            // The component may be destroyed while the request is pending. Unity's overloaded ==
            // reports a destroyed object as null, so the method stops before touching its fields.
            if (this == null)
            {
                return;
            }

            // A non-empty message means the delete failed. The error panel is shown and the
            // comment is kept.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                ShowError("Delete Error", errorMessage);
                return;
            }

            // On success, the listing is refreshed and other clients are notified. Destroying the
            // object then triggers OnDestroy, which removes this comment from the manager.
            CommentsPanel.Instance.RefreshCommentsListing(false);

            BaseNetworkClientMain.Instance.LocalUserBehaviour.NotifyCommentsChangedServerRpc(BaseNetworkClientMain.Instance.LocalUserBehaviour.OwnerClientId, true);

            Destroy(gameObject);
        }

        public void ShowError(string title, string message)
        {
            if (_errorPanel != null)
            {
                _errorPanel.ShowError(title, message);
            }
            else
            {
                Debug.LogError("No linked Error Panel");
            }
        }

        #endregion

        #region Button Methods

        public void OnDeleteButtonPressed()
        {
            DeleteLinkedComment();
        }

        #endregion

        #region Repositioning Methods
        public virtual void UpdateCommentDetails(SessionComment sessionComment)
        {
            // The stored DisplayOffset (null counts as zero) is compared with the handler's live
            // offset before SetInitialValues replaces it. A difference means there is an
            // unaccepted drag.
            bool hasOffsetChanged = (DisplayOffset.HasValue ? DisplayOffset.Value : Vector3.zero) != _draggableAnnotationHandler.Offset;

            SetInitialValues(sessionComment);

            // Only update the offset if the offset displayed is different from the offset set up in SetInitialValues, otherwise the offset will be positioned twice, and result in it being 2x its correct value
            if (!hasOffsetChanged)
            {
                // The handler is moved by the difference between the new stored offset and the
                // current one. For example, with a current offset of (0,1,0) and a new
                // DisplayOffset of (0,2,0), MoveOffset receives (0,1,0).
                Vector3 offset = DisplayOffset.HasValue ? DisplayOffset.Value : Vector3.zero;
                offset -= _draggableAnnotationHandler.Offset;
                _draggableAnnotationHandler.MoveOffset(offset, false);
            }
        }

        public void OnAcceptDraggableRepositionButtonPressed()
        {
            // Accepting keeps the dragged offset locally only. CommentAttachment then sends it
            // with UpdateCommentDisplayOffset.
            DisplayOffset = _draggableAnnotationHandler.Offset;
            _acceptAndRejectButtonContainer.SetActive(false);
        }

        public void OnRejectDraggableRepositionButtonPressed()
        {
            // Rejecting moves the annotation by the difference between the stored offset and the
            // dragged one. For example, a stored (0,0,0) and a dragged (1,0,0) gives a move of
            // (-1,0,0).
            Vector3 offset = DisplayOffset.HasValue ? DisplayOffset.Value : Vector3.zero;
            offset -= _draggableAnnotationHandler.Offset;
            _draggableAnnotationHandler.MoveOffset(offset, false);
            _acceptAndRejectButtonContainer.SetActive(false);
        }

        public void UpdateCommentDisplayOffset()
        {
            BaseCommentsManager.Instance.CommentsViewModel.UpdateCommentDisplayOffset(_linkedComment.Id, DisplayOffset.Value);
        }

        private void OnAnnotationRepositioned()
        {
            // Only the first reposition while the buttons are hidden shows them and re-enables
            // accept. Later drags leave them as they are.
            if (!_acceptAndRejectButtonContainer.activeSelf)
            {
                _acceptAndRejectButtonContainer.SetActive(true);
                _acceptButton.interactable = true;
            }
        }
        #endregion
        public abstract void UpdateCommentText(string text);
    }
}
