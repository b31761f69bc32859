/*
 * Keeps per-model outline visibility and colour in step across networked users. Local calls such
 * as SetOutlineState and SetOutlineColour only send server RPCs through the
 * NetworkedBehaviourManager found in Awake. The matching Perform*Action overrides apply received
 * actions to the attached IProductStructureActionHandler. A late joiner receives a serialised
 * state, either whole through SetState or as ReceiveStateAlert followed by ReceiveChunk calls.
 * LoadState reassembles and replays that state record by record. While the replay is pending,
 * incoming live actions are queued and run after it.
 */
using XRServer;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using XR.General;

public class NetworkedProductStructureBehaviour : BaseNetworkedBehaviour, IProductStructureActionListener
{
    /// <summary>
    /// Holds the requested active state until a handler exists; SetActionHandler passes it on.
    /// </summary>
    private bool _isActive = true;

    private IProductStructureActionHandler _actionHandler;
    private NetworkedBehaviourManager _networkedBehaviourManager;
    /// <summary>
    /// The last state received, kept so that a handler attached later can still replay it.
    /// </summary>
    private byte[] _state;
    private List<byte[]> _stateChunks;
    /// <summary>
    /// Live actions that arrive while a late-join state is being gathered or replayed. LoadState
    /// runs them in arrival order and then clears the list.
    /// </summary>
    private List<System.Action> _additionalDelayedCommands = new List<Action>();
    /// <summary>
    /// WaitForSegments sets this and LoadState clears it at its end; while it is true, the
    /// Perform*Action overrides queue actions instead of applying them.
    /// </summary>
    private bool _processingDelayedCommands = false;
    private int _networkedActionType = (int)XRServer.NetworkedActionType.ProductStructure;

    public override void SetActiveState(bool isActive)
    {
        if (_actionHandler != null)
            _actionHandler.SetActiveState(isActive);
        else
            _isActive = isActive;
    }
    /// <summary>
    /// With no handler yet, the state is only stored, and SetActionHandler starts the replay later.
    /// </summary>
    public override void SetState(byte[] state)
    {
        if (_actionHandler != null)
        {
            StartCoroutine(LoadState(state));
        }
        else
        {
            _state = state;
        }
    }

    // Colour Change
    public override void PerformAnyAction(int modelRef, int actionId, bool[] bools, int[] ints, string[] strings, Vector3[] vector3s)
    {
        // strings[0] is the model path and strings[1] the "r,g,b" colour text, the order in which
        // SetOutlineColour packs them.
        switch ((XR.ModelLoad.ProductStructActionType)actionId)
        {
            case XR.ModelLoad.ProductStructActionType.Color:
                // While a late-join state is pending, the change is captured in a lambda so the
                // later replay of older state does not overwrite it.
                if (!_processingDelayedCommands)
                    _actionHandler?.SetOutlineColour(modelRef, strings[0], strings[1]);
                else
                    _additionalDelayedCommands.Add(() => { _actionHandler.SetOutlineColour(modelRef, strings[0], strings[1]); });
                break;
        }
    }

    // Visibility Change
    public override void PerformBoolStringAction(int modelRef, int actionId, bool bValue, string sValue)
    {
        switch ((XR.ModelLoad.ProductStructActionType)actionId)
        {
            case XR.ModelLoad.ProductStructActionType.Visibility:
                if (!_processingDelayedCommands)
                    _actionHandler?.SetOutlineState(modelRef, sValue, bValue);
                else
                    _additionalDelayedCommands.Add(() => { _actionHandler.SetOutlineState(modelRef, sValue, bValue); });
                break;
        }
    }
    public override void ReceiveStateAlert(int numberSegments)
    {
        // Must arrive before any ReceiveChunk. The coroutine runs synchronously up to its first
        // yield, so the chunk list exists and queuing is on before this call returns.
        StartCoroutine(WaitForSegments(numberSegments));
    }
    public override void ReceiveChunk(byte[] chunk)
    {
        // Chunks are appended in arrival order, which is the order GetStateFromChunks joins them
        // in.
        _stateChunks.Add(chunk);
    }
    public void SetActionHandler(IProductStructureActionHandler handler)
    {
        _actionHandler = handler;
        if (_networkedBehaviourManager != null)
        {
            _actionHandler.SetActiveState(_isActive);
        }
        // Replays a state that arrived before any handler was attached.
        if (_actionHandler != null && _state != null)
            StartCoroutine(LoadState(_state));
    }
    public void SetOutlineState(int instanceId, string path, bool visibility)
    {
        if (_networkedBehaviourManager != null)
        {
            // Nothing is applied locally here; outlines change only in PerformBoolStringAction
            // when the action is received.
            _networkedBehaviourManager.BoolStringActionServerRpc(_networkedActionType, instanceId, (int)XR.ModelLoad.ProductStructActionType.Visibility, visibility, path);
        }
    }
    /// <summary>
    /// Colour is sent as "r,g,b" text using the invariant culture's number format. Alpha is dropped.
    /// For example, (1, 0.5, 0) becomes "1,0.5,0".
    /// </summary>
    public void SetOutlineColour(int instanceId, string path, Color colour)
    {
        if (_networkedBehaviourManager != null)
        {
            string userValuesString = string.Empty;
            userValuesString += colour.r.ToString(CultureInfo.InvariantCulture) + ",";
            userValuesString += colour.g.ToString(CultureInfo.InvariantCulture) + ",";
            userValuesString += colour.b.ToString(CultureInfo.InvariantCulture);

            _networkedBehaviourManager.AnyActionServerRpc(_networkedActionType, instanceId, (int)XR.ModelLoad.ProductStructActionType.Color, null, null, (new string[] { path, userValuesString }).ToNGOArray(), null);
        }
    }

    public void RemoveOutlineChanges(int instanceId)
    {
        if (_networkedBehaviourManager != null)
            _networkedBehaviourManager.BoolActionServerRpc(_networkedActionType, instanceId, (int)XR.ModelLoad.ProductStructActionType.Reset, true);
    }
    private IEnumerator WaitForSegments(int segmentsToReceive)
    {
        Debug.LogError("Waiting for " + segmentsToReceive.ToString() + " state segments.");
        _stateChunks = new List<byte[]>();

        _processingDelayedCommands = true;
        // Polls once per frame and continues only when exactly the announced number of chunks has
        // arrived.
        yield return new WaitUntil(() => (_stateChunks.Count == segmentsToReceive));

        var state = GetStateFromChunks();
        // Without a handler, the assembled state is only kept in _state for SetActionHandler to
        // replay.
        if (_actionHandler != null)
            StartCoroutine(LoadState(state));
        _state = state;
        _stateChunks.Clear();
    }
    private byte[] GetStateFromChunks()
    {
        Debug.LogError("Assembling state from chunks. Number of chunks: " + _stateChunks.Count);

        // Chunks are concatenated in list order. For chunks of 3 and 5 bytes, len is 8 and the
        // second chunk is copied at offset 3.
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
            // Each record is a command byte followed by its fields. Because of the yield below,
            // one record is applied per frame.
            while (dataStream.Position < dataStream.Length)
            {
                byte cmdType = reader.ReadByte();

                switch ((XR.ModelLoad.ProductStructActionType)cmdType)
                {
                    case XR.ModelLoad.ProductStructActionType.Visibility:
                        // A visibility record holds a 16-bit model reference and then a
                        // length-prefixed path; the outline is set with visibility true.
                        int modelRef = reader.ReadInt16();
                        string path = reader.ReadString();
                        _actionHandler.SetOutlineState(modelRef, path, true);
                        break;

                    case XR.ModelLoad.ProductStructActionType.Color:
                        // A colour record holds a 16-bit model reference, the path and then the
                        // colour text.
                        int modelRef2 = reader.ReadInt16();

                        string path2 = reader.ReadString();
                        string colourString = reader.ReadString();

                        _actionHandler.SetOutlineColour(modelRef2, path2, colourString);
                        break;
                }

                yield return null;
            }
        }

        // Queued live actions run only after the whole replay, so they are applied on top of the
        // restored state.
        if (_additionalDelayedCommands.Count > 0)
        {
            foreach (var action in _additionalDelayedCommands)
                action.Invoke();
            _additionalDelayedCommands.Clear();
        }
        _processingDelayedCommands = false;
        _actionHandler.ProcessedLateJoinState();
    }
    private void Awake()
    {
        _networkedBehaviourManager = GetComponent<NetworkedBehaviourManager>();
        // Registers as ApplicationManager's product structure listener. OnDestroy clears the
        // registration only if it still points here, so a later instance's registration stays
        // intact.
        ApplicationManager.Instance.ProductStructureActionListener = this;
    }
    private void OnDestroy()
    {
        if (ApplicationManager.Instance.ProductStructureActionListener == this)
            ApplicationManager.Instance.ProductStructureActionListener = null;

        // Deactivates the handler on teardown.
        if (_actionHandler != null)
            _actionHandler.SetActiveState(false);
    }
}
