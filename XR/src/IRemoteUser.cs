/*
 * Controls one remote participant: host promotion and host state, avatar visibility, user data,
 * anchor id, head, controller and pointer transforms, pointer pins, and teleporting to them.
 */
using UnityEngine;
using XRServer;

public interface IRemoteUser
{
    void PromoteUserToHost();

    void SetTargetTransform(Vector3 position, Vector3 rotation);

    void SetUserData(AvatarData data);

    void SetAnchorId(string id);

    void SetHostState(bool isHost);

    void SetAvatarState(bool isShowing);

    void SetControllerTransform(Vector3 pPosition, Vector3 pRotation, Vector3 sPosition,
        Vector3 sRotation);

    void SetPointerTransform(bool transmit, Vector3 position, Vector3 rotation, float length);

    /// <summary>
    /// A pin is referred to by index, the same value DeletePointerPin takes to remove it.
    /// </summary>
    void CreatePointerPin(string meshName, int index, Vector3 position, Vector3 rotation, int componentInstanceID);

    void DeletePointerPin(int index);

    void TeleportToThisUser();
}
