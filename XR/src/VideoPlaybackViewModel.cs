/*
 * Plays a recorded video file in a panel built on MediaControllerViewModel, drawing a VideoPlayer
 * into a render texture shown on a RawImage. Show points the player at the file, starts
 * preparation and displays the initial play overlay. Play starts a coroutine that waits for
 * preparation, plays the video and drives the progress slider until playback ends. The private
 * DisplayState is separate from the base _state and only chooses which overlay, hover menu and
 * play or pause icon are visible. _desiredFrameAfterPreparation holds the frame to show once
 * preparation finishes.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

[RequireComponent(typeof(VideoPlayer))]
public class VideoPlaybackViewModel : MediaControllerViewModel
{
	private enum DisplayState
	{
		WaitingForInitialPlay,
		Playing,
		Paused,
		PlaybackComplete,
		None
	}
	
	[Header("Video Playback Specific Fields")] 
	[SerializeField] private GameObject _initialPlayOverlay;
	[SerializeField] private EnableOtherOnHover _playbackHoverMenu;

	[SerializeField] private RenderTexture _renderTexture;
	[SerializeField] private RawImage _rawImage;
	
	[Header("Play Pause Sprite Swap")]
	[SerializeField] private Image _playPauseButtonIconImage;
	[SerializeField] private Sprite _playIcon;
	[SerializeField] private Sprite _pauseIcon;

	public VideoPlayer VideoPlayer
	{
		get { return _videoPlayer; }
	}

	private VideoPlayer _videoPlayer;
	private Coroutine _playbackCoroutine;
	private long _desiredFrameAfterPreparation = 0;
	private DisplayState _currentDisplayState;

	public void Show(string fileName)
	{
		if (_videoPlayer == null)
		{
			_videoPlayer = GetComponent<VideoPlayer>();
		}
		ClearView();
		_desiredFrameAfterPreparation = 0;
		_videoPlayer.url = fileName;
		_videoPlayer.skipOnDrop = true;
		// Removing the handler before adding it keeps exactly one subscription across repeated
		// Show calls.
		_videoPlayer.prepareCompleted -= PrepareCompletedHandler;
		_videoPlayer.prepareCompleted += PrepareCompletedHandler;
		_videoPlayer.Prepare();
		SetInterfaceState(DisplayState.WaitingForInitialPlay);
		Show();
	}

	public void RemoveFile()
	{
		if (_videoPlayer != null)
		{
			if (!string.IsNullOrEmpty(_videoPlayer.url))
			{
				if (File.Exists(_videoPlayer.url))
				{
					// Deletes the file the player currently points at. It does nothing if no file
					// was ever shown.
					File.Delete(_videoPlayer.url);
				}
			}
		}
	}
	
	public override void Close()
	{
		base.Close();
		ClearView();
	}
	
	protected override void Play()
	{
		// Only one monitor coroutine may run; a second one would also drive the slider and could
		// also call Stop.
		if (_playbackCoroutine != null)
		{
			StopCoroutine(_playbackCoroutine);
		}
		base.Play();
		_playbackCoroutine = StartCoroutine(MonitorPlayback());
		SetInterfaceState(DisplayState.Playing);
	}

	protected override void Pause()
	{
		// Remembers the paused frame so the preparation handler can return to it instead of the
		// start.
		_desiredFrameAfterPreparation = _videoPlayer.frame;
		base.Pause();
		_videoPlayer.Pause();
		SetInterfaceState(DisplayState.Paused);
	}

	private void Restart()
	{
		Stop();
		_videoPlayer.Pause();
		// The player is paused before rewinding, so frame 0 is held on screen and the slider shows
		// 0 until Play is pressed.
		_videoPlayer.frame = 0;
		_desiredFrameAfterPreparation = 0;
		SetSlider(0);
		SetInterfaceState(DisplayState.Paused);
	}

	public void OnInitialStartButtonPressed()
	{
		Play();
	}

	public void OnRestartButtonPressed()
	{
		Restart();
	}

	public void OnPlayPauseButtonPressed()
	{
		// Any other state leaves the button without effect.
		switch (_state)
		{
			case MediaState.Playing:
				Pause();
				break;
			case MediaState.Stopped:
			case MediaState.Paused:
				Play();
				break;
		}
	}
	
	private void PrepareCompletedHandler(VideoPlayer source)
	{
		//If we wish to return to a start frame, set the frame so we can display the first frame after preparation
		_videoPlayer.frame = _desiredFrameAfterPreparation;
        //If we wish to be displaying the first frame when returning to the start, step Forward as setting the frame will result in a displayed blank frame. Unpausing will not help but a step forward will display the frame.
		if (_desiredFrameAfterPreparation == 0)
		{
			_videoPlayer.StepForward();
		}
	}

	private void ClearView()
	{
		if (_videoPlayer != null)
		{
			if (_videoPlayer.targetTexture != null)
			{
				GL.Clear(true, true, Color.black);
				if (_renderTexture != null)
				{
					// The player and the RawImage both receive the same new copy of the template
					// texture, so what is drawn and what is shown stay linked.
					RenderTexture videoRenderTexture = RenderTexture.Instantiate(_renderTexture);
					videoRenderTexture.Create();
					_videoPlayer.targetTexture = videoRenderTexture;
					_rawImage.texture = videoRenderTexture;
				}
				else
				{
					RenderTexture currentRenderTexture = RenderTexture.active;
					RenderTexture.active = _videoPlayer.targetTexture;
					RenderTexture.active = currentRenderTexture;
				}
			}
		}
	}
	
	private IEnumerator MonitorPlayback()
	{
		if (!_videoPlayer.isPrepared)
		{
			_videoPlayer.Prepare();
		}
		while (!_videoPlayer.isPrepared)
		{
			yield return null;
		}
		_videoPlayer.Play();
		yield return new WaitUntil(() => _videoPlayer.isPlaying);
		while (_videoPlayer.isPlaying)
		{
			// Frame divided by frame count gives the slider fraction; for example, frame 150 of
			// 600 gives 0.25. A frame count of zero yields 0 instead of a division by zero.
			float progress = _videoPlayer.frameCount == 0 ? 0f : (float)_videoPlayer.frame / _videoPlayer.frameCount;
			SetSlider(progress);
			yield return null;
		}
		// After the loop ends the slider is set once more, unless playback was stopped, so
		// Restart's reset to 0 is not overwritten.
		if (_state != MediaState.Stopped)
		{
			float progress = _videoPlayer.frameCount == 0 ? 0f : (float)_videoPlayer.frame / _videoPlayer.frameCount;
			SetSlider(progress);
		}
		// Only a state still at Playing is treated as reaching the end; it stops playback and
		// shows the completion overlay.
		if (_state == MediaState.Playing)
		{
			Stop();
			SetInterfaceState(DisplayState.PlaybackComplete);
		}
		_playbackCoroutine = null;
	}

	private void SetInterfaceState(DisplayState state)
	{
		_initialPlayOverlay.SetActive(state == DisplayState.WaitingForInitialPlay || state == DisplayState.PlaybackComplete);
		_playbackHoverMenu.gameObject.SetActive(state == DisplayState.Playing || state == DisplayState.Paused);
		// While paused, the hover menu ignores hover and its managed objects are switched on, so
		// the controls stay visible.
		_playbackHoverMenu.MuteHoverOverResponse = state == DisplayState.Paused;
		if (state == DisplayState.Paused)
		{
			_playbackHoverMenu.SetManagedObjectsStates(true);
		}
		_playPauseButtonIconImage.sprite = state == DisplayState.Playing ? _pauseIcon : _playIcon;
		
		_currentDisplayState = state;
	}

	private void OnDisable()
	{
		// Disabling the panel mid-playback pauses it, which saves the current frame for the next
		// preparation.
		if (_playbackCoroutine != null)
		{
			Pause();
		}
	}
}
