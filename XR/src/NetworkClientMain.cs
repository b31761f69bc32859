/*
 * Extends BaseNetworkClientMain with one inspector-assigned prefab field, localCadModelPrefab.
 */
using UnityEngine;
using Unity.Netcode;

public class NetworkClientMain : BaseNetworkClientMain
{
    [SerializeField] GameObject localCadModelPrefab;
}
