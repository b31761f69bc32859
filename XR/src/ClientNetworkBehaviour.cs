/*
 * Connects one networked user object to the rest of the client. The UserNetworkBehaviour on the
 * same object carries server data, and this class routes it either to a remote user avatar or, for
 * the local player, to the client main instance and the player rig. StartClient creates the avatar
 * and waits for avatar data. If StartLocalPlayer follows, it removes that avatar, registers the
 * local user and starts a repeating sender that pushes camera and pointer poses only when they
 * change. Most pose, pointer and host-view calls act only for remote users.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XR.General;
using XRServer;

public class ClientNetworkBehaviour : MonoBehaviour, IUserBehaviour
{
    Transform _cameraTrans;

    /// <summary>
    /// Null for the local player, and also when the avatar's IRemoteUser is not a
    /// RemoteUserBehaviour.
    /// </summary>
    public RemoteUserBehaviour RemoteUser => _remoteUser as RemoteUserBehaviour;
    public bool IsLocalPlayer => _isLocalPlayer;

    public XRServer.CommentsPermissions UserCommentsPermissions => _userNetworkBehaviour.UserCommentsPermissions;

    UserNetworkBehaviour _userNetworkBehaviour;
    GameObject _clientUser;
    IRemoteUser _remoteUser;
    bool _isLocalPlayer;
    /// <summary>
    /// Set after the first pose is applied to the local player rig; later server poses for the
    /// local player are ignored.
    /// </summary>
    bool _hasSetStartTransform;

    /// <summary>
    /// Last values sent, compared before each send. The pointer values are reset to zero when
    /// transmission stops.
    /// </summary>
    Vector3 _lastPositionSent = Vector3.zero;
    Vector3 _lastRotationSent = Vector3.zero;
    Vector3 _lastPointerPositionSent = Vector3.zero;
    Vector3 _lastPointerRotationSent = Vector3.zero;
    float _lastPointerDistanceSent = 0;

    PointerPlacementBehaviour _pointerPlacementBehaviour;

    public void StartServer()
    {
    }

    /// <summary>
    /// Every user object starts as a remote avatar parented to this object. WaitForUserData runs on
    /// this component, not on the avatar, so it keeps running if StartLocalPlayer later replaces
    /// the avatar.
    /// </summary>
    public void StartClient()
    {
        _clientUser = Instantiate(BaseNetworkClientMain.Instance.RemoteUserPrefab, transform, false);
        _remoteUser = _clientUser.GetComponent<IRemoteUser>();
        StartCoroutine(WaitForUserData());
    }

    /// <summary>
    /// Destroys any avatar made by StartClient and clears _remoteUser, so a still-waiting
    /// WaitForUserData skips its remote steps and only applies host state. The local avatar data is
    /// then sent and the user registered, which sends any held state request.
    /// UpdateLocalUserPosition runs with no initial delay and then every UpdateTime seconds.
    /// </summary>
    public void StartLocalPlayer()
    {
        _isLocalPlayer = true;
        if (_clientUser != null)
        {
            Destroy(_clientUser);
        }
        _remoteUser = null;
        _userNetworkBehaviour.SetUserDataServerRpc(MultiUserGlobals.AvatarData);
        BaseNetworkClientMain.Instance.SetLocalUser(_userNetworkBehaviour);
        InvokeRepeating("UpdateLocalUserPosition", 0, BaseNetworkClientMain.Instance.UpdateTime);

        _pointerPlacementBehaviour = gameObject.AddComponent<PointerPlacementBehaviour>();
        _pointerPlacementBehaviour.Initialize(_userNetworkBehaviour);

        _userNetworkBehaviour.SetAnchorIdServerRpc(SharedAnchorManager.DefaultAnchorId);
    }

    /// <summary>
    /// The connections manager is told first. The object is then deactivated, because Destroy only
    /// takes effect at the end of the frame.
    /// </summary>
    public void RemoveFromSession()
    {
        MultiUserConnectionsManager.Instance.ClientDisconnected(this);
        gameObject.SetActive(false);
        Destroy(gameObject);
    }

    /// <summary>
    /// Waits each frame for avatar data from the server. For a remote user it applies the data and
    /// registers the connection; for a HoloLens 2 device it then waits again for a shared anchor
    /// before applying it. Host state is applied in every case.
    /// </summary>
    IEnumerator WaitForUserData()
    {
        yield return new WaitUntil(() => _userNetworkBehaviour.HasAvatarData);
        if (_remoteUser != null)
        {
            _remoteUser.SetUserData(_userNetworkBehaviour.AvatarData);
            MultiUserConnectionsManager.Instance.ClientConnected(this);
        }
        SetHostState(_userNetworkBehaviour.IsActiveHost);
        if (_remoteUser != null &&
            _userNetworkBehaviour.AvatarData.devicePlatform == DevicePlatform.HoloLens2)
        {
            yield return new WaitUntil(() => _userNetworkBehaviour.HasSharedAnchor);
            _remoteUser.SetAnchorId(_userNetworkBehaviour.AnchorId);
        }
    }

    /// <summary>
    /// Remote users get the pose as a movement target. The local player takes only the first pose,
    /// as its starting position and rotation, and ignores the rest.
    /// </summary>
    public void SetTransform(Vector3 position, Vector3 rotation)
    {
        if (!_isLocalPlayer)
        {
            _remoteUser.SetTargetTransform(position, rotation);
        }
        else if (!_hasSetStartTransform)
        {
            SetLocalPlayerTransform(position, rotation);
        }
    }

    public void Load(string itemId, ExperienceType tallafenType, string tallafenId, bool useLayoutHeightOffset, string[] additiveExperiences)
    {
    }

    /// <summary>
    /// For the local player this sets presenter state on the client main instance; for a remote
    /// user it updates the avatar. Only a true value tells the connections manager that the host
    /// changed.
    /// </summary>
    public void SetHostState(bool isHost)
    {
        if (_isLocalPlayer)
        {
            BaseNetworkClientMain.Instance.SetPresenterState(isHost);
        }
        else
        {
            _remoteUser.SetHostState(isHost);
        }

        if (isHost)
        {
            MultiUserConnectionsManager.Instance.HostChanged();
        }
    }

    public void SetAnchorCreator(float floorHeight, Vector3 position, Vector3 rotation)
    {
    }

    public void RequestState()
    {
    }

    public void SetControllerTransform(Vector3 pPosition, Vector3 pRotation, Vector3 sPosition,
        Vector3 sRotation)
    {
        if (!_isLocalPlayer)
        {
            _remoteUser.SetControllerTransform(pPosition, pRotation, sPosition, sRotation);
        }
    }

    public void SetPointerTransform(bool transmit, Vector3 position, Vector3 rotation, float length)
    {
        if (!_isLocalPlayer)
        {
            _remoteUser.SetPointerTransform(transmit, position, rotation, length);
        }
    }

    public void CreatePointerPin(string meshName, int index, Vector3 position, Vector3 rotation, int componentInstanceID)
    {
        if (!_isLocalPlayer)
        {
            _remoteUser.CreatePointerPin(meshName, index, position, rotation, componentInstanceID);
        }
    }

    public void DeletePointerPin(int index)
    {
        if (!_isLocalPlayer)
        {
            _remoteUser.DeletePointerPin(index);
        }
    }

    /// <summary>
    /// A host view request from a remote user is passed to the presenter view manager with its
    /// client id.
    /// </summary>
    public void HostViewRequest(ulong clientId)
    {
        if (!_isLocalPlayer)
        {
            PresenterViewManager.Instance.IncomingHostViewRequest(clientId);
        }
    }

    /// <summary>
    /// Only answers from remote users are handled. clientId is not used; the connection string and
    /// size go to the WebRTC connect call.
    /// </summary>
    public void HostViewResponse(ulong clientId, bool connectionReady, string connectionString, int width, int height)
    {
        if (!_isLocalPlayer)
        {
            PresenterViewManager.Instance.ConnectToWebRTC(connectionReady, connectionString, width, height);
        }
    }

    public void LoadDocument(string documentId, long filesize, string documentName)
    {
    }

    public void SetDefaultCommentsPermissions(XRServer.CommentsPermissions defaultPermissions)
    {
    }

    /// <summary>
    /// Only the local player's permissions reach listeners; permissions for remote users are
    /// ignored here.
    /// </summary>
    public void SetUserCommentsPermissions(XRServer.CommentsPermissions permissions)
    {
        if (_isLocalPlayer)
        {
            BaseNetworkClientMain.Instance.CommentsPermissionsChanged(permissions);
        }
    }

    /// <summary>
    /// Comment change notices are relayed for any user, local or remote.
    /// </summary>
    public void NotifyCommentsChanged()
    {
        BaseNetworkClientMain.Instance.NotifyCommentsChanged();
    }

    public void NotifyCommentsChanged(ulong clientID, bool commentsListingChanged)
    {
        BaseNetworkClientMain.Instance.NotifyCommentsChanged(clientID, commentsListingChanged);
    }

    void SetLocalPlayerTransform(Vector3 position, Vector3 rotation)
    {
        _hasSetStartTransform = true;
        ApplicationManager.Instance.PlayerTransform.position = position;
        ApplicationManager.Instance.PlayerTransform.rotation = Quaternion.Euler(rotation);
    }

    /// <summary>
    /// Copies the main camera's world pose onto this object, then sends its local pose when
    /// position or Euler angles move more than 0.01. Euler angles are compared as a vector, so a
    /// wrap from 359.99 to 0 counts as a change of about 360.
    /// </summary>
    void UpdateLocalUserPosition()
    {
        // CancelInvoke with no arguments stops every Invoke on this component, which ends this
        // repeat once the client disconnects.
        if (!BaseNetworkClientMain.Instance.IsConnected)
        {
            CancelInvoke();
            return;
        }
        transform.position = _cameraTrans.position;
        transform.rotation = _cameraTrans.rotation;
        if (Vector3.Distance(transform.localPosition, _lastPositionSent) > 0.01f ||
            Vector3.Distance(transform.localEulerAngles, _lastRotationSent) > 0.01f)
        {
            _lastPositionSent = transform.localPosition;
            _lastRotationSent = transform.localEulerAngles;
            _userNetworkBehaviour.SetClientTransformServerRpc(_lastPositionSent, _lastRotationSent);
        }

        // While the pointer is transmitted, changes are sent using the same 0.01 thresholds plus
        // any change in distance. When transmission stops, a single off message is sent and the
        // cached values reset to zero, so it is not repeated.
        if (MultiUserManager.Instance.IsTransmittingPointer)
        {
            var pointerPos = BaseGazeManager.Instance.Origin;
            var pointerOrientation = BaseGazeManager.Instance.GazeOrientation;
            var pointerDistance = BaseGazeManager.Instance.Distance;
            if (pointerDistance != _lastPointerDistanceSent ||
                Vector3.Distance(pointerPos, _lastPointerPositionSent) > 0.01f ||
                Vector3.Distance(pointerOrientation, _lastPointerRotationSent) > 0.01f)
            {
                _lastPointerPositionSent = pointerPos;
                _lastPointerRotationSent = pointerOrientation;
                _lastPointerDistanceSent = pointerDistance;
                _userNetworkBehaviour.SetClientPointerServerRpc(true, _lastPointerPositionSent,
                    _lastPointerRotationSent, _lastPointerDistanceSent);
            }
        }
        else if (_lastPointerDistanceSent != 0 || _lastPointerPositionSent != Vector3.zero ||
                 _lastPointerRotationSent != Vector3.zero)
        {
            _lastPointerPositionSent = Vector3.zero;
            _lastPointerRotationSent = Vector3.zero;
            _lastPointerDistanceSent = 0;
            _userNetworkBehaviour.SetClientPointerServerRpc(false, Vector3.zero,
                Vector3.zero, 0);
        }
    }

    void Awake()
    {
        _userNetworkBehaviour = GetComponent<UserNetworkBehaviour>();
    }

    /// <summary>
    /// Camera.main is read once here, and the sender uses this cached transform.
    /// </summary>
    void Start()
    {
        _cameraTrans = Camera.main.transform;
    }

    /// <summary>
    /// Stops the repeating sender and destroys any avatar this object created.
    /// </summary>
    void OnDestroy()
    {
        CancelInvoke();
        if (_clientUser != null)
        {
            Destroy(_clientUser);
            _clientUser = null;
        }
    }
}
