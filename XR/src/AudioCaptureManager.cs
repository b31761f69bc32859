/*
 * Runs one timed microphone recording on an AudioRecorder and hands the WAV bytes and trimmed clip
 * to OnAudioRecorded. It reports progress and errors through the shared base fields. RecordAudio
 * sets the time limit before starting the coroutine. The coroutine checks every frame until the
 * recorder stops or the limit passes, then stops it if it is still running. Its own GameObject is
 * destroyed at the end, so each instance serves a single recording.
 */
using System;
using System.Collections;
using UnityEngine;

public class AudioCaptureManager : ContinuousMediaCaptureManagerBase
{
    [SerializeField] private AudioRecorder _audioRecorder;
    public Action<byte[], AudioClip> OnAudioRecorded;

    public void RecordAudio(int maxTime)
    {
        _audioRecorder.MaxTime = maxTime;
        StartCoroutine(StartRecordingAudio());
    }

    public void StopRecordingAudio()
    {
        _audioRecorder.StopRecording();
    }

    private IEnumerator StartRecordingAudio()
    {
        try
        {
            _recordingErrorMessage = string.Empty;
            _recordingError = false;

            _isRecording = true;
            _progress = 0.0;

            float startTime = Time.time;
            _audioRecorder.StartRecording();
            yield return null;

            while (_audioRecorder.IsRecording && _progress < 1.0)
            {
                // The float elapsed time keeps this division fractional even though MaxTime is an
                // int; for example, 4 s elapsed against a limit of 10 gives 0.4.
                _progress = (Time.time - startTime) / _audioRecorder.MaxTime;
                yield return null;
            }

            if (_audioRecorder.IsRecording)
            {
                _audioRecorder.StopRecording();
            }

            if (_audioRecorder.HasAudio)
            {
                yield return null;
                OnAudioRecorded?.Invoke(_audioRecorder.GetAudio(), _audioRecorder.Clip);
                yield return null;
            }
            else
            {
                _recordingErrorMessage = "No Audio Recorded";
                _recordingError = true;
            }
        }
        finally
        {
            _isRecording = false;
            Destroy(this.gameObject);
        }
        yield return null;
    }
}
