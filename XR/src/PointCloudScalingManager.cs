using TMPro;
using Solrelia.InteractionMenu;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Class that manages point cloud size modifications by updating a material
/// </summary>
/// <remarks>
/// Point cloud sizes aren't saved per project, but rather per device and app installation
/// </remarks>
public class PointCloudScalingManager : MonoBehaviour
{
    [SerializeField]
    private InteractionMenuToggle _pointCloudSizeToggle;
    [SerializeField]
    private Slider _sizeSlider;
    [SerializeField]
    private TextMeshProUGUI _sizeValueText;

    [Header("Material Properties")]
    [SerializeField]
    private string _valueName = "_Size";

    [Header("Materials")]
    [SerializeField]
    private Material[] _pointCloudMaterials;

    /// <summary>
    /// Size is stored in PlayerPrefs, so it is kept per device and installation.
    /// </summary>
    private const string POINT_CLOUD_PLAYER_PREF = "PointCloudSize";

    // This behaviour is designed with the thought that spot size can be 0.01 - 10
    // Whilst it can't go below 0.001 anyway, so the values below will be somewhere around there!
    private const float DEFAULT_POINT_SCALE = 0.04f;
    /// <summary>
    /// The slider value is divided by this: a value of 8 gives 0.04, the default point scale.
    /// </summary>
    private const float SLIDER_DIVISION_AMOUNT = 200.0f;

    private float _currentPointTargetScale = DEFAULT_POINT_SCALE;
    private float _currentModelScale = 1.0f;

    private bool _initialised;
    private int _valueID;

    /// <summary>
    /// Instance of this manager
    /// </summary>
    public static PointCloudScalingManager Instance { get; private set; }

    /// <summary>
    /// Initialises this manager
    /// </summary>
    public void Initialise()
    {
        if (_initialised == false)
        {
            // Instance is only set once Initialise runs, so it is null before Start unless this is
            // called earlier.
            Instance = this;
            _initialised = true;

            // The property ID is cached once; renaming _valueName after this has no effect.
            _valueID = Shader.PropertyToID(_valueName);

            // Mark the size toggle as externally managed
            _pointCloudSizeToggle.IsExternallyManaged = true;
            _pointCloudSizeToggle.SetCanIgnoreResetRequests(true);

            float scaleValue = 0;

            // If we have a player pref, use it and set the slider to that, else set slider and player pref default value
            if (PlayerPrefs.HasKey(POINT_CLOUD_PLAYER_PREF))
            {
                scaleValue = PlayerPrefs.GetFloat(POINT_CLOUD_PLAYER_PREF);
            }
            else
            {
                // The default slider value 8 matches DEFAULT_POINT_SCALE (8 / 200 = 0.04, shown as
                // 4.0 cm).
                scaleValue = 8.0f;
                PlayerPrefs.SetFloat(POINT_CLOUD_PLAYER_PREF, scaleValue);
            }

            // Setting the slider may raise its change event, which also saves the value and
            // applies the scale.
            _sizeSlider.value = scaleValue;
            SetScaleFromValue(scaleValue);
        }
    }

    /// <summary>
    /// Sets the available state of this toggle
    /// </summary>
    public void SetAvailableState(bool pointCloudScalingAvailable)
    {
        _pointCloudSizeToggle.SetSelectableActiveState(pointCloudScalingAvailable);
    }

    /// <summary>
    /// Called when the value changes for the point size slider
    /// </summary>
    public void OnPointSizeSliderValueChanged(float value)
    {
        SetPlayerPrefValue(value);
        SetScaleFromValue(value);
    }

    /// <summary>
    /// Sets the scale of the point cloud materials from a given value
    /// </summary>
    private void SetScaleFromValue(float value)
    {
        // Example: slider 10 gives 0.05, shown as 5.0 cm.
        _currentPointTargetScale = value / SLIDER_DIVISION_AMOUNT;

        // Format and update the text on the slider label - to make it look nice! (equals user scale * 100 for cm representation) 
        _sizeValueText.text = $"{(_currentPointTargetScale * 100.0f):0.0} cm";

        SetMaterialScales();
    }

    /// <summary>
    /// Sets all materials with the appropriate scale calculation
    /// </summary>
    private void SetMaterialScales()
    {
        //The scale is what the user selected target scale for the spot size multiplied by the model scale (that affects the point cloud!)
        float scale = _currentPointTargetScale * _currentModelScale;

        if (_pointCloudMaterials != null)
        {
            foreach (Material m in _pointCloudMaterials)
            {
                // Material assets are changed directly, so in the editor the value persists after
                // play mode and all users of the material change.
                m.SetFloat(_valueID, scale);
            }
        }
    }

    /// <summary>
    /// Called when the model has been scaled
    /// </summary>
    public void OnModelScaleChanged(float value)
    {
        // Example: target 0.04 with model scale 2 gives a material size of 0.08.
        _currentModelScale = value;

        SetMaterialScales();
    }

    /// <summary>
    /// Sets the value of the player pref for point cloud size
    /// </summary>
    private void SetPlayerPrefValue(float value)
    {
        PlayerPrefs.SetFloat(POINT_CLOUD_PLAYER_PREF, value);
    }

    /// <summary>
    /// Initialises this object instance
    /// </summary>
    private void Start()
    {
        Initialise();
    }

    /// <summary>
    /// Handles destroy
    /// </summary>
    private void OnDestroy()
    {
        // Restores defaults on the shared materials so they do not keep the last scale after this
        // manager is gone.
        _currentPointTargetScale = DEFAULT_POINT_SCALE;
        _currentModelScale = 1.0f;
        SetMaterialScales();
    }
}
