/*
 * Holds the read-only status shared by the audio and video capture managers: a progress fraction,
 * an active-recording flag, and an error flag with its message, all written by subclasses.
 */
using UnityEngine;

public class ContinuousMediaCaptureManagerBase : MonoBehaviour
{
    protected double _progress;
    public double Progress
    {
        get { return _progress; }
    }
	
    protected bool _isRecording;
    public bool IsRecording
    {
        get { return _isRecording; }
    }

    protected string _recordingErrorMessage;
    public string RecordingErrorMessage
    {
        get { return _recordingErrorMessage; }
    }

    protected bool _recordingError;
    public bool RecordingError
    {
        get { return _recordingError; }
    }
}
