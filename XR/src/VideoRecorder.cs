using System.Collections;
using System.IO;
using Evereal.VideoCapture;
using UnityEngine;

/// <summary>
///     Component for recording and caching video for comments.
/// </summary>
[RequireComponent(typeof(Evereal.VideoCapture.VideoCapture))]
public class VideoRecorder : VideoRecorderBase
{
    [SerializeField] private GameObject videoRecorderCamera;

    [SerializeField] private VideoCapture videoCapture;

    /// <summary>
    /// Upper bound in seconds for a clip; this component only stores it and does not enforce it
    /// itself.
    /// </summary>
    [SerializeField] private double maximumTime = 15.0;

    private bool _isRecording = false;
    private bool _hasStopped = false;
    private bool _captureAudio = true;

    private bool _videoRecordingCompleted = false;
    private bool _videoRecordingErrorReceived = false;
    private bool _videoRecordingTimedOut = false;

    /// <summary>
    /// Seconds to wait for the capture's completion or error event, counted after the 1.5 second
    /// settle delay in WaitForRecordingToStop.
    /// </summary>
    private double _timeoutTime = 15.0;
    private string _recordErrorMessage = string.Empty;
    private string _videoRecordDirectory = string.Empty;

    #region Public Properties

    public double MaxTime
    {
        get => maximumTime;

        set => maximumTime = value;
    }

    /// <summary>
    ///     The length of time after stop recording has been called before file processing is considered to have failed.
    /// </summary>
    public double TimeoutTime
    {
        get => _timeoutTime;

        set => _timeoutTime = value;
    }

    public bool IsRecording => _isRecording;
    public bool HasStopped => _hasStopped;

    /// <summary>
    ///     Whether video recording has completed.
    /// </summary>
    public bool RecordingCompleted => _videoRecordingCompleted;

    /// <summary>
    ///     Whether video recording has failed.
    /// </summary>
    public bool RecordingFailed => _videoRecordingErrorReceived || _videoRecordingTimedOut;

    public string RecordingErrorMessage => _recordErrorMessage;

    /// <summary>
    ///     The height of the recorded video in pixels.
    /// </summary>
    public int RecordingHeight => videoCapture.frameHeight;

    /// <summary>
    ///     The width of the recorded video in pixels.
    /// </summary>
    public int RecordingWidth => videoCapture.frameWidth;

    /// <summary>
    /// Whether the videorecorder should capture audio.
    /// </summary>
    public bool CaptureAudio
    {
        get => _captureAudio;
        set => _captureAudio = value;
    }

    public VideoCapture VideoCapture
    {
        get => videoCapture;
        set => videoCapture = value;
    }

    public override string FileName
    {
        get
        {
            // An .h264 name is reported with an .mp4 extension, so "clip.h264" becomes "clip.mp4";
            // other names pass through unchanged.
            string fileName = VideoCache.lastVideoFile;

            if (fileName.EndsWith(".h264"))
                fileName = Path.ChangeExtension(fileName, ".mp4");

            return fileName;
        }
    }

    #endregion
    #region Public Methods

    public void StartRecording()
    {
        // Set before the coroutine runs so a StopRecording call in the same frame still takes the
        // stop path.
        _isRecording = true;
        videoCapture.captureAudio = _captureAudio;
        StartCoroutine(BeginVideoCommentRecord());
    }

    /// <summary>
    ///     Stop the video recording.
    /// </summary>
    public override void StopRecording()
    {
        if (_isRecording)
        {
            _isRecording = false;
            // Cleared here and set again only once processing finishes or fails, so callers can
            // poll HasStopped for the end of file processing.
            _hasStopped = false;
            try
            {
                videoCapture.StopCapture();
                StartCoroutine(WaitForRecordingToStop());
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"Video recorder failed to finish. {e.Message}. Status= {videoCapture.status}");
                // If StopCapture throws, the wait coroutine never starts, so this path must
                // restore the camera and voice chat itself.
                SetRecordingErrorMessage("Video Processing Failed");
                _videoRecordingErrorReceived = true;
                _hasStopped = true;

                // Deactivate recording objects directly.
                videoRecorderCamera.SetActive(false);

                if (DissonanceClient.Instance != null)
                {
                    DissonanceClient.Instance.gameObject.SetActive(true);
                    DissonanceClient.Instance.EnableDissonance();
                }
            }
        }
    }

    #endregion
    #region Private Methods

    /// <summary>
    ///     Coroutine to start the video recording.
    /// </summary>
    /// <returns>Coroutine IEnumerator.</returns>
    private IEnumerator BeginVideoCommentRecord()
    {
        videoRecorderCamera.SetActive(true);
        // Voice chat is switched off while recording; every failure path below re-enables it.
        if (DissonanceClient.Instance != null)
        {
            try
            {
                DissonanceClient.Instance.DisableDissonance();
            }
            catch (System.Exception)
            {
                //ignored
            }

            DissonanceClient.Instance.gameObject.SetActive(false);
        }

        // Wait one frame so the camera activation and voice chat shutdown take effect before
        // capture begins.
        yield return null;

        // Result flags are reset only here, so they keep describing the previous clip until the
        // next recording starts.
        _videoRecordingCompleted = false;
        _videoRecordingErrorReceived = false;
        _videoRecordingTimedOut = false;

        _recordErrorMessage = string.Empty;

        // A stop requested before capture began has already started the wait coroutine, which
        // restores the camera and voice chat.
        if (!_isRecording)
        {
            _videoRecordingErrorReceived = true;
            yield break;
        }

        // Disable the microphone capture if there aren't any microphones.
        videoCapture.captureMicrophone = Microphone.devices.Length > 0;

        // On failure the camera is hidden again and the Dissonance GameObject disabled above is
        // reactivated.
        if (!videoCapture.StartCapture())
        {
            videoRecorderCamera.SetActive(false);
            if (DissonanceClient.Instance != null)
            {
                DissonanceClient.Instance.gameObject.SetActive(true);
                DissonanceClient.Instance.EnableDissonance();
            }

            _videoRecordingErrorReceived = true;
            SetRecordingErrorMessage("Failed To Start Recording");
            _isRecording = false;
            _hasStopped = true;
        }
    }

    private IEnumerator WaitForRecordingToStop()
    {
        // The finally block runs even if the coroutine is stopped or the object is destroyed
        // mid-wait, so HasStopped is always raised and the camera always hidden.
        try
        {
            // Theres a bug with video capture where it doesn't capture the last video frame data if you stop it
            // straight after capturing. So wait until capture has stopped.
            yield return new WaitForSeconds(1.5f);

            // Time.time is scaled game time, so with a time scale of 0 this loop would never time
            // out.
            double timeout = Time.time + _timeoutTime;
            while (!_videoRecordingCompleted && !_videoRecordingErrorReceived && Time.time < timeout)
            {
                yield return null;
            }

            // Completion takes priority: a clip that completed and also raised an error is treated
            // as a success.
            if (!_videoRecordingCompleted)
            {
                if (_videoRecordingErrorReceived)
                {
                    Debug.LogWarning("Video recorder failed to finish. Status= " + videoCapture.status.ToString());
                    SetRecordingErrorMessage("Video Processing Failed");
                }
                else if (Time.time >= timeout)
                {
                    _videoRecordingTimedOut = true;
                    Debug.LogWarning("Video recorder failed to finish. Status= Timed Out");
                    SetRecordingErrorMessage("Video Processing Timed Out");
                }
            }
        }
        finally
        {
            _hasStopped = true;
            videoRecorderCamera.SetActive(false);
        }

        // Enable microphone capture again
        if (DissonanceClient.Instance != null)
        {
            DissonanceClient.Instance.gameObject.SetActive(true);

            DissonanceClient.Instance.EnableDissonance();
        }

        yield return null;
    }

    private void VideoCapture_OnComplete(object sender, CaptureCompleteEventArgs e)
    {
        _videoRecordingCompleted = true;
    }

    private void VideoCapture_OnError(object sender, CaptureErrorEventArgs args)
    {
        _videoRecordingErrorReceived = true;
        Debug.LogError(args.ErrorCode);
    }

    private void SetRecordingErrorMessage(string message)
    {
        _recordErrorMessage = message;
    }

    private void Awake()
    {
        // Worldspace stays false, so the recorder camera keeps its local offset and follows the
        // main camera; this requires a camera tagged MainCamera when Awake runs.
        videoRecorderCamera.transform.SetParent(Camera.main.transform, false);

        // Setup and output path.
        _videoRecordDirectory = Path.Combine(ApplicationManager.XR_COMMON_FOLDER_PATH, "Temporary");
        videoCapture.saveFolder = _videoRecordDirectory;

        videoCapture.OnComplete += VideoCapture_OnComplete;
        videoCapture.OnError += VideoCapture_OnError;
    }

    void OnDestroy()
    {
        if (videoRecorderCamera != null)
        {
            videoRecorderCamera.transform.SetParent(null, false);
        }

        // Cleanup
        if (videoCapture != null)
        {
            videoCapture.OnComplete -= VideoCapture_OnComplete;
            videoCapture.OnError -= VideoCapture_OnError;
        }

        // Every file in the temporary folder is deleted on destroy, including ones this instance
        // did not record, so FileName paths are only valid while this component exists.
        if (!string.IsNullOrEmpty(_videoRecordDirectory) && Directory.Exists(_videoRecordDirectory))
        {
            var dir = new DirectoryInfo(_videoRecordDirectory);
            foreach (FileInfo file in dir.EnumerateFiles())
            {
                try
                {
                    // Each file is deleted separately, so one locked file does not stop the rest
                    // from being removed.
                    if (file.Exists)
                    {
                        file.Delete();
                    }
                }
                catch (System.Exception ex)
                {
                    Debug.LogError("Exception deleting temporary video file: " + ex.ToString());
                }
            }
        }
    }

    #endregion
}
