/*
 * Editor-only logging helpers. [Conditional("UNITY_EDITOR")] removes calls from builds that do not
 * define that symbol. Log can wrap a message in a rich-text colour tag, and LogException forwards
 * to Unity's logger.
 */
using System.Diagnostics;
using UnityEngine.Assertions;

namespace XR.Utility
{
    /// <summary>
    /// A wrapper around UnityEngine.Debug that allows strings to be highlighted with a colour
    /// and that cannot be run in anything other than the editor.
    /// </summary>
    public static class EditorDebug
    {
        static string[] LogColourLight = { "blue", "brown", "fuchsia", "magenta", "maroon", "navy", "olive", "purple", "red", "teal" };
        static string[] LogColourDark = { "cyan", "green", "lightblue", "lime", "olive", "yellow" };

        static string HighlightColour(int value)
        {
            return string.Empty;
        }

        [Conditional("UNITY_EDITOR")]
        public static void Log(string message, int highlightColour = -1, UnityEngine.LogType logType = UnityEngine.LogType.Log)
        {
            // A negative highlightColour leaves the message untagged.
            if (highlightColour >= 0)
            {
                message = "<color=" + HighlightColour(highlightColour) + ">" + message + "</color>";
            }

            UnityEngine.Debug.unityLogger.Log(logType, message);
        }

        [Conditional("UNITY_EDITOR")]
        public static void LogWarning(string logText)
        {
        }

        [Conditional("UNITY_EDITOR")]
        public static void LogError(string logText)
        {
        }

        [Conditional("UNITY_EDITOR")]
        public static void LogException(System.Exception ex)
        {
            UnityEngine.Debug.LogException(ex);
        }
    }
}
