/*
 * Base class for panels that play a guide video. Initialise resolves the media id, gets a local
 * file path from FileCacheManager and prepares the VideoPlayer. The player renders into a
 * RenderTexture sized to the video and shown in a RawImage. After preparing, the panel plays
 * briefly while muted and then pauses, so the first frame shows. The play, pause, rewind and
 * fast-forward controls all go through ChangePlayState. Rewind and fast-forward run coroutines
 * that step the playback time each frame until the state changes, and subclasses supply Maximise.
 */
using UnityEngine;
using UnityEngine.Video;
using UnityEngine.UI;
using TMPro;
using System.Threading.Tasks;
using XR.General;
using XR.External;

namespace Tallafen.Guides
{
    public abstract class GuidesVideoPanel : PanelBehaviour
    {
        /// <summary>
        /// Rewinding and Fastforwarding are driven by coroutines that set VideoPlayer.time
        /// directly, not by a playback speed.
        /// </summary>
        protected enum PlayState
        {
            Paused,
            Playing,
            Rewinding,
            Fastforwarding
        }

        protected GuideMediaManager _mediaManager;
        protected GuidesMediaItem _mediaItem;
        [Header("Video Panel")]
        [SerializeField]
        private VideoPlayer _videoPlayer;
        [SerializeField]
        private RawImage _image;
        [SerializeField]
        private RectTransform _titleRect;
        [SerializeField] private TMP_Text _titleText;
        [SerializeField]
        private float _rewindSpeed;
        private PlayState _playState = PlayState.Paused;
        /// <summary>
        /// Playback time captured at the last state change or after preparation, and restored when
        /// Playing starts.
        /// </summary>
        protected double _videoTime;

        /// <summary>
        /// Local file path set by PrepareVideo; subclasses pass it on when maximising.
        /// </summary>
        protected string _videoURL;

        [Header("Buttons")]
        [SerializeField] private GameObject _buttons;
        [SerializeField] private Button _playButton;
        [SerializeField] private Button _pauseButton;
        [SerializeField] private Button _rewindButton;
        [SerializeField] private Button _fastForwardButton;

        public abstract void Maximise();

        public virtual async Task Initialise(GuidesMediaItem mediaItem)
        {
            _mediaManager = GuideMediaManager.Instance;
            _mediaItem = mediaItem;
            _titleText.text = mediaItem.Name;
            // Holds the player's current texture until PrepareVideo swaps in a RenderTexture sized
            // to the video.
            _image.texture = _videoPlayer.texture;
            var mediaId = GuidesManager.Instance.DataManager.GetMediaIdFromMediaItem(mediaItem);

            // The path must be resolved before preparing, since PrepareVideo hands it to the
            // player as its url.
            var path = await RequestVideoFile(mediaId, mediaItem.Name, System.DateTime.UtcNow);
            await PrepareVideo(path);
        }

        public void PlayVideo()
        {
            ChangePlayState(PlayState.Playing);
        }

        public void PauseVideo()
        {
            ChangePlayState(PlayState.Paused);
        }

        public void RewindVideo()
        {
            ChangePlayState(PlayState.Rewinding);
        }

        public void FastForwardVideo()
        {
            ChangePlayState(PlayState.Fastforwarding);
        }

        public void RestartVideo()
        {
            // Only switches when not already playing, which avoids a pause and resume; the time is
            // then reset to 0 in either case.
            if (_playState != PlayState.Playing)
            {
                ChangePlayState(PlayState.Playing);
            }

            _videoPlayer.time = 0;
        }

        private Task<string> RequestVideoFile(System.Guid id, string name, System.DateTime date)
        {
            // Gets the cached file path for this media id and name; Initialise passes the current
            // UTC time as the date.
            var path = Managers.Get<FileCacheManager>().RequestGuideMedia(id, name, date);

            var bytes = System.IO.File.ReadAllBytes(path);
            if (!System.IO.File.Exists(path))
            {
                System.IO.File.WriteAllBytes(path, bytes);
            }

            // Runs synchronously and returns an already completed task.
            return Task.FromResult(path);
        }

        private async Task PrepareVideo(string url)
        {
            _videoURL = url;
            _videoPlayer.url = url;
            _videoPlayer.Prepare();

            // Polls every 5 ms with no timeout, so the task from Initialise completes only once
            // isPrepared turns true.
            while (!_videoPlayer.isPrepared)
            {
                await Task.Delay(5);
            }

            // Width and height are only known after preparation, which is why this follows the
            // loop; the texture gets a 16-bit depth buffer.
            var newRenderTexture = new RenderTexture((int)_videoPlayer.width, (int)_videoPlayer.height, 16);
            _videoPlayer.targetTexture = newRenderTexture;
            // The title strip is widened to the video width so that it spans the frame.
            _titleRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, _videoPlayer.width);
            _image.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, (int)_videoPlayer.width);
            _image.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, (int)_videoPlayer.height);
            _image.texture = newRenderTexture;
            // Mutes audio track 0 so the preview play below is silent; sound is unmuted only when
            // Playing is entered.
            _videoPlayer.SetDirectAudioMute(0, true);

            // Call play and pause to get the first frame displayed
            _videoPlayer.Play();

            // The 100 ms wait lets a frame reach the render texture before pausing. The time is
            // then saved so that the first Play resumes from there.
            await Task.Delay(100);
            _videoPlayer.Pause();
            _videoTime = _videoPlayer.time;
        }

        protected void ChangePlayState(PlayState playState)
        {
            // Every button is reset to white, then only the button of the new state is tinted
            // cyan.
            _rewindButton.image.color = Color.white;
            _fastForwardButton.image.color = Color.white;
            _playButton.image.color = Color.white;
            _pauseButton.image.color = Color.white;

            // The time is captured and the player paused on every change, so leaving Playing for
            // any other state stops normal playback.
            _videoTime = _videoPlayer.time;
            _videoPlayer.Pause();

            switch (playState)
            {
                case PlayState.Playing:
                    _videoPlayer.SetDirectAudioMute(0, false);
                    _videoPlayer.Play();
                    // Time is set after Play to restore the captured position, for example 12.3 s
                    // reached by rewinding.
                    _videoPlayer.time = _videoTime;
                    _playButton.image.color = Color.cyan;
                    break;
                case PlayState.Paused:
                    _pauseButton.image.color = Color.cyan;
                    break;
                case PlayState.Rewinding:
                    _rewindButton.image.color = Color.cyan;
                    break;
                case PlayState.Fastforwarding:
                    _fastForwardButton.image.color = Color.cyan;
                    break;
            }

            // The state is stored before any coroutine starts, because their loop conditions read
            // it. A running coroutine ends after its next frame once the state differs.
            _playState = playState;

            if (_playState == PlayState.Rewinding)
            {
                StartCoroutine(Rewind());
            }
            else if (_playState == PlayState.Fastforwarding)
            {
                StartCoroutine(FastForward());
            }
        }

        private System.Collections.IEnumerator Rewind()
        {
            // A do-while steps at least once; the resulting time is passed to the player without
            // clamping.
            do
            {
                _videoPlayer.time -= _rewindSpeed;
                yield return null;
            } while (_playState == PlayState.Rewinding);
        }

        private System.Collections.IEnumerator FastForward()
        {
            do
            {
                _videoPlayer.time += _rewindSpeed;
                yield return null;
            } while (_playState == PlayState.Fastforwarding);
        }

        protected override void Start()
        {
            // In VR the PanelBehaviour start-up is skipped; it runs only on other platforms.
            if (!PlatformHandler.IsVR)
            {
                base.Start();
            }
        }
    }
}
