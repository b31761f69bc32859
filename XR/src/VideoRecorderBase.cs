using UnityEngine;

/// <summary>
///     Base class for components that record video.
/// </summary>
public abstract class VideoRecorderBase : MonoBehaviour
{
    public abstract void StopRecording();

    /// <summary>
    /// Overrides may compute the value instead; VideoRecorder ignores the protected setter.
    /// </summary>
    public virtual string FileName { get; protected set; }
}
