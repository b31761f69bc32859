// Stand-in for the Unity engine: Time. The clock is simulated: UnityEngine.PlayerLoop.RunFrame advances it.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch s_Real = Stopwatch.StartNew();
        static float s_TimeScale = 1f;

        /// <summary>Seconds of game time since start (scaled).</summary>
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// Widened from the float unscaledTime, so it has only float precision, unlike Unity, which
        /// keeps this clock as a double.
        /// </summary>
        public static double unscaledTimeAsDouble => unscaledTime;
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static int frameCount { get; internal set; }
        internal static float levelLoadTime;
        public static bool inFixedTimeStep { get; internal set; }
        public static float timeScale
        {
            get { return s_TimeScale; }
            set { s_TimeScale = value < 0f ? 0f : value; }
        }

        internal static void Reset()
        {
            time = 0f; deltaTime = 0f; unscaledTime = 0f; unscaledDeltaTime = 0f; fixedTime = 0f;
            frameCount = 0; levelLoadTime = 0f; s_TimeScale = 1f;
        }
    }
}
