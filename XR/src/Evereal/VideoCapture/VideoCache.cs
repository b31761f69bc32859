// Stands in for the video-capture asset's record of the last video (Evereal.VideoCapture.VideoCache):
// the path is kept in the player preferences under Constants.LAST_VIDEO_FILE_KEY.
using UnityEngine;

namespace Evereal.VideoCapture
{
    public static class VideoCache
    {
        /// <summary>The path of the last video written; empty before the first.</summary>
        public static string lastVideoFile
        {
            get => PlayerPrefs.GetString(Constants.LAST_VIDEO_FILE_KEY, string.Empty);
            set
            {
                PlayerPrefs.SetString(Constants.LAST_VIDEO_FILE_KEY, value);
                PlayerPrefs.Save();
            }
        }
    }
}
