using UnityEngine;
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
            AudioSource source = prefab.AddComponent<AudioSource>();
            AudioRecorder recorder = prefab.AddComponent<AudioRecorder>();
            SetSerialized(recorder, "_audioSource", source);
            AudioCaptureManager capturePrefab = prefab.AddComponent<AudioCaptureManager>();
            SetSerialized(capturePrefab, "_audioRecorder", recorder);

            MediaCaptureManager media = Create<MediaCaptureManager>("MediaCapture", "_audioRecorderPrefab", capturePrefab);
            PlayerLoop.RunFrame();
            Assert.Same(media, ApplicationManager.Instance.MediaCaptureManager);

            AudioCaptureManager capture = media.RecordAudio(5);
            bool recorded = false;
            capture.OnAudioRecorded += (bytes, clip) => recorded = true;
            Assert.True(capture.IsRecording);

            // No microphone is present: the recording ends at once with no audio, and the recorder removes itself.
            Assert.True(PlayerLoop.RunUntil(() => capture == null, 60));
            Assert.False(recorded);
            Assert.True(capture.RecordingError);
            Assert.Equal("No Audio Recorded", capture.RecordingErrorMessage);
        }
    }
}
