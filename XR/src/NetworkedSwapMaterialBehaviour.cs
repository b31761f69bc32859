/*
 * Shares material swaps and configuration changes among networked users, including users who join
 * late. When a NetworkedBehaviourManager is present, outgoing calls such as ChangeMaterial,
 * ResetMaterial and ChangeConfiguration send server RPCs. The PerformIntAction and
 * PerformStringIntStringAction overrides apply received actions to the attached
 * ISwapMaterialActionHandler. Late-join state arrives whole through SetState or in chunks
 * announced by ReceiveStateAlert; GetStateFromChunks joins it and LoadState replays it record by
 * record. Live actions that arrive before the replay ends are queued and run after it, so the
 * replayed older state cannot override them.
 */
using XRServer;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using XR.General;

public class NetworkedSwapMaterialBehaviour : BaseNetworkedBehaviour, ISwapMaterialActionListener
{
    /// <summary>
    /// The requested active state, kept until SetActionHandler can hand it on.
    /// </summary>
    private bool _isActive = true;

    private ISwapMaterialActionHandler _actionHandler;
    private NetworkedBehaviourManager _networkedBehaviourManager;
    /// <summary>
    /// The most recent full state, kept so that a handler attached later can replay it.
    /// </summary>
    private byte[] _state;
    private List<byte[]> _stateChunks;
    /// <summary>
    /// Actions deferred while _processingDelayedCommands is true; they run in order and are cleared
    /// at the end of LoadState.
    /// </summary>
    private List<System.Action> _additionalDelayedCommands = new List<Action>();
    private bool _processingDelayedCommands = false;

    public override void SetActiveState(bool isActive)
    {
        if (_actionHandler != null)
            _actionHandler.SetActiveState(isActive);
        else
            _isActive = isActive;
    }
    /// <summary>
    /// Without a handler the state is stored and applied when SetActionHandler attaches one.
    /// </summary>
    public override void SetState(byte[] state)
    {
        if (_actionHandler != null)
            StartCoroutine(LoadState(state));
        else
            _state = state;
    }
    public override void PerformIntAction(int modelRef, int actionId, int value)
    {
        switch ((SwapMaterialType)actionId)
        {
            // While a late-join state is pending, the action is captured with its value and
            // applied after LoadState finishes.
            case SwapMaterialType.ResetMaterials:
                if (!_processingDelayedCommands)
                    _actionHandler?.ResetMaterials();
                else
                    _additionalDelayedCommands.Add(() => { _actionHandler.ResetMaterials(); });
                break;

            case SwapMaterialType.ChangeConfiguration:
                if (!_processingDelayedCommands)
                    _actionHandler?.ChangeConfiguration(value);
                else
                    _additionalDelayedCommands.Add(() => { _actionHandler.ChangeConfiguration(value); });
                break;
        }
    }
    public override void PerformStringIntStringAction(int modelRef, int actionId, string sValue1, int iValue1, string sValue2)
    {
        switch ((SwapMaterialType)actionId)
        {
            case SwapMaterialType.ChangeMaterial:
                // sValue1 is the model path, iValue1 the selection mode and sValue2 the material
                // text, as packed by ChangeMaterial.
                if (!_processingDelayedCommands)
                    _actionHandler?.ChangeMaterial(sValue1, iValue1, sValue2);
                else
                    _additionalDelayedCommands.Add(() => { _actionHandler.ChangeMaterial(sValue1, iValue1, sValue2); });
                break;
        }
    }
    public override void ReceiveStateAlert(int numberSegments)
    {
        // Starts WaitForSegments, which creates the chunk list before its first yield, so
        // ReceiveChunk calls after this one have a list to add to.
        StartCoroutine(WaitForSegments(numberSegments));
    }
    public override void ReceiveChunk(byte[] chunk)
    {
        _stateChunks.Add(chunk);
    }
    public void SetActionHandler(ISwapMaterialActionHandler handler)
    {
        _actionHandler = handler;
        // Only a non-null handler gets the stored active flag and a replay of any state received
        // earlier.
        if (_actionHandler != null)
        {
            _actionHandler.SetActiveState(_isActive);
            if (_state != null)
                StartCoroutine(LoadState(_state));
        }
    }
    public void ResetMaterials()
    {
        if (_networkedBehaviourManager != null)
            _networkedBehaviourManager.IntActionServerRpc((int)XRServer.NetworkedActionType.SwapMaterial, HierarchyID.ONLY_OBJECT_HIERARCHY_ID, (int)SwapMaterialType.ResetMaterials, 0);
    }
    public void ResetMaterial(string path, int selectionMode)
    {
        if (_networkedBehaviourManager != null)
            _networkedBehaviourManager.IntStringActionServerRpc((int)XRServer.NetworkedActionType.SwapMaterial, HierarchyID.ONLY_OBJECT_HIERARCHY_ID, (int)SwapMaterialType.ResetMaterial, selectionMode, path);
    }
    public void SelectModel(string path, int selectionMode)
    {

    }
    /// <summary>
    /// Sends the material as the comma-separated text of SwapMaterialManager.CreateStringFromMaterial,
    /// which InterpretMaterial reads back.
    /// </summary>
    public void ChangeMaterial(int instanceId, string path, int selectionMode, Material material)
    {
        if (_networkedBehaviourManager != null)
        {
            string userValuesString = Solrelia.SwapMaterial.SwapMaterialManager.Instance.CreateStringFromMaterial(material);

            // The path, selection mode and material text arrive as sValue1, iValue1 and sValue2 in
            // the receiving PerformStringIntStringAction.
            _networkedBehaviourManager.StringIntStringActionServerRpc((int)XRServer.NetworkedActionType.SwapMaterial, instanceId, (int)SwapMaterialType.ChangeMaterial, path, selectionMode, userValuesString);
        }
    }
    public void ChangeConfiguration(int index)
    {
        if (_networkedBehaviourManager != null)
            _networkedBehaviourManager.IntActionServerRpc((int)XRServer.NetworkedActionType.SwapMaterial, HierarchyID.ONLY_OBJECT_HIERARCHY_ID, (int)SwapMaterialType.ChangeConfiguration, index);
    }
    public void RemoveMaterialChanges(int instanceId)
    {
        if (_networkedBehaviourManager != null)
            _networkedBehaviourManager.IntActionServerRpc((int)XRServer.NetworkedActionType.SwapMaterial, instanceId, 5, 0);
    }

    private IEnumerator WaitForSegments(int segmentsToReceive)
    {
        Debug.LogError("Waiting for " + segmentsToReceive.ToString() + " state segments.");
        _stateChunks = new List<byte[]>();

        _processingDelayedCommands = true;
        // Checked once per frame; it completes only when the count equals the announced number
        // exactly.
        yield return new WaitUntil(() => (_stateChunks.Count == segmentsToReceive));

        var state = GetStateFromChunks();
        // Unlike the product-structure behaviour, this waits for a handler, so the replay runs
        // once one is attached and queuing stays on until then.
        yield return new WaitUntil(() => _actionHandler != null);
        StartCoroutine(LoadState(state));
        _state = state;
        _stateChunks.Clear();
    }
    private byte[] GetStateFromChunks()
    {
        Debug.LogError("Assembling state from chunks. Number of chunks: " + _stateChunks.Count);

        // For chunks of 4 and 6 bytes, len becomes 10 and the second chunk is copied starting at
        // index 4.
        int len = 0;
        for (int i = 0; i < _stateChunks.Count; i++)
        {
            len += _stateChunks[i].Length;
        }

        Debug.LogError("Total length of sum of chunks: " + len);

        byte[] state = new byte[len];
        int currLength = 0;
        for (int i = 0; i < _stateChunks.Count; i++)
        {
            Array.Copy(_stateChunks[i], 0, state, currLength, _stateChunks[i].Length);

            currLength += _stateChunks[i].Length;
        }
        Debug.LogError("Total length of assembled state: " + state.Length);

        return state;
    }
    private IEnumerator LoadState(byte[] state)
    {
        using (MemoryStream dataStream = new MemoryStream(state))
        using (BinaryReader reader = new BinaryReader(dataStream))
        {
            // One record is applied per frame, and the loop ends when the reader reaches the end
            // of the stream.
            while (dataStream.Position < dataStream.Length)
            {
                byte cmdType = reader.ReadByte();

                switch ((SwapMaterialType)cmdType)
                {
                    case SwapMaterialType.ResetMaterial:
                        // In a ResetMaterial record the path comes before the 16-bit mode,
                        // which is the reverse order of the RPC arguments.
                        string path = reader.ReadString();
                        int selectionMode = reader.ReadInt16();
                        _actionHandler.ResetMaterial(path, selectionMode);
                        Debug.LogWarning("Change Material LoadState - Reset Material Command");
                        break;
                    case SwapMaterialType.ChangeMaterial:
                        // A ChangeMaterial record holds a 16-bit model reference, which is read
                        // past but not passed on, then the path, a 16-bit selection mode and the
                        // material text.
                        int modelRef = reader.ReadInt16();
                        string path2 = reader.ReadString();
                        int selectionMode2 = reader.ReadInt16();
                        string userChanges2 = reader.ReadString();
                        _actionHandler.ChangeMaterial(path2, selectionMode2, userChanges2);
                        Debug.LogWarning("Change Material LoadState - Change Material Command");
                        break;

                    case SwapMaterialType.ChangeConfiguration:
                        // A ChangeConfiguration record holds a single 16-bit configuration index.
                        int index2 = reader.ReadInt16();
                        _actionHandler.ChangeConfiguration(index2);
                        Debug.LogWarning("Change Material LoadState - Change Configuration Command");
                        break;
                }

                yield return null;
            }
        }

        // Actions received during the replay are applied last, on top of the restored materials.
        if (_additionalDelayedCommands.Count > 0)
        {
            foreach (var action in _additionalDelayedCommands)
                action.Invoke();
            _additionalDelayedCommands.Clear();
        }
        // Clearing the flag makes the Perform*Action overrides apply actions directly again.
        _processingDelayedCommands = false;
        _actionHandler.ProcessedLateJoinState();
    }
    private void Awake()
    {
        _networkedBehaviourManager = GetComponent<NetworkedBehaviourManager>();
        // Registers as the application's swap-material listener. OnDestroy removes the
        // registration only if no other instance has replaced it, and deactivates the handler.
        ApplicationManager.Instance.SwapMaterialActionListener = this;
    }
    private void OnDestroy()
    {
        if (ApplicationManager.Instance.SwapMaterialActionListener == this)
            ApplicationManager.Instance.SwapMaterialActionListener = null;

        if (_actionHandler != null)
            _actionHandler.SetActiveState(false);
    }
}
