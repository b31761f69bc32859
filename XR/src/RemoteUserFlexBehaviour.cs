/*
 * Presents a remote user as an avatar with a name label and host border, and eases the parent
 * transform towards the latest network pose. SetTargetTransform only stores the target; Update
 * moves the parent cached in Start towards it every frame. Clicking the entry asks to make this
 * user host. The controller, pointer, pin, anchor and teleport calls only log an error.
 */
using UnityEngine;
using UnityEngine.UI;
using XR.General;
using XRServer;
using UnityEngine.EventSystems;

public class RemoteUserFlexBehaviour : MonoBehaviour, IRemoteUser, IPointerClickHandler
{
    [SerializeField] private Text avatarName = default;
    [SerializeField] private GameObject hostBorder = default;
    [SerializeField] private Transform avatarContainer = default;
    [Header("Avatar Prefabs")]
    [SerializeField] AvatarDisplayViewModel malePrefab = default;
    [SerializeField] AvatarDisplayViewModel femalePrefab = default;
    private Transform _networkTransform = null;
    private Vector3 _position = default;
    private Quaternion _rotation = default;
    private bool _avatarVisbility = false;
    private Vector3 _positionVel = Vector3.zero;

    public void OnPointerClick(PointerEventData eventData)
    {
        PromoteUserToHost();
    }

    public void PromoteUserToHost()
    {
        // Only a local user who is the active host, with host changes allowed, can hand host over.
        // The request uses this object's network id.
        if (ApplicationManager.Instance.CanChangeHost && BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost)
        {
            BaseNetworkClientMain.Instance.ChangeHost(gameObject.NetworkID());
        }
    }

    public void SetTargetTransform(Vector3 position, Vector3 rotation)
    {
        _position = position;
        _rotation = Quaternion.Euler(rotation);
    }

    public void SetUserData(AvatarData data)
    {
        avatarName.text = data.userName;
        AvatarDisplayViewModel prefab = data.isMale ? malePrefab : femalePrefab;
        // Each call adds another avatar instance under the container, chosen by the isMale flag.
        var instance = Instantiate(prefab, avatarContainer);
        instance.ConfigureAvatar(data);
    }

    public void SetAnchorId(string id)
    {
        Debug.LogError("NOT IMPLEMENTED!");
    }

    public void SetHostState(bool isHost)
    {
        // The host gets a 60-point bold name; others get 48-point normal.
        avatarName.fontSize = isHost ? 60 : 48;
        avatarName.fontStyle = isHost ? FontStyle.Bold : FontStyle.Normal;
        hostBorder.SetActive(isHost);
    }

    public void SetAvatarState(bool isShowing)
    {
        _avatarVisbility = isShowing;
        avatarContainer.gameObject.SetActive(_avatarVisbility);
    }

    public void SetControllerTransform(Vector3 pPosition, Vector3 pRotation, Vector3 sPosition, Vector3 sRotation)
    {
        Debug.LogError("NOT IMPLEMENTED!");
    }

    public void SetPointerTransform(bool transmit, Vector3 position, Vector3 rotation, float length)
    {
        Debug.LogError("NOT IMPLEMENTED!");
    }

    public void CreatePointerPin(string meshName, int index, Vector3 position, Vector3 rotation, int componentInstanceID)
    {
        Debug.LogError("NOT IMPLEMENTED!");
    }

    public void DeletePointerPin(int index)
    {
        Debug.LogError("NOT IMPLEMENTED!");
    }

    public void TeleportToThisUser()
    {
        Debug.LogError("NOT IMPLEMENTED!");
    }

    private void Start()
    {
        _networkTransform = transform.parent;
    }

    private void Update()
    {
        // Position uses SmoothDamp with a 0.1 s smooth time. Rotation closes Time.deltaTime*20 of
        // the remaining gap per frame, about a third at 60 fps.
        _networkTransform.localPosition = Vector3.SmoothDamp(_networkTransform.localPosition, _position, ref _positionVel, 0.1f);
        _networkTransform.localRotation = Quaternion.Lerp(_networkTransform.localRotation, _rotation, Time.deltaTime * 20f);
    }
}
