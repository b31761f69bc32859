// Stand-in for the Unity engine's UnityEngine.Video: a player that decodes nothing (no frames, zero length) and keeps its play state.
namespace UnityEngine.Video
{
    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler prepareCompleted;
        public event ErrorEventHandler errorReceived;

        long _frame = -1;

        [field: SerializeField] public string url { get; set; }
        [field: SerializeField] public RenderTexture targetTexture { get; set; }
        [field: SerializeField] public bool skipOnDrop { get; set; } = true;
        [field: SerializeField] public float playbackSpeed { get; set; } = 1f;

        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public bool canSetTime => isPrepared;
        public Texture texture => targetTexture;

        // Nothing is decoded: the media has no frames and no size.
        public ulong frameCount => 0;
        public double length => 0;
        public float frameRate => 0f;
        public uint width => 0;
        public uint height => 0;

        public long frame { get => _frame; set => _frame = value < 0 ? 0 : value; }
        /// <summary>
        /// In this stub, setting time is ignored, and time always reads 0 because frameRate is 0.
        /// In Unity, setting time seeks the clip.
        /// </summary>
        public double time { get => frameRate > 0 ? _frame / (double)frameRate : 0; set { } }

        /// <summary>
        /// This stub finishes at once and raises prepareCompleted inside the call. Unity prepares
        /// asynchronously and raises the event later.
        /// </summary>
        public void Prepare()
        {
            if (isPrepared) return;
            if (string.IsNullOrEmpty(url))
            {
                errorReceived?.Invoke(this, "No video source set.");
                return;
            }
            isPrepared = true;
            _frame = 0;
            prepareCompleted?.Invoke(this);
        }

        public void Play()
        {
            Prepare();
            if (!isPrepared) return;
            isPlaying = true;
        }

        public void Pause() { Prepare(); isPlaying = false; }
        public void Stop() { isPlaying = false; isPrepared = false; _frame = -1; }
        public void StepForward() { Pause(); _frame++; }

        public void SetDirectAudioMute(ushort trackIndex, bool mute) => _mutes[trackIndex] = mute;

        readonly System.Collections.Generic.Dictionary<ushort, bool> _mutes = new System.Collections.Generic.Dictionary<ushort, bool>();
    }
}
