using UnityEngine;

/// <summary>
/// Lets the local user see a session from another viewpoint: a remote user's avatar, or the avatar
/// of a comment's recorded view. While spectating, the player follows the viewpoint every frame
/// and the spectating prefab is shown; stopping returns the player to where spectating began.
/// </summary>
public class MultiUserSpectate : MonoBehaviour
{
    public static MultiUserSpectate Instance { get; private set; }

    /// <summary>
    /// Raised when spectating a remote user starts (true) or stops (false).
    /// </summary>
    public System.Action<ClientNetworkBehaviour, bool> RemoteUserSpectateModeChanged;

    private ClientNetworkBehaviour _spectatedUser;
    private Transform _target;
    private GameObject _spectatingIndicator;
    private Vector3 _returnPosition;
    private Quaternion _returnRotation;

    public bool IsSpectating => _target != null;

    public void StartSpectatingUser(ClientNetworkBehaviour user)
    {
        StartSpectating(user.RemoteUser.transform);
        _spectatedUser = user;
        RemoteUserSpectateModeChanged?.Invoke(user, true);
    }

    public void StartSpectatingComment(AvatarViewModel avatar)
    {
        StartSpectating(avatar.AvatarTransform);
    }

    public void StopSpectating()
    {
        if (_target == null)
            return;

        _target = null;
        if (_spectatingIndicator != null)
        {
            Destroy(_spectatingIndicator);
            _spectatingIndicator = null;
        }
        PlayerManager.Instance.TeleportToPoint(_returnPosition, _returnRotation, PlayerPositioningType.HeadPosition);

        var user = _spectatedUser;
        _spectatedUser = null;
        if (user != null)
        {
            RemoteUserSpectateModeChanged?.Invoke(user, false);
        }
    }

    private void StartSpectating(Transform target)
    {
        // Only the viewpoint from before the first target is returned to.
        if (_target == null)
        {
            var player = ApplicationManager.Instance.PlayerTransform;
            _returnPosition = player.position;
            _returnRotation = player.rotation;
        }
        else
        {
            var user = _spectatedUser;
            _spectatedUser = null;
            if (user != null)
            {
                RemoteUserSpectateModeChanged?.Invoke(user, false);
            }
        }

        _target = target;
        if (_spectatingIndicator == null && BaseNetworkClientMain.Instance != null && BaseNetworkClientMain.Instance.SpectatingUserPrefab != null)
        {
            _spectatingIndicator = Instantiate(BaseNetworkClientMain.Instance.SpectatingUserPrefab, transform);
        }
    }

    private void OnUserDisconnected(ClientNetworkBehaviour user)
    {
        if (user == _spectatedUser)
        {
            StopSpectating();
        }
    }

    private void LateUpdate()
    {
        if (_target == null)
            return;

        PlayerManager.Instance.TeleportToPoint(_target.position, _target.rotation, PlayerPositioningType.HeadPosition);
    }

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
        if (MultiUserConnectionsManager.Instance != null)
        {
            MultiUserConnectionsManager.Instance.UserDisconnected += OnUserDisconnected;
        }
    }

    private void OnDestroy()
    {
        if (MultiUserConnectionsManager.Instance != null)
        {
            MultiUserConnectionsManager.Instance.UserDisconnected -= OnUserDisconnected;
        }
        if (Instance == this)
        {
            Instance = null;
        }
    }
}
