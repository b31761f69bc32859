using System;
using Tallafen.ProductionLayout;
using Solrelia.ModelManipulation;
using Solrelia.SwapMaterial;
using UnityEngine;
using XR;
using XR.Animation;
using XRServer;

/// <summary>
/// Client-side bridge between the scene managers and the networked behaviours. Awake registers it
/// with the base client, but LinkManager must run before InitializeControllers or StartExperience,
/// because both dereference _manager.
/// </summary>
public class ClientNetworkedBehaviour : MonoBehaviour
{
    /// <summary>
    /// Assigned only through LinkManager. It stays null until then, so any controller lookup or
    /// experience load before linking throws.
    /// </summary>
    private NetworkedActionManager _manager;

    private ExperienceType _tallafenType;
    private string         _tallafenId;

    /// <summary>
    ///     Links the server network behaviour manager to this
    /// </summary>
    /// <param name="manager"></param>
    public void LinkManager(NetworkedActionManager manager)
    {
        _manager = manager;
    }

    /// <summary>
    ///     Gets the client controller instances and initializes them and sets the main manager instances as event
    ///     recievers
    /// </summary>
    public void InitializeControllers()
    {
        ((NetworkedMeasurementsBehaviour)_manager.GetController(NetworkedActionType.Measurement)).SetActionHandler(
            MeasurementBehaviour.Instance);
        ((NetworkedHideShowBehaviour)_manager.GetController(NetworkedActionType.HideShow)).SetActionHandler(
            MultiUserManager.Instance.GetComponentManager);
        ((NetworkedAnimationBehaviour)_manager.GetController(NetworkedActionType.Animation)).SetActionHandler(
            BaseAnimationManager.Instance.AnimationHandler);
        ((NetworkedManipulationBehaviour)_manager.GetController(NetworkedActionType.Manipulation))
            .SetActionHandler(ManipulationManager.Instance);
        ((NetworkedSwapMaterialBehaviour)_manager.GetController(NetworkedActionType.SwapMaterial)).SetActionHandler(
            SwapMaterialManager.Instance);
        ((NetworkedUndoBehaviour)_manager.GetController(NetworkedActionType.Undo)).SetActionHandler(
            UndoManager.Instance);
        ((NetworkedProductStructureBehaviour)_manager.GetController(NetworkedActionType.ProductStructure))
            .SetActionHandler(ProductStructureManager.Instance);
    }

    /// <summary>
    ///     Starts the experience on the client side
    /// </summary>
    /// <param name="tallafenType"></param>
    /// <param name="tallafenId"></param>
    /// <param name="useLayoutHeightOffset"></param>
    public void StartExperience(ExperienceType tallafenType, string tallafenId, bool useLayoutHeightOffset = false)
    {
        //if stored tallafen id is different from the new one, store it. if this does happen, the client should be in the same experience
        if (tallafenId != _tallafenId)
        {
            // Both fields change only when the id changes. A repeated call with the same id keeps
            // the type stored by the first call, even if tallafenType differs.
            _tallafenId   = tallafenId;
            _tallafenType = tallafenType;
        }

        // Rulers are cleared before the load so measurements from the previous experience do not
        // carry over into the new one.
        ClearControllers();

        // A null or empty id becomes Guid.Empty. Any other string must be a valid Guid format, or
        // the Guid constructor throws FormatException before the load starts.
        MultiUserManager.Instance.LoadExperience(_manager, tallafenType,
            string.IsNullOrEmpty(tallafenId) ? Guid.Empty : new Guid(tallafenId), useLayoutHeightOffset);
    }

    /// <summary>
    ///     Clears all the behaviours assosciated with the client
    /// </summary>
    private void ClearControllers()
    {
        // Only rulers are cleared here; the other controllers keep whatever state they hold.
        MeasurementBehaviour.Instance.ForceClearAllRulers();
    }

    /// <summary>
    ///     Links this network behaviour to the base client in the scene
    /// </summary>
    private void Awake()
    {
        // Registered in Awake so the base client holds this instance before any Start runs.
        BaseNetworkClientMain.Instance.SetNetworkedBehaviour(this);
    }
}
