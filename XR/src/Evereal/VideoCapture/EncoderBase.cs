// Stands in for the video-capture asset's encoder (Evereal.VideoCapture.EncoderBase): a plain
// stand-in with no codec. It writes the file it was asked to write, with no frames, and tells its
// capture when the file is complete.
using System;
using System.IO;

namespace Evereal.VideoCapture
{
    public class EncoderBase
    {
        private readonly IVideoCapture _capture;

        public EncoderBase(IVideoCapture capture)
        {
            _capture = capture;
        }

        public string videoSavePath { get; private set; }
        public int outputFrameWidth { get; private set; }
        public int outputFrameHeight { get; private set; }

        public bool StartCapture(string path, int width, int height)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            }
            catch (Exception)
            {
                return false;
            }
            videoSavePath = path;
            outputFrameWidth = width;
            outputFrameHeight = height;
            return true;
        }

        public void StopCapture()
        {
            File.WriteAllBytes(videoSavePath, Array.Empty<byte>());
            _capture.OnEncoderComplete(videoSavePath);
        }

        public void CancelCapture()
        {
            videoSavePath = null;
        }
    }
}
