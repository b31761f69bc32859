/*
 * Forwards log messages to Unity's logger only after SetVerboseMode(true). It starts off, and
 * messages sent while off are dropped.
 */
using UnityEngine;

namespace XR.Utility
{
	public static class VerboseDebug
	{
		private static bool _isVerbose;

		public static void SetVerboseMode(bool isVerbose)
		{
			_isVerbose = isVerbose;
		}

		public static void Log(string message, LogType logType = LogType.Log)
		{
			if (_isVerbose)
			{
				Debug.unityLogger.Log(logType, message);
			}
		}
	}
}
