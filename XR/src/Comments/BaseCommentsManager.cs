using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Tallafen.ProductionLayout;
using Ionic.Zip;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;
using XR;
using XR.CADLoad;
using XR.External;
using XR.General;
using XR.Utility;
using CommentData = XR.External.CommentData;
using SessionComment = XR.External.SessionComment;
using Object = System.Object;

namespace Comments
{
    /// <summary>
    /// This class is the manager for comments attached to the loaded model.
    /// </summary>

    public class BaseCommentsManager : MonoBehaviour
    {
        #region External
        

        [Header("Base Class Fields")]
        [SerializeField]
        protected CommentsViewModel _commentsVM;

        [SerializeField]
        private Material _highlight;

        [SerializeField]
        private Transform _placedCommentsContainer;

        [SerializeField]
        private CommentAttachment _commentAttachmentPrefab;

        [SerializeField]
        private StickyNoteComment _stickyNoteCommentPrefab;

        [Tooltip("The View Model for showing the comment indicator.")]
        [SerializeField]
        private CommentIndicatorViewModel commentIndicator;

        public const string COMMENT_AUDIO = "AudioFile";
        public const string COMMENT_TVP_AUDIO = "Voice";
        public const string COMMENT_IMAGE = "ImageFile";
        public const string COMMENT_TEXT = "TextFile";
        public const string COMMENT_TVP_TEXT = "Text";
        public const string COMMENT_VIDEO = "VideoFile";
        public const string COMMENT_TVP_VIDEO = "Video";
        public const string COMMENT_CHECKLIST = "Checklist";
        /// <summary>
        /// Comments not linked to any component or part.
        /// </summary>
        public const string COMMENT_UNLINKED = "NotLinked";
        /// <summary>
        /// Comments linked to a selected component or part.
        /// </summary>
        public const string COMMENT_SELECTED_PART = "SelectedPart";
        /// <summary>
        /// Comments that are physically attached to a component or part.
        /// </summary>
        public const string COMMENT_ATTACHED_TO_PART = "AttachedToPart";
        /// <summary>
        /// Comments that are placed in the viewing area and not linked to a part.
        /// </summary>
        public const string COMMENT_STICKY_NOTE = "StickyNote";

        public const string PLACED_COMMENTS_SCALE = "PlacedCommentsScale";
        public const string PLACED_COMMENTS_VISIBLE = "PlacedCommentsVisible";
        public const string SHOW_ATTACHED_COMMENTS = "ShowAttachedComments";
        public const string SHOW_STICKY_NOTE_COMMENTS = "ShowStickyNoteComments";
        public const float DEFAULT_PLACED_COMMENTS_SCALE = 0.001f;
        public const float MINIMUM_PLACED_COMMENTS_SCALE = 0.0005f;
        public const float MAXIMUM_PLACED_COMMENTS_SCALE = 0.005f;
        public const int DEFAULT_PLACED_COMMENTS_VISIBILITY_SETTING = 2;
        #endregion

        #region Public Properties

        public static BaseCommentsManager Instance { get; private set; }

        public string LastError
        {
            get { return _lastError; }
        }

        /// <summary>
        /// Whether the comments are loaded and ready for access on Play mode.
        /// </summary>
        public bool IsPlaybackReady
        {
            get { return _isPlaybackReady; }
        }

        // Whether a component is highlighted.
        public bool IsHighlighted
        {
            get { return _highlightedComponent != null; }
        }

        public BasePlacedComment CurrentCommentAttachment
        {
            get { return _currentCommentAttachment; }
        }

        public Guid LatestCommentUploadGuid
        {
            get { return _latestCommentUploadGuid; }
        }

        public Dictionary<Guid, BasePlacedComment> PlacedComments
        {
            get { return _placedComments; }
        }

        public List<BasePlacedComment> UnsubmittedComments
        {
            get { return _unsubmittedComments; }
        }

        public CommentsViewModel CommentsViewModel
        {
            get { return _commentsVM; }
        }

        public VideoCaptureManager CurrentVideoCaptureManager
        {
            get { return _currentVideoCaptureManager; }
            set { _currentVideoCaptureManager = value; }
        }

        public AudioCaptureManager CurrentAudioCaptureManager
        {
            get { return _currentAudioCaptureManager; }
            set { _currentAudioCaptureManager = value; }
        }

        public string VideoDataFilePath
        {
            get { return _videoDataFilePath; }
        }

        public AudioClip AudioClip
        {
            get { return _audioClip; }
        }

        public float PlacedCommentsScale
        {
            get
            {
                // Stored values are clamped on every read, so values out of range stay in [0.0005,
                // 0.005]. For example, a stored 0.01 reads back as 0.005. The setter itself stores
                // values unclamped.
                float scale = PlayerPrefs.GetFloat(PLACED_COMMENTS_SCALE, DEFAULT_PLACED_COMMENTS_SCALE);
                scale = Mathf.Clamp(scale, MINIMUM_PLACED_COMMENTS_SCALE, MAXIMUM_PLACED_COMMENTS_SCALE);
                return scale;
            }
            set  
            {
                PlayerPrefs.SetFloat(PLACED_COMMENTS_SCALE, value);
            }
        }

        public PlacedCommentsVisibility PlacedCommentsVisibilitySetting
        {
            get
            {
                // An unknown stored integer is cast to the enum without being validated.
                return (PlacedCommentsVisibility)PlayerPrefs.GetInt(PLACED_COMMENTS_VISIBLE, DEFAULT_PLACED_COMMENTS_VISIBILITY_SETTING);
            }
            set
            {
                PlayerPrefs.SetInt(PLACED_COMMENTS_VISIBLE, (int)value);
            }
        }

        public bool ShowAttachedCommentsSetting
        {
            get
            {
                // A missing or unparsable preference defaults to true.
                if (!bool.TryParse(PlayerPrefs.GetString(SHOW_ATTACHED_COMMENTS, "true"), out var showAttachedComments))
                {
                    showAttachedComments = true;
                }

                return showAttachedComments;
            }
            set
            {
                PlayerPrefs.SetString(SHOW_ATTACHED_COMMENTS, value.ToString());
            }
        }

        public bool ShowStickyNoteCommentsSetting
        {
            get
            {
                if (!bool.TryParse(PlayerPrefs.GetString(SHOW_STICKY_NOTE_COMMENTS, "true"), out var showStickyNoteComments))
                {
                    showStickyNoteComments = true;
                }

                return showStickyNoteComments;
            }
            set
            {
                PlayerPrefs.SetString(SHOW_STICKY_NOTE_COMMENTS, value.ToString());
            }
        }
        #endregion

        #region Public Methods

        public bool GetCommentedModel(out Guid modelId, out string experienceName)
        {
            // Async method
            var (sessionComments, error) = Task.Run(() =>
                WebClientManager.Instance.GetCommentsAsync(MultiUserGlobals.SessionName, Guid.Empty)).Result;

            _lastError = error;
            
            // If no comments exist, stop here.
            if (sessionComments == null || sessionComments.Length == 0)
            {
                modelId = Guid.Empty;
                experienceName = string.Empty;
                return false;
            }

            // Only the first comment is used to identify the model and the experience.
            modelId = sessionComments[0].ModelId;
            experienceName = sessionComments[0].ExperienceName;

            return true;
        }

        public virtual void InitialiseComments()
        {
            AssemblyManager.Instance.GetAllComponents(_instances);
            RefreshComments();

            StartCoroutine(HighlightComponentWhenReady());
        }

        /// <summary>
        /// This coroutine will wait until the model is fully loaded and then set the selected component.
        /// </summary>
        /// <returns></returns>
        private IEnumerator HighlightComponentWhenReady()
        {
            if (!ApplicationManager.Instance.IsEverythingLoaded)
            {
                yield return new WaitUntil(() => ApplicationManager.Instance.IsEverythingLoaded);
            }
            
            LateUserJoinSetHighlight();
        }
        
        /// <summary>
        /// This method will only run once, it will set the highlight for any users who join in the middle of a component selection
        /// It will only run once so users can highlight/un highlight their own choices but will allow one set on initial join
        /// </summary>
        public void LateUserJoinSetHighlight()
        {
            if (!_lateUserJoinHighlightApplied)
            {
                // The flag is set only when SetHighlight reports a change. A join before the
                // component exists will therefore retry on a later call.
                _lateUserJoinHighlightApplied = SetHighlight(BaseNetworkClientMain.Instance.ModelBehaviour.SelectedComponent);
            }
        }
        
        /// <summary>
        /// This method will refresh the comments from the ADT server.
        /// </summary>
        public void RefreshComments()
        {
            _isPlaybackReady = false;
            StartCoroutine(GetCommentsForModel());
        }

        /// <summary>
        /// Download a comment by its comment ID and write it to a comment file.
        /// </summary>
        /// <param name="id">Comment ID</param>
        /// <param name="commentType">Type of comment</param>
        /// <returns>Whether the download succeeded</returns>
        public bool Download(Guid id, string commentType)
        {
            // Async method
            return Task.Run(() =>

                WebClientManager.Instance.DownloadCommentAsync(id, CommentFile(id, commentType))).Result;
        }


        /// <summary>
        /// Convert a downloaded image comment file into a Texture2D.
        /// </summary>
        /// <param name="id">ID of the comment.</param>
        /// <returns>The converted Texture2D.</returns>
        public Texture2D DownloadToTexture(Guid id)
        {
            string fileName = CommentFile(id, COMMENT_IMAGE);

            // The 1x1 size is a placeholder; LoadImage resizes the texture to match the image.
            Texture2D texture = new Texture2D(1, 1);

            // Open file for reading image bytes and load bytes into texture. Delete the file afterwards. The image is a PNG but LoadImage will convert it
            // into an uncompressed format.
            int length = (int)new FileInfo(fileName).Length;
            using (Stream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] buffer = new byte[length];
                int segment = 32768;
                int readCount = 0;
                // Stream.Read can return fewer bytes than requested, so reading loops until the
                // whole file length is read. A read that returns 0 before then would loop forever.
                while (readCount < length)
                {
                    if (length - readCount < segment)
                    {
                        segment = length - readCount;
                    }

                    int actualSize = stream.Read(buffer, readCount, segment);
                    readCount += actualSize;
                }

                // LoadImage's result is ignored. Invalid data leaves the placeholder texture in
                // place.
                texture.LoadImage(buffer);
            }

            // The file is deleted once it has been read, so each download is used once.
            File.Delete(fileName);

            return texture;
        }

        /// <summary>
        /// Convert a downloaded audio comment file into an AudioClip.
        /// </summary>
        /// <param name="id">ID of the comment.</param>
        /// <param name="callback">A function that takes in the audio clip and stores it.</param>
        /// <returns>Coroutine enumerator.</returns>
        public IEnumerator DownloadToAudio(Guid id, Action<AudioClip> callback)
        {
            AudioClip clip = null;
            string fileName = CommentFile(id, COMMENT_AUDIO);
            using (UnityWebRequest
                   www = UnityWebRequestMultimedia.GetAudioClip("file://" + fileName, AudioType.WAV))
            {
                yield return www.SendWebRequest();
                if (www.isNetworkError || www.isHttpError)
                {
                    Debug.LogWarning("Failed to download audio clip: " + www.error);
                }
                else
                {
                    clip = DownloadHandlerAudioClip.GetContent(www);
                }
            }

            // The yield lets the request be disposed before the file is deleted.
            yield return null;   // Return afterwards to give Unity a chance to close the file.

            File.Delete(fileName);

            yield return null;

            // The callback receives null when loading failed.
            callback(clip);
        }


        /// <summary>
        /// Get the full path for either image or text comment file.
        /// </summary>
        /// <param name="id">ID of comment.</param>
        /// <param name="commentType">Type of comment.</param>
        /// <returns>Comment file name.</returns>
        public string CommentFile(Guid id, string commentType)
        {
            // Comment types with no mapped extension produce a name ending in a bare dot.
            return Path.Combine(_dataPath, $"{id}.{FileExtension(commentType)}");
        }

        /// <summary>
        /// Attaches a screenshot as a new comment.
        /// </summary>
        /// <param name="text">Text to store in comment.</param>
        /// <returns>Error from send or empty string</returns>
        public string AttachScreenshot(string text, BasePlacedComment placedComment = null, bool shouldOverwrite = false)
        {
            CommentData comment = CreateComment(COMMENT_IMAGE);
            comment.text = text;
            comment.data = _mediaData;
            if (shouldOverwrite)
            {
                // When overwriting, the placement fields come from the old comment, which replaces
                // the captured values. The display offset is reapplied afterwards so that a newly
                // dragged offset wins.
                comment = SetEditedCommentData(comment, placedComment != null ? placedComment.LinkedComment : null);
            }
            if (placedComment != null && placedComment.DisplayOffset.HasValue)
            {
                comment.displayOffset = placedComment.DisplayOffset.Value.ToFullString();
            }

            return SendComment(comment, placedComment, shouldOverwrite);
        }

        /// <summary>
        /// Attaches a text body as a new comment.
        /// </summary>
        /// <param name="text">Text to store in comment.</param>
        /// <returns>Error from send or empty string</returns>
        public string AttachText(string text, BasePlacedComment placedComment = null, bool shouldOverwrite = false)
        {
            CommentData comment = CreateComment(COMMENT_TEXT);
            comment.text = text;
            // ASCII encoding turns every character outside ASCII into '?'.
            comment.data = System.Text.ASCIIEncoding.ASCII.GetBytes(text);

            if (placedComment != null)
            {
                if (!string.IsNullOrEmpty(placedComment.ComponentName)
                    && !string.IsNullOrEmpty(placedComment.ComponentPathExtension))
                {
                    comment.componentInstance = placedComment.ComponentName + placedComment.ComponentPathExtension;
                }
                else if (!string.IsNullOrEmpty(placedComment.ComponentInstance))
                {
                    comment.componentInstance = placedComment.ComponentInstance;
                }

                if (placedComment.ModelPosition.HasValue)
                {
                    comment.modelPosition = placedComment.ModelPosition.Value.ToFullString();
                }
                if (placedComment.UserPosition.HasValue)
                {
                    comment.userPosition = placedComment.UserPosition.Value.ToFullString();
                }
                if (placedComment.ModelRotation.HasValue)
                {
                    // The model rotation is stored in the field named userRotation.
                    comment.userRotation = placedComment.ModelRotation.Value.ToFullString();
                }

                if (placedComment is StickyNoteComment)
                {
                    comment.PlacementType = COMMENT_STICKY_NOTE;
                }
            }

            // This runs after the placed comment's fields are set, so an overwrite restores the
            // old comment's placement.
            if (shouldOverwrite)
            {
                comment = SetEditedCommentData(comment, placedComment != null ? placedComment.LinkedComment : null);
            }
            if (placedComment != null && placedComment.DisplayOffset.HasValue)
            {
                comment.displayOffset = placedComment.DisplayOffset.Value.ToFullString();
            }

            return SendComment(comment, placedComment, shouldOverwrite);
        }

        /// <summary>
        /// Attaches an audio clip as a new comment.
        /// </summary>
        /// <param name="text">Text to store in comment.</param>
        /// <returns>Error from send or empty string</returns>
        public string AttachAudio(string text, BasePlacedComment placedComment = null, bool shouldOverwrite = false)
        {
            var comment = CreateComment(COMMENT_AUDIO);
            comment.text = text;
            comment.data = _mediaData;
            if (shouldOverwrite)
            {
                comment = SetEditedCommentData(comment, placedComment != null ? placedComment.LinkedComment : null);
            }
            if (placedComment != null && placedComment.DisplayOffset.HasValue)
            {
                comment.displayOffset = placedComment.DisplayOffset.Value.ToFullString();
            }
            return SendComment(comment, placedComment, shouldOverwrite);
        }

        /// <summary>
        /// Attaches a video clip as a new comment.
        /// </summary>
        /// <param name="text">Text to store in comment.</param>
        /// <returns>Error from send or empty string</returns>
        public string AttachVideo(string text, BasePlacedComment placedComment = null, bool shouldOverwrite = false)
        {
            // The missing file is returned as an error string, and nothing is uploaded.
            if (!File.Exists(_videoDataFilePath))
            {
                return $"File missing: {_videoDataFilePath}";
            }

            CommentData comment = CreateComment(COMMENT_VIDEO);
            comment.text = text;
            if (shouldOverwrite)
            {
                comment = SetEditedCommentData(comment, placedComment != null ? placedComment.LinkedComment : null);
            }
            if (placedComment != null && placedComment.DisplayOffset.HasValue)
            {
                comment.displayOffset = placedComment.DisplayOffset.Value.ToFullString();
            }

            return SendCommentFile(comment, _videoDataFilePath, placedComment, shouldOverwrite);
        }

        public CommentData SetEditedCommentData(CommentData comment, SessionComment oldComment = null)
        {
            if(oldComment == null)
            {
                // With no comment given, this falls back to the comment open in the panel. That
                // comment must be non-null.
                oldComment = _commentsVM.LinkedCommentsPanel.CurrentViewingComment;
            }
            
            comment.author = oldComment.Author;
            comment.componentInstance = oldComment.ComponentInstanceId;
            comment.modelPosition = oldComment.ModelPosition;
            comment.userPosition = oldComment.UserPosition;
            comment.userRotation = oldComment.UserRotation;
            comment.PlacementType = oldComment.PlacementType;
            comment.displayOffset = oldComment.DisplayOffset;
            comment.commentId = oldComment.Id;
            return comment;
        }

        /// <summary>
        /// Store the filename of the video clip.
        /// </summary>
        /// <param name="fileName">Name of video clip.</param>
        public void SetVideoDataFilePath(string fileName)
        {
            _videoDataFilePath = fileName;
        }

        /// <summary>
        /// Send new audio data (message body) for sending to ADT.
        /// </summary>
        /// <param name="data">Byte array containing audio data</param>
        /// <param name="audioClip"></param>
        public void SetAudioData(byte[] data, AudioClip audioClip)
        {
            _mediaData = data;
            _audioClip = audioClip;
        }

        /// <summary>
        /// Send new image data (message body) for sending to ADT.
        /// </summary>
        /// <param name="image">Texture2D image</param>
        public void SetImageData(Texture2D image)
        {
            _screenshot = image;
            // The image is encoded to PNG at once, so the texture can be destroyed later without
            // affecting the upload data.
            _mediaData = image.EncodeToPNG();
            ReviewScreenshot();
        }

        public void SetEditImageData(Texture2D image)
        {
            _screenshot = image;
            _mediaData = image.EncodeToPNG();
        }

        public void ClearData()
        {
            if (_screenshot != null)
            {
                Destroy(_screenshot);
                _screenshot = null;
            }

            _mediaData = null;

            // Destroy any recordings if not sent
            if (Instance.CurrentVideoCaptureManager != null)
            {
                Destroy(Instance.CurrentVideoCaptureManager.gameObject);
            }
            
            if (Instance.CurrentAudioCaptureManager != null)
            {
                Destroy(Instance.CurrentAudioCaptureManager.gameObject);
            }
        }

        /// <summary>
        /// If a component is highlighted, toggle its highlighting. Used by the ClearHighlight button to return a highlighted component to its default visibility.
        /// </summary>
        public void ClearHighlightToggle()
        {
            if (_highlightedComponent != null)
            {
                // ToggleHighlight, given the same component, only removes the highlight.
                ToggleHighlight((NodeDefinition)_highlightedComponent);

                if (BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost)
                {
                    BaseNetworkClientMain.Instance.ModelBehaviour.SelectComponent(string.Empty);
                }
                _selectedComponentName = string.Empty;
            }
        }

        /// <summary>
        /// Show comments for highlighted component.
        /// </summary>
        public void ShowCommentsForHighlightedComponent()
        {
            // Requires a highlighted component; the cast throws when there is none.
            if (_comments.ContainsKey((NodeDefinition)_highlightedComponent))
            {
                _commentsVM.ListComments(_highlightedComponent.Value.InstanceName,_comments[(NodeDefinition)_highlightedComponent].ToArray());
            }
            else
            {
                _commentsVM.ListComments(_highlightedComponent.Value.InstanceName, new SessionComment[0]);
            }
        }

        /// <summary>
        /// Show comments for all components in the model.
        /// </summary>
        public void ShowAllComments()
        {
            _commentsVM.ListComments(MultiUserGlobals.SessionName, _sessionComments);
        }

        /// <summary>
        /// Sets the highlight for the component if the component name is not already highlighted. 
        /// The component name must be the corresponding instance name of the component in the CAD tree.
        /// </summary>
        /// <param name="componentName"></param>
        /// <returns>Whether the highlight was made, including turning off existing highlights.</returns>
        public bool SetHighlight(string componentName)
        {
            // Selecting the name that is already highlighted clears it, which makes the click act
            // as a toggle.
            if (_highlightedComponent == null || _highlightedComponent.Value.InstanceName != componentName) // Clicking should toggle off the highlight.
            {
                if (!string.IsNullOrEmpty(componentName))
                {
                    if (_highlightedComponent != null)
                    {
                        RemoveHighlight();
                    }

                    if (_instances.ContainsKey(componentName))
                    {
                        _highlightedComponent = new NodeDefinition{node = _instances[componentName], InstanceName = _instances[componentName].InstanceName};
                    }
                    else
                    {
                        var component = ApplicationManager.Instance.GetExternalComponent(componentName);
                        if (component != null)
                        {
                            _highlightedComponent = new NodeDefinition { node = component, InstanceName = component.InstanceName };
                        }
                    }
                    
                    // If there is a comment highlight, don't highlight the component - it may be linked to a comment.
                    if (!_commentHighlightedComponent && _highlightedComponent != null)
                    {
                        SetHighlight(_highlightedComponent.Value, false);
                        return true;
                    }
                }
                else if (_highlightedComponent != null)
                {
                    RemoveHighlight();
                    _highlightedComponent = null;
                    return true;
                }
            }
            else
            {
                RemoveHighlight();
                _highlightedComponent = null;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the highlight for the component if the comment name is not already highlighted.
        /// The component name must be the corresponding instance name of the component in the CAD tree.
        /// </summary>
        /// <param name="componentName"></param>
        public void SetCommentHighlight(string componentName)
        {
            // This is a separate highlight from the selection highlight, and its original
            // materials are kept in their own dictionary.
            if (_commentHighlightedComponent == null || _commentHighlightedComponent.InstanceName != componentName) // Clicking should toggle off the highlight.
            {
                if (!string.IsNullOrEmpty(componentName))
                {
                    // If there is a selection highlight, remove it.
                    if (_highlightedComponent != null)
                    {
                        RemoveHighlight();
                    }

                    // Remove any existing comment highlight.
                    if (_commentHighlightedComponent != null)
                    {
                        RemoveHighlight(false, true);
                    }
                    
                    // Instances only exist for root assembly components so we may need to search for external components too.
                    if (_instances.ContainsKey(componentName))
                    {
                        _commentHighlightedComponent = _instances[componentName];
                    }
                    else
                    {
                        _commentHighlightedComponent = ApplicationManager.Instance.GetExternalComponent(componentName);
                    }

                    if (_commentHighlightedComponent != null)
                    {
                        NodeDefinition newHighlight = new NodeDefinition { node = _commentHighlightedComponent, InstanceName = componentName };
                        SetHighlight(newHighlight, false, true);
                    }
                }
                else
                {
                    // If clicking on empty space, turn off the highlight.
                    bool highlightRemoved = false;
                    if (_commentHighlightedComponent != null)
                    {
                        RemoveHighlight(false, true);
                        _commentHighlightedComponent = null;
                        highlightRemoved = true;
                    }
                    
                    // Show any highlight of a component in the model if we've turned off the comment highlight.
                    if (_highlightedComponent != null && highlightRemoved)
                    {
                        SetHighlight(_highlightedComponent.Value, false);
                    }
                }
            }
        }

        public void RestoreHighlight()
        {
            SetHighlight(_selectedComponentName);
        }

        public void ToggleHighlight(NodeDefinition component)
        {
            // Any "true" case returns. All that's left are cases to remove the highlight.
            bool shouldAddHighlight = _highlightedComponent != null && _highlightedComponent.Value.InstanceName != component.InstanceName;
            RemoveHighlight();

            // Highlight new component.
            if (shouldAddHighlight)
            {
                _highlightedComponent = component;

                if (component.node != null)
                {
                    foreach (Renderer r in component.node.GetComponentsInChildren<Renderer>())
                    {
                        // Add throws if a renderer is already recorded. The preceding
                        // RemoveHighlight clears the dictionary.
                        _originalMaterials.Add(r, r.material);
                        r.material = _highlight;
                    }
                }
            }
        }

        public void RemoveHighlight()
        {
            // Restore original materials.
            if (_highlightedComponent != null)
            {
                if (_highlightedComponent.Value.node != null)
                {
                    foreach (Renderer r in _originalMaterials.Keys)
                    {
                        r.material = _originalMaterials[r];
                    }
                }
                _originalMaterials.Clear();
                _highlightedComponent = null;
            }
        }

        public void SetHighlight(NodeDefinition component, bool updateMessage = true, bool commentHighlight = false)
        {
            if (component.node != null)
            {
                if (commentHighlight)
                {
                    foreach (Renderer r in component.node.GetComponentsInChildren<Renderer>())
                    {
                        // Add throws when the renderer is already recorded, so the earlier
                        // highlight must be removed first.
                        _originalCommentMaterials.Add(r, r.material);
                        r.material = _highlight;
                    }
                }
                else
                {
                    foreach (Renderer r in component.node.GetComponentsInChildren<Renderer>())
                    {
                        _originalMaterials.Add(r, r.material);
                        r.material = _highlight;
                    }
                }
            }
            else
            {
                Debug.LogWarning("[Comments] SetHighlight - no node or entity defined!");
            }
        }

        public void RemoveHighlight(bool updateMessage = true, bool commentHighlight = false)
        {
            if (commentHighlight)
            {
                // Restore original materials.
                foreach (Renderer r in _originalCommentMaterials.Keys)
                {
                    r.material = _originalCommentMaterials[r];
                }
                _originalCommentMaterials.Clear();
            }
            else
            {
                // Restore original materials.
                foreach (Renderer r in _originalMaterials.Keys)
                {
                    r.material = _originalMaterials[r];
                }
                _originalMaterials.Clear();
            }
        }

        public void CaptureUserAndPointer()
        {
            // Record the component name and components in its transform path.
            _componentName = _highlightedComponent?.InstanceName;

            // Find model root for transforms.
            Transform modelRootTransform = null;

            // If the mesh node is part of the loaded model, get the root transform of the model
            if (modelRootTransform == null && AssemblyManager.Instance.Root != null)
            {
                modelRootTransform = AssemblyManager.Instance.Root.transform;
            }
            

            // Get model position by casting a ray to the model from the main camera.
            var activeCamera = BaseGazeManager.Instance;

            if (_currentCommentAttachment == null)
            {
                if (activeCamera.IsOnHologram)
                {
                    _modelPosition = modelRootTransform.InverseTransformPoint(activeCamera.Hit.point);
                }
                else
                {
                    // With nothing hit, the point is placed 2 units in front of the camera.
                    Vector3 fallbackPosition = activeCamera.CurrentCamera.transform.position + activeCamera.CurrentCamera.transform.forward * 2.0f;
                    _modelPosition = modelRootTransform.InverseTransformPoint(fallbackPosition);
                }
            }
            else
            {
                _modelPosition = _currentCommentAttachment.GetAttachmentPointLocalPosition();
            }

            // Get user position and rotation relative to model.
            _userPosition = modelRootTransform.InverseTransformPoint(_cam.position);
            // The rotation is made relative to the model by cancelling the root rotation.
            _userRotation = (Quaternion.Inverse(modelRootTransform.rotation) * _cam.rotation).eulerAngles;
        }

        /// <summary>
        /// This function is used to ignore the next mesh node selection
        /// </summary>
        /// <param name="isIgnoring"></param>
        public void IgnoreSelections(bool isIgnoring)
        {
            _isIgnoringSelections = isIgnoring;
        }

        /// <summary>
        /// Finds the last name in a string. An example would be to take 'RootModel:Sub-Model:Directory:' and turn it into 'Directory'.
        /// </summary>
        /// <param name="componentName"></param>
        /// <returns></returns>
        public string ExtractLastName(string componentName)
        {
            if (string.IsNullOrEmpty(componentName) || !componentName.EndsWith(":"))
            {
                return componentName;
            }
            else
            {
                // TrimEnd removes the trailing colon before the search, so the previous separator
                // is found. Example: "Root:Sub:Dir:" gives sepPos 9, and the substring of length 3
                // is "Dir".
                int sepPos = componentName.TrimEnd(':').LastIndexOf(':') + 1;

                if (sepPos > 0)
                {
                    // The length subtracts one more, which drops the trailing colon.
                    return componentName.Substring(sepPos, componentName.Length - sepPos - 1);
                }
            }

            return componentName;
        }

        /// <summary>
        /// Links the placed comment to the locally cached link data from the server, and appends it to the comments dictionary
        /// </summary>
        /// <param name="id"></param>
        /// <param name="placedComment"></param>
        public void LinkPlacedComment(Guid id, BasePlacedComment placedComment)
        {
            // Blocks until the comment is fetched. An id that is already linked is ignored.
            var (comment, error) = Task.Run(() =>
                WebClientManager.Instance.GetCommentAsync(id.ToString())).Result;

            if (string.IsNullOrEmpty(error))
            {
                if (!_placedComments.ContainsKey(id))
                {
                    string componentName = ExtractLastName(RemoveLastComponentFromPath(comment.ComponentInstanceId));
                    placedComment.SetLinkedComment(comment, componentName);
                    _placedComments.Add(id, placedComment);
                    // Once linked, the comment is no longer counted as unsubmitted.
                    _unsubmittedComments.Remove(placedComment);
                }
            }
            else
            {
                Debug.LogError($"Error getting comment with ID {id}: {error}");
            }
        }

        public string RemoveLastComponentFromPath(string componentInstanceId)
        {
            if (!string.IsNullOrEmpty(componentInstanceId))
            {
                // Remove the colon at the end of the name.
                string strippedComponent = componentInstanceId.Substring(0, componentInstanceId.Length - 1);
                
                if (!string.IsNullOrEmpty(strippedComponent))
                {
                    // Find the last colon before the name.
                    int lastColonPos = strippedComponent.LastIndexOf(":");
                    // A colon at index 0, or no colon at all, leaves the id unchanged.
                    if (lastColonPos > 0)
                    {
                        return strippedComponent.Substring(0, lastColonPos + 1);
                    }
                }
            }

            return componentInstanceId;
        }

        public void OnAttachmentCommentUploadComplete(Guid uploadedCommentGUID)
        {
            _isAttachedCommentSubmitted = true;
            Instance.LinkPlacedComment(uploadedCommentGUID, _currentCommentAttachment);
            _currentCommentAttachment = null;
            CommentsPanel.Instance.ClearMenuToggles();
        }

        public void AddUnsubmittedComment(BasePlacedComment comment)
        {
            _unsubmittedComments.Add(comment);
        }

        public void RemoveUnsubmittedComment(BasePlacedComment comment)
        {
            _unsubmittedComments.Remove(comment);
        }

        public void RemovePlacedComment(Guid id)
        {
            _placedComments.Remove(id);
        }

        /// <summary>
        /// Get all comments anchored in the world at this point in time.
        /// </summary>
        /// <returns>List of all comments placed in the world, including unsubmitted comments, in the order of unsubmitted comments first, submitted second.</returns>
        public List<BasePlacedComment> GetAllCommentsInWorld()
        {
            List<BasePlacedComment> allComments = new List<BasePlacedComment>();
            allComments.AddRange(_unsubmittedComments);
            // Unsubmitted comments come first, which matches the documented order.
            allComments.AddRange(_placedComments.Values.ToList());

            return allComments;
        }
        
        /// <summary>
        /// This method returns a comment type from text representing the type
        /// </summary>
        /// <param name="type"></param>
        public static CommentType GetCommentTypeFromText(string type)
        {
            switch (type)
            {
                case COMMENT_TVP_TEXT:
                case COMMENT_TEXT:
                    return CommentType.Text;
                case COMMENT_IMAGE:
                    return CommentType.Picture;
                case COMMENT_TVP_AUDIO:
                case COMMENT_AUDIO:
                    return CommentType.Audio;
                case COMMENT_TVP_VIDEO:
                case COMMENT_VIDEO:
                    return CommentType.Video;
                default:
                    return CommentType.None;
            }
        }

        /// <summary>
        /// This method is used to check if the current comments author is the active user
        /// </summary>
        /// <param name="authorEmail"></param>
        /// <returns></returns>
        public bool CheckCurrentUserMatchesCommentAuthor(string authorEmail)
        {
            return WebClientManager.Instance.SignedInUserName == authorEmail;
        }

        public void SetCurrentCommentInReview(Guid commentID)
        {
            // An empty id, or one not placed in the scene, clears the current attachment.
            if (commentID != Guid.Empty && _placedComments.ContainsKey(commentID))
            {
                _currentCommentAttachment = _placedComments[commentID];
            }
            else
            {
                // this means that the comment does not exists in scene
                _currentCommentAttachment = null;
            }
        }

        /// <summary>
        /// This method updates an existing comment with a new offset position.
        /// </summary>
        /// <param name="commentID"></param>
        /// <param name="newDisplayOffset"></param>
        /// <returns></returns>
        public string UpdateCommentDisplayOffset(Guid commentID, Vector3? newDisplayOffset)
        {
            //async method
            var (guid, error) = Task.Run(() =>
                WebClientManager.Instance.UpdateCommentAsync(commentID, newDisplayOffset)).Result;

            _latestCommentUploadGuid = guid;
            // false: only an offset changed, so the listing is not marked as changed.
            NotifySessionOfCommentsChange(_latestCommentUploadGuid, error, false);

            return error;
        }

        protected void HideHighlight()
        {
            if (_highlightedComponent != null)
            {
                // Swaps materials without clearing the saved originals, so ShowHighlight can
                // restore the highlight.
                foreach (Renderer r in _originalMaterials.Keys)
                {
                    r.material = _originalMaterials[r];
                }
            }
        }

        protected void ShowHighlight()
        {
            if (_highlightedComponent != null)
            {
                foreach (Renderer r in _originalMaterials.Keys)
                {
                    r.material = _highlight;
                }
            }
        }

        protected void ReviewScreenshot()
        {
            _commentsVM.ReviewScreenshot(_screenshot);
        }

        #endregion

        #region Private Methods

        private IEnumerator GetCommentsForModel()
        {

            try
            {
                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += ProcessCommentsForModel;
                worker.RunWorkerAsync();

                // The coroutine polls the background worker each frame, so the main thread is not
                // blocked while the comments download.
                while (worker.IsBusy)
                {
                    yield return null;
                }

                // Wait for the application to be loaded so component node values are set, and then proceed.
                yield return new WaitUntil(() => ApplicationManager.Instance.IsEverythingLoaded);

                // Placement needs the model and any production layout fully loaded. Otherwise the
                // parent transforms and the unit scale are not ready yet.
                if (ProductionLayoutManager.Instance != null)
                {
                    yield return new WaitUntil(() => 
                        ProductionLayoutManager.Instance.HasLayoutLoaded && !ProductionLayoutManager.Instance.IsLoading);
                }

                // Display error if any was encountered.
                if (!string.IsNullOrEmpty(_lastError))
                {
                    // Display error message.
                    Debug.LogWarning($"Failed to obtain comments: {_lastError}");
                }
                // If no comments exist, stop here.
                else if (_sessionComments != null && _sessionComments.Length > 0)
                {
                    // Set up the placement point for each comment based on its component and local position.
                    NodeDefinition component;
                    MeshNodeViewModel entity = null;
                    _comments.Clear();

                    // Remove on-model comments that no longer exist on the server.
                    foreach (var placedComment in _placedComments)
                    {
                        bool found = false;
                        foreach(var comment in _sessionComments)
                        {
                            if (placedComment.Key == comment.Id)
                            {
                                found = true;
                                placedComment.Value.UpdateCommentDetails(comment);
                                break;
                            }
                        }
                        if (!found)
                        {
                            Destroy(placedComment.Value);
                        }
                    }

                    foreach (var comment in _sessionComments)
                    {
                        string instanceId = comment.ComponentInstanceId;
                        
                        // Attached comments and sticky notes store the instance path plus one
                        // extra transform name. That extra name is removed to find the owning
                        // component.
                        if (comment.PlacementType == COMMENT_ATTACHED_TO_PART || comment.PlacementType == COMMENT_STICKY_NOTE)
                        {
                            instanceId = RemoveLastComponentFromPath(comment.ComponentInstanceId);
                        }
                        
                        if (string.IsNullOrEmpty(instanceId))
                        {
                            // This comment is for the model root, register it as such.
                            entity = AssemblyManager.Instance.RootNode;
                        }
                        else if (_instances.ContainsKey(instanceId))
                        {
                            entity = _instances[instanceId];
                        }
                        else
                        {
                            // Check if this comment is for an external component.
                            entity = ApplicationManager.Instance.GetExternalComponent(instanceId);

                            // If it's not an external component and not an attached comment,
                            // then this comment is for a component that does not exist. It will be listed in the unlisted comments section.
                            if (entity == null && comment.PlacementType != COMMENT_ATTACHED_TO_PART)
                            {
                                comment.ComponentInstanceId = string.Empty;
                            }
                            // Else attached comments reference the parent model and are handled in the following lines.
                        }

                        if (entity != null)
                        {
                            // Register the comment against its component.
                            component = new NodeDefinition { node = entity, InstanceName = entity.InstanceName };
                            if (!_comments.ContainsKey(component))
                            {
                                _comments.Add(component, new List<SessionComment>());
                            }

                            _comments[component].Add(comment);
                        }
                        else
                        {
                            Debug.LogWarningFormat("Comment [{0}] {1} No component found! ", comment.Type, instanceId);
                        }

                        // Physical comments are cached into a list for easy deleting and editing
                        if (comment.PlacementType == COMMENT_ATTACHED_TO_PART || comment.PlacementType == COMMENT_STICKY_NOTE)
                        {
                            // If the comment has not been cached, create a new comment in the world
                            if (!_placedComments.ContainsKey(comment.Id) || _placedComments[comment.Id] == null)
                            {
                                // Only create if the entity is loaded in, entity being null means it has not spawned in yet 
                                if (entity != null)
                                {
                                    BasePlacedComment placedComment;

                                    if (comment.PlacementType == COMMENT_ATTACHED_TO_PART)
                                    {
                                        placedComment =
                                            Instantiate(_commentAttachmentPrefab, _placedCommentsContainer);
                                    }
                                    else
                                    {
                                        placedComment = Instantiate(_stickyNoteCommentPrefab,
                                            _placedCommentsContainer);
                                        (placedComment as StickyNoteComment).SetCommentText(comment.Text, true);
                                    }

                                    placedComment.SetLinkedComment(comment, ExtractLastName(entity.InstanceName));

                                    string commentComponent = comment.ComponentInstanceId;
                                    string lastName = ExtractLastName(commentComponent);
                                    // The part before the last name is the path of the parent
                                    // instance. IndexOf finds the first match, so a last name that
                                    // also appears earlier in the path cuts the parent path short
                                    // there. Example: "Root:Arm:" gives lastName "Arm" and
                                    // parentValue "Root:".
                                    string parentValue = commentComponent.Substring(0, commentComponent.IndexOf(lastName));


                                    // Get the scale from the production layout and apply it to the stored model position.
                                    float modelScale = ProductionLayoutManager.Instance != null 
                                        ? ApplicationManager.Instance.CurrentBaseCADFile.UnitScale 
                                        : DEFAULT_PLACED_COMMENTS_SCALE;


                                    // An empty parent path falls back to this manager's own
                                    // GameObject as the search root. The named transform is then
                                    // looked up below that root.
                                    var parent = GetParentByString(parentValue, gameObject).transform
                                        .FindTransformInDescendents(lastName);
                                    if (parent != null)
                                    {
                                        placedComment.SetAttachmentPointParent(parent);
                                    }
                                    else
                                    {
                                        placedComment.SetAttachmentPointParent(entity.transform);
                                    }


                                    // Stored model positions were divided by the scale when they
                                    // were uploaded, so they are multiplied back here. Example: a
                                    // stored value of 500 at scale 0.001 gives a local position of
                                    // 0.5.
                                    placedComment.SetAttachmentPointLocalPosition(
                                        comment.ModelPosition.ToVector3() * modelScale);
                                    placedComment.SetAttachmentDisplayOffsetPosition(
                                        comment.DisplayOffset.ToVector3());
                                    placedComment.SetInitialValues(comment);

                                    if (!_placedComments.ContainsKey(comment.Id))
                                    {
                                        _placedComments.Add(comment.Id, placedComment);
                                    }
                                    else
                                    {
                                        _placedComments[comment.Id] = placedComment;
                                    }

                                    _unsubmittedComments.Remove(placedComment);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Remove on-model comments.
                    foreach (BasePlacedComment p in _placedComments.Values)
                    {
                        Destroy(p);
                    }
                }
            }
            finally
            {
                _isPlaybackReady = true;
            }
        }

        private void ProcessCommentsForModel(object sender, DoWorkEventArgs e)
        {
            // Async method
            var (sessionComments, error) = Task.Run(() =>
                            WebClientManager.Instance.GetCommentsAsync(
                                MultiUserGlobals.SessionName,
                                ApplicationManager.Instance.CurrentBaseCADFile.Id)).Result;

            // These fields are written from the worker thread and read by the coroutine only after
            // IsBusy turns false.
            _sessionComments = sessionComments;
            _lastError = error;
        }

        private string FileExtension(string commentType)
        {
            switch (commentType)
            {
                case COMMENT_IMAGE:
                    return "png";
                case COMMENT_TEXT:
                    return "txt";
                case COMMENT_AUDIO:
                    return "wav";
                case COMMENT_VIDEO:
                    return "mp4";
                default:
                    return string.Empty;
            }
        }

        private CommentData CreateComment(string commentType)
        {           
            CommentData comment = new CommentData();
            comment.type = commentType;
            comment.fileExtension = FileExtension(commentType);
            comment.modelId = ApplicationManager.Instance.CurrentBaseCADFile.Id;
            comment.sessionName = MultiUserGlobals.SessionName;

            // get scale from production layout
            // we have to apply the inverse of that scale


            float modelScale = ProductionLayoutManager.Instance != null 
                ? ApplicationManager.Instance.CurrentBaseCADFile.UnitScale 
                : DEFAULT_PLACED_COMMENTS_SCALE;
            
            // If there is an attachment comment positioned we use _componentName for the current component and the _attachedCommentComponentPathExtension for the path of the component
            if (!string.IsNullOrEmpty(_attachedCommentComponentPathExtension))
            {
                comment.componentInstance = _componentName + _attachedCommentComponentPathExtension;
                // The extension is cleared here, so it applies to one created comment only. Later
                // comments fall back to _componentName alone unless a new attachment sets it
                // again.
                _attachedCommentComponentPathExtension = string.Empty;
                
                float unitScale = DEFAULT_PLACED_COMMENTS_SCALE;
                
                if (_currentCommentAttachment != null)
                {
                    // The model scale is read on the main thread, because Unity objects can only
                    // be touched there. This method can run from the upload path, which uses
                    // Task.Run.
                    MainThreadInvoker.Invoke(() =>
                    {
                        unitScale = _currentCommentAttachment.DraggableAnnotationHandler.AnnotationLineStart.GetModelScale();
                    });
                }
                else
                {
                    unitScale = ApplicationManager.Instance.CurrentBaseCADFile.UnitScale;
                }
                
                // Converts the local attachment point into stored model units. Example: 0.25 /
                // 0.001 gives 250. A scale of zero would give an infinite position.
                _modelPosition = (_modelPosition / unitScale);
            }
            else
            {
                comment.componentInstance = _componentName;
                _modelPosition = (_modelPosition / modelScale);
            }
            
            comment.modelPosition = _modelPosition.ToFullString();
            
            // The user position is scaled the same way as the model position, so the two are
            // stored in the same units.
            comment.userPosition = (_userPosition / modelScale).ToFullString();
            comment.userRotation = _userRotation.ToFullString();

            if (comment.componentInstance != null)
            {
                if (CommentsPanel.Instance.PartAttachToggleOn)
                {
                    comment.PlacementType = COMMENT_ATTACHED_TO_PART;
                }
                else if (IsHighlighted)
                {
                    comment.PlacementType = COMMENT_SELECTED_PART;
                }
                else
                {
                    comment.PlacementType = COMMENT_UNLINKED;
                }
            }
            else
            {
                comment.PlacementType = COMMENT_UNLINKED;
            }

            if (ExperienceData.Experience != null)
            {
                comment.experienceName = ExperienceData.Experience.Name;
            }

            return comment;
        }

        private string SendComment(CommentData commentData, BasePlacedComment placedComment = null, bool shouldOverwrite = false)
        {
            // Async method
            var (guid, error) = Task.Run(() =>
                WebClientManager.Instance.UploadCommentAsync(commentData, shouldOverwrite)).Result;

            _latestCommentUploadGuid = guid;
            // The panel is notified even when the upload failed and the guid may be empty.
            _commentsVM.NotifyCommentUploadCompleted(_latestCommentUploadGuid);  // Tell the CommentsPanel that it can read the comments.
            NotifySessionOfCommentsChange(_latestCommentUploadGuid, error);

            return error;
        }

        private string SendCommentFile(CommentData commentData, string fileName, BasePlacedComment placedComment = null, bool shouldOverwrite = false)
        {
            // Async method
            var (guid, error) = Task.Run(() =>
                    WebClientManager.Instance.UploadCommentAsync(commentData, fileName, shouldOverwrite)).Result;

            _latestCommentUploadGuid = guid;
            _commentsVM.NotifyCommentUploadCompleted(_latestCommentUploadGuid); // Tell the CommentsPanel that it can read the comments.
            NotifySessionOfCommentsChange(_latestCommentUploadGuid, error);

            // The video file is deleted after the upload, whatever the result.
            File.Delete(fileName);

            return error;
        }

        /// <summary>
        /// Notify the session of a comments change.
        /// </summary>
        private void NotifySessionOfCommentsChange(Guid commentGuid, string error, bool commentsListingChanged = true)
        {
            // The session is notified only after a successful upload with a real id. The RPC is
            // sent from the main thread.
            if (string.IsNullOrEmpty(error) && commentGuid != Guid.Empty)
            {
                MainThreadDispatcher.Instance.Call(() =>
                {
                    // Get the comments list updated for each user.
                    BaseNetworkClientMain.Instance.LocalUserBehaviour.NotifyCommentsChangedServerRpc(BaseNetworkClientMain.Instance.LocalUserBehaviour.OwnerClientId, commentsListingChanged);
                });
            }
        }

        internal void ComponentSelect(MeshNodeViewModel node)
        {
            if (_isIgnoringSelections)
            {
                return;
            }

            // Handle comments for components loaded from Mine.
            var mineCI = node.GetComponentInParent<ComponentInstance>();
            if (mineCI != null)
            {
                var mineAssembly = mineCI.GetComponentInParent<SceneryAssembly>();
                if (mineAssembly)
                {
                    // This is a Mine Assembly import where we don't want to use mesh node names as the instance ID, so we label them using the ComponentInstance.
                    // If the component doesn't already have a ComponentInstance, add one and set its component ID to the component instance name.
                    if (!node.GetComponent<ComponentInstance>())
                    {
                        ComponentInstance.EnsureComponentInstance(node.gameObject, mineAssembly.transform);
                    }
                }
                else
                {
                    // This is a PSI import - the mesh node will have a child with no instance name that has the text we want for the ID.
                    node = mineCI.GetComponentInChildren<MeshNodeViewModel>();
                    
                    if (string.IsNullOrEmpty(node.InstanceName))
                    {
                        // It is possible for the other meshes to contain something so verify that the MeshNodeViewModel is the one we're looking for
                        for (int i = 0; i < node.transform.childCount; i++)
                        {
                            MeshNodeViewModel childNode = node.transform.GetChild(i).GetComponent<MeshNodeViewModel>();
                            if (childNode != null)
                            {
                                node = childNode;
                                break;
                            }
                        }
                    }
                }
            }

            // Set the highlight. If _highlightedComponent does not exist, the user has clicked on empty space, so leave it empty.
            string instanceName = node.InstanceName;
            SetHighlight(instanceName);
            if (_highlightedComponent == null)
            {
                _selectedComponentName = null;
            }
            else
            {
                _selectedComponentName = _highlightedComponent.Value.InstanceName;
            }
            // Network only if it is the host. Clears SelectedComponent for all players when the host clicks on empty space.
            if (BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost)
            {
                if (_highlightedComponent == null)
                {
                    BaseNetworkClientMain.Instance.ModelBehaviour.SelectComponent(string.Empty);
                }
                else
                {
                    BaseNetworkClientMain.Instance.ModelBehaviour.SelectComponent(_highlightedComponent.Value.InstanceName);
                }
            }
        }

        internal void ComponentAttach(MeshNodeViewModel node)
        {
            if (_isIgnoringSelections)
            {
                return;
            }

            // Only one pending attachment exists at a time; a new click replaces it.
            if (_currentCommentAttachment != null)
            {
                Destroy(_currentCommentAttachment.gameObject);
            }

            var parent = _placedCommentsContainer;

            var attachment = Instantiate(_commentAttachmentPrefab, parent);

            // This hit raycast is returning the actual collider of the mesh, not just the base transform.
            var parentTransform = BaseGazeManager.Instance.Hit.transform;
           
            attachment.transform.position = BaseGazeManager.Instance.Hit.point;
            attachment.SetAttachmentPointParent(parentTransform);

            string instanceName = node.InstanceName;
            // The name of the transform hit by the ray is added to the path, so the exact hit
            // transform can be found again on load.
            _attachedCommentComponentPathExtension = $"{parentTransform.name}:";

            if (_instances.ContainsKey(instanceName))
            {
                _highlightedComponent = new NodeDefinition { node = _instances[instanceName], InstanceName = _instances[instanceName].InstanceName };
            }
            else
            {
                _highlightedComponent = new NodeDefinition { node = node, InstanceName = node.InstanceName };
            }

            _currentCommentAttachment = attachment;

            attachment.SetOverlayMessage("Comment will be placed here");
        }

        internal void PlaceStickyNoteOnComponent(MeshNodeViewModel node)
        {
            if (_isIgnoringSelections)
            {
                return;
            }

            StickyNoteComment stickyNote = Instantiate(_stickyNoteCommentPrefab, _placedCommentsContainer);
            stickyNote.SetInputFieldFocused();
            SetUpPlacedComment(node, stickyNote);
            CommentsPanel.Instance.ClearMenuToggles();
        }

        private void SetUpPlacedComment(MeshNodeViewModel node, BasePlacedComment placedComment)
        {
            Transform parentTransform = BaseGazeManager.Instance.Hit.transform;
            Vector3 point = BaseGazeManager.Instance.Hit.point;

            Transform modelRootTransform = AssemblyManager.Instance.Root.transform;
            
            float modelScale = ProductionLayoutManager.Instance != null 
                ? ApplicationManager.Instance.CurrentBaseCADFile.UnitScale 
                : DEFAULT_PLACED_COMMENTS_SCALE;
            
            placedComment.transform.position = point;
            placedComment.SetAttachmentPointParent(parentTransform);

            // The local point is divided by the scale so it is stored the same way as captured
            // positions. It is multiplied back when loaded.
            placedComment.ModelPosition = placedComment.GetAttachmentPointLocalPosition() / modelScale;
            placedComment.UserPosition = modelRootTransform.InverseTransformPoint(_cam.position);
            placedComment.UserRotation = (Quaternion.Inverse(modelRootTransform.rotation) * _cam.rotation).eulerAngles;
            placedComment.DisplayOffset = placedComment.DraggableAnnotationHandler.Offset;
            
            string instanceName = node.InstanceName;
            placedComment.ComponentPathExtension = $"{parentTransform.name}:";
            placedComment.ComponentName = _instances.ContainsKey(instanceName) ? _instances[instanceName].InstanceName : instanceName;
            placedComment.ComponentInstance = placedComment.ComponentName + placedComment.ComponentPathExtension;
        }

        private void ComponentGazeEnter(MeshNodeViewModel node)
        {
            NodeDefinition component = new NodeDefinition { node = node, InstanceName = node.InstanceName };
            if (_commentsVM.IsPlayMode && _comments.ContainsKey(component))
            {
                commentIndicator.Show();
            }
        }

        private void ComponentGazeExit()
        {
            commentIndicator.Hide();
        }

        private void UpdatePartSelectMode(bool isEnabled)
        {
            if (isEnabled)
            {
                ApplicationManager.Instance.OnSelectMeshNode = ComponentSelect;
                ApplicationManager.Instance.OnGazeEnterMeshNode = ComponentGazeEnter;
                ApplicationManager.Instance.OnGazeExitMeshNode = ComponentGazeExit;
            }
            else
            {
                // Handlers are cleared before the highlight is undone. The highlight stays while
                // recording.
                NullifyMeshNodeActions();

                if (_highlightedComponent != null && !_commentsVM.IsRecording)
                {
                    ToggleHighlight((NodeDefinition)_highlightedComponent);

                    if (BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost)
                    {
                        BaseNetworkClientMain.Instance.ModelBehaviour.SelectComponent(string.Empty);
                    }
                    _selectedComponentName = string.Empty;
                }
            }
        }
        
        private void UpdatePartAttachMode(bool isEnabled)
        {
            if (isEnabled)
            {
                ApplicationManager.Instance.OnSelectMeshNode = ComponentAttach;
                ApplicationManager.Instance.OnGazeEnterMeshNode = ComponentGazeEnter;
                ApplicationManager.Instance.OnGazeExitMeshNode = ComponentGazeExit;
            }
            else
            {
                // An attachment that was already submitted belongs to the placed list and is kept.
                // An unsent one is destroyed.
                if (_currentCommentAttachment != null && !_isAttachedCommentSubmitted)
                {
                    Destroy(_currentCommentAttachment.gameObject);
                }

                // The flag is reset for the next attach session.
                _isAttachedCommentSubmitted = false;
                NullifyMeshNodeActions();
            }
        }

        private void UpdateStickyNoteMode(bool isEnabled)
        {
            if (isEnabled)
            {
                ApplicationManager.Instance.OnSelectMeshNode = PlaceStickyNoteOnComponent;
                ApplicationManager.Instance.OnGazeEnterMeshNode = ComponentGazeEnter;
                ApplicationManager.Instance.OnGazeExitMeshNode = ComponentGazeExit;
            }
            else
            {
                NullifyMeshNodeActions();
            }
        }

        private void NullifyMeshNodeActions()
        {
            ApplicationManager.Instance.OnSelectMeshNode = null;
            ApplicationManager.Instance.OnGazeEnterMeshNode = null;
            ApplicationManager.Instance.OnGazeExitMeshNode = null;
        }

        private GameObject GetParentByString(string parentValue, GameObject fallbackParent)
        {
            if (!string.IsNullOrEmpty(parentValue))
            {
                return MultiUserManager.Instance.GetComponentManager.GetInstanceObject(parentValue);
            }
            
            return fallbackParent;
        }
        

        #endregion

        #region Event functions

        private void Start()
        {
            // Instance is assigned in Start, so other objects reading it during Awake will get
            // null.
            Instance = this;
            _cam = Camera.main.transform;
            _dataPath = Application.persistentDataPath;
            ApplicationManager.Instance.OnChangeCommentsPartSelectMode += UpdatePartSelectMode;
            ApplicationManager.Instance.OnChangeCommentsPartAttachMode += UpdatePartAttachMode;
            ApplicationManager.Instance.OnChangeCommentsStickyNoteMode += UpdateStickyNoteMode;
            // Register the comments view model to generate the comments panel.
            ApplicationManager.Instance.CommentsVM = _commentsVM;

            // Attach the comment indicator to the world cursor.
            commentIndicator.transform.SetParent(ApplicationManager.Instance.WorldCursor, false);
        }

        protected virtual void OnDestroy()
        {
            // Calling every mode with false clears the handlers and any unsent attachment before
            // unsubscribing.
            UpdatePartSelectMode(false);
            UpdatePartAttachMode(false);
            UpdateStickyNoteMode(false);

            _commentsVM.StopRecording();
            _commentsVM.RejectComment();
            Destroy(_commentsVM.gameObject);

            ApplicationManager.Instance.OnChangeCommentsPartSelectMode -= UpdatePartSelectMode;
            ApplicationManager.Instance.OnChangeCommentsPartAttachMode -= UpdatePartAttachMode;
            ApplicationManager.Instance.OnChangeCommentsStickyNoteMode -= UpdateStickyNoteMode;
            ApplicationManager.Instance.CommentsVM = null;

            ApplicationManager.Instance.OnSelectMeshNode = null;
            ApplicationManager.Instance.OnAttachMeshNode = null;
            ApplicationManager.Instance.OnStickyNoteMeshNode = null;
            ApplicationManager.Instance.OnGazeEnterMeshNode = null;
            ApplicationManager.Instance.OnGazeExitMeshNode = null;
            
            if (CurrentAudioCaptureManager != null)
            {
                Destroy(CurrentAudioCaptureManager);
            }

            if (CurrentVideoCaptureManager != null)
            {
                Destroy(CurrentVideoCaptureManager);
            }
        }

        #endregion

        #region Private Members
        [SerializeField]
        private int screenshotSuperSize = 1;

        private readonly Dictionary<string, MeshNodeViewModel> _instances = new Dictionary<string, MeshNodeViewModel>();
        private readonly Dictionary<NodeDefinition, List<SessionComment>> _comments = new Dictionary<NodeDefinition, List<SessionComment>>();
        private readonly Dictionary<Renderer, Material> _originalMaterials = new Dictionary<Renderer, Material>();
        private readonly Dictionary<Renderer, Material> _originalCommentMaterials = new Dictionary<Renderer, Material>();
        private Dictionary<Guid, BasePlacedComment> _placedComments = new Dictionary<Guid, BasePlacedComment>();
        private List<BasePlacedComment> _unsubmittedComments = new List<BasePlacedComment>();

        private Transform _cam;
        private string _dataPath;
        private bool _isPlaybackReady;
        private string _videoDataFilePath;
        private byte[] _mediaData;
        private AudioClip _audioClip;
        private string _lastError;
        private SessionComment[] _sessionComments;
        private NodeDefinition? _highlightedComponent = null;
        private MeshNodeViewModel _commentHighlightedComponent = null;
        private string _selectedComponentName = string.Empty;
        private string _componentName;
        private Vector3 _userPosition;
        private Vector3 _userRotation;
        private Vector3 _modelPosition;
        private bool _isIgnoringSelections;
        private BasePlacedComment _currentCommentAttachment;
        private bool _isAttachedCommentSubmitted;
        private Guid _latestCommentUploadGuid = Guid.Empty;
        private bool _lateUserJoinHighlightApplied;
        protected Texture2D _screenshot;
        private string _attachedCommentComponentPathExtension;
        private VideoCaptureManager _currentVideoCaptureManager;
        private AudioCaptureManager _currentAudioCaptureManager;
        #endregion

        #region Definitions

        public struct NodeDefinition
        {
            public string InstanceName;
            public MeshNodeViewModel node;
        }

        #endregion
    }
}
