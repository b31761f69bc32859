// Stands in for the Dissonance voice-chat library's player state (Dissonance.VoicePlayerState):
// the local player only, speaking while its capture runs unmuted with a signal.
namespace Dissonance
{
    public class VoicePlayerState
    {
        private readonly DissonanceComms _comms;

        internal VoicePlayerState(string name, DissonanceComms comms)
        {
            Name = name;
            _comms = comms;
        }

        public string Name { get; }

        /// <summary>The loudness of the current speech, 0 to 1.</summary>
        public float Amplitude
        {
            get
            {
                if (_comms == null || _comms.IsMuted)
                {
                    return 0f;
                }
                Audio.Capture.BasicMicrophoneCapture capture = _comms.GetComponent<Audio.Capture.BasicMicrophoneCapture>();
                return capture != null ? capture.Amplitude : 0f;
            }
        }

        public bool IsSpeaking => Amplitude > 0f;
    }
}
