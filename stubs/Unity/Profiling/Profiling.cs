// Stand-in for Unity's Unity.Profiling: markers measure nothing (no profiler is attached).
using System;

namespace Unity.Profiling
{
    public readonly struct ProfilerMarker
    {
        public readonly string Name;

        public ProfilerMarker(string name) { Name = name; }

        /// <summary>
        /// Empty here; in Unity, Begin starts a profiler sample.
        /// </summary>
        public void Begin() { }
        public void End() { }
        public AutoScope Auto() => new AutoScope(this);

        public readonly struct AutoScope : IDisposable
        {
            readonly ProfilerMarker _marker;
            internal AutoScope(ProfilerMarker marker) { _marker = marker; _marker.Begin(); }
            public void Dispose() => _marker.End();
        }
    }
}
