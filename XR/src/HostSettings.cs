using UnityEngine;
using XRServer;

/// <summary>
/// A panel allowing the host user to manage global session settings, such as comment permissions and UI preferences.
/// </summary>
public class HostSettings : MonoBehaviour, ICommentsPermissions
{
    [SerializeField] CommentsPermissionsDropdown _commentsDropdown;

    /// <summary>
    /// Set the comment permissions for all users.
    /// </summary>
    /// <param name="permissions"></param>
    public void SetCommentsPermissions(CommentsPermissions permissions)
    {
        // The change goes through the local user's server RPC, so the server applies it as the
        // session default.
        BaseNetworkClientMain.Instance.LocalUserBehaviour.SetDefaultCommentsPermissionsServerRpc(permissions);
    }

    /// <summary>
    /// Open Host Settings from Button
    /// </summary>
    public void OpenHostSettingsButtonPressed()
    {
        gameObject.SetActive(true);
    }

    /// <summary>
    /// Close Host Settings from Button
    /// </summary>
    public void CloseButtonPressed()
    {
        gameObject.SetActive(false);   
    }

    private void OnEnable()
    {
        // OnEnable pulls the current default each time, so the dropdown shows the server value
        // even if it changed while the panel was hidden.
        var setting = BaseNetworkClientMain.Instance.LocalUserBehaviour.DefaultCommentsPermissions;
        
        // Set the correct state of the GlobalCommentsToggle
       _commentsDropdown.ChangeCommentsPermissionDisplayState(setting);
    }
}
