// Stand-in for the Unity engine: audio clips hold real sample data; sources keep play state over game time; no device plays sound and there is no microphone.
using System;

namespace UnityEngine
{
    /// <summary>
    /// The engine's enum also has tracker formats such as IT, MOD, S3M and XM, which this stub
    /// leaves out.
    /// </summary>
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public sealed class AudioClip : Object
    {
        float[] _data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0 || frequency <= 0 || lengthSamples <= 0)
                throw new ArgumentException("AudioClip.Create: length, channels and frequency must be greater than zero.");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = _data.Length == 0 ? 0f : _data[(start + i) % _data.Length];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length && _data.Length > 0; i++) _data[(start + i) % _data.Length] = data[i];
            return true;
        }

        internal override Object CloneAsset()
        {
            var copy = (AudioClip)base.CloneAsset();
            copy._data = (float[])_data.Clone();
            return copy;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        float _startTime;
        float _pausedAt = -1f;
        float _startAt;
        bool _playing;

        [field: SerializeField] public AudioClip clip { get; set; }
        [field: SerializeField] public float volume { get; set; } = 1f;
        [field: SerializeField] public float pitch { get; set; } = 1f;
        [field: SerializeField] public bool loop { get; set; }
        [field: SerializeField] public bool mute { get; set; }

        float Elapsed => (_pausedAt >= 0 ? _pausedAt : Time.unscaledTime - _startTime) * Mathf.Abs(pitch);

        /// <summary>Playing until the clip's length has passed (in unscaled game time), or for ever when looping.</summary>
        public bool isPlaying
        {
            get
            {
                if (!_playing || _pausedAt >= 0 || clip == null) return false;
                if (!loop && Elapsed >= clip.length) _playing = false;
                return _playing;
            }
        }

        public float time
        {
            get => clip == null || !_playing ? 0f : (loop && clip.length > 0 ? Elapsed % clip.length : Mathf.Min(Elapsed, clip.length));
            set { if (!isPlaying) _startAt = value; _startTime = Time.unscaledTime - value / Mathf.Max(Mathf.Abs(pitch), 1e-6f); if (_pausedAt >= 0) _pausedAt = value; }
        }

        public int timeSamples
        {
            get => clip == null ? 0 : (int)(time * clip.frequency);
            set { if (clip != null) time = value / (float)clip.frequency; }
        }

        /// <summary>Starts at the position set while not playing (as the engine does), else at 0.</summary>
        public void Play() { _playing = clip != null; _pausedAt = -1f; _startTime = Time.unscaledTime - _startAt / Mathf.Max(Mathf.Abs(pitch), 1e-6f); _startAt = 0f; }
        public void Stop() { _playing = false; _pausedAt = -1f; _startAt = 0f; }
        public void Pause() { if (isPlaying) _pausedAt = Elapsed; }
    }

    /// <summary>No recording device is present.</summary>
    public static class Microphone
    {
        public static string[] devices => new string[0];
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency) => null;
        public static void End(string deviceName) { }
        public static bool IsRecording(string deviceName) => false;
        public static int GetPosition(string deviceName) => 0;
        /// <summary>
        /// Zero for both minimum and maximum is what the engine reports for a device that takes any
        /// frequency; this stub gives that for every name, though its device list is empty.
        /// </summary>
        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq) { minFreq = 0; maxFreq = 0; }
    }
}
