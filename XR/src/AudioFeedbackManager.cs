using UnityEngine;
using XR.General;

/// <summary>
/// AudioFeedbackManager provides a management object for playing audio feedback for particular
/// scene interactions.
/// </summary>
public class AudioFeedbackManager : BaseAudioFeedbackManager
{
    #region Accessors
    /// <summary>
    /// Instance accessor.
    /// </summary>
    public new static AudioFeedbackManager Instance
    {
        // This casts the shared base instance; if that instance is a different subclass of
        // BaseAudioFeedbackManager, the cast throws InvalidCastException.
        get
        {
            return (AudioFeedbackManager)_instance;
        }
    }
    #endregion
}
