/*
 * Holds the current XR device platform and maps it to a UI icon, a controller model and a coarse
 * PlatformType. SetDevicePlatform stores the platform that the other lookups read.
 * GetDevicePlatformType converts it once and caches the result, so the platform should be set
 * before the first call. The static Instance is taken by the first DeviceManager to run Awake.
 */
using System;
using UnityEngine;

public class DeviceManager : MonoBehaviour
{
    /// <summary>
    /// Each member is one bit so that values can be combined; None is 0.
    /// </summary>
    [Flags]
    public enum PlatformType //Flags to make specific platforms/sub-platforms
    {
        None,
        Desktop = 1 << 0,
        VR = 1 << 1,
        VR_Android = 1 << 2,
        HoloLens = 1 << 3,
    }

    [SerializeField]
    private XRServer.DevicePlatform _devicePlatform;
    
    [Header("Device Icons")]
    [SerializeField]
    private Sprite _desktopIcon;
    [SerializeField]
    private Sprite _viveIcon;
    [SerializeField]
    private Sprite _oculusIcon;
    [SerializeField]
    private Sprite _windowsMRIcon;
    [SerializeField]
    private Sprite _indexIcon;
    [SerializeField]
    private Sprite _holoLensIcon;
    [SerializeField]
    private Sprite _holoLens2Icon;
    [SerializeField]
    private Sprite _magicLeapIcon;

    [Header("Device Controller Models")]
    [SerializeField]
    private GameObject _defaultController;
    [SerializeField]
    private GameObject _viveController;
    [SerializeField]
    private GameObject _oculusController;
    [SerializeField]
    private GameObject _windowsMRController;
    [SerializeField]
    private GameObject _indexController;
    [SerializeField]
    private GameObject _focus3RightController;
    [SerializeField]
    private GameObject _focus3LeftController;
    [SerializeField]
    private GameObject _handController;

    /// <summary>
    /// Assigned only by the first instance to run Awake; later instances leave it unchanged.
    /// </summary>
    public static DeviceManager Instance;

    /// <summary>
    /// Null until GetDevicePlatformType finds a matching platform, after which it is returned
    /// unchanged.
    /// </summary>
    private PlatformType? _platformType;

    public void SetDevicePlatform(XRServer.DevicePlatform devicePlatform)
    {
        _devicePlatform = devicePlatform;
    }

    public XRServer.DevicePlatform GetDevicePlatform()
    {
        return _devicePlatform;
    }

    /// <summary>
    /// Vive and Focus 3 share the Vive icon, and any platform not listed gives null.
    /// </summary>
    public Sprite GetDevicePlatformIcon(XRServer.DevicePlatform devicePlatform)
    {
        switch (devicePlatform)
        {
            case (XRServer.DevicePlatform.Desktop):
                return _desktopIcon;
            case (XRServer.DevicePlatform.Vive):
            case (XRServer.DevicePlatform.HTCFocus3):
                return _viveIcon;
            case (XRServer.DevicePlatform.Oculus):
                return _oculusIcon;
            case (XRServer.DevicePlatform.WindowsMR):
                return _windowsMRIcon;
            case (XRServer.DevicePlatform.Index):
                return _indexIcon;
            case (XRServer.DevicePlatform.HoloLens):
                return _holoLensIcon;
            case (XRServer.DevicePlatform.HoloLens2):
                return _holoLens2Icon;
            case (XRServer.DevicePlatform.MagicLeap):
                return _magicLeapIcon;
            default:
                return null;
        }
    }

    public GameObject GetDevicePlatformController(XRServer.DevicePlatform devicePlatform, bool primaryController)
    {
        // A fresh container is made on every call; the caller receives the container, not the
        // model itself.
        GameObject controllers = new GameObject("ControllerContainer");
        GameObject controller = null;

        switch (devicePlatform)
        {
            case (XRServer.DevicePlatform.Vive):
                controller = Instantiate(_viveController);
                break;
            case (XRServer.DevicePlatform.Oculus):
                controller = Instantiate(_oculusController);
                break;
            case (XRServer.DevicePlatform.WindowsMR):
                controller = Instantiate(_windowsMRController);
               break;
            case (XRServer.DevicePlatform.Index):
                controller = Instantiate(_indexController);
                break;
            case (XRServer.DevicePlatform.HTCFocus3):
                if(primaryController)
                {
                    controller = Instantiate(_focus3RightController);
                }
                else
                {
                    controller = Instantiate(_focus3LeftController);
                }
                break;
            case (XRServer.DevicePlatform.HoloLens2):
                controller = Instantiate(_handController);
                break;
            default:
                // Platforms without a model, such as Desktop, still get an empty child so the
                // steps below run.
                controller = new GameObject("EmptyController");
                break;
        }

        // Instantiated copies keep the prefab's active flag, so the model is switched on
        // explicitly.
        controller.SetActive(true);
        // The new container sits at the world origin with identity rotation, so keeping the world
        // transform leaves the model's local values equal to its prefab values.
        controller.transform.SetParent(controllers.transform, true);
        // A secondary controller is mirrored across x, e.g. position (0.1, 0, 0) with scale (1, 1,
        // 1) becomes (-0.1, 0, 0) with (-1, 1, 1). Focus 3 is skipped because it has a separate
        // left-hand model.
        if(!primaryController && devicePlatform != XRServer.DevicePlatform.HTCFocus3)
        {
            Vector3 pos = controller.transform.localPosition;
            controller.transform.localPosition = new Vector3(-pos.x, pos.y, pos.z);
            Vector3 scale = controller.transform.localScale;
            controller.transform.localScale = new Vector3(-scale.x, scale.y, scale.z);
        }

        return controllers;
    }

    /// <summary>
    /// Converting the device platform to one of the curated platform types
    /// Should be used for UI type checks not input type checks (better to
    /// use specific platforms - Left/Right controller, HoloLens1 vs HoloLens2)
    /// </summary>
    /// <returns></returns>
    public PlatformType? GetDevicePlatformType()
    {
        //Check the cached value
        if (_platformType.HasValue)
            return _platformType;

        //Determine the current device platform conversion to a simpler platform type
        switch (_devicePlatform)
        {
            case (XRServer.DevicePlatform.Desktop):
                _platformType = PlatformType.Desktop;
                break;
            case (XRServer.DevicePlatform.Vive):
            case (XRServer.DevicePlatform.Oculus):
            case (XRServer.DevicePlatform.WindowsMR):
            case (XRServer.DevicePlatform.Index):
            case (XRServer.DevicePlatform.HTCFocus3):
                _platformType = PlatformType.VR;
                break;
            case (XRServer.DevicePlatform.HoloLens):
            case (XRServer.DevicePlatform.HoloLens2):
            case (XRServer.DevicePlatform.MagicLeap):
                // MagicLeap is grouped with both HoloLens models under the HoloLens type.
                _platformType = PlatformType.HoloLens;
                break;
        }

        return _platformType;
    }

    #region Unity Functions
    private void Awake()
    {
        if (Instance == null)
            Instance = this;
    }
    #endregion
}
