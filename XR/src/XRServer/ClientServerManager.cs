namespace XRServer
{
    /// <summary>
    /// Holds the calling application's client server, through which the networked objects create
    /// their application-side behaviours. The whole session runs in one process, so this one client
    /// server is every client's.
    /// </summary>
    public static class ClientServerManager
    {
        public static IClientServer Instance { get; private set; }

        public static void CreateInstance(IClientServer clientServer)
        {
            Instance = clientServer;
        }
    }
}
