/*
 * Shows either a still image or a video, and drives video playback from five buttons wired in
 * Start. PrepareVideo loads a URL, waits for preparation, renders into a fresh RenderTexture sized
 * to the video, shrinks the panel until the main camera sees all of it, then briefly plays muted
 * to show a first frame before pausing. ChangeVideoPlayState handles button highlighting and
 * playback for every mode. Rewind and fast-forward run as per-frame coroutines that keep stepping
 * the time until _playState changes. Showing media turns grab mode off through
 * GuidesGrabBehaviour, and HideMediaViewer turns it back on.
 */
using System.Collections;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Video;

namespace Tallafen.Guides
{
    public class MediaViewer : MonoBehaviour
    {
        [Header("Objects")]
        [SerializeField] GameObject _videoPlayerObject;
        [SerializeField] GameObject _imageViewerObject;

        [Header("Image Viewer")]
        [SerializeField] Image _image;
        [SerializeField] TextMeshProUGUI _imageTitle;

        [Header("Video Panel")]
        [SerializeField] VideoPlayer _videoPlayer;
        [SerializeField] RawImage _videoImage;
        [SerializeField] TextMeshProUGUI _videoTitle;
        /// <summary>
        /// Seconds added to or taken from the video time each frame while seeking; at 0.5 and 60
        /// frames a second the time moves 30 seconds per real second.
        /// </summary>
        [SerializeField] float _rewindSpeed;

        [Header("Buttons")]
        [SerializeField] Button _playButton;
        [SerializeField] Button _pauseButton;
        [SerializeField] Button _rewindButton;
        [SerializeField] Button _fastForwardButton;
        [SerializeField] Button _restartButton;

        /// <summary>
        /// The Rewind and FastForward coroutines read this every frame, and changing it is what
        /// ends their loops.
        /// </summary>
        PlayState _playState;

        public static MediaViewer Instance { get; private set; }

        /// <summary>
        /// Position recorded before each pause, so a later Play resumes from that point.
        /// </summary>
        double _videoTime;

        RenderTexture _renderTexture;

        public void ChangeVideoPlayState(PlayState playState, bool playFromBeginning = false)
        {
            _rewindButton.image.color = Color.white;
            _fastForwardButton.image.color = Color.white;
            _playButton.image.color = Color.white;
            _pauseButton.image.color = Color.white;
            // Every call pauses and records the time first, so the player is left running only
            // when Playing is chosen below.
            _videoTime = _videoPlayer.time;
            _videoPlayer.Pause();
            switch (playState)
            {
                case PlayState.Playing:
                    // Undoes the mute applied while the first frame was shown in PrepareVideo.
                    _videoPlayer.SetDirectAudioMute(0, false);
                    _videoPlayer.Play();
                    // Restores the recorded position after Play, so playback continues from where
                    // it stopped.
                    _videoPlayer.time = _videoTime;
                    _playButton.image.color = Color.cyan;
                    break;
                case PlayState.Paused:
                    _pauseButton.image.color = Color.cyan;
                    if (playFromBeginning)
                    {
                        _videoPlayer.time = 0;
                    }
                    break;
                case PlayState.Rewinding:
                    _rewindButton.image.color = Color.cyan;
                    break;
                case PlayState.Fastforwarding:
                    _fastForwardButton.image.color = Color.cyan;
                    break;
                default:
                    break;
            }
            _playState = playState;

            // Each press starts a new coroutine, and an earlier one keeps running while the state
            // is unchanged, so repeated presses step the time more than once per frame.
            if (_playState == PlayState.Rewinding)
            {
                StartCoroutine(Rewind());
            }
            else if (_playState == PlayState.Fastforwarding)
            {
                StartCoroutine(FastForward());
            }
        }

        public void MaximiseVideo(string url, string title)
        {
            // The title changes at once, while the video appears only after preparation finishes
            // on a later frame.
            StartCoroutine(PrepareVideo(url));
            _videoTitle.text = title;
        }

        public void ShowImage(Sprite sprite, string title)
        {
            _image.sprite = sprite;
            _image.preserveAspect = true;
            _imageTitle.text = title;
            _imageViewerObject.SetActive(true);
            GuidesGrabBehaviour.Instance.SetGrabModeActive(false);
        }
        
        public void ShowImage(Texture2D texture, string title)
        {
            // Covers the whole texture, with the pivot at its centre.
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            ShowImage(sprite, title);
        }

        public void HideMediaViewer()
        {
            _videoPlayerObject.SetActive(false);
            _imageViewerObject.SetActive(false);
            GuidesGrabBehaviour.Instance.SetGrabModeActive(true);
        }

        IEnumerator PrepareVideo(string url)
        {
            _videoPlayer.url = url;
            _videoPlayerObject.SetActive(true);

            _videoPlayer.Prepare();

            yield return new WaitUntil(() => _videoPlayer.isPrepared);

            // Frees the previous video's texture before one of the new size is made.
            if (_renderTexture != null)
            {
                _videoPlayer.targetTexture = null;
                _renderTexture.Release();
                Destroy(_renderTexture);
            }
            // Width and height are read only after preparation, when the video's size is known;
            // the texture uses a 16-bit depth buffer.
            RenderTexture renderTexture = new RenderTexture((int)_videoPlayer.width, (int)_videoPlayer.height, 16);
            _renderTexture = renderTexture;
            _videoPlayer.targetTexture = renderTexture;

            _videoImage.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, _videoPlayer.width);
            _videoImage.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, _videoPlayer.height);
            // Resetting the scale makes each new video fit from full size, not from the previous
            // video's shrunk scale.
            _videoImage.rectTransform.localScale = Vector3.one;
            ScaleVideoToFit();

            _videoImage.material = new Material(Shader.Find("Unlit/Texture"));
            _videoImage.material.mainTexture = renderTexture;

            // Plays muted for a tenth of a second so a first frame reaches the texture, then
            // pauses and records the time.
            _videoPlayer.SetDirectAudioMute(0, true);
            _videoPlayer.Play();
            yield return new WaitForSeconds(0.1f);
            _videoPlayer.Pause();
            _videoTime = _videoPlayer.time;

            GuidesGrabBehaviour.Instance.SetGrabModeActive(false);
        }

        IEnumerator Rewind()
        {
            do
            {
                // The loop body runs at least once, so one step always happens even if the state
                // changes before the next frame.
                _videoPlayer.time -= _rewindSpeed;
                yield return null;
            }
            while (_playState == PlayState.Rewinding);

            yield break;
        }

        IEnumerator FastForward()
        {
            do
            {
                _videoPlayer.time += _rewindSpeed;

                yield return null;
            }
            while (_playState == PlayState.Fastforwarding);

            yield break;
        }

        void RestartVideo()
        {
            // Play comes first because ChangeVideoPlayState restores the recorded time; seeking to
            // zero afterwards makes the restart begin at the start.
            if (_playState != PlayState.Playing)
            {
                ChangeVideoPlayState(PlayState.Playing);
            }
            _videoPlayer.time = 0;
        }

        private void ScaleVideoToFit()
        {
            // Shrinks by 5% each call until visible; for example 0.95 × 0.95 gives a scale of
            // about 0.9025 after two steps. If the image can never be fully visible, it stops once
            // the scale no longer changes noticeably.
            Vector3 previousScale = _videoImage.rectTransform.localScale;
            if (!_videoImage.rectTransform.IsFullyVisibleFrom(Camera.main))
            {
                _videoImage.rectTransform.localScale *= 0.95f;
            }
            if (!_videoImage.rectTransform.IsFullyVisibleFrom(Camera.main) && _videoImage.rectTransform.localScale != previousScale)
            {
                ScaleVideoToFit();
            }
        }

        private void Awake()
        {
            // Each newly awakened viewer replaces the previous one as Instance.
            Instance = this;
        }

        private void Start()
        {
            _videoImage.texture = _videoPlayer.texture;
            _playButton.onClick.AddListener(() => ChangeVideoPlayState(PlayState.Playing));
            _pauseButton.onClick.AddListener(() => ChangeVideoPlayState(PlayState.Paused));
            _rewindButton.onClick.AddListener(() => ChangeVideoPlayState(PlayState.Rewinding));
            _fastForwardButton.onClick.AddListener(() => ChangeVideoPlayState(PlayState.Fastforwarding));
            _restartButton.onClick.AddListener(() => RestartVideo());
            // Both panels start hidden, so nothing shows until ShowImage or MaximiseVideo is
            // called.
            _videoPlayerObject.SetActive(false); 
            _imageViewerObject.SetActive(false);
        }

        public enum PlayState
        {
            Paused = 0,
            Playing = 1,
            Rewinding = 2,
            Fastforwarding = 3
        }
    }
}
