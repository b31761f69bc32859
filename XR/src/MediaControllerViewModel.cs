using UnityEngine;
using UnityEngine.UI;
using Tallafen.ProductionLayout;

/// <summary>
/// Base class for for switching between stopped, playing and paused states for audio and video, set play button paused button and stop button in editor. Set slider which shows progress.
/// </summary>
public abstract class MediaControllerViewModel : MonoBehaviour
{
    protected enum MediaState
    {
        Stopped,
        Playing,
        Paused
    }

    [SerializeField]
    private ButtonBehaviour playButton;
    [SerializeField]
    private ButtonBehaviour pauseButton;
    [SerializeField]
    private ButtonBehaviour stopButton;

    [SerializeField]
    private Slider positionSlider;

    /// <summary>
    /// Subclasses read this to tell a natural end of playback from a pause.
    /// </summary>
    protected MediaState _state;

    #region Public Methods
    /// <summary>
    /// Closes MediaController
    /// </summary>
    public virtual void Close()
    {
        // Only deactivates. Subclass OnDisable handlers, such as the audio pause, run as a result.
        gameObject.SetActive(false);
    }
    #endregion

    #region Protected Methods
    /// <summary>
    /// When play button is pressed (or play is called)
    /// </summary>
    protected virtual void Play()
    {
        _state = MediaState.Playing;
        playButton.interactable = false;
        pauseButton.interactable = true;
        stopButton.interactable = true;
    }

    /// <summary>
    /// When pause button is pressed (or pause is called)
    /// </summary>
    protected virtual void Pause()
    {
        // The stop button is left as Play set it, so paused media can still be stopped.
        _state = MediaState.Paused;
        playButton.interactable = true;
        pauseButton.interactable = false;
    }

    /// <summary>
    /// When stop button is pressed (or stop is called)
    /// </summary>
    protected virtual void Stop()
    {
        _state = MediaState.Stopped;
        playButton.interactable = true;
        pauseButton.interactable = false;
        stopButton.interactable = false;
    }

    /// <summary>
    /// Show the media controller, will set slider to 0
    /// </summary>
    protected void Show()
    {
        // Show always returns to Stopped with the slider at 0, whatever the previous state was.
        _state = MediaState.Stopped;
        playButton.interactable = true;
        pauseButton.interactable = false;
        stopButton.interactable = false;
        positionSlider.value = 0;
        gameObject.SetActive(true);
    }

    /// <summary>
    /// Changes the slider value, ranging between 0-1
    /// </summary>
    /// <param name="value"></param>
    protected void SetSlider(float value)
    {
        // Unity's Slider clamps the value to its min and max, which the editor sets and which are
        // expected to span 0 to 1.
        positionSlider.value = value;
    }
    #endregion
}
