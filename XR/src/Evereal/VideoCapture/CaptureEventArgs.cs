// Stands in for the video-capture asset's event arguments (Evereal.VideoCapture:
// CaptureCompleteEventArgs, CaptureErrorEventArgs).
using System;

namespace Evereal.VideoCapture
{
    public class CaptureCompleteEventArgs : EventArgs
    {
        public CaptureCompleteEventArgs(string savePath)
        {
            SavePath = savePath;
        }

        /// <summary>The file the capture wrote.</summary>
        public string SavePath { get; }
    }

    public class CaptureErrorEventArgs : EventArgs
    {
        public CaptureErrorEventArgs(CaptureErrorCode errorCode)
        {
            ErrorCode = errorCode;
        }

        public CaptureErrorCode ErrorCode { get; }
    }
}
