using UnityEngine;

/// <summary>
/// Monitors this objects scale
/// Use case: A user can load point clouds into the AR environment and also arbitrarily scale them
///           so we want the scale tool to update its scaling factor to keep the scaling consistent
/// </summary>
public class ModelScaleMonitoringBehaviour : MonoBehaviour
{
    /// <summary>
    /// Counted in frames: with 5 the check runs every 7th frame, because the compare happens before
    /// the increment and the counter resets to 0.
    /// </summary>
    [SerializeField]
    private int _checkFrequency = 5;

    private PointCloudScalingManager _pointCloudScalingManager;

    private float _previousScale;
    private float _frames;

    /// <summary>
    /// Initialises this object
    /// </summary>
    private void Awake()
    {
        // Instance is set in the manager's Initialise, which may run after this Awake; if it was
        // null here, changes are never reported.
        _pointCloudScalingManager = PointCloudScalingManager.Instance;
    }

    /// <summary>
    /// Update, called per frame
    /// </summary>
    private void Update()
    {
        // _frames is a float used only as a counter.
        if (_frames++ > _checkFrequency)
        {
            _frames = 0;

            // Only x is read; the scale is treated as uniform.
            float localScale = transform.localScale.x;

            // _previousScale starts at 0, so the first check always reports the scale, even when
            // it is 1.
            if (localScale != _previousScale)
            {
                _previousScale = localScale;

                if (_pointCloudScalingManager != null)
                {
                    _pointCloudScalingManager.OnModelScaleChanged(localScale);
                }
            }
        }
    }

    /// <summary>
    /// Handles destroy
    /// </summary>
    private void OnDestroy()
    {
        if (_pointCloudScalingManager != null)
        {
            // Resets to an unscaled model so other point clouds are not left using this model's
            // scale.
            _pointCloudScalingManager.OnModelScaleChanged(1.0f);
        }
    }
}
