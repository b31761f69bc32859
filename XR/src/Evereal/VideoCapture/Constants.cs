/*
 * Shared video capture constants: live slice seconds, microphone interval seconds, and a key
 * string for the last video file.
 */
namespace Evereal.VideoCapture
{
    public static class Constants
    {
        public const int LIVE_VIDEO_SLICE_SECONDS = 6;
        public const int MIC_AUDIO_INTERVAL_SECONDS = 100;
        public const string LAST_VIDEO_FILE_KEY = "VIDEO_CAPTURE_LAST_VIDEO_FILE_KEY";
    }
}
