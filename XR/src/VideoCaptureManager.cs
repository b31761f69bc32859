/*
 * Runs one video recording on a VideoRecorder and reports progress, completion and errors through
 * the shared base fields. RecordVideo copies the time limits, the audio flag and an optional
 * camera onto the recorder before the coroutine starts it. The coroutine updates progress each
 * frame, stops the recorder at the limit and waits for it to finish. It invokes
 * OnVideoRecordedWithFilename only for a completed, non-empty file. It raises
 * MediaCaptureManager's active video count at the start and lowers it when the coroutine ends.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

public class VideoCaptureManager : ContinuousMediaCaptureManagerBase
{
    [SerializeField] private VideoRecorder _videoRecorder;

    public int RecordingHeight
    {
        get
        {
            return _videoRecorder.RecordingHeight;
        }
    }

    public int RecordingWidth
    {
        get
        {
            return _videoRecorder.RecordingWidth;
        }
    }

    public Action<string> OnVideoRecordedWithFilename;
    
    public void RecordVideo(double maxTime, double timeoutTime, bool captureAudio, Camera camera = null)
    {
        _videoRecorder.MaxTime = maxTime;
        _videoRecorder.TimeoutTime = timeoutTime;
        _videoRecorder.CaptureAudio = captureAudio;
        if (camera != null)
        {
            _videoRecorder.VideoCapture.regularCamera = camera;
        }
        StartCoroutine(StartRecordingVideo());
    }

    public void StopRecordingVideo()
    {
        _videoRecorder.StopRecording();
        // Errors from a manual stop are copied here as well as at the end of the coroutine.
        if (_videoRecorder.RecordingFailed)
        {
            _recordingErrorMessage = _videoRecorder.RecordingErrorMessage;
            _recordingError = true;
        }
    }

    private IEnumerator StartRecordingVideo()
    {
        try
        {
            _recordingErrorMessage = string.Empty;
            _recordingError = false;
            _isRecording = true;
            ApplicationManager.Instance.MediaCaptureManager.IncrementNumberOfActiveVideoRecorders();

            _progress = 0.0;
            _videoRecorder.StartRecording();
            yield return null;

            double startTime = Time.time;
            // The limit is read once, so progress uses the value set at the start; for example, a
            // 30 s limit with 12 s elapsed gives 0.4.
            double maxTime = _videoRecorder.MaxTime;
            while (_videoRecorder.IsRecording && _progress < 1.0)
            {
                _progress = (Time.time - startTime) / maxTime;
                yield return null;
            }

            if (_videoRecorder.IsRecording)
            {
                _videoRecorder.StopRecording();
            }

            // Forces progress to exactly 1, whether the recorder stopped early or the last step
            // overshot.
            _progress = 1.0;

            // Waits frame by frame until the recorder reports HasStopped before the output file is
            // examined.
            while (!_videoRecorder.HasStopped)
            {
                yield return null;
            }

            // Success needs the completion flag, an existing file and a nonzero size. Otherwise an
            // error is recorded only if the recorder flagged a failure; in any other case neither
            // the callback nor an error is raised.
            if (_videoRecorder.RecordingCompleted && File.Exists(_videoRecorder.FileName) &&
                new FileInfo(_videoRecorder.FileName).Length > 0)
            {
                OnVideoRecordedWithFilename?.Invoke(_videoRecorder.FileName);
            }
            else if (_videoRecorder.RecordingFailed)
            {
                _recordingErrorMessage = _videoRecorder.RecordingErrorMessage;
                _recordingError = true;
            }
        }
        finally
        {
            _isRecording = false;
            ApplicationManager.Instance.MediaCaptureManager.DecrementNumberOfActiveVideoRecorders();
        }
    }

    private void OnDestroy()
    {
        // Covers destruction while a recording is still marked active, so the active video count
        // is released in that case too.
        if (_isRecording)
        {
            ApplicationManager.Instance.MediaCaptureManager.DecrementNumberOfActiveVideoRecorders();
        }
    }
}
