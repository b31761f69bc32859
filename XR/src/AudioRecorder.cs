/*
 * Takes the microphone away from voice chat before the base class opens it. It stops the voice
 * capture component, mutes the voice microphone and stops listening. On stop it unmutes only if
 * this recording did the muting.
 */
using Dissonance.Audio.Capture;
using UnityEngine;

public class AudioRecorder : AudioRecorderBase
{
    private bool _enableVoiceChat;
    public override void StartRecording()
    {
        if (IsRecording == false && CanRecordAudio)
        {
            var capture = DissonanceClient.Instance ? DissonanceClient.Instance.GetComponent<BasicMicrophoneCapture>() : null;
            if (capture)
                capture.StopCapture();
            // The flag is reset before the check below, so the unmute in StopRecording reflects
            // only a mute made by this recording and never overrides a mute the user already had.
            _enableVoiceChat = false;

            if (DissonanceClient.Instance)
            {
                if (!DissonanceClient.Instance.IsMuted)
                {
                    DissonanceClient.Instance.SetMicrophoneMuted(true);
                    _enableVoiceChat = true;
                }

                DissonanceClient.Instance.SetIsListening(false);

            }
        }
        base.StartRecording();
    }

    public override void StopRecording(bool trimAllAudio = true)
    {
        base.StopRecording(trimAllAudio);
        // Voice chat is unmuted again only if recording muted it.
        if (_enableVoiceChat && DissonanceClient.Instance)
            DissonanceClient.Instance.SetMicrophoneMuted(false);
        _enableVoiceChat = false;
    }
}
