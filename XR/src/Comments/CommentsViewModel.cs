/*
 * Adds the capture step for picture, video and audio comments to the base comments view model.
 * Each of those entry points calls the base method, then after a short delay swaps TriggerHandler
 * in for the pointer trigger. The next trigger press made off the UI restores the usual handler
 * and takes the screenshot or starts the recording. Coroutines watch the recording, push progress
 * to the comments panel, then open the review or show the error. OnEnable restarts the matching
 * watcher when a recording is still running, and CancelCommentRecording hands the trigger back
 * before cancelling.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using XR.External;
using UnityEngine;
using XR.General;

namespace Comments
{
    public class CommentsViewModel : BaseCommentsViewModel
    {
        public override void PictureComment()
        {
            base.PictureComment();
            StartCoroutine(WaitForTriggerPress());
        }

        public override void VideoComment()
        {
            base.VideoComment();
            StartCoroutine(WaitForTriggerPress());
        }

        public override void AudioComment()
        {
            base.AudioComment();
            StartCoroutine(WaitForTriggerPress());
        }

        public void NotifyCommentUploadCompleted(Guid uploadedCommentGUID)
        {
            // The event is raised only when something has subscribed to it.
            if (CommentUploadCompleted != null)
            {
                CommentUploadCompleted(uploadedCommentGUID);
            }
        }

        public void CloseAfterUploadFinished()
        {
            // Sets a flag inherited from the base view model.
            _closeAfterUpload = true;
        }

        /// <summary>
        /// Wait for the trigger to be actually pressed for commenting.
        /// </summary>
        private IEnumerator WaitForTriggerPress()
        {
            // Realtime waiting keeps this delay running even when Time.timeScale is zero.
            yield return new WaitForSecondsRealtime(0.3f);
            BaseGestureManager.Instance.ReplacePointerTriggerPressed(TriggerHandler);
        }

        private void TriggerHandler()
        {
            // A press while the gaze is on UI is ignored, and the handler stays installed for the
            // next press.
            if (BaseGazeManager.Instance.IsOnUI)
            {
                return;
            }

            AudioFeedbackManager.Instance.Tap(Camera.main.transform.position);

            // Restored before capturing, so one arming gives at most one capture.
            BaseGestureManager.Instance.RestorePointerTriggerPressed(TriggerHandler);

            commentsManager.CaptureUserAndPointer();

            // Text comments have no case here, so for them the press only captures the user and
            // pointer.
            switch (_commentType)
            {
                case CommentType.Picture:
                {
                    commentsManager.TakeScreenshot();
                    break;
                }
                case CommentType.Audio:
                {
                    RecordingStateChanged(true);
                    commentsManager.StartAudioRecording();
                    StartCoroutine(MonitorAudioRecording(commentsManager.CurrentAudioCaptureManager));
                    break;
                }
                case CommentType.Video:
                {
                    RecordingStateChanged(true);
                    commentsManager.StartVideoRecording();
                    StartCoroutine(MonitorVideoRecording(commentsManager.CurrentVideoCaptureManager));
                    break;
                }
            }
        }

        public override void CancelCommentRecording()
        {
            BaseGestureManager.Instance.RestorePointerTriggerPressed(TriggerHandler);
            base.CancelCommentRecording();
        }

        private IEnumerator MonitorVideoRecording(VideoCaptureManager videoCaptureManager)
        {
            // Waits in two phases: recording while progress is below 1, then processing with a
            // progress message until IsRecording turns false. If recording had already stopped,
            // both phases are skipped.
            _commentsPanel.DisplayRecordingInProgressInterface();

            if (videoCaptureManager.IsRecording)
            {
                // Wait for recording to finish
                while (videoCaptureManager.IsRecording && videoCaptureManager.Progress < 1)
                {
                    _commentsPanel.SetRecordingProgress((float)videoCaptureManager.Progress);
                    yield return null;
                }

                _commentsPanel.ProgressPanel.ShowProgress("Processing video...", null, true);
                _commentsPanel.ProgressPanel.SetProgress(0, true);

                // Wait for processing to finish
                while (videoCaptureManager.IsRecording)
                {
                    yield return null;
                }
            }

            // Finished recording
            RecordingStateChanged(false);

            // An error cancels the comment and shows the capture manager's message; otherwise the
            // video goes to review. The progress bar is set to full in both cases.
            if (videoCaptureManager.RecordingError)
            {
                CancelCommentRecording();
                _commentsPanel.ErrorPanel.ShowError("Recording Error", videoCaptureManager.RecordingErrorMessage, true);
            }
            else
            {
                ReviewVideoComment();
            }

            _commentsPanel.ProgressPanel.SetProgress(1, true);
        }

        private IEnumerator MonitorAudioRecording(AudioCaptureManager audioCaptureManager)
        {
            // Audio has one phase: progress is pushed every frame until IsRecording turns false.
            _commentsPanel.DisplayRecordingInProgressInterface();

            // Wait for recording to finish
            while (audioCaptureManager.IsRecording)
            {
                _commentsPanel.SetRecordingProgress((float)audioCaptureManager.Progress);
                yield return null;
            }

            // Finished recording
            RecordingStateChanged(false);

            if (audioCaptureManager.RecordingError)
            {
                CancelCommentRecording();
                _commentsPanel.ErrorPanel.ShowError("Recording Error", audioCaptureManager.RecordingErrorMessage, true);
            }
            else
            {
                ReviewAudioComment();
            }
        }

        private void OnEnable()
        {
            // Resume comment monitoring when the panel is re-opened
            if (IsRecording)
            {
                // Comment audio monitoring
                if (_commentType == CommentType.Audio && commentsManager.CurrentAudioCaptureManager != null)
                {
                    StartCoroutine(MonitorAudioRecording(commentsManager.CurrentAudioCaptureManager));
                }

                // Comment video monitoring
                else if (_commentType == CommentType.Video && commentsManager.CurrentVideoCaptureManager != null)
                {
                    StartCoroutine(MonitorVideoRecording(commentsManager.CurrentVideoCaptureManager));
                }
            }
        }
    }
}
