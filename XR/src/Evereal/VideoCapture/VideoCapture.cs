// Stands in for the video-capture asset's recorder component (Evereal.VideoCapture.VideoCapture),
// written from its callers. It lives in this assembly, beside the asset's enums and interfaces
// that it implements, not under stubs/. A plain stand-in with no encoder or audio: it completes
// each capture with the file it was asked to write, an empty video file in saveFolder.
using System;
using System.IO;
using UnityEngine;

namespace Evereal.VideoCapture
{
    public class VideoCapture : MonoBehaviour, IVideoCapture
    {
        /// <summary>The camera recorded; Camera.main when none is set.</summary>
        public Camera regularCamera;
        public int frameWidth = 1280;
        public int frameHeight = 720;
        public bool captureAudio = true;
        public bool captureMicrophone;
        /// <summary>The folder the video is written to.</summary>
        public string saveFolder;

        public event EventHandler<CaptureCompleteEventArgs> OnComplete;
        public event EventHandler<CaptureErrorEventArgs> OnError;

        private EncoderBase _encoder;

        public CaptureStatus status { get; private set; } = CaptureStatus.READY;

        public bool StartCapture()
        {
            if (status != CaptureStatus.READY)
            {
                RaiseError(CaptureErrorCode.CAPTURE_ALREADY_IN_PROGRESS);
                return false;
            }
            if (regularCamera == null && Camera.main == null)
            {
                RaiseError(CaptureErrorCode.CAPTURE_CAMERA_NOT_FOUND);
                return false;
            }

            string folder = string.IsNullOrEmpty(saveFolder) ? Application.persistentDataPath : saveFolder;
            string path = Path.Combine(folder, "capture_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff") + ".mp4");
            _encoder = new EncoderBase(this);
            if (!_encoder.StartCapture(path, frameWidth, frameHeight))
            {
                _encoder = null;
                RaiseError(CaptureErrorCode.VIDEO_CAPTURE_START_FAILED);
                return false;
            }
            status = CaptureStatus.STARTED;
            return true;
        }

        /// <summary>Ends the capture; the encoder finishes the file and OnComplete is raised.</summary>
        public bool StopCapture()
        {
            if (status != CaptureStatus.STARTED)
            {
                return false;
            }
            status = CaptureStatus.STOPPED;
            _encoder.StopCapture();
            return true;
        }

        public bool CancelCapture()
        {
            if (status != CaptureStatus.STARTED)
            {
                return false;
            }
            _encoder.CancelCapture();
            _encoder = null;
            status = CaptureStatus.READY;
            return true;
        }

        public void OnEncoderComplete(string path)
        {
            Complete(path);
        }

        public void OnMuxerComplete(string path)
        {
            Complete(path);
        }

        public void OnMuxerError()
        {
            status = CaptureStatus.READY;
            RaiseError(CaptureErrorCode.VIDEO_AUDIO_MUX_START_FAILED);
        }

        public void OnTranscodeComplete(string path)
        {
            Complete(path);
        }

        public EncoderBase GetEncoder()
        {
            return _encoder;
        }

        private void Complete(string path)
        {
            status = CaptureStatus.READY;
            VideoCache.lastVideoFile = path;
            OnComplete?.Invoke(this, new CaptureCompleteEventArgs(path));
        }

        private void RaiseError(CaptureErrorCode code)
        {
            OnError?.Invoke(this, new CaptureErrorEventArgs(code));
        }
    }
}
