// Stands in for the Dissonance voice-chat library's comms component (Dissonance.DissonanceComms):
// a plain stand-in with one local player and no audio transport, so voice chat's callers can run.
using System;
using Dissonance.Audio.Capture;
using UnityEngine;

namespace Dissonance
{
    public class DissonanceComms : MonoBehaviour
    {
        private string _microphoneName;
        private VoicePlayerState _localPlayer;

        /// <summary>Outgoing voice is not sent while muted.</summary>
        public bool IsMuted { get; set; }

        /// <summary>Incoming voice is not played while deafened.</summary>
        public bool IsDeafened { get; set; }

        /// <summary>The name of this client in the session.</summary>
        public string LocalPlayerName { get; private set; } = Guid.NewGuid().ToString();

        /// <summary>The capture device; null or empty for the default device. A change restarts the capture.</summary>
        public string MicrophoneName
        {
            get => _microphoneName;
            set
            {
                if (_microphoneName == value)
                {
                    return;
                }
                _microphoneName = value;
                ResetMicrophoneCapture();
            }
        }

        /// <summary>The players of the session; here the local player only.</summary>
        public VoicePlayerState FindPlayer(string playerName)
        {
            if (playerName != LocalPlayerName)
            {
                return null;
            }
            return _localPlayer ??= new VoicePlayerState(LocalPlayerName, this);
        }

        /// <summary>Stops and starts the capture again on the current microphone.</summary>
        public void ResetMicrophoneCapture()
        {
            BasicMicrophoneCapture capture = Capture;
            if (capture != null)
            {
                capture.StopCapture();
                capture.StartCapture(_microphoneName);
            }
        }

        internal BasicMicrophoneCapture Capture
        {
            get
            {
                BasicMicrophoneCapture capture = GetComponent<BasicMicrophoneCapture>();
                // The default capture component is added when the object has none.
                return capture != null ? capture : gameObject.AddComponent<BasicMicrophoneCapture>();
            }
        }

        private void Start()
        {
            Capture.StartCapture(_microphoneName);
        }
    }
}
