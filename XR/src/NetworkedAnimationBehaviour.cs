using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using XR.Animation;
using XRServer;

/// <summary>
///     Main script that is attached in the network behaviour manager and receives the call to change the animation states
/// </summary>
public class NetworkedAnimationBehaviour : BaseNetworkedBehaviour, IAnimationActionListener
{
    /// <summary>
    ///     Enum for the command types to be used when translating in C# and others
    /// </summary>
    private enum AnimationCommandType
    {
        /// <summary>
        /// These values are the wire codes: Selection is 1 and Playback is 2. LoadState reads them
        /// as a single byte, so reordering or inserting members changes the protocol.
        /// </summary>
        None = 0,
        Selection,
        Playback
    }

    private IAnimationActionHandler   _actionHandler;
    private bool                      _isActive = true;
    private NetworkedBehaviourManager _networkedBehaviourManager;
    private byte[]                    _state;
    private List<byte[]>              _stateChunks;

    /// <inheritdoc />
    public override void SetActiveState(bool isActive)
    {
        // Once a handler exists, the flag goes straight to it and _isActive is no longer updated.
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
        // With no handler yet, the state is only kept in _state.
        if (_actionHandler != null)
            StartCoroutine(LoadState(state));
        else
            _state = state;
    }

    /// <inheritdoc />
    public override void PerformIntBoolAction(int modelRef, int actionId, int iValue, bool bValue)
    {
        // Applies a playback command received from another participant.
        _actionHandler?.NetworkedCommand(modelRef, actionId, iValue, bValue);
    }

    /// <inheritdoc />
    public override void PerformIntIntAction(int modelRef, int actionId, int iValue1, int iValue2)
    {
        _actionHandler?.ChangeAnimation(modelRef, iValue1, iValue2);
    }

    public override void ReceiveStateAlert(int numberSegments)
    {
        // Each alert starts a new wait and replaces the chunk list. The server must announce the
        // segment count before sending any chunk.
        StartCoroutine(WaitForSegments(numberSegments));
    }

    public override void ReceiveChunk(byte[] chunk)
    {
        // Requires a preceding ReceiveStateAlert, because the list is created there and is null
        // before the first alert.
        _stateChunks.Add(chunk);
    }

    /// <summary>
    ///     Sets the action handler for this network behaviour manager. At this moment this is the active animation manager
    ///     actionhandler in the animationmanager
    /// </summary>
    /// <param name="handler"></param>
    public void SetActionHandler(IAnimationActionHandler handler)
    {
        _actionHandler = handler;
        if (_actionHandler == null) return;
        _actionHandler.SetActiveState(_isActive);
        if (_state != null)
            StartCoroutine(LoadState(_state));
    }

    public void PlayAnimation(int instanceId, int animationCommandType, int frameNumber, bool loop)
    {
        _networkedBehaviourManager.IntBoolActionServerRpc((int)NetworkedActionType.Animation, instanceId,
            animationCommandType, frameNumber, loop);
    }

    /// <summary>
    ///     Informs the server that an animation selection change has been performed and let the server broadcast it to
    ///     everyone in the experience
    /// </summary>
    /// <param name="instanceId"></param>
    /// <param name="animationDefinitionId"></param>
    /// <param name="animationId"></param>
    public void ChangeAnimation(int instanceId, int animationDefinitionId, int animationId)
    {
        // AnimationCommandType.None is passed in the action id slot.
        _networkedBehaviourManager.IntIntActionServerRpc((int)NetworkedActionType.Animation, instanceId,
            (int)AnimationCommandType.None, animationDefinitionId, animationId);
    }

    /// <summary>
    ///     Not used
    /// </summary>
    /// <param name="instanceId"></param>
    public void RemoveAnimation(int instanceId)
    {
        _networkedBehaviourManager.BoolActionServerRpc((int)NetworkedActionType.Animation, instanceId,
            (int)AnimationCommandType.None, false);
    }

    /// <summary>
    ///     Waits for the state chunks to arrive from the server in the size of the number of segments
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
    ///     Combines the state chunks to one state and loads it
    /// </summary>
    /// <returns></returns>
    private byte[] GetStateFromChunks()
    {
        Debug.LogError($"Assembling state from chunks. Number of chunks: {_stateChunks.Count}");
        var stateLength = 0;
        // Chunks are concatenated in arrival order. For example, chunks of 3 and 5 bytes give an
        // 8-byte state, and the second chunk is copied starting at offset 5.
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
    ///     Loads the animation state by reading it first. This call is a coroutine
    /// </summary>
    /// <param name="state"></param>
    /// <returns></returns>
    private IEnumerator LoadState(byte[] state)
    {
        using (var dataStream = new MemoryStream(state))
        {
            using (var reader = new BinaryReader(dataStream))
            {
                // Each record is a type byte followed by its fields. Selection is 1 + 3 × 2 = 7
                // bytes; Playback is 1 + 3 × 2 + 1 = 8 bytes. An unknown type byte reads nothing
                // further, so the next byte is taken as a new type.
                while (dataStream.Position < dataStream.Length)
                {
                    //assigning the type of message from server
                    var currentAnimationCommand = (AnimationCommandType)reader.ReadByte();

                    switch (currentAnimationCommand)
                    {
                        case AnimationCommandType.Selection:
                            var instanceId  = reader.ReadInt16();
                            var defId       = reader.ReadInt16();
                            var componentId = reader.ReadInt16();
                            _actionHandler.ChangeAnimation(instanceId, defId, componentId);
                            break;
                        case AnimationCommandType.Playback:
                            var instanceId2 = reader.ReadInt16();
                            var actId       = reader.ReadInt16();
                            var value       = reader.ReadInt16();
                            var playAll     = reader.ReadBoolean();
                            _actionHandler.NetworkedCommand(instanceId2, actId, value, playAll);
                            break;
                    }

                    // Applies one record per frame to spread the cost of a large catch-up.
                    yield return null;
                }
            }
        }
    }

    /// <summary>
    ///     Links the animation manager here and gets network behaviour manager
    /// </summary>
    private void Awake()
    {
        _networkedBehaviourManager          = GetComponent<NetworkedBehaviourManager>();
        // This component is the application's single animation listener. A later instance's Awake
        // replaces it.
        ApplicationManager.Instance.AnimationActionListener = this;
    }

    /// <summary>
    ///     Disconnects this network behaviour from the manager and disables all the animations manually in case
    /// </summary>
    private void OnDestroy()
    {
        // The listener is cleared only if it is still this instance, so a newer instance is not
        // unregistered.
        if (ApplicationManager.Instance.AnimationActionListener == this)
            ApplicationManager.Instance.AnimationActionListener = null;
        _actionHandler?.SetActiveState(false);
    }
}
