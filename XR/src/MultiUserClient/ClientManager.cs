/*
 * Builds client-side networked components on request: CreateBehaviour picks a concrete component
 * by the exact interface type T, then adds or instantiates it on the owner's GameObject. The CAD
 * model and pointer are also registered with BaseNetworkClientMain.Instance, and their IsHosting
 * flag is copied from its IsPresenter value. The inspector references below are handed to the
 * model and pointer as they are created. GetNetworkBehaviour separately maps each networked action
 * type to the behaviour type that carries it.
 */
using System;
using Unity.Netcode;
using UnityEngine;
using XR.External;
using XRServer;
namespace MultiUserClient
{

    /// <summary>
    /// Client-side factory for networked components, chosen by the requested interface type.
    /// </summary>
    public class ClientManager : MonoBehaviour, IClientServer
    {
        /// <summary>
        /// Passed together with _sectionBoxUpdater into each new CadModelBehaviour's Initialise
        /// call.
        /// </summary>
        [Header("Synchronised CAD Model")]
        [SerializeField] private Transform modelContainer;

        /// <summary>
        /// Instantiated once per pointer request. PointerBehaviour must sit on the prefab's root
        /// object, because GetComponent searches only that object.
        /// </summary>
        [Header("Pointer")]
        [SerializeField] private GameObject localPointerPrefab;

        [Header("Section Box Updater")]
        [SerializeField] private SectionBoxUpdater _sectionBoxUpdater;

        /// <summary>
        /// Reads the preference on every access, so a changed setting takes effect without
        /// restarting.
        /// </summary>
        public bool IsVerbose => PreferenceManager.Instance.IsVerboseDebug;

        /// <summary>
        /// Adds or instantiates the concrete component for T on the owner. Unhandled types are
        /// logged and return default, which is null for these interface types.
        /// </summary>
        public T CreateBehaviour<T>(NetworkBehaviour owner)
        {
            Debug.Log($"ClientManager.CreateBehaviour {typeof(T)}");
            // Each case compares the type for exact equality. A concrete class such as
            // CadModelBehaviour passed as T matches no case and falls through to the warning and
            // the default return.
            switch (typeof(T))
            {
                case Type t when t == typeof(IUserBehaviour):
                    {
                        // Casting through object lets the concrete component be returned as the
                        // generic T, which the compiler cannot convert directly.
                        return (T)(object)owner.gameObject.AddComponent<ClientNetworkBehaviour>();
                    }
                case Type t when t == typeof(ICADModel):
                    {
                        var model = owner.gameObject.AddComponent<CadModelBehaviour>();
                        BaseNetworkClientMain.Instance.ModelBehaviour = model;
                        model.Initialise(modelContainer, _sectionBoxUpdater);
                        // Only the presenter hosts the model.
                        model.IsHosting = BaseNetworkClientMain.Instance.IsPresenter;
                        return (T)(object)model;
                    }
                case Type t when t == typeof(IPointerBehaviour):
                    {
                        // Passing false places the pointer relative to the owner's transform,
                        // using the prefab's local position rather than its world position.
                        var pointer = Instantiate(localPointerPrefab, owner.transform, false).GetComponent<PointerBehaviour>();
                        BaseNetworkClientMain.Instance.AddPointerBehaviour(pointer);
                        pointer.IsHosting = BaseNetworkClientMain.Instance.IsPresenter;
                        // The owner is expected to be a PointerNetworkBehaviour. Its synchronised
                        // values decide the laser state below.
                        var networkBehaviour = owner as PointerNetworkBehaviour;
                        // The laser state is set only while it is still NotSet, so a value already
                        // synchronised from the network is not overwritten. The primary pointer
                        // follows the user preference, and other pointers get no laser.
                        if (networkBehaviour.CurrentLaserVisualState.Value == PointerNetworkBehaviour.LaserVisualState.NotSet)
                        {
                            if (networkBehaviour.IsPrimaryPointer.Value)
                            {
                                networkBehaviour.CurrentLaserVisualState.Value = PreferenceManager.Instance.ShowFullLaserPointer ? PointerNetworkBehaviour.LaserVisualState.FullLaser : PointerNetworkBehaviour.LaserVisualState.ShortenedLaser;
                            }
                            else
                            {
                                networkBehaviour.CurrentLaserVisualState.Value = PointerNetworkBehaviour.LaserVisualState.NoLaser;
                            }
                        }

                        return (T)(object)pointer;
                    }
                case Type t when t == typeof(INetworkedActionManager):
                    {
                        // The controllers are initialised only after the manager is linked and
                        // initialised.
                        var manager = owner.gameObject.AddComponent<NetworkedActionManager>();
                        // Both components are added to the same owner GameObject, so they share
                        // its lifetime.
                        var clientNetworkedBehaviour = owner.gameObject.AddComponent<ClientNetworkedBehaviour>();
                        clientNetworkedBehaviour.LinkManager(manager);
                        manager.Initialise();
                        clientNetworkedBehaviour.InitializeControllers();

                        return (T)(object)manager;
                    }
                default:
                    break;
            }
            // Only the default case reaches here, because every matched case returns.
            Debug.LogWarning($"ClientManager.CreateBehaviour Using default type for {typeof(T)}");
            return default;
        }

        /// <summary>
        /// Maps an action type to its network behaviour type. Unmapped types return null.
        /// </summary>
        public Type GetNetworkBehaviour(NetworkedActionType actionType)
        {
            // For example, Snapshot returns typeof(NetworkedSnapshotsBehaviour). Any action type
            // without a case breaks out and ends at the null return.
            switch (actionType)
            {
                case NetworkedActionType.Layout:
                    return typeof(Tallafen.ProductionLayout.NetworkedLayoutBehaviour);
                case NetworkedActionType.Snapshot:
                    return typeof(NetworkedSnapshotsBehaviour);
                case NetworkedActionType.Animation:
                    return typeof(NetworkedAnimationBehaviour);
                case NetworkedActionType.Measurement:
                    return typeof(NetworkedMeasurementsBehaviour);
                case NetworkedActionType.HideShow:
                    return typeof(NetworkedHideShowBehaviour);
                case NetworkedActionType.Manipulation:
                    return typeof(NetworkedManipulationBehaviour);
                case NetworkedActionType.SwapMaterial:
                    return typeof(NetworkedSwapMaterialBehaviour);
                case NetworkedActionType.ProductStructure:
                    return typeof(NetworkedProductStructureBehaviour);
                case NetworkedActionType.Waypoints:
                    return typeof(NetworkedWaypointsBehaviour);
                case NetworkedActionType.SwapComponent:
                    return typeof(Solrelia.SwapComponent.NetworkedSwapComponentBehaviour);
                case NetworkedActionType.Undo:
                    return typeof(NetworkedUndoBehaviour);
                default:
                    break;
            }
            // Callers must handle null, because an unmapped action type has no behaviour type.
            return null;
        }
    }
}
