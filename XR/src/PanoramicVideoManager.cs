/*
 * Plays a panoramic video into the skybox and drives its playback panel. Begin sets the name,
 * restarts the player and switches the skybox to the video material. Update then refreshes the
 * time label and scrub bar every frame. Rewinding steps frames back from a repeating invoke, and
 * every other control clears the shared rewind flag so that loop stops stepping.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Video;
using System.Collections;

public class PanoramicVideoManager : MonoBehaviour
{
    public static PanoramicVideoManager Instance;
    [SerializeField] VideoPlayer _panoramicVideoPlayer;
    [SerializeField] Material _videoPlaybackMaterial;
    public VideoPlayer PanoramicVideoPlayer
    {
        get { return _panoramicVideoPlayer; }
    }
    public Material VideoPlaybackMaterial
    {
        get { return _videoPlaybackMaterial; }
    }

    [Header("Video Playback Components")]
    [SerializeField] GameObject _videoPlaybackPanel;
    [SerializeField] TMP_Text _videoName;
    [SerializeField] TMP_Text _currentFrame;
    [SerializeField] TMP_Text _lastFrame;
    [SerializeField] Slider _scrubbingBar;
    public GameObject VideoPlaybackPanel
    {
        get { return _videoPlaybackPanel; }
    }

    bool _isScrubbing;

    bool _rewind;
    int _rewindSpeed = 1;
    float _rewindStartDeltaTime;
    float _videoLengthInSeconds;

    public void Begin(string videoName)
    {
        _videoName.text = videoName;
        _currentFrame.text = "00:00";
        // Update sets the bar's maximum again every frame.
        _scrubbingBar.maxValue = _panoramicVideoPlayer.frameCount;

        _videoPlaybackPanel.SetActive(true);

        _panoramicVideoPlayer.Stop();
        // Release frees the render texture's contents before the new clip plays.
        _panoramicVideoPlayer.targetTexture.Release();
        _panoramicVideoPlayer.Play();

        RenderSettings.skybox = _videoPlaybackMaterial;

        // If the length isn't known yet it reads 0, and Update keeps calling SetVideoLength until
        // it is nonzero.
        SetVideoLength();
    }

    public void Pause()
    {
        _rewind = false;
        _panoramicVideoPlayer.Pause();
    }

    public void StepBack()
    {
        _rewind = false;

        // Stepping back stops at frame 0.
        if (_panoramicVideoPlayer.frame - 1 >= 0)
        {
            _panoramicVideoPlayer.frame = _panoramicVideoPlayer.frame - 1;
        }
    }

    public void StepForward()
    {
        _rewind = false;

        if (_panoramicVideoPlayer.frame + 1 <= (long)_panoramicVideoPlayer.frameCount)
        {
            _panoramicVideoPlayer.frame = _panoramicVideoPlayer.frame + 1;
        }
    }

    public void Play()
    {
        _rewind = false;
        _panoramicVideoPlayer.Play();
    }

    public void Forward()
    {
        _panoramicVideoPlayer.playbackSpeed = 1;
        Play();
    }

    public void DoubleSpeedForward()
    {
        _panoramicVideoPlayer.playbackSpeed = 2;
        Play();
    }

    public void Rewind()
    {
        // Any earlier RewindLoop repeat is cancelled so that only one runs.
        CancelInvoke("RewindLoop");
        _panoramicVideoPlayer.Pause();

        _rewind = true;
        _rewindStartDeltaTime = Time.deltaTime;

        _rewindSpeed = 1;
        // One frame back per tick: at 30 fps the interval is 1/30 ≈ 0.033 s at speed 1 and about
        // 0.017 s at speed 2.
        float rewindTime = (1f / (_panoramicVideoPlayer.frameRate) / _rewindSpeed);
        InvokeRepeating("RewindLoop", 0f, rewindTime);
    }

    public void DoubleSpeedRewind()
    {
        CancelInvoke("RewindLoop");
        _panoramicVideoPlayer.Pause();

        _rewind = true;
        _rewindStartDeltaTime = Time.deltaTime;

        _rewindSpeed = 2;
        float rewindTime = (1f / (_panoramicVideoPlayer.frameRate) / _rewindSpeed);
        InvokeRepeating("RewindLoop", 0f, rewindTime);
    }

    public void FirstFrame()
    {
        _rewind = false;
        // Seeks to the start; PlayOneFrame then plays for 0.2 seconds and pauses again.
        _panoramicVideoPlayer.time = 0;
        _panoramicVideoPlayer.Pause();

        StartCoroutine(PlayOneFrame());
    }


    public void LastFrame()
    {
        _rewind = false;
        // Seeks to the clip's length in seconds and stays paused.
        _panoramicVideoPlayer.time = _panoramicVideoPlayer.length;
        _panoramicVideoPlayer.Pause();

    }

    public void Scrub(float value)
    {
        if (_isScrubbing)
        {
            // The slider value is a frame number, since its maximum is frameCount.
            _panoramicVideoPlayer.frame = (long)value;
            _rewind = false;
        }

    }

    public void StartScrubbing()
    {
        _isScrubbing = true;
    }

    public void StopScrubbing()
    {
        _isScrubbing = false;
    }

    void Awake()
    {
        Instance = this;
    }

    void Update()
    {
        if (_videoLengthInSeconds == 0)
        {
            SetVideoLength();
        }

        // Time is shown as minutes and seconds: 125.4 s gives 2 and 5.4, printed as 02:05.
        int minutes = (int)_panoramicVideoPlayer.time / 60;
        var seconds = (float)_panoramicVideoPlayer.time - (minutes * 60);

        _currentFrame.text = string.Format("{0}:{1}", minutes.ToString("00"), seconds.ToString("00"));
        _scrubbingBar.maxValue = _panoramicVideoPlayer.frameCount;

        // While the bar is being dragged, Update leaves its value alone, and Scrub sets the frame
        // from it instead.
        if (!_isScrubbing)
        {
            _scrubbingBar.value = _panoramicVideoPlayer.frame;
        }
    }

    void RewindLoop()
    {
        // The repeat keeps firing after another control clears _rewind; it does nothing until a
        // rewind starts again.
        if (!_rewind)
        {
            return;
        }

        if (_panoramicVideoPlayer.frame - 1 >= 0)
        {
            _panoramicVideoPlayer.frame -= 1;
        }

        // Near the start it jumps to frame 0: from frame 9 the step gives 8, and since 8 is below
        // 10 the frame becomes 0.
        if (_panoramicVideoPlayer.frame < 10)
        {
            _panoramicVideoPlayer.frame = 0;
        }
    }

    void SetVideoLength()
    {
        _videoLengthInSeconds = (float)_panoramicVideoPlayer.length;
        int minutes = (int)_videoLengthInSeconds / 60;
        var seconds = _videoLengthInSeconds - (minutes * 60);

        _lastFrame.text = string.Format("{0}:{1}", minutes.ToString("00"), seconds.ToString("00"));
    }

    IEnumerator PlayOneFrame()
    {
        _panoramicVideoPlayer.Play();
        yield return new WaitForSeconds(0.2f);
        _panoramicVideoPlayer.Pause();
    }
}
