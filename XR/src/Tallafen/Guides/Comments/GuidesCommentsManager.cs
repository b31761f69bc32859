/*
 * Adds, reads and deletes guide comments in the guide data manager, and attaches each saved
 * comment to the step StepTracker reports as current. A derived class decides how recording is
 * triggered by implementing WaitForMouse, which PrepareToRecordComment starts as a coroutine. For
 * pictures, TakePhoto captures the screen and hands a fresh texture to the comments panel for
 * review. Successful saves set the session flag. Instance is set in Awake and the guides manager
 * is fetched in Start, so data calls need Start to have run.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using System.IO;

using UnityEngine;

using Tallafen.Guides.UI;
using Tallafen.Guides.Utility;


namespace Tallafen.Guides.Comments
{
    public abstract class GuidesCommentsManager : MonoBehaviour
    {
        /// <summary>
        /// Awake overwrites this without checking, so the most recently awakened manager is the one
        /// reachable here.
        /// </summary>
        public static GuidesCommentsManager Instance { get; private set; }
        private GuidesManager _guidesManager;
        /// <summary>
        /// Resolved through _guidesManager on every access, so any use before Start assigns that
        /// field throws.
        /// </summary>
        private GuideDataManager _dataManager { 
            get {
                return _guidesManager.DataManager;
            }
        }
        private Guid _currentStep {
            get {
                return StepTracker.Instance.CurrentStep;
            }
        }
        [SerializeField] protected GuidesCommentsPanel _commentsPanel;
        /// <summary>
        /// Read from the panel each time, so the panel's current selection decides what a click
        /// produces.
        /// </summary>
        protected GuideCommentType _commentType {
            get {
                return _commentsPanel.CommentType;
            }
        }
        private Texture2D _screenshot = null;
        private bool _commentsAddedThisSession;
        public bool CommentsAddedThisSession
        {
            get { return _commentsAddedThisSession; }
        }

        [SerializeField] private VideoRecorder videoRecorder;
        /// <summary>
        /// Path of a finished video recording, set through SetDataFile and cleared to empty by
        /// DiscardComment.
        /// </summary>
        private string _dataFile = "";
        public bool IsRecording { get; private set; }
        /// <summary>
        /// Fraction of the recorder's maximum time that has passed, kept between 0 and 1 by
        /// RecordVideo.
        /// </summary>
        public double Progress { get; private set; }

        protected abstract IEnumerator WaitForMouse();
        public void PrepareToRecordComment()
        {
            StartCoroutine(WaitForMouse());
        }

        public Task<bool> SaveTextComment(string text)
        {
            _dataManager.AddComment(_currentStep, GuideCommentType.Text, text, null);
            _commentsAddedThisSession = true;
            // The data call is synchronous, so an already-completed task is returned.
            return Task.FromResult(true);
        }

        public Task<bool> SavePictureComment(string text, Texture2D picture)
        {
            // A null picture saves nothing, returns false and leaves the session flag unchanged.
            if (picture == null)
            {
                return Task.FromResult(false);
            }

            // The picture is stored as PNG bytes, which GetTextureFromComment decodes again.
            _dataManager.AddComment(_currentStep, GuideCommentType.Picture, text, picture.EncodeToPNG());
            _commentsAddedThisSession = true;
            return Task.FromResult(true);
        }

        public void DiscardComment()
        {
            _screenshot = null;
            _dataFile = "";
        }

        public Texture2D GetTextureFromComment(Guid commentId)
        {
            if(_dataManager.GetCommentType(commentId) == GuideCommentType.Picture)
            {
                // The 32x32 size is only a starting point; LoadImage resizes the texture to the
                // stored image. Comments of any other type return null.
                Texture2D tmpTex = new Texture2D(32, 32);
                tmpTex.LoadImage(_dataManager.GetCommentPicture(commentId));
                return tmpTex;
            }
            return null;
        }

        public void DeleteComment(Guid commentId)
        {
            _dataManager.DeleteComment(commentId);
        }

        protected IEnumerator TakePhoto()
        {
            // wait for graphics to render; needed for SCA
            yield return new WaitForEndOfFrame();

            // A superSize of 1 captures at the screen's own resolution.
            _screenshot = ScreenCapture.CaptureScreenshotAsTexture(superSize: 1);

            yield return null;

            _screenshot.Apply();

            yield return null;

            // The PNG bytes are taken before Destroy, so the pixel data survives the capture
            // texture.
            byte[] imageBytes = _screenshot.EncodeToPNG();

            Destroy(_screenshot);

            // load into new texture to prevent pink screenshot
            _screenshot = new Texture2D(32, 32);
            _screenshot.LoadImage(imageBytes);

            // inform panel that picture is ready to be reviewed
            _commentsPanel.ReviewNewPictureComment(_screenshot);
        }

        /// <summary>
        /// Runs one video recording. Progress is elapsed time divided by the recorder's MaxTime;
        /// for example, 3 s into a 10 s maximum gives 0.3. The loop ends when the recorder stops by
        /// itself or Progress reaches 1, and in the second case it is stopped here.
        /// </summary>
        private IEnumerator RecordVideo()
        {
            try
            {
                IsRecording = true;
                Progress = 0;

                // Start Recording
                videoRecorder.StartRecording();

                yield return null;

                // Update progress 
                double startTime = Time.time;
                double maxTime = videoRecorder.MaxTime;

                while (videoRecorder.IsRecording && Progress < 1)
                {
                    Progress = (Time.time - startTime) / maxTime;
                    yield return null;
                }

                // Stop only if the recorder has not already stopped on its own.
                if (videoRecorder.IsRecording)
                {
                    videoRecorder.StopRecording();
                }

                Progress = 1;

                // 5 second max to finish saving file since it is done asynchronously
                float timeout = Time.time + 5;
                while (!videoRecorder.HasStopped && Time.time < timeout)
                {
                    yield return null;
                }

                // If the recorder still has not reported stopped when the timeout ends, no file is
                // taken.
                if (videoRecorder.HasStopped)
                {
                    // Check if file is empty before trying to save
                    if (File.Exists(videoRecorder.FileName) && new FileInfo(videoRecorder.FileName).Length > 0)
                    {
                        // Transfer recording to data file that end panel saves
                        SetDataFile(videoRecorder.FileName);
                    }
                }
            }
            finally
            {
                // Clears the flag when the loop completes and also when an exception leaves the
                // try block.
                IsRecording = false;
            }
        }

        private void StartRecording()
        {
            Debug.LogError("Started recording!");
            _commentsPanel.ReviewNewVideoComment();
        }

        public void SetDataFile(string fileName)
        {
            _dataFile = fileName;
        }

        void Awake()
        {
            // Set in Awake so other components can use Instance from their own Start.
            Instance = this;
        }

        // Start is called before the first frame update
        private void Start()
        {
            _guidesManager = GuidesManager.Instance;
            // Reset in Start, so each load of this component begins with no comments added.
            _commentsAddedThisSession = false;
        }
    }
}
