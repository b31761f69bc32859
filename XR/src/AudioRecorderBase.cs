/*
 * Records from the microphone into the required AudioSource's clip, trims silence into Clip, and
 * can serialise Clip as WAV bytes. Awake must run first: it decides whether any microphone exists
 * and picks the sample rate. StartRecording does nothing without a device or while a recording is
 * already running. StopRecording ends capture and builds the trimmed Clip. One frame later it sets
 * voice chat listening again and resets its capture.
 */
using System.Collections;
using System.IO;
using UnityEngine;

[RequireComponent(typeof(AudioSource))]
public class AudioRecorderBase : MonoBehaviour
{
    private const int FREQUENCY = 44100;
    private const int MINIMUM_SAMPLES = 441;
    
    [SerializeField] private AudioSource _audioSource;

    public bool CanRecordAudio { get; private set; }
    public bool IsRecording { get; private set; }
    public AudioClip Clip { get; private set; }

    private int _frequency;
    private int _maximumTime;

    public int MaxTime
    {
        get { return _maximumTime; }
        set { _maximumTime = value; }
    }

    public bool HasAudio
    {
        get
        {
            // A trimmed clip only counts as audio with more than 10 samples, so a null or
            // near-empty result reads as no recording.
            return Clip != null && Clip.samples > 10;
        }
    }

    public virtual void StartRecording()
    {
        if (IsRecording == false && CanRecordAudio)
        {
            IsRecording = true;
            Clip = null;
            // Non-looping capture, so the clip holds at most MaxTime seconds at the rate chosen in
            // Awake.
            _audioSource.clip = Microphone.Start(string.Empty, false, MaxTime, _frequency);
        }
    }

    public virtual void StopRecording(bool trimAllAudio = true)
    {
        if (IsRecording)
        {
            IsRecording = false;
            Microphone.End(string.Empty);
            if (trimAllAudio)
            {
                Clip = SavWav.TrimSilence(_audioSource.clip, 0.005f);
            }
            else
            {
                Clip = SavWav.TrimEndSilence(_audioSource.clip, 0.005f);
            }
            StartCoroutine(ResetVoiceChat());
        }
    }

    public void EnsureHasClip()
    {
        if (Clip == null)
        {
            // Gives callers a placeholder mono clip when nothing was recorded: 441 samples at
            // 44100 Hz is 0.01 s.
            Clip = AudioClip.Create("Audio", MINIMUM_SAMPLES, 1, FREQUENCY, false);
        }
    }

    public byte[] GetAudio()
    {
        byte[] data;
        using (MemoryStream stream = SavWav.ConvertToWAV(Clip) as MemoryStream)
        {
            data = stream.ToArray();
        }
        return data;
    }

    private IEnumerator ResetVoiceChat()
    {
        // Waits one frame after Microphone.End before handing the device back to voice chat.
        yield return null;
        if (DissonanceClient.Instance)
        {
            DissonanceClient.Instance.SetIsListening(true);
            DissonanceClient.Instance.DissonanceComms.ResetMicrophoneCapture();
        }
    }

    private void Awake()
    {
        CanRecordAudio = Microphone.devices.Length > 0;
        if (CanRecordAudio)
        {
            Microphone.GetDeviceCaps(string.Empty, out int minFrequency, out int maxFrequency);
            // Caps the rate at 44100. A reported maximum of 0 or anything above 44100 uses 44100,
            // so 48000 becomes 44100 while 16000 stays 16000.
            _frequency = maxFrequency == 0 || maxFrequency > FREQUENCY ? FREQUENCY : maxFrequency;
        }
        else
        {
            Debug.LogWarning("There are no microphones!");
        }
    }
}
