// Stand-in for the Unity engine: Awaitable (async/await on the main thread) and ScreenCapture.
// The main thread is the one that runs UnityEngine.PlayerLoop.RunFrame; work sent to it from another thread
// runs at the start of the next frame.
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
    public class Awaitable
    {
        Awaitable() { }

        /// <summary>Resumes on the main thread: at once when already there, else at the start of the next frame.</summary>
        public static Awaitable MainThreadAsync() => new Awaitable();

        public Awaiter GetAwaiter() => new Awaiter();

        public struct Awaiter : ICriticalNotifyCompletion
        {
            public bool IsCompleted => PlayerLoop.IsMainThread;
            public void GetResult() { }
            public void OnCompleted(Action continuation) => PlayerLoop.MainThreadContext.Post(_ => continuation(), null);
            public void UnsafeOnCompleted(Action continuation) => OnCompleted(continuation);
        }
    }

    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture(int superSize)
        {
            int s = Math.Max(1, superSize);
            return new Texture2D(Screen.width * s, Screen.height * s);
        }
    }
}
