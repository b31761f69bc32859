using System.Collections.Generic;
using UnityEngine;

namespace XRServer
{
    /// <summary>
    /// A user's networked object in a session. Its server RPCs are run by the server, which keeps
    /// the session's users, its host and comment permissions, and passes each change to the
    /// application-side user behaviour (IUserBehaviour) that the client server creates on the
    /// object: what the user sends reaches its own object's behaviour (which a remote user's avatar
    /// follows), while host and permission changes reach every user's. The whole session runs in
    /// one process (host, server and client), so an RPC runs where it is called.
    /// </summary>
    public class UserNetworkBehaviour : Unity.Netcode.NetworkBehaviour
    {
        private static readonly List<UserNetworkBehaviour> _sessionUsers = new List<UserNetworkBehaviour>();
        private static ulong? _hostClientId;
        private static CommentsPermissions _defaultCommentsPermissions = CommentsPermissions.Write;

        private IUserBehaviour _behaviour;
        private ulong _clientId;

        public AvatarData AvatarData { get; private set; }
        public bool HasAvatarData { get; private set; }
        public string AnchorId { get; private set; }
        public bool HasSharedAnchor { get; private set; }
        public bool IsActiveHost => _hostClientId == OwnerClientId;
        public CommentsPermissions UserCommentsPermissions { get; private set; } = _defaultCommentsPermissions;
        public CommentsPermissions DefaultCommentsPermissions => _defaultCommentsPermissions;

        /// <summary>
        /// The host may always write and edit comments.
        /// </summary>
        public bool CanWriteComments => IsActiveHost || UserCommentsPermissions != CommentsPermissions.None;
        public bool CanEditComments => IsActiveHost || UserCommentsPermissions == CommentsPermissions.Edit;

        public void SetUserDataServerRpc(AvatarData avatarData)
        {
            AvatarData = avatarData;
            HasAvatarData = true;
        }

        public void SetAnchorIdServerRpc(string anchorId)
        {
            AnchorId = anchorId;
            HasSharedAnchor = true;
        }

        public void SetClientTransformServerRpc(Vector3 position, Vector3 rotation)
        {
            _behaviour?.SetTransform(position, rotation);
        }

        public void SetClientPointerServerRpc(bool transmit, Vector3 position, Vector3 rotation, float length)
        {
            _behaviour?.SetPointerTransform(transmit, position, rotation, length);
        }

        public void CreateClientPointerPinServerRpc(string meshName, int index, Vector3 position, Vector3 rotation, int componentInstanceID)
        {
            _behaviour?.CreatePointerPin(meshName, index, position, rotation, componentInstanceID);
        }

        public void DeleteClientPointerPinServerRpc(int index)
        {
            _behaviour?.DeletePointerPin(index);
        }

        /// <summary>
        /// Makes the client the session's host and tells every user its host state.
        /// </summary>
        public void SetHostServerRpc(ulong clientId)
        {
            _hostClientId = clientId;
            foreach (var user in _sessionUsers.ToArray())
                user._behaviour?.SetHostState(user.IsActiveHost);
        }

        /// <summary>
        /// Sends the asking client the session's current state: every user's host state.
        /// </summary>
        public void RequestStateServerRpc()
        {
            _behaviour?.RequestState();
            foreach (var user in _sessionUsers.ToArray())
                user._behaviour?.SetHostState(user.IsActiveHost);
        }

        /// <summary>
        /// Loads the model and experience for every user and on the session's synchronised model.
        /// </summary>
        public void LoadServerRpc(string itemId, ExperienceType tallafenType, string tallafenId, bool useLayoutHeightOffset, string[] additiveExperiences)
        {
            foreach (var user in _sessionUsers.ToArray())
                user._behaviour?.Load(itemId, tallafenType, tallafenId, useLayoutHeightOffset, additiveExperiences);
            foreach (var model in CADModelNetworkBehaviour.SessionModels)
                model.LoadModel(tallafenType, additiveExperiences, itemId, tallafenId, useLayoutHeightOffset);
        }

        public void HostViewRequestServerRpc(ulong clientId)
        {
            _behaviour?.HostViewRequest(clientId);
        }

        public void HostViewResponseServerRpc(ulong clientId, bool connectionReady, string connectionString, int width, int height)
        {
            _behaviour?.HostViewResponse(clientId, connectionReady, connectionString, width, height);
        }

        /// <summary>
        /// Sets the session's default comment permissions and gives them to every user.
        /// </summary>
        public void SetDefaultCommentsPermissionsServerRpc(CommentsPermissions permissions)
        {
            _defaultCommentsPermissions = permissions;
            foreach (var user in _sessionUsers.ToArray())
            {
                user._behaviour?.SetDefaultCommentsPermissions(permissions);
                user.UserCommentsPermissions = permissions;
                user._behaviour?.SetUserCommentsPermissions(permissions);
            }
        }

        public void SetUserCommentsPermissionsServerRpc(ulong clientId, CommentsPermissions permissions)
        {
            foreach (var user in _sessionUsers.ToArray())
            {
                if (user.OwnerClientId != clientId)
                    continue;
                user.UserCommentsPermissions = permissions;
                user._behaviour?.SetUserCommentsPermissions(permissions);
            }
        }

        /// <summary>
        /// Tells the session that the client changed the comments.
        /// </summary>
        public void NotifyCommentsChangedServerRpc(ulong clientId, bool commentsListingChanged)
        {
            _behaviour?.NotifyCommentsChanged(clientId, commentsListingChanged);
        }

        /// <summary>
        /// Joins the session when spawned: the first user becomes its host.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            _clientId = OwnerClientId;
            _sessionUsers.Add(this);
            if (_hostClientId == null)
                _hostClientId = _clientId;
            UserCommentsPermissions = _defaultCommentsPermissions;

            _behaviour = ClientServerManager.Instance.CreateBehaviour<IUserBehaviour>(this);
            if (_behaviour == null)
                return;
            _behaviour.StartClient();
            if (IsOwner)
                _behaviour.StartLocalPlayer();
        }

        /// <summary>
        /// Leaves the session; when the host leaves, the next user becomes host. Then its behaviour leaves.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();
            if (!_sessionUsers.Remove(this))
                return;
            if (_hostClientId == _clientId)
            {
                _hostClientId = null;
                if (_sessionUsers.Count > 0)
                    _sessionUsers[0].SetHostServerRpc(_sessionUsers[0]._clientId);
            }
            _behaviour?.RemoveFromSession();
        }
    }
}
