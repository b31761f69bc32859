using UnityEngine;
using TMPro;

/// <summary>
/// Passes the slider value to the wall manager; only walls drawn afterwards use the new height.
/// </summary>
public class WallHeightSliderBehaviour : MonoBehaviour
{
    [SerializeField] private TMP_Text _wallHeightText;

    private DynamicWallManager _wallManager;

    /// <summary>
    /// Start is called on the frame when a script is enabled just before
    /// any of the Update methods is called the first time.
    /// </summary>
    private void Start()
    {
        _wallManager = DynamicWallManager.Instance;
    }

    public void OnHeightSliderValueChanged(float height)
    {
        _wallManager.WallHeight = height;
        // The value is shown unrounded, for example 2.5 shows as "Wall Height: 2.5m".
        _wallHeightText.text = $"Wall Height: {height}m";
    }
}
