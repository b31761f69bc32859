// Stand-in for the Unity engine's UnityEngine.Windows.Speech: this machine has no speech service or microphone, so dictation fails when started.
using System;

namespace UnityEngine.Windows.Speech
{
    public enum SpeechSystemStatus { Stopped = 0, Running = 1, Failed = 2 }
    public enum ConfidenceLevel { High = 0, Medium = 1, Low = 2, Rejected = 3 }

    public enum DictationCompletionCause
    {
        Complete = 0, AudioQualityFailure = 1, Canceled = 2, TimeoutExceeded = 3, PauseLimitExceeded = 4,
        NetworkFailure = 5, MicrophoneUnavailable = 6, UnknownError = 7
    }

    public sealed class DictationRecognizer : IDisposable
    {
        public delegate void DictationResultDelegate(string text, ConfidenceLevel confidence);
        public delegate void DictationHypothesisDelegate(string text);
        public delegate void DictationCompletedDelegate(DictationCompletionCause cause);
        public delegate void DictationErrorHandler(string error, int hresult);

        /// <summary>
        /// None of these events is raised by this stub except DictationComplete from Start, unlike
        /// Unity, where a running session also delivers results, hypotheses and errors.
        /// </summary>
        public event DictationResultDelegate DictationResult;
        public event DictationHypothesisDelegate DictationHypothesis;
        public event DictationCompletedDelegate DictationComplete;
        public event DictationErrorHandler DictationError;

        public SpeechSystemStatus Status { get; private set; } = SpeechSystemStatus.Stopped;
        public float InitialSilenceTimeoutSeconds { get; set; } = 5f;

        /// <summary>No microphone is present: the session ends at once with that cause.</summary>
        public void Start()
        {
            Status = SpeechSystemStatus.Failed;
            DictationComplete?.Invoke(DictationCompletionCause.MicrophoneUnavailable);
        }

        public void Stop() => Status = SpeechSystemStatus.Stopped;
        public void Dispose() => Stop();
    }
}
