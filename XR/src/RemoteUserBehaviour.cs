/*
 * Shows another session participant: network code pushes target poses for the head, both
 * controllers and the laser pointer through the Set methods, and Update eases the visible objects
 * toward those targets every frame with SmoothDamp and Lerp. SetUserData builds the avatar from
 * AvatarData, picking a body prefab, the headset or glasses and controller models that match the
 * device platform, and tinting the body, pointer and pins with the user's colour. Start moves the
 * controller placeholders and pointer up to the grandparent, and OnDestroy destroys them and every
 * pin because they no longer go away with this object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using XR;
using XRServer;

public class RemoteUserBehaviour : MonoBehaviour, IRemoteUser, IPointerClickHandler
{
    #region Variables

    /// <summary>
    /// Raised at the end of SetHostState with the new host flag.
    /// </summary>
    public Action<bool> HostStatusChanged;
    public Action<bool> AvatarVisbilityChanged;

    [Header("Name Badge Elements")]
    [SerializeField] private TextMeshProUGUI avatarName;
    [SerializeField] private GameObject hostText;
    [SerializeField] private Image devicePlatformImage;
    [SerializeField] private Image backingPanelImage;
    [SerializeField] private GameObject _hostIndicatorImage;
    /// <summary>
    /// Backing panel colour of the name badge when the user is not host; hostUserColor is used when
    /// they are.
    /// </summary>
    [SerializeField] private Color passiveUserColor = Color.black;
    [SerializeField] private Color hostUserColor = Color.cyan;

    [Header("Avatar Transforms")]
    [SerializeField] private Transform avatarContainer;
    [SerializeField] private Transform neckJoint;
    [SerializeField] private Transform torsoContainer;

    [Header("Avatar Prefabs")]
    [SerializeField] private AvatarOptions maleOptions;
    [SerializeField] private AvatarOptions femaleOptions;
    /// <summary>
    /// Prefab set for one body type; SetUserData chooses maleOptions or femaleOptions from
    /// AvatarData.isMale and instantiates its torso under torsoContainer.
    /// </summary>
    [Serializable] public struct AvatarOptions
    {
        public GameObject torso;
        public GameObject headHair;
        public GameObject headNoHair;
        public GameObject capHair;
        public GameObject capNoHair;
        public GameObject glasses;
        public GameObject goggles;
    }

    [Header("Pointer")]
    [SerializeField] private Transform pointerTransform;
    [SerializeField] private Transform pointer;
    [SerializeField] private Transform cursor;
    [SerializeField] private Transform pointerStart;
    [SerializeField] private Transform pointerEnd;
    /// <summary>
    /// SmoothDamp velocity for the network transform; it must persist between frames for the
    /// damping to stay continuous.
    /// </summary>
    private Vector3 _positionVel = Vector3.zero;
    private AvatarData _avatarData;
    /// <summary>
    /// Parent transform of this object; Update moves it instead of this object's own transform.
    /// </summary>
    private Transform _networkTransform;
    /// <summary>
    /// Target pose from SetTargetTransform, applied to _networkTransform in local space.
    /// </summary>
    private Vector3 _position;
    private Quaternion _rotation;
    private RectTransform _nameBadgeRectTransform;
    private Sprite _devicePlatformSprite;
    private string _sharedAnchorId;
    private bool _fullPointer;
    /// <summary>
    /// Last transmit flag from SetPointerTransform; Update only moves the pointer while it is true.
    /// </summary>
    private bool _pointerVisible;
    private Vector3 _pointerPosition;
    private Quaternion _pointerRotation;
    private float _pointerLength;
    private Vector3 _pointerPositionVel = Vector3.zero;
    /// <summary>
    /// Only z changes: it is half the pointer length, which puts the beam's centre halfway along
    /// it, e.g. length 2 gives scale.z 2 and localPosition.z 1.
    /// </summary>
    private Vector3 _pointerOffset = Vector3.zero;
    /// <summary>
    /// Fixed 0.002 cross-section in x and y; z is overwritten with the pointer length before use.
    /// </summary>
    private Vector3 _pointerScale = new Vector3(0.002f, 0.002f, 0f);
    /// <summary>
    /// z is set to the pointer length so the cursor sits at the beam tip.
    /// </summary>
    private Vector3 _cursorPosition = Vector3.zero;

    [Header("Pointer MeshRenderers")]
    [SerializeField] private MeshRenderer pointerRenderer;
    [SerializeField] private MeshRenderer cursorRenderer;
    [SerializeField] private MeshRenderer pointerStartRenderer;
    [SerializeField] private MeshRenderer pointerEndRenderer;

    [Header("Controllers")]
    [SerializeField] private Transform[] _controllerPlaceholders;
    [SerializeField] private GameObject[] _oculusControllers;
    [SerializeField] private GameObject[] _viveControllers;
    [SerializeField] private GameObject[] _indexcontrollers;
    [SerializeField] private GameObject[] _mrControllers;
    [SerializeField] private GameObject[] _focus3Controllers;
    [SerializeField] private MeshRenderer[] _capsuleControllers;
    /// <summary>
    /// Latest controller targets from SetControllerTransform, with their SmoothDamp velocities and
    /// Lerp rotations below.
    /// </summary>
    private Vector3 _primaryControllerPosition = Vector3.zero;
    private Vector3 _secondaryControllerPosition = Vector3.zero;
    private Vector3 _primaryControllerVelocity = Vector3.zero;
    private Vector3 _secondaryControllerVelocity = Vector3.zero;
    private Quaternion _primaryControllerRotation = Quaternion.identity;
    private Quaternion _secondaryControllerRotation = Quaternion.identity;

    // key = pointer index
    private Dictionary<int, GameObject> _pointerPinDictionary = new Dictionary<int, GameObject>();
    /// <summary>
    /// Per-user copy of the shared pin material, so setting this user's colour leaves other users'
    /// pointers unchanged.
    /// </summary>
    private Material _pointerMaterial;
    /// <summary>
    /// Pin prefab fetched in Start; CreatePointerPin clones it.
    /// </summary>
    private GameObject _pointerPin;

    // Host stuff
    private bool _isHost;

    // Visibility
    private bool _avatarVisbility;

    /// <summary>
    /// Read back from the badge text, so it only holds the name after SetUserData.
    /// </summary>
    public string UserName => avatarName.text;
    public string SharedAnchorId => _sharedAnchorId;
    public Sprite DevicePlatformSprite => _devicePlatformSprite;

    public bool IsRemoteUserHost => _isHost;

    #endregion

    #region Interaction

    public void OnPointerClick(PointerEventData eventData)
    {
        PromoteUserToHost();
    }

    /// <summary>
    /// Makes this user the host
    /// </summary>
    public void PromoteUserToHost()
    {
        // Only the local active host may hand over hosting, and only while the application allows
        // host changes.
        if (ApplicationManager.Instance.CanChangeHost && BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost)
        {
            BaseNetworkClientMain.Instance.ChangeHost(gameObject.NetworkID());
        }
    }

    #endregion

    #region Network Transform

    /// <summary>
    /// Set the target position and rotation
    /// </summary>
    public void SetTargetTransform(Vector3 position, Vector3 rotation)
    {
        _position = position;
        // Rotation arrives as Euler angles in degrees and is kept as a quaternion for Lerp in
        // Update.
        _rotation = Quaternion.Euler(rotation);
    }

    #endregion

    #region Setup

    public void SetUserData(AvatarData data)
    {
        _avatarData = data;

        avatarName.text = data.userName;

        AvatarOptions options;
        options = data.isMale ? maleOptions : femaleOptions;

        var torsoContainerGameObject = avatarContainer.gameObject;

        // worldPositionStays is false, so the neck keeps its local offset under avatarContainer.
        neckJoint.SetParent(torsoContainerGameObject.transform, false);

        // Each call instantiates a new torso under torsoContainer.
        var torso = Instantiate(options.torso, torsoContainer);

        AvatarNeckTracking nT = torso.GetComponent<AvatarNeckTracking>();
        // The neck tracker is given this object's parent, the transform Update moves.
        nT.AvatarParent = transform.parent;

        // With a headset, one head model matches the platform: the Oculus model also covers
        // WindowsMR and HTCFocus3, and the HoloLens model covers both HoloLens versions.
        if (data.eyewear == AvatarEyewear.HMD)
        {
            nT.ViveModel.SetActive(data.devicePlatform == DevicePlatform.Vive);
            nT.IndexModel.SetActive(data.devicePlatform == DevicePlatform.Index);
            nT.OculusModel.SetActive(data.devicePlatform == DevicePlatform.Oculus || data.devicePlatform == DevicePlatform.WindowsMR || data.devicePlatform == DevicePlatform.HTCFocus3);
            nT.HololensModel.SetActive(data.devicePlatform == DevicePlatform.HoloLens || data.devicePlatform == DevicePlatform.HoloLens2);
        }
        else if (data.eyewear == AvatarEyewear.Glasses)
        {
            nT.GlassesModel.SetActive(true);
        }

        foreach (MeshRenderer cr in _capsuleControllers)
        {
            // Capsules stand in for controllers on any platform without its own controller set;
            // HoloLens, for example, gets capsules.
            cr.enabled = data.devicePlatform != DevicePlatform.Index && data.devicePlatform != DevicePlatform.Vive && data.devicePlatform != DevicePlatform.Oculus && data.devicePlatform != DevicePlatform.WindowsMR && data.devicePlatform != DevicePlatform.HTCFocus3;
        }

        // Each controller set below is active only for its own platform, so at most one set is on.
        foreach (GameObject vc in _viveControllers)
        {
            vc.SetActive(data.devicePlatform == DevicePlatform.Vive);
        }

        foreach (GameObject oc in _oculusControllers)
        {
            oc.SetActive(data.devicePlatform == DevicePlatform.Oculus);
        }

        foreach (GameObject mc in _mrControllers)
        {
            mc.SetActive(data.devicePlatform == DevicePlatform.WindowsMR);
        }

        foreach (GameObject ic in _indexcontrollers)
        {
            ic.SetActive(data.devicePlatform == DevicePlatform.Index);
        }

        foreach (GameObject fC in _focus3Controllers)
        {
            fC.SetActive(data.devicePlatform == DevicePlatform.HTCFocus3);
        }

        SkinnedMeshRenderer smr = torso.GetComponentInChildren<SkinnedMeshRenderer>();
        // The body's first material is copied so the tint applies to this avatar alone.
        Material mat = new Material(smr.materials[0]);
        mat.SetColor("_Color", data.colour);
        smr.materials[0] = mat;
        smr.materials[0].color = data.colour;

        // Created here or in Start, whichever runs first; the null check keeps a single copy per
        // user.
        if (_pointerMaterial == null) _pointerMaterial = Instantiate(MultiUserManager.Instance.GetPointerPinMaterial());
        _pointerMaterial.color = data.colour;

        // All four pointer parts share one material, so a later colour change reaches every part.
        pointerRenderer.material = _pointerMaterial;
        cursorRenderer.material = _pointerMaterial;
        pointerStartRenderer.material = _pointerMaterial;
        pointerEndRenderer.material = _pointerMaterial;

        // Kept for DevicePlatformSprite as well as shown on the badge.
        _devicePlatformSprite = DeviceManager.Instance.GetDevicePlatformIcon(data.devicePlatform);
        devicePlatformImage.sprite = _devicePlatformSprite;

        // The platform icon is switched on only for a real platform; None leaves it as it was.
        if (data.devicePlatform != DevicePlatform.None)
        {
            devicePlatformImage.gameObject.SetActive(true);
        }

        // The minimap entry is optional; when present it is labelled with the name, teleports here
        // on selection and takes the user's colour.
        var minimapElement = GetComponent<Solrelia.Minimap.MinimapElement>();
        if (minimapElement != null)
        {
            minimapElement.SetElementTooltip(UserName, "Select to Teleport to User");
            minimapElement.SetOnSelectedAction(() => TeleportToThisUser());
            minimapElement.SetSecondaryColor(data.colour);
        }

        UpdateNameBadgeLayout();

        // New avatars follow the application's current show-avatars setting.
        SetAvatarState(ApplicationManager.Instance.IsShowingAvatars);
    }

    public void SetAnchorId(string id)
    {
        _sharedAnchorId = id;
    }

    public void SetHostState(bool isHost)
    {
        _isHost = isHost;

        // A host gets a 60 pt bold name, others 48 pt normal.
        avatarName.fontSize = isHost ? 60f : 48f;
        avatarName.fontStyle = isHost ? FontStyles.Bold : FontStyles.Normal;

        hostText.SetActive(isHost);

        backingPanelImage.color = isHost ? hostUserColor : passiveUserColor;
        _hostIndicatorImage.SetActive(isHost);

        UpdateNameBadgeLayout();

        // Listeners are notified only after the badge is restyled.
        if (HostStatusChanged != null) HostStatusChanged(_isHost);
    }

    #endregion

    #region Update

    /// <summary>
    /// Sets the state of the users body 
    /// </summary>
    public void SetAvatarState(bool isShowing)
    {
        _avatarVisbility = isShowing;

        // Only avatarContainer is toggled; the controllers and pointer were moved out of this
        // hierarchy in Start and stay visible.
        avatarContainer.gameObject.SetActive(_avatarVisbility);
    }

    /// <summary>
    /// Set the controller transforms
    /// </summary>
    public void SetControllerTransform(Vector3 pPosition, Vector3 pRotation, Vector3 sPosition, Vector3 sRotation)
    {
        // The primary placeholder is shown on the first update.
        if (!_controllerPlaceholders[0].gameObject.activeInHierarchy)
        {
            _controllerPlaceholders[0].gameObject.SetActive(true);
        }

        // A zero secondary position counts as no second controller, so that placeholder appears
        // only once a non-zero position arrives; neither is hidden again here.
        if (!_controllerPlaceholders[1].gameObject.activeInHierarchy && sPosition != Vector3.zero)
        {
            _controllerPlaceholders[1].gameObject.SetActive(true);
        }

        _primaryControllerPosition = pPosition;
        _secondaryControllerPosition = sPosition;
        _primaryControllerRotation = Quaternion.Euler(pRotation);
        _secondaryControllerRotation = Quaternion.Euler(sRotation);
    }

    /// <summary>
    /// Set pointer visible bit to true, transform values that get updated with update function, but are remembered when toggling the whole pointer off/on
    /// </summary>
    public void SetPointerTransform(bool transmit, Vector3 position, Vector3 rotation, float length)
    {
        // Targets are always stored, even while hidden, so the pointer reappears at its latest
        // pose.
        _pointerLength = length;
        _pointerPosition = position;
        _pointerRotation = Quaternion.Euler(rotation);

        // When the pointer turns on, it snaps to the target instead of easing from an old pose,
        // and is sized to the current length before being shown.
        if (!_pointerVisible && transmit)
        {
            pointerTransform.position = _pointerPosition;
            pointerTransform.rotation = _pointerRotation;
            _pointerScale.z = _pointerLength;
            _pointerOffset.z = _pointerLength / 2;
            pointer.localScale = _pointerScale;
            pointer.position = pointer.position + _pointerOffset;
            pointerTransform.gameObject.SetActive(true);
        }
        else if (_pointerVisible && !transmit)
        {
            // When the pointer turns off, its beam scale and offset are reset to the current
            // length and the whole pointer is hidden.
            _pointerScale.z = _pointerLength;
            _pointerOffset.z = _pointerLength/2;
            pointer.localScale = _pointerScale;
            pointer.localPosition = _pointerOffset;
            pointerTransform.gameObject.SetActive(false);
        }

        _pointerVisible = transmit;
    }

    #endregion

    #region Remote Pointer Pins

    /// <summary>
    /// Creates new remote user pointer pin at position
    /// </summary>
    public void CreatePointerPin(string meshName, int index, Vector3 position, Vector3 rotation, int componentInstanceID)
    {
        // Needs _pointerPin from Start.
        GameObject newPin = Instantiate(_pointerPin);
        newPin.GetComponentInChildren<MeshRenderer>().material = _pointerMaterial;
        newPin.transform.position = position;
        newPin.transform.up = rotation;

        //Transform parent
        float unitScale = 0.001f;
        // -1 means the pin is on the base model; any other value names a component instance.
        if (componentInstanceID != -1) //this is a component pin
        {
            Tallafen.ProductionLayout.ComponentInstance component = Tallafen.ProductionLayout.BaseComponentManager.Instance.GetComponentForInstance(componentInstanceID);
            if (component != null)
            {
                Transform parentTransform = component.transform;
                if (parentTransform == null)
                {
                    return;
                }

                bool foundParent = false;
                // A mesh instance found by name is preferred as the parent; otherwise the pin goes
                // under the component's own transform.
                GameObject instanceObj = MultiUserManager.Instance.GetComponentManager.GetInstanceObject(meshName);
                if (instanceObj != null)
                {
                    newPin.transform.parent = instanceObj.transform;
                    foundParent = true;
                }

                if (!foundParent)
                {
                    newPin.transform.parent = parentTransform;
                }
                // Uses the component CAD file's unit scale, or 0.001 without one; an unknown
                // component leaves the pin unparented at the default scale.
                unitScale = component.CADFile != null ? component.CADFile.UnitScale : 0.001f;
            }
        }
        else
        {
            GameObject instanceObj = MultiUserManager.Instance.GetComponentManager.GetInstanceObject(meshName);
            newPin.transform.parent = instanceObj.transform;
            // Base-model pins use the current base CAD file's unit scale.
            unitScale = ApplicationManager.Instance.CurrentBaseCADFile.UnitScale;
        }

        // Scaled by the root's x scale so the pin keeps its size relative to a scaled model; a
        // root scale of 0.5 halves it.
        newPin.transform.localScale *= newPin.transform.root.localScale.x;
        // The position is in CAD units: (1000, 0, 0) with a unit scale of 0.001 becomes
        // localPosition (1, 0, 0), replacing the world position set earlier.
        newPin.transform.localPosition = position * unitScale;
        // Replaces the orientation set through transform.up above.
        newPin.transform.localEulerAngles = rotation;

        //Apply Avatar Data
        PointerPinBehaviour pinBehaviour = newPin.GetComponent<PointerPinBehaviour>();
        // The pin then goes into the dictionary under its index; Dictionary.Add throws when that
        // index already has a pin.
        pinBehaviour.SetPointerPinName(_avatarData.userName);
        pinBehaviour.SetMaterial(_pointerMaterial);

        //Link index to GameObject
        _pointerPinDictionary.Add(index, newPin);
    }

    /// <summary>
    /// Delete pin at index
    /// </summary>
    public void DeletePointerPin(int index)
    {
        // An unknown index is ignored.
        if (_pointerPinDictionary.ContainsKey(index))
        {
            // Destroy takes effect at the end of the frame, but the entry is removed at once so
            // the index can be reused right away.
            Destroy(_pointerPinDictionary[index]);
            _pointerPinDictionary.Remove(index);
        }
    }

    /// <summary>
    /// Delete Local representation of remote pointer pins
    /// </summary>
    private void DeleteAllPins()
    {
        foreach (KeyValuePair<int, GameObject> entry in _pointerPinDictionary)
        {
            // Pins already destroyed compare equal to null in Unity and are skipped.
            if (entry.Value != null)
            {
                Destroy(entry.Value);
            }
        }
        _pointerPinDictionary.Clear();
    }
    #endregion

    #region Other

    public void TeleportToThisUser()
    {
        // Teleports the local player to this avatar's pose, treated as a head position.
        if (PlayerManager.Instance != null && this.transform != null)
            PlayerManager.Instance.TeleportToPoint(this.transform.position, transform.rotation, PlayerPositioningType.HeadPosition);
    }

    public void SetUserCommentsPermissions(CommentsPermissions permissions)
    {
        // Only the active host may change another user's comment permissions.
        if (BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost)
        {
            BaseNetworkClientMain.Instance.ChangeUserCommentsPermissions(gameObject.NetworkID(), permissions);
        }
    }

    #endregion

    #region Name Badge

    private void UpdateNameBadgeLayout()
    {
        // Started as a coroutine so the rebuild can wait for the end of the frame.
        StartCoroutine(UpdateNameBadgeLayoutAsync());
    }

    private IEnumerator UpdateNameBadgeLayoutAsync()
    {
        // Waits until the end of the frame so the rebuild sees this frame's text, style and
        // visibility changes.
        yield return new WaitForEndOfFrame();
        LayoutRebuilder.ForceRebuildLayoutImmediate(_nameBadgeRectTransform);
    }

    #endregion

    #region Unity Events

    private void Start()
    {
        // Update eases this parent transform rather than this object.
        _networkTransform = transform.parent;
        if (_pointerMaterial == null) _pointerMaterial = Instantiate(MultiUserManager.Instance.GetPointerPinMaterial());
        // With the full laser preference the whole beam shows; otherwise only the start and end
        // markers show.
        _fullPointer = XR.External.PreferenceManager.Instance.ShowFullLaserPointer;
        if (_fullPointer)
        {
            pointer.gameObject.SetActive(true);
            pointerStart.gameObject.SetActive(false);
            pointerEnd.gameObject.SetActive(false);
        }
        else
        {
            pointer.gameObject.SetActive(false);
            pointerStart.gameObject.SetActive(true);
            pointerEnd.gameObject.SetActive(true);
        }

        _pointerPin = MultiUserManager.Instance.GetPointerPin();

        foreach (Transform placeholder in _controllerPlaceholders)
        {
            // Update sets these in world space; moving them to the grandparent keeps the smoothed
            // parent from also moving them.
            placeholder.SetParent(transform.parent.parent);
        }
        pointerTransform.SetParent(transform.parent.parent);

        // Rebuilt later by UpdateNameBadgeLayoutAsync.
        _nameBadgeRectTransform = backingPanelImage.GetComponent<RectTransform>();
    }

    private void Update()
    {
        // Position
        _networkTransform.localPosition = Vector3.SmoothDamp(_networkTransform.localPosition, _position, ref _positionVel, 0.1f);
        // A Lerp factor of deltaTime × 20 closes about a third of the remaining angle per frame at
        // 60 fps.
        _networkTransform.localRotation = Quaternion.Lerp(_networkTransform.localRotation, _rotation, Time.deltaTime * 20);

        // Pointer
        if (_pointerVisible)
        {          
            // Eases toward the latest pointer target with the same 0.1 s damping as the head.
            pointerTransform.position = Vector3.SmoothDamp(pointerTransform.position, _pointerPosition, ref _pointerPositionVel, 0.1f);
            pointerTransform.rotation = Quaternion.Lerp(pointerTransform.rotation, _pointerRotation, Time.deltaTime * 20);

            if (_fullPointer)
            {
                // The full beam is resized every frame because the length can change while the
                // pointer is visible.
                _pointerScale.z = _pointerLength;
                _pointerOffset.z = _pointerLength / 2;
                pointer.localScale = _pointerScale;
                pointer.localPosition = _pointerOffset;
            }
            _cursorPosition.z = _pointerLength;
            cursor.localPosition = _cursorPosition;
        }

        // First controller hand
        _controllerPlaceholders[0].position = Vector3.SmoothDamp(_controllerPlaceholders[0].position, _primaryControllerPosition, ref _primaryControllerVelocity, 0.1f);
        // The secondary placeholder is moved even while hidden, so it is in place when it appears.
        _controllerPlaceholders[1].position = Vector3.SmoothDamp(_controllerPlaceholders[1].position, _secondaryControllerPosition, ref _secondaryControllerVelocity, 0.1f);
        _controllerPlaceholders[0].rotation = Quaternion.Lerp(_controllerPlaceholders[0].rotation, _primaryControllerRotation, Time.deltaTime * 20);
        _controllerPlaceholders[1].rotation = Quaternion.Lerp(_controllerPlaceholders[1].rotation, _secondaryControllerRotation, Time.deltaTime * 20);
    }

    private void OnDestroy()
    {
        // Pins, placeholders and the pointer are not children of this object, so they are
        // destroyed explicitly.
        DeleteAllPins();
        foreach (Transform placeholder in _controllerPlaceholders)
        {
            Destroy(placeholder.gameObject);
        }
        Destroy(pointerTransform.gameObject);
    }
    #endregion
}
