using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using XR.General;
using XRServer;

public class NetworkedMeasurementsBehaviour : BaseNetworkedBehaviour, IMeasurementActionListener
{
    private IMeasurementActionHandler _actionHandler;
    /// <summary>
    /// Pushed to the handler in SetActionHandler. No method here changes it.
    /// </summary>
    private bool                      _isActive = true;
    private NetworkedBehaviourManager _networkedBehaviourManager;
    private byte[]                    _state;
    private List<byte[]>              _stateChunks;

    /// <inheritdoc />
    public override void SetState(byte[] state)
    {
        // Without a handler, the state is only kept in _state.
        if (_actionHandler != null)
            StartCoroutine(LoadState(state));
        else
            _state = state;
    }

    public override void PerformIntStringVector3StructArrayAction(int modelRef, int actionId, int value,
        StringVector3Struct[] structs)
    {
        // actionId carries the measurement type. Payloads with the wrong struct count (2 for
        // point-to-point and offset, 1 for floor and position) are dropped silently.
        if (_actionHandler == null)
            return;
        switch ((MeasurementType)actionId)
        {
            case MeasurementType.PointToPoint:
                if (structs.Length == 2)
                    _actionHandler.MeasurementPointToPoint(value, structs);
                break;
            case MeasurementType.Offset:
                if (structs.Length == 2)
                    _actionHandler.MeasurementOffset(value, structs);
                break;
            case MeasurementType.Floor:
                if (structs.Length == 1)
                    _actionHandler.MeasurementPointToFloor(value, structs[0]);
                break;
            case MeasurementType.Position:
                if (structs.Length == 1)
                    _actionHandler.MeasurementPosition(value, structs[0]);
                break;
        }
    }

    public override void ReceiveStateAlert(int numberSegments)
    {
        StartCoroutine(WaitForSegments(numberSegments));
    }

    /// <summary>
    /// Requires a preceding ReceiveStateAlert; the list is created there.
    /// </summary>
    public override void ReceiveChunk(byte[] chunk)
    {
        _stateChunks.Add(chunk);
    }


    /// <summary>
    ///     Sets the action handler for this network behaviour manager. At this moment this is the active measurement manager
    ///     actionhandler in the measurementsmanager
    /// </summary>
    /// <param name="handler"></param>
    public void SetActionHandler(IMeasurementActionHandler handler)
    {
        _actionHandler = handler;
        // Pushes the stored active state to the handler as soon as it is attached.
        if (_actionHandler != null)
        {
            _actionHandler.SetActiveState(_isActive);
            if (_state != null)
                StartCoroutine(LoadState(_state));
        }
    }

    /// <summary>
    ///     Informs the server that a point to point measurement needs to be established and lets the server handle
    ///     sending it to others in the same experience
    /// </summary>
    /// <param name="instanceId"></param>
    /// <param name="meshA"></param>
    /// <param name="pointA"></param>
    /// <param name="meshB"></param>
    /// <param name="pointB"></param>
    public void MeasurementPointToPoint(int instanceId, string meshA, Vector3 pointA, string meshB, Vector3 pointB)
    {
        // The send is skipped while the manager is null, which is the case before Awake or when no
        // NetworkedBehaviourManager shares the GameObject.
        if (_networkedBehaviourManager != null)
            _networkedBehaviourManager.IntStringVector3StructArrayActionServerRpc(
                (int)NetworkedActionType.Measurement, 0, (int)MeasurementType.PointToPoint, instanceId,
                new[]
                {
                    new StringVector3Struct { StringValue = meshA, VectorValue = pointA },
                    new StringVector3Struct { StringValue = meshB, VectorValue   = pointB }
                });
    }

    /// <summary>
    ///     Informs the server that an offset measurement needs to be established and lets the server handle
    ///     sending it to others in the same experience
    /// </summary>
    /// <param name="instanceId"></param>
    /// <param name="meshA"></param>
    /// <param name="pointA"></param>
    /// <param name="meshB"></param>
    /// <param name="pointB"></param>
    public void MeasurementOffset(int instanceId, string meshA, Vector3 pointA, string meshB, Vector3 pointB)
    {
        if (_networkedBehaviourManager != null)
            _networkedBehaviourManager.IntStringVector3StructArrayActionServerRpc(
                (int)NetworkedActionType.Measurement, 0, (int)MeasurementType.Offset, instanceId,
                new[]
                {
                    new StringVector3Struct { StringValue = meshA, VectorValue = pointA },
                    new StringVector3Struct { StringValue = meshB, VectorValue   = pointB }
                });
    }

    /// <summary>
    ///     Informs the server that an point to floor measurement needs to be established and lets the server handle
    ///     sending it to others in the same experience
    /// </summary>
    /// <param name="instanceId"></param>
    /// <param name="mesh"></param>
    /// <param name="point"></param>
    public void MeasurementPointToFloor(int instanceId, string mesh, Vector3 point)
    {
        if (_networkedBehaviourManager != null)
            _networkedBehaviourManager.IntStringVector3StructArrayActionServerRpc(
                (int)NetworkedActionType.Measurement, 0, (int)MeasurementType.Floor, instanceId,
                new[] { new StringVector3Struct { StringValue = mesh, VectorValue = point } });
    }

    /// <summary>
    ///     Informs the server that a position measurement needs to be established and lets the server handle
    ///     sending it to others in the same experience
    /// </summary>
    /// <param name="instanceId"></param>
    /// <param name="mesh"></param>
    /// <param name="point"></param>
    public void MeasurementPosition(int instanceId, string mesh, Vector3 point)
    {
        if (_networkedBehaviourManager != null)
            _networkedBehaviourManager.IntStringVector3StructArrayActionServerRpc(
                (int)NetworkedActionType.Measurement, 0, (int)MeasurementType.Position, instanceId,
                new[] { new StringVector3Struct { StringValue = mesh, VectorValue = point } });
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
        // Example: chunks of 20 and 15 bytes give 35 bytes, with the second copied at offset 20.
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
                // Each record is a tag byte then an int16 instance id. Tags 1 and 2 carry two
                // (string, three floats) pairs; tags 3 and 4 carry one. An unknown tag reads
                // nothing further, and the next byte is taken as a tag.
                while (dataStream.Position < dataStream.Length)
                {
                    //assigning the type of message from server
                    var msgType = reader.ReadByte();
                    //assigning value per msg
                    switch (msgType)
                    {
                        case 1:
                            // C# evaluates arguments and initializers left to right, so the reads
                            // happen in the order written. Reordering them would misread the
                            // stream.
                            _actionHandler.MeasurementPointToPoint(reader.ReadInt16(), new StringVector3Struct[]
                            {
                                new()
                                {
                                    // Each string is read before its three floats, matching the
                                    // record layout.
                                    StringValue = reader.ReadString(),
                                    VectorValue = new Vector3(reader.ReadSingle(), reader.ReadSingle(),
                                        reader.ReadSingle())
                                },
                                new()
                                {
                                    StringValue = reader.ReadString(),
                                    VectorValue = new Vector3(reader.ReadSingle(), reader.ReadSingle(),
                                        reader.ReadSingle())
                                }
                            });
                            break;
                        case 2:
                            _actionHandler.MeasurementOffset(reader.ReadInt16(), new StringVector3Struct[]
                            {
                                new()
                                {
                                    StringValue = reader.ReadString(),
                                    VectorValue = new Vector3(reader.ReadSingle(), reader.ReadSingle(),
                                        reader.ReadSingle())
                                },
                                new()
                                {
                                    StringValue = reader.ReadString(),
                                    VectorValue = new Vector3(reader.ReadSingle(), reader.ReadSingle(),
                                        reader.ReadSingle())
                                }
                            });
                            break;
                        case 3:
                            // A single (string, three floats) pair follows the instance id.
                            _actionHandler.MeasurementPointToFloor(reader.ReadInt16(), new StringVector3Struct
                            {
                                StringValue = reader.ReadString(),
                                VectorValue = new Vector3(reader.ReadSingle(), reader.ReadSingle(),
                                    reader.ReadSingle())
                            });
                            break;
                        case 4:
                            _actionHandler.MeasurementPosition(reader.ReadInt16(), new StringVector3Struct
                            {
                                StringValue = reader.ReadString(),
                                VectorValue = new Vector3(reader.ReadSingle(), reader.ReadSingle(),
                                    reader.ReadSingle())
                            });
                            break;
                    }

                    // Applies one record per frame.
                    yield return null;
                }
            }
        }
    }

    /// <summary>
    ///     Links the main measurement manager here and gets network behaviour manager
    /// </summary>
    private void Awake()
    {
        _networkedBehaviourManager          = GetComponent<NetworkedBehaviourManager>();
        // A later instance's Awake replaces this registration.
        ApplicationManager.Instance.MeasurementActionListener = this;
    }

    /// <summary>
    ///     Clears the network behaviour and disconnects itself from the measurement manager
    /// </summary>
    private void OnDestroy()
    {
        // The listener is cleared only if it is still this instance, so a newer one is not
        // unregistered.
        if (ApplicationManager.Instance.MeasurementActionListener == this)
            ApplicationManager.Instance.MeasurementActionListener = null;

        // Deactivates the handler even though the handler itself outlives this component.
        _actionHandler?.SetActiveState(false);
    }
}
