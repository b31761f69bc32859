using System;
using UnityEngine.Networking;
using UnityEngine;
using XRServer;
using TMPro;

/// <summary>
/// A global accessor class for session-wide data, such as session name, port, and avatar settings.
/// </summary>
public static class MultiUserGlobals
{
    public static string SessionName => BaseMultiUserGlobals.SessionName;
    public static int Port => BaseMultiUserGlobals.Port;
    public static AvatarData AvatarData => BaseMultiUserGlobals.AvatarData;
    public static Guid ModelId => BaseMultiUserGlobals.ModelId;
    public static string Experience => BaseMultiUserGlobals.Experience;

    /// <summary>
    /// This passes straight through to BaseMultiUserGlobals. The getters read from there, so both
    /// views always match.
    /// </summary>
    public static void SetData(string sessionName, int port, AvatarData avatarData, Guid modelId, string experience)
    {
        BaseMultiUserGlobals.SetData(sessionName, port, avatarData, modelId, experience);
    }
}
