using UnityEngine;

/// <summary>
/// Simple behaviour that hints to the <see cref="WorldSpaceDirectionIndicator"/> behaviour
/// when something should grab the viewer's attention.
/// </summary>
public class WorldSpaceAttentionGrabber : MonoBehaviour
{
    [SerializeField] private float _timeBeforeGrabAttention = 5.0f;
    public float TimeBeforeGrabAttention => _timeBeforeGrabAttention;

    [SerializeField] private float _pulseFrequency = 2.0f;
    public float PulseFrequency => _pulseFrequency;

    /// <summary>
    /// Instance must already be set by the indicator's Awake. The last grabber to wake replaces any
    /// earlier target.
    /// </summary>
    private void Awake()
    {
        WorldSpaceDirectionIndicator.Instance.SetTarget(this);
    }

    private void OnDestroy()
    {
        WorldSpaceDirectionIndicator.Instance.NotifyDestroyed(this);
    }
}
