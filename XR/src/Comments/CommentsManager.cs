/*
 * Extends BaseCommentsManager with a CommentsPanel and media capture. InitialiseComments runs the
 * base setup, then gives the panel the view model and hides it. The recording methods start
 * captures through ApplicationManager's MediaCaptureManager and subscribe base-class handlers that
 * receive the results. OnDestroy also tears down the panel.
 */
namespace Comments
{
    using UnityEngine;
    using XR.General;

    public class CommentsManager : BaseCommentsManager
    {
        [Header("Comments Manager Fields")]
        [SerializeField]
        private CommentsPanel _commentsPanel;

        /// <summary>
        /// Kept separate from InitialiseComments so the panel's instance can be prepared earlier.
        /// </summary>
        public void PreparePanelInstance()
        {
            _commentsPanel.InitialiseInstance();
        }

        public override void InitialiseComments()
        {
            base.InitialiseComments();

            // _commentsVM comes from the base setup, so base.InitialiseComments must run first.
            _commentsPanel.Initialise(_commentsVM);
            _commentsPanel.SetPanelIsShowing(false);
        }

        #region Video
        /// <summary>
        /// Uses the media capture manager to start recording the media
        /// </summary>
        public void StartVideoRecording()
        {
            this.CurrentVideoCaptureManager = ApplicationManager.Instance.MediaCaptureManager.RecordVideo(15, 15, true);

            // The subscription is made on the capture manager returned by the call above and kept
            // in CurrentVideoCaptureManager.
            this.CurrentVideoCaptureManager.OnVideoRecordedWithFilename += SetVideoDataFilePath;
        }
        #endregion

        #region Audio
        /// <summary>
        /// Uses the media capture manager to start recording the media
        /// </summary>
        public void StartAudioRecording()
        {
            CurrentAudioCaptureManager = ApplicationManager.Instance.MediaCaptureManager.RecordAudio(30);

            this.CurrentAudioCaptureManager.OnAudioRecorded += SetAudioData;
        }
        #endregion

        public void DisplayRecordingErrorPanel()
        {
            _commentsPanel.ErrorPanel.ShowError("Recording Error", "Recording Error Message");
        }

        #region Image
        /// <summary>
        /// Uses the media capture manager to start recording the media
        /// </summary>
        public void TakeScreenshot()
        {
            // The handler is attached directly to the returned object, which is not stored.
            ApplicationManager.Instance.MediaCaptureManager.RecordImage(1).OnImageRecorded += SetImageData;
        }
        #endregion

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // The panel is destroyed after the base teardown.
            _commentsPanel.DestroyPanel();
        }
    }
}
