/*
 * Relays snapshot-sequence navigation and display toggles between networked users. Home, Next,
 * Back, ShowStage and the three toggles send server RPCs for the single object hierarchy. The
 * PerformBoolAction and PerformIntAction overrides apply received actions to the attached
 * ISnapshotActionHandler. Unlike the other networked behaviours here, it keeps no state for late
 * joiners; only the active flag is held until a handler is attached.
 */
using XRServer;
using UnityEngine;
using XR.SnapshotSequence;

public class NetworkedSnapshotsBehaviour : BaseNetworkedBehaviour, ISnapshotActionListener
{
    /// <summary>
    /// Held until SetActionHandler passes it to the handler.
    /// </summary>
    private bool _isActive = true;

    private enum SnapshotAction : int
    {
        ToggleAnnotations,
        ToggleShowAll,
        ToggleHideAll,
        ShowStage
    }

    private ISnapshotActionHandler _actionHandler;
    private NetworkedBehaviourManager _networkedBehaviourManager;


    public override void SetActiveState(bool isActive)
    {
        if (_actionHandler != null)
            _actionHandler.SetActiveState(isActive, false);
        else
            _isActive = isActive;
    }
    /// <summary>
    /// Ids are matched against the private SnapshotAction numbering, and an id with no case does
    /// nothing.
    /// </summary>
    public override void PerformBoolAction(int modelRef, int actionId, bool value)
    {
        switch ((SnapshotAction)actionId)
        {
            case SnapshotAction.ToggleAnnotations:
                _actionHandler?.HandleActionAnnotations(value);
                break;

            case SnapshotAction.ToggleShowAll:
                _actionHandler?.HandleActionShowAll(value);
                break;

            case SnapshotAction.ToggleHideAll:
                _actionHandler?.HandleActionHideAll(value);
                break;
        }
    }
    public override void PerformIntAction(int modelRef, int actionId, int value)
    {
        switch ((XR.SnapshotSequence.SnapshotActionType)actionId)
        {
            case XR.SnapshotSequence.SnapshotActionType.ViewSequence:
                // A value of 0 means the home view; any other value is a stage number, so 3 shows
                // stage 3.
                if (value == 0)
                    _actionHandler?.HandleActionHome();
                else
                    _actionHandler?.HandleActionShowStage(value);
                break;
        }
    }
    public void SetActionHandler(ISnapshotActionHandler handler)
    {
        _actionHandler = handler;
        if (_actionHandler != null)
        {
            _actionHandler.SetActiveState(_isActive, false);
        }
    }
    public void Home()
    {
        _networkedBehaviourManager.IntActionServerRpc((int)XRServer.NetworkedActionType.Snapshot, HierarchyID.ONLY_OBJECT_HIERARCHY_ID, (int)XR.SnapshotSequence.SnapshotActionType.ViewSequence, 0);
    }
    /// <summary>
    /// Sends the target stage number itself, not a step; Next, Back and ShowStage all produce the
    /// same action.
    /// </summary>
    public void Next(int stage)
    {
        _networkedBehaviourManager.IntActionServerRpc((int)XRServer.NetworkedActionType.Snapshot, HierarchyID.ONLY_OBJECT_HIERARCHY_ID, (int)XR.SnapshotSequence.SnapshotActionType.ViewSequence, stage);
    }
    public void Back(int stage)
    {
        _networkedBehaviourManager.IntActionServerRpc((int)XRServer.NetworkedActionType.Snapshot, HierarchyID.ONLY_OBJECT_HIERARCHY_ID, (int)XR.SnapshotSequence.SnapshotActionType.ViewSequence, stage);
    }
    public void ShowStage(int stage)
    {
        _networkedBehaviourManager.IntActionServerRpc((int)XRServer.NetworkedActionType.Snapshot, HierarchyID.ONLY_OBJECT_HIERARCHY_ID, (int)XR.SnapshotSequence.SnapshotActionType.ViewSequence, stage);
    }
    public void Annotations(bool isOn)
    {
        _networkedBehaviourManager.BoolActionServerRpc((int)XRServer.NetworkedActionType.Snapshot, HierarchyID.ONLY_OBJECT_HIERARCHY_ID, (int)XR.SnapshotSequence.SnapshotActionType.ToggleAnnotations, isOn);
    }
    public void ShowAll(bool isOn)
    {
        _networkedBehaviourManager.BoolActionServerRpc((int)XRServer.NetworkedActionType.Snapshot, HierarchyID.ONLY_OBJECT_HIERARCHY_ID, (int)XR.SnapshotSequence.SnapshotActionType.ToggleShowAll, isOn);
    }
    public void HideAll(bool isOn)
    {
        _networkedBehaviourManager.BoolActionServerRpc((int)XRServer.NetworkedActionType.Snapshot, HierarchyID.ONLY_OBJECT_HIERARCHY_ID, (int)XR.SnapshotSequence.SnapshotActionType.ToggleHideAll, isOn);
    }
    private void Awake()
    {
        _networkedBehaviourManager = GetComponent<NetworkedBehaviourManager>();
        // Registers as the application's snapshot listener; OnDestroy clears it only if it still
        // points to this instance.
        ApplicationManager.Instance.SnapshotActionListener = this;
    }
    private void OnDestroy()
    {
        if (ApplicationManager.Instance.SnapshotActionListener == this)
            ApplicationManager.Instance.SnapshotActionListener = null;
    }
}
