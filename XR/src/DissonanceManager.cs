using System.Collections;
using UnityEngine;
using Unity.Netcode; // Add explicit namespace for Netcode

//dissonanceSetup off by default, only turn it on after local client connects
public class DissonanceManager : MonoBehaviour
{
    [SerializeField] private GameObject dissonanceSetup;

    IEnumerator Start()
    {
        Debug.Log($"[DissonanceManager] waiting for client to connect... ({NetworkManager.Singleton.IsClient}, {NetworkManager.Singleton.IsConnectedClient})");
        // Voice setup stays inactive until the local client has connected, because Dissonance
        // relies on the Netcode session.
        yield return new WaitUntil(() => NetworkManager.Singleton.IsConnectedClient);

        Debug.Log("[DissonanceManager] activating dissonance");
        dissonanceSetup.SetActive(true);
    }
}
