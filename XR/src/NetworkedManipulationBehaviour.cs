using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using XRServer;

public class NetworkedManipulationBehaviour : BaseNetworkedBehaviour, IManipulationActionListener
{
    private IManipulationActionHandler _actionHandler;
    /// <summary>
    /// Holds the requested active state until a handler exists; SetActionHandler then pushes it.
    /// </summary>
    private bool                       _isActive = true;
    private NetworkedBehaviourManager  _networkedBehaviourManager;
    private byte[]                     _state;
    private List<byte[]>               _stateChunks;

    /// <inheritdoc />
    public override void SetActiveState(bool isActive)
    {
        if (_actionHandler != null)
        {
            _actionHandler.SetActiveState(isActive);
            return;
        }

        _isActive = isActive;
    }

    /// <inheritdoc />
    public override void SetState(byte[] state)
    {
        if (_actionHandler != null)
            StartCoroutine(LoadState(state));
        else
            _state = state;
    }

    /// <summary>
    ///     When you can't include a value and only need an action
    /// </summary>
    /// <param name="modelRef"></param>
    /// <param name="actionId"></param>
    /// <param name="value"></param>
    public override void PerformBoolAction(int modelRef, int actionId, bool value)
    {
        // modelRef, actionId and value are ignored. Any bool action on this channel clears the
        // box.
        _actionHandler?.NetworkedClearManipulationBox();
    }

    public override void PerformIntBoolAction(int modelRef, int actionId, int iValue, bool bValue)
    {
        // Only iValue and bValue are used; modelRef and actionId are ignored.
        _actionHandler?.NetworkedEncapsulateModels(iValue, bValue);
    }

    public override void PerformIntVectorArrayAction(int modelRef, int actionId, int value, Vector3[] vectors)
    {
        // Only the vector array is used; the int arguments are ignored.
        _actionHandler?.NetworkedManipulationBoxTransform(vectors);
    }

    public override void PerformIntVectorAction(int modelRef, int actionId, int value, Vector3 vectorValue)
    {
        _actionHandler?.NetworkedPositionSectioningPlane(value, vectorValue);
    }

    public override void ReceiveStateAlert(int numberSegments)
    {
        StartCoroutine(WaitForSegments(numberSegments));
    }

    public override void ReceiveChunk(byte[] chunk)
    {
        _stateChunks.Add(chunk);
    }

    /// <summary>
    ///     Sets the action handler for this network behaviour manager. At this moment this is the active manipulation  manager
    ///     actionhandler in the general multiusermanager
    /// </summary>
    /// <param name="handler"></param>
    public void SetActionHandler(IManipulationActionHandler handler)
    {
        // Pushes any active state requested before the handler existed.
        _actionHandler = handler;
        if (_actionHandler != null)
        {
            _actionHandler.SetActiveState(_isActive);
            if (_state != null)
                StartCoroutine(LoadState(_state));
        }
    }

    /// <summary>
    ///     Informs the server that a manipulation box need to be cleared
    /// </summary>
    public void ClearManipulationBox()
    {
        _networkedBehaviourManager.BoolActionServerRpc((int)NetworkedActionType.Manipulation, 0, 0, false);
    }

    /// <summary>
    ///     Informs the server to change the state of the encapsulate models checkpanel and lets the server permeate them to the
    ///     other users
    /// </summary>
    /// <param name="index"></param>
    /// <param name="grouped"></param>
    public void EncapsulateModels(int index, bool grouped)
    {
        _networkedBehaviourManager.IntBoolActionServerRpc((int)NetworkedActionType.Manipulation, 0, 0, index,
            grouped);
    }

    /// <summary>
    ///     Informs the server that a sectioning plane has been moved and lets the server permeate it to the other
    ///     users in the experience
    /// </summary>
    /// <param name="planeIndex"></param>
    /// <param name="position"></param>
    public void PositionSectioningPlane(int planeIndex, Vector3 position)
    {
        _networkedBehaviourManager.IntVectorActionServerRpc((int)NetworkedActionType.Manipulation, 0, 0, planeIndex,
            position);
    }

    /// <summary>
    ///     Informs the server that a manipupation box has had its transform changed and broadcasts it into the experience
    /// </summary>
    /// <param name="vectors"></param>
    public void UpdateManipulationBoxTransform(Vector3[] vectors)
    {
        _networkedBehaviourManager.IntVectorArrayActionServerRpc((int)NetworkedActionType.Manipulation, 0, 0, 0,
            vectors);
    }

    /// <summary>
    ///     Waits for the incoming segments of the incoming state to come through
    /// </summary>
    /// <param name="segmentsToReceive"></param>
    /// <returns></returns>
    private IEnumerator WaitForSegments(int segmentsToReceive)
    {
        Debug.LogError($"Waiting for {segmentsToReceive} state segments.");
        _stateChunks = new List<byte[]>();
        // Resumes only when the received count equals the announced number exactly.
        yield return new WaitUntil(() => _stateChunks.Count == segmentsToReceive);
        var newStateFromChunks = GetStateFromChunks();
        if (_actionHandler != null)
            StartCoroutine(LoadState(newStateFromChunks));
        _state = newStateFromChunks;
        _stateChunks.Clear();
    }

    /// <summary>
    ///     Gets the chunks from the state message
    /// </summary>
    /// <returns></returns>
    private byte[] GetStateFromChunks()
    {
        Debug.LogError($"Assembling state from chunks. Number of chunks: {_stateChunks.Count}");
        var stateLength = 0;
        // Example: chunks of 10 and 24 bytes give 34 bytes, with the second copied at offset 10.
        for (var i = 0; i < _stateChunks.Count; i++) stateLength += _stateChunks[i].Length;
        Debug.LogError($"Total length of sum of chunks: {stateLength}");
        var state = new byte[stateLength];
        var index = 0;
        for (var i = 0; i < _stateChunks.Count; i++)
        {
            Array.Copy(_stateChunks[i], 0, state, index, _stateChunks[i].Length);
            index += _stateChunks[i].Length;
        }

        Debug.LogError($"Total length of assembled state: {state.Length}");
        return state;
    }

    /// <summary>
    ///     Converts a reassembled packet into a state to handle properly
    /// </summary>
    /// <param name="state"></param>
    /// <returns></returns>
    private IEnumerator LoadState(byte[] state)
    {
        using (var dataStream = new MemoryStream(state))
        {
            using (var reader = new BinaryReader(dataStream))
            {
                // Layout: a presence bool, then grouped (bool), model index (int16), transform
                // count (int16) with three floats per vector, plane count (int16), and per plane
                // an index (int16) plus three floats. One vector and one plane total
                // 1+1+2+2+12+2+2+12 = 34 bytes. A false first byte means nothing else is read.
                if (reader.ReadBoolean())
                {
                    var grouped    = reader.ReadBoolean();
                    var modelIndex = reader.ReadInt16();
                    _actionHandler.NetworkedEncapsulateModels(modelIndex, grouped);

                    var matCount = reader.ReadInt16();
                    // A zero count skips the box transform call entirely.
                    if (matCount != 0)
                    {
                        var mats = new Vector3[matCount];
                        for (var i = 0; i < matCount; i++)
                            mats[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        _actionHandler.NetworkedManipulationBoxTransform(mats);
                    }

                    var spCount = reader.ReadInt16();
                    var sp      = new Dictionary<int, Vector3>();
                    if (spCount != 0)
                        for (var i = 0; i < spCount; i++)
                        {
                            var index = reader.ReadInt16();
                            var position = new Vector3(reader.ReadSingle(), reader.ReadSingle(),
                                reader.ReadSingle());
                            // A repeated plane index makes Dictionary.Add throw ArgumentException,
                            // which ends the load part way through.
                            sp.Add(index, position);
                            _actionHandler.NetworkedPositionSectioningPlane(index, position);
                        }
                }

                // Yields once at the end, so the whole state is applied within a single frame.
                yield return null;
            }
        }
    }

    /// <summary>
    ///     Links the main manipulation manager here and gets network behaviour manager
    /// </summary>
    private void Start()
    {
        // Registered in Start rather than Awake, so this listener is set later than the other
        // behaviours' listeners.
        _networkedBehaviourManager          = GetComponent<NetworkedBehaviourManager>();
        ApplicationManager.Instance.ManipulationActionListener = this;
    }

    /// <summary>
    ///     Unlinks the manager and disables everything if needed
    /// </summary>
    private void OnDestroy()
    {
        // The listener is cleared only if it is still this instance.
        if (ApplicationManager.Instance.ManipulationActionListener == this)
            ApplicationManager.Instance.ManipulationActionListener = null;
        if (_actionHandler != null)
            _actionHandler.SetActiveState(false);
    }
}
