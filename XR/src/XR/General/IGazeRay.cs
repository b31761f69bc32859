namespace XR.General
{
    /// <summary>
    /// The source of a gaze ray, handed to gaze and selection handlers. The desktop gaze manager
    /// passes null for now, so handlers must not read from it.
    /// </summary>
    public interface IGazeRay
    {
    }
}
