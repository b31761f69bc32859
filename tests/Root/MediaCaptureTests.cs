/*
 * Drives the media capture managers through MediaCaptureManager with no microphone present. The
 * audio and image recorders are copied from prefabs, report through events, and then destroy
 * themselves. A test waits for that by comparing the component with null, using Unity's overloaded
 * equality that is true once the object is destroyed. The tests also cover stopping a video
 * recording in the frame it starts, and playing, pausing and ending a clip in the playback view.
 * Dictation with no microphone must show the error panel, and closing that panel closes dictation.
 */
using System.Linq;
using Tests.XR;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.General;
using Xunit;

namespace Tests.Root
{
    /// <summary>V21: recording media through the capture manager.</summary>
    public class MediaCaptureTests : RootScene
    {
        [Fact]
        public void V21_RecordAudioWithoutMicrophone()
        {
            // The recorder prefab, as the engine holds it: outside the scene, copied for each recording.
            GameObject prefab = Resources.Load<GameObject>("Tests/AudioRecorder-" + System.Guid.NewGuid().ToString("N"));
            // The AudioSource and recorder are added to the prefab object itself, so each copy
            // carries them already wired together.
            AudioSource source = prefab.AddComponent<AudioSource>();
            AudioRecorder recorder = prefab.AddComponent<AudioRecorder>();
            SetSerialized(recorder, "_audioSource", source);
            AudioCaptureManager capturePrefab = prefab.AddComponent<AudioCaptureManager>();
            SetSerialized(capturePrefab, "_audioRecorder", recorder);

            // Create also sets the manager's private _audioRecorderPrefab field to the prefab's
            // capture component before it starts.
            MediaCaptureManager media = Create<MediaCaptureManager>("MediaCapture", "_audioRecorderPrefab", capturePrefab);
            PlayerLoop.RunFrame();
            Assert.Same(media, ApplicationManager.Instance.MediaCaptureManager);

            AudioCaptureManager capture = media.RecordAudio(5);
            bool recorded = false;
            // The handler is attached before any frame runs, so an event raised during the wait
            // would be recorded.
            capture.OnAudioRecorded += (bytes, clip) => recorded = true;
            Assert.True(capture.IsRecording);

            // No microphone is present: the recording ends at once with no audio, and the recorder removes itself.
            Assert.True(PlayerLoop.RunUntil(() => capture == null, 60));
            Assert.False(recorded);
            Assert.True(capture.RecordingError);
            Assert.Equal("No Audio Recorded", capture.RecordingErrorMessage);
        }

        [Fact]
        public void V21_VideoStoppedBeforeCaptureStarts()
        {
            new GameObject("Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            var go = new GameObject("VideoRecorder");
            // The recorder's fields are set while its object is inactive, so its start-up runs
            // with them in place.
            go.SetActive(false);
            VideoRecorder recorder = go.AddComponent<VideoRecorder>();
            SetSerialized(recorder, "videoRecorderCamera", new GameObject("RecorderCamera"));
            SetSerialized(recorder, "videoCapture", go.GetComponent<Evereal.VideoCapture.VideoCapture>());
            go.SetActive(true);
            recorder.TimeoutTime = 1;

            // Stopped in the frame it starts: nothing is captured, and the next recording still captures.
            recorder.StartRecording();
            // Stopping in the same call sequence as starting means capture never begins.
            // HasStopped must still become true within 600 frames.
            recorder.StopRecording();
            Assert.True(PlayerLoop.RunUntil(() => recorder.HasStopped, 600));
            recorder.StartRecording();
            // One frame between start and stop lets this second recording begin.
            // RecordingCompleted then shows the aborted first recording did not block it.
            PlayerLoop.RunFrame();
            recorder.StopRecording();
            Assert.True(PlayerLoop.RunUntil(() => recorder.HasStopped, 600));
            Assert.True(recorder.RecordingCompleted);
        }

        [Fact]
        public void V21_MediaCaptureAndPlayback()
        {
            GameObject prefab = Resources.Load<GameObject>("Tests/ImageRecorder-" + System.Guid.NewGuid().ToString("N"));
            ImageCaptureManager capturePrefab = prefab.AddComponent<ImageCaptureManager>();
            MediaCaptureManager media = Create<MediaCaptureManager>("MediaCapture", "_imageRecorderPrefab", capturePrefab);
            PlayerLoop.RunFrame();
            Assert.Same(media, ApplicationManager.Instance.MediaCaptureManager);

            // A screenshot at twice the screen's size: the picture comes back decoded from its PNG, and the recorder removes itself.
            ImageCaptureManager capture = media.RecordImage(2);
            Texture2D picture = null;
            capture.OnImageRecorded += texture => picture = texture;
            Assert.True(PlayerLoop.RunUntil(() => capture == null, 60));
            Assert.NotNull(picture);
            // The argument 2 scales both dimensions, so the decoded PNG is exactly twice the
            // screen's width and height.
            Assert.Equal(Screen.width * 2, picture.width);
            Assert.Equal(Screen.height * 2, picture.height);
            // Enumerating the manager's transform yields its children; none remain once the image
            // recorder has removed itself.
            Assert.Empty(media.transform.Cast<Transform>());

            // An audio recording shown in the playback view: it plays to its end and returns to the start.
            var view = new GameObject("AudioPlayback");
            // The view starts inactive; the assertion after Show checks that Show activates it.
            view.SetActive(false);
            AudioSource source = view.AddComponent<AudioSource>();
            AudioPlaybackViewModel playback = view.AddComponent<AudioPlaybackViewModel>();
            SetSerialized(playback, "_audioSource", source);
            ButtonBehaviour play = PlaybackButton("Play"), pause = PlaybackButton("Pause"), stop = PlaybackButton("Stop");
            Slider slider = new GameObject("Position").AddComponent<Slider>();
            SetSerialized(playback, "playButton", play);
            SetSerialized(playback, "pauseButton", pause);
            SetSerialized(playback, "stopButton", stop);
            SetSerialized(playback, "positionSlider", slider);

            // 44100 samples at 44100 Hz in one channel make a one-second clip, short enough to
            // play to its end within the 5000-frame limit below.
            AudioClip clip = AudioClip.Create("Comment", 44100, 1, 44100, false);
            playback.Show(clip);
            Assert.True(view.activeSelf);
            Assert.Same(clip, source.clip);

            playback.OnPlayButtonPressed();
            Assert.True(source.isPlaying);
            Assert.False(play.interactable);
            Assert.True(stop.interactable);

            // Paused part way, playing again resumes at the paused sample.
            PlayerLoop.RunFrames(3);
            playback.OnPauseButtonPressed();
            int paused = source.timeSamples;
            Assert.True(paused > 0);
            Assert.False(source.isPlaying);
            playback.OnPlayButtonPressed();
            // At least, not equal, since playback may already have moved past the paused sample.
            Assert.True(source.timeSamples >= paused);

            // Play becoming interactable again marks the end of the clip; by then stop is disabled
            // and the slider is back at zero.
            Assert.True(PlayerLoop.RunUntil(() => play.interactable, 5000));
            Assert.False(source.isPlaying);
            Assert.False(stop.interactable);
            Assert.Equal(0f, slider.value);

            // Dictating into a field: with no microphone the panel reports why, and closing the error closes the panel.
            Create<DictationManager>("Dictation");
            DictationPanel dictation = SceneWiring.Create<DictationPanel>("DictationPanel");
            ErrorPanelViewModel error = SceneWiring.Get<ErrorPanelViewModel>(dictation, "_errorPanelVM");
            // The error panel is hidden first, so its later activeInHierarchy shows that the
            // dictation panel opened it.
            error.gameObject.SetActive(false);
            TMP_InputField field = new GameObject("Comment").AddComponent<TMP_InputField>();
            dictation.StartDictationForInputField(field);
            // Two frames give the dictation panel time to find there is no microphone and switch
            // to its error state.
            PlayerLoop.RunFrames(2);
            Assert.Equal("Dictation - Error", SceneWiring.Get<TextMeshProUGUI>(dictation, "_panelTitleText").text);
            Assert.True(error.gameObject.activeInHierarchy);
            Assert.StartsWith("No Microphone can be found", SceneWiring.Get<TMP_Text>(error, "_errorText").text);
            error.Close();
            Assert.False(dictation.gameObject.activeSelf);
        }

        /// <summary>
        /// The Button and CanvasGroup are added before ButtonBehaviour, so both already exist on
        /// the object when the behaviour is added.
        /// </summary>
        private static ButtonBehaviour PlaybackButton(string name)
        {
            var go = new GameObject(name);
            go.AddComponent<Button>();
            go.AddComponent<CanvasGroup>();
            return go.AddComponent<ButtonBehaviour>();
        }
    }
}
