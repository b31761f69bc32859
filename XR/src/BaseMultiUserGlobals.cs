/*
 * Holds session settings as static properties that any code can read. Only SetData writes them,
 * replacing all five together, so readers see defaults until it is first called.
 */
using System;
using XRServer;

public static class BaseMultiUserGlobals
{
    public static string SessionName { get; private set; }
    public static int Port { get; private set; }
    public static AvatarData AvatarData { get; private set; }
    public static Guid ModelId { get; private set; }
    public static string Experience { get; private set; }

    public static void SetData(string sessionName, int port, AvatarData avatarData, Guid modelId, string experience)
    {
        SessionName = sessionName;
        Port = port;
        AvatarData = avatarData;
        ModelId = modelId;
        Experience = experience;
    }
}
