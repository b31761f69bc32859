/*
 * Plays an AudioClip through the required AudioSource and drives the base controller's buttons and
 * progress slider. Show loads the clip and resets the resume point; Play seeks to the stored
 * sample and starts a coroutine that moves the slider each frame; Pause saves the current sample
 * for the next Play; Stop rewinds to zero.
 */
using Tallafen.ProductionLayout;
using System.Collections;
using UnityEngine;

[RequireComponent(typeof(AudioSource))]
public class AudioPlaybackViewModel : MediaControllerViewModel
{
    [SerializeField]
    private AudioSource _audioSource;

    private Coroutine _playbackCoroutine;
    private int _length;
    private int _desiredPlaybackResumeTime;

    #region Public Methods
    public void Show(AudioClip clip)
    {
        _audioSource.clip = clip;
        // Length is in samples to match timeSamples, so 22050 of 88200 samples puts the slider at
        // 0.25.
        _length = clip.samples;
        _desiredPlaybackResumeTime = 0;
        Show();
    }
    #endregion

    #region Playback Methods
    public void OnPlayButtonPressed()
    {
        Play();
    }

    public void OnPauseButtonPressed()
    {
        Pause();
    }

    public void OnStopButtonPressed()
    {
        Stop();
    }

    protected override void Play()
    {
        // Ends any earlier monitor so only one coroutine drives the slider.
        if (_playbackCoroutine != null)
        {
            StopCoroutine(_playbackCoroutine);
        }

        _audioSource.timeSamples = _desiredPlaybackResumeTime;
        base.Play();
        _audioSource.Play();
        _playbackCoroutine = StartCoroutine(MonitorPlayback());
    }

    protected override void Pause()
    {
        _desiredPlaybackResumeTime = _audioSource.timeSamples;
        _audioSource.Pause();
        base.Pause();
    }

    protected override void Stop()
    {
        if (_playbackCoroutine != null)
        {
            StopCoroutine(_playbackCoroutine);
        }

        _desiredPlaybackResumeTime = 0;
        _audioSource.Stop();
        base.Stop();
        SetSlider(0);
    }

    private IEnumerator MonitorPlayback()
    {
        while (_audioSource.isPlaying)
        {
            yield return null;
            SetSlider((float)_audioSource.timeSamples / _length);
        }

        // After Pause the state is Paused, so only a clip reaching its end naturally resets to
        // stopped.
        if(_state == MediaState.Playing)
        {
            Stop();
        }
    }
    #endregion

    #region Lifecycle Methods

    private void OnDisable()
    {
        // Disabling the object saves the position, so playback resumes from there.
        Pause();
    }
    #endregion
}
