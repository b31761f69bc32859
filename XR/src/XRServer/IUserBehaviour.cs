/*
 * Declares one player's networked behaviour. It covers starting as server, client or local player
 * and leaving the session. It also carries pose, loaded content, host and anchor state, pointers
 * and pins, host view exchanges, documents and comment permissions.
 */
using UnityEngine;

namespace XRServer
{
    /// <summary>
    /// The player's user behaviour
    /// </summary>
    public interface IUserBehaviour
    {
        void StartServer();

        void StartClient();

        void StartLocalPlayer();

        void RemoveFromSession();

        void SetTransform(Vector3 position, Vector3 rotation);

        /// <summary>
        /// tallafenType and tallafenId identify the experience loaded together with itemId.
        /// </summary>
        void Load(string itemId, ExperienceType tallafenType, string tallafenId, bool useLayoutHeightOffset, string[] additiveExperiences);

        void SetHostState(bool isHost);

        void SetAnchorCreator(float floorHeight, Vector3 position, Vector3 rotation);

        void RequestState();

        void SetControllerTransform(Vector3 pPosition, Vector3 pRotation, Vector3 sPosition, Vector3 sRotation);

        /// <summary>
        /// Carries a transmit flag alongside the same pose and length that
        /// IPointerBehaviour.SetTransform takes.
        /// </summary>
        void SetPointerTransform(bool transmit, Vector3 position, Vector3 rotation, float length);

        void CreatePointerPin(string meshName, int index, Vector3 position, Vector3 rotation, int componentInstanceID);

        /// <summary>
        /// Removes a pin by the index given when CreatePointerPin made it.
        /// </summary>
        void DeletePointerPin(int index);
    
        void HostViewRequest(ulong clientId);

        /// <summary>
        /// Replies to HostViewRequest for the same clientId with readiness, a connection string,
        /// width and height.
        /// </summary>
        void HostViewResponse(ulong clientId, bool connectionReady, string connectionString, int width, int height);

        void LoadDocument(string documentId, long filesize, string documentName);

        void SetDefaultCommentsPermissions(CommentsPermissions defaultPermissions);
        void SetUserCommentsPermissions(CommentsPermissions permissions);

        void NotifyCommentsChanged();
        void NotifyCommentsChanged(ulong clientID, bool commentsListingChanged);


    }
}
