// Stands in for the WebRTC library's Unity entry point (Byn.Awrtc.Unity.UnityCallFactory): a
// plain stand-in that is always ready and creates in-process media networks (LocalMediaNetwork)
// and calls (LocalCall).
using System;
using Byn.Awrtc.Native;

namespace Byn.Awrtc.Unity
{
    public class UnityCallFactory
    {
        public enum LogLevel
        {
            Trace,
            Info,
            Warning,
            Error
        }

        private static UnityCallFactory _instance;

        public static UnityCallFactory Instance => _instance ??= new UnityCallFactory();

        public LogLevel RequestedLogLevel { get; private set; } = LogLevel.Warning;

        /// <summary>The virtual video devices that the application pushes frames into.</summary>
        public NativeVideoInput VideoInput { get; } = new NativeVideoInput();

        /// <summary>Readies the factory and calls onReady; the stand-in has nothing to load, so it never fails.</summary>
        public static void EnsureInit(Action onReady, Action<string> onFailed)
        {
            _ = Instance;
            onReady?.Invoke();
        }

        public void RequestLogLevel(LogLevel level)
        {
            RequestedLogLevel = level;
        }

        public IMediaNetwork CreateMediaNetwork(NetworkConfig config)
        {
            return new LocalMediaNetwork(config, VideoInput);
        }

        public ICall Create(NetworkConfig config)
        {
            return new LocalCall();
        }
    }
}
