using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Hook for the application quitting
/// </summary>
public class AppStateHandler : MonoBehaviour
{
    /// <summary>
    /// Unity calls this on quit when it is a public or private method on an active MonoBehaviour.
    /// </summary>
    public void OnApplicationQuit()
    {
    }
}
