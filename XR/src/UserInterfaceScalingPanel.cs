/*
 * Lets the user choose the interface scale with a slider. Initialise runs its body only once: it
 * records this instance and copies the menu manager's current scaling value into the slider.
 * Releasing the slider later writes the slider value back to that manager.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Manager to allow the user to select the UI Scaling.
/// </summary>
public class UserInterfaceScalingPanel : MonoBehaviour
{
    #region Inspector

    [SerializeField]
    private Slider _scalingSlider = default;

    #endregion

    #region Private Fields

    private InteractionMenuManager _menuManager = default;
    private bool _hasInitialised = default;

    #endregion

    #region Accessors

    /// <summary>
    /// Instance accessor.
    /// </summary>
    public static UserInterfaceScalingPanel Instance { get; private set; }

    #endregion

    #region Init & Destroy

    public void Initialise()
    {
        if (!_hasInitialised)
        {
            Instance = this;

            _menuManager = InteractionMenuManager.Instance;
            _scalingSlider.value = _menuManager.InterfaceScalingValue;

            _hasInitialised = true;
        }
    }

    public void OnScalingSliderReleased()
    {
        // Until Initialise has run the manager is still null, so a release before then changes
        // nothing.
        if (_menuManager != null)
        {
            _menuManager.InterfaceScalingValue = _scalingSlider.value;
        }
    }

    public void SetEnabledState(bool enabled)
    {
        gameObject.SetActive(enabled);
    }

    #endregion
}
