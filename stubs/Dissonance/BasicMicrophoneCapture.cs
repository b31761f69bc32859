// Stands in for the Dissonance voice-chat library's default microphone capture
// (Dissonance.Audio.Capture.BasicMicrophoneCapture): a plain stand-in with no device, so it
// records nothing and its amplitude stays 0.
using UnityEngine;

namespace Dissonance.Audio.Capture
{
    public class BasicMicrophoneCapture : MonoBehaviour
    {
        public bool IsRecording { get; private set; }

        public string MicrophoneName { get; private set; }

        /// <summary>The loudness of the last captured samples, 0 to 1.</summary>
        public float Amplitude => 0f;

        public void StartCapture(string microphoneName)
        {
            MicrophoneName = microphoneName;
            IsRecording = true;
        }

        public void StopCapture()
        {
            IsRecording = false;
        }
    }
}
