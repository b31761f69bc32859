/*
 * Synchronises an undo and redo history across the network. Each public edit method packs its
 * arguments into a little-endian binary payload and passes it, tagged with an UndoActionType, to
 * ByteArrayActionServerRpc on a NetworkedBehaviourManager. Payloads received through
 * PerformByteArrayAction are decoded by ProcessNetworkedMessage and handed to the attached
 * IUndoActionHandler. A whole history can also arrive as a state, either at once through SetState
 * or as segments announced by ReceiveStateAlert and delivered by ReceiveChunk; LoadState then
 * replays it as an undo section followed by redo sections. While a segmented state is being
 * gathered and replayed, single actions are queued and run after it, and an active flag or state
 * that arrives before a handler exists is held in fields until SetActionHandler applies it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Tallafen.ProductionLayout;
using UnityEngine;
using XR;
using XR.External;
using XRServer;

/// <summary>
/// Awake registers this as the application's undo listener and looks up the sender on the same
/// GameObject. Without that component every send method builds its payload and then skips the send.
/// </summary>
public class NetworkedUndoBehaviour : BaseNetworkedBehaviour, IUndoActionListener
{
    /// <summary>
    /// Each value is sent as the network action id and, inside a serialized state, as the one-byte
    /// type tag that LoadState reads, so existing numbers must stay stable and fit in a byte.
    /// </summary>
    public enum UndoActionType
    {
        /// <summary>
        /// No method here sends None, and ProcessNetworkedMessage has no case for it, so it
        /// consumes no bytes and has no effect.
        /// </summary>
        None = 0,
        Add = 1,
        AddPosed = 2,
        Delete = 3,
        DeletePosed = 4,
        Lock = 5,
        Unlock = 6,
        Group = 7,
        Ungroup = 8,
        Move = 9,
        MoveMulti = 10,
        MoveScenery = 11,
        MultiModelMove = 12,
        /// <summary>
        /// Undo, Redo and UndoAll carry no payload and are sent with a null array.
        /// </summary>
        Undo = 13,
        Redo = 14,
        UndoAll = 15,
        AddPointCloud = 16,
        /// <summary>
        /// No method here sends this type. Its payload is decoded with the AddPointCloud layout.
        /// </summary>
        DeletePointCloud = 17
    }

    /// <summary>
    /// Receives decoded actions. While it is null, incoming actions are still read but dropped, and
    /// any state and active flag are held for later.
    /// </summary>
    private IUndoActionHandler _actionHandler;

    private NetworkedBehaviourManager _networkedBehaviourManager;
    /// <summary>
    /// A state waiting for a handler. SetActionHandler replays it and clears it, so it is replayed
    /// only once.
    /// </summary>
    private byte[] _state;
    /// <summary>
    /// Segments of an incoming state, in arrival order. WaitForSegments creates this list, so
    /// ReceiveChunk must not run before ReceiveStateAlert.
    /// </summary>
    private List<byte[]> _stateChunks;
    /// <summary>
    /// Set by WaitForSegments and cleared a frame after LoadState finishes. While it is set,
    /// PerformByteArrayAction queues actions instead of applying them.
    /// </summary>
    private bool _processingState;

    /// <summary>
    /// Defaults to active. It matters only until a handler exists, because SetActiveState forwards
    /// directly once one is attached.
    /// </summary>
    private bool _isActive = true;

    /// <summary>
    /// Actions received while a state was pending. After the state's entries, they run in the order
    /// they arrived, with isRedoAction false.
    /// </summary>
    private List<Tuple<UndoActionType, byte[]>> _additionalDelayedCommands = new List<Tuple<UndoActionType, byte[]>>();

    /// <summary>
    /// Forwards the flag to the handler when there is one. Otherwise it remembers the flag, and
    /// SetActionHandler applies it on attach.
    /// </summary>
    public override void SetActiveState(bool isActive)
    {
        if (_actionHandler != null)
        {
            _actionHandler.SetActiveState(isActive);
        }
        else
        {
            _isActive = isActive;
        }
    }

    /// <summary>
    /// Without a handler the state is stored and replayed when SetActionHandler attaches one.
    /// </summary>
    public override void SetState(byte[] state)
    {
        if (_actionHandler != null)
        {
            // The coroutine defers the replay until the application reports it has loaded, so the
            // state is not applied during this call.
            StartCoroutine(LoadState(state));
        }
        else
        {
            _state = state;
        }
    }

    public override void PerformByteArrayAction(int modelRef, int actionId, byte[] byteArray)
    {
        // Undo, Redo and UndoAll are sent with a null payload, so only other action types are
        // dropped here when the payload is null or empty.
        if ((byteArray == null || byteArray.Length == 0) &&
            actionId != (int) UndoActionType.Undo &&
            actionId != (int) UndoActionType.Redo &&
            actionId != (int) UndoActionType.UndoAll)
        {
            if (PreferenceManager.Instance.IsVerboseDebug)
            {
                Debug.LogWarning("Undo: ignoring request as array is empty");
            }

            return;
        }
        
        // MemoryStream rejects a null buffer, so the payload-less Undo, Redo and UndoAll get an
        // empty one. Their cases read nothing from it.
        if (byteArray == null)
        {
            byteArray = new byte[0];
        }

        UndoActionType undoActionType = (UndoActionType) actionId;
        // While a segmented state is pending, the action is queued rather than applied. It then
        // runs after the whole history, which keeps it ordered after the replayed entries.
        if (_processingState)
        {
            _additionalDelayedCommands.Add(new Tuple<UndoActionType, byte[]>(undoActionType, byteArray));
            return;
        }
        
        using (MemoryStream memoryStream = new MemoryStream(byteArray))
        {
            using (BinaryReader reader = new BinaryReader(memoryStream))
            {
                ProcessNetworkedMessage(undoActionType, reader);
            }
        }
    }

    /// <summary>
    /// Starts collecting numberSegments chunks. The chunks are expected to arrive through
    /// ReceiveChunk after this call.
    /// </summary>
    public override void ReceiveStateAlert(int numberSegments)
    {
        StartCoroutine(WaitForSegments(numberSegments));
    }

    public override void ReceiveChunk(byte[] chunk)
    {
        // Chunks are appended as they arrive. GetStateFromChunks joins them in this order, so they
        // must arrive in sequence.
        _stateChunks.Add(chunk);
    }

    /// <summary>
    /// Applies what was held while no handler existed: the stored active flag first, then any
    /// pending state. Passing null only clears the handler.
    /// </summary>
    public void SetActionHandler(IUndoActionHandler handler)
    {
        _actionHandler = handler;

        if (_actionHandler != null)
        {
            _actionHandler.SetActiveState(_isActive);

            if (_state != null)
            {
                StartCoroutine(LoadState(_state));
                _state = null;
            }
        }
    }

    /// <summary>
    /// The payload is an int16 instance ID, a 16-byte model Guid, three position floats, four
    /// rotation floats, a bool, an int16 count, then 16 bytes per additive experience. That is 49 +
    /// 16n bytes, so two experiences give 81 bytes. Unlike Delete, the list must not be null here.
    /// </summary>
    public void Add(
        int instanceID,
        Guid modelGuid,
        Vector3 position,
        Quaternion rotation,
        bool isComponent,
        List<Guid> additiveExperiences)
    {
        byte[] byteArray = null;

        using (MemoryStream memoryStream = new MemoryStream())
        {
            using (BinaryWriter writer = new BinaryWriter(memoryStream))
            {
                // Instance IDs are cast to 16 bits on every send, so only IDs from -32768 to 32767
                // arrive unchanged. For example, 40000 arrives as -25536.
                writer.Write((short) instanceID);
                writer.Write(modelGuid.ToByteArray());
                writer.Write(position.x);
                writer.Write(position.y);
                writer.Write(position.z);
                writer.Write(rotation.x);
                writer.Write(rotation.y);
                writer.Write(rotation.z);
                writer.Write(rotation.w);
                writer.Write(isComponent);
                // The count is also cast to 16 bits. The decoder reads exactly this many 16-byte
                // Guids after it.
                writer.Write((short) additiveExperiences.Count);

                for (int i = 0; i < additiveExperiences.Count; i++)
                {
                    writer.Write(additiveExperiences[i].ToByteArray());
                }

                writer.Flush();
                byteArray = memoryStream.ToArray();
            }
        }

        if (_networkedBehaviourManager != null)
        {
            // modelRef is 0 on every send in this class. The action id alone tells the receiver
            // which layout to decode.
            _networkedBehaviourManager.ByteArrayActionServerRpc(
                ((int) BehaviourGroup.UndoRedo), 0, (int) UndoActionType.Add, byteArray);
        }
    }

    /// <summary>
    /// Same layout as Add, except that a length-prefixed string replaces the model Guid and there
    /// is no additive-experience list.
    /// </summary>
    public void AddPosed(
        int instanceID,
        string poseableName,
        Vector3 position,
        Quaternion rotation,
        bool isComponent)
    {
        byte[] byteArray = null;

        using (MemoryStream memoryStream = new MemoryStream())
        {
            using (BinaryWriter writer = new BinaryWriter(memoryStream))
            {
                writer.Write((short) instanceID);
                // BinaryWriter writes the string as a 7-bit-encoded length followed by its UTF-8
                // bytes, and ReadString reverses this. A null name throws here.
                writer.Write(poseableName);
                writer.Write(position.x);
                writer.Write(position.y);
                writer.Write(position.z);
                writer.Write(rotation.x);
                writer.Write(rotation.y);
                writer.Write(rotation.z);
                writer.Write(rotation.w);
                writer.Write(isComponent);
                writer.Flush();
                byteArray = memoryStream.ToArray();
            }
        }

        if (_networkedBehaviourManager != null)
        {
            _networkedBehaviourManager.ByteArrayActionServerRpc(
                ((int) BehaviourGroup.UndoRedo), 0, (int) UndoActionType.AddPosed, byteArray);
        }
    }

    /// <summary>
    /// A 20-byte payload: an int16 instance ID, a 16-byte Guid and an int16 sampling value.
    /// </summary>
    public void AddPointCloud(
        int instanceId,
        Guid id,
        uint readOneInEvery
        )
    {
        byte[] byteArray = null;

        using (MemoryStream memoryStream = new MemoryStream())
        {
            using (BinaryWriter writer = new BinaryWriter(memoryStream))
            {
                writer.Write((short) instanceId);
                writer.Write(id.ToByteArray());
                // The uint is cut to 16 bits and read back as a signed int16, so only values up to
                // 32767 arrive unchanged.
                writer.Write((short)readOneInEvery);
                writer.Flush();
                byteArray = memoryStream.ToArray();
            }
        }

        if (_networkedBehaviourManager != null) 
        {
            _networkedBehaviourManager.ByteArrayActionServerRpc(
                ((int) BehaviourGroup.UndoRedo), 0, (int) UndoActionType.AddPointCloud, byteArray);
        }
    }

    /// <summary>
    /// Uses exactly Add's layout, so one decoder case handles both. A null additiveExperiences list
    /// is sent as a zero count.
    /// </summary>
    public void Delete(
        int instanceID,
        Guid modelGuid,
        Vector3 position,
        Quaternion rotation,
        bool isComponent,
        List<Guid> additiveExperiences)
    {
        byte[] byteArray = null;

        using (MemoryStream memoryStream = new MemoryStream())
        {
            using (BinaryWriter writer = new BinaryWriter(memoryStream))
            {
                writer.Write((short) instanceID);
                writer.Write(modelGuid.ToByteArray());
                writer.Write(position.x);
                writer.Write(position.y);
                writer.Write(position.z);
                writer.Write(rotation.x);
                writer.Write(rotation.y);
                writer.Write(rotation.z);
                writer.Write(rotation.w);
                writer.Write(isComponent);
                if (additiveExperiences != null)
                {
                    writer.Write((short) additiveExperiences.Count);
                    for (int i = 0; i < additiveExperiences.Count; i++)
                    {
                        writer.Write(additiveExperiences[i].ToByteArray());
                    }
                }
                else
                {
                    writer.Write((short) 0);
                }

                writer.Flush();
                byteArray = memoryStream.ToArray();
            }
        }

        if (_networkedBehaviourManager != null)
        {
            _networkedBehaviourManager.ByteArrayActionServerRpc(
                ((int) BehaviourGroup.UndoRedo), 0, (int) UndoActionType.Delete, byteArray);
        }
    }

    /// <summary>
    /// Uses exactly AddPosed's layout, and shares its decoder case.
    /// </summary>
    public void DeletePosed(
        int instanceID,
        string poseableName,
        Vector3 position,
        Quaternion rotation,
        bool isComponent)
    {
        byte[] byteArray = null;

        using (MemoryStream memoryStream = new MemoryStream())
        {
            using (BinaryWriter writer = new BinaryWriter(memoryStream))
            {
                writer.Write((short) instanceID);
                writer.Write(poseableName);
                writer.Write(position.x);
                writer.Write(position.y);
                writer.Write(position.z);
                writer.Write(rotation.x);
                writer.Write(rotation.y);
                writer.Write(rotation.z);
                writer.Write(rotation.w);
                writer.Write(isComponent);
                writer.Flush();
                byteArray = memoryStream.ToArray();
            }
        }

        if (_networkedBehaviourManager != null)
        {
            _networkedBehaviourManager.ByteArrayActionServerRpc(
                ((int) BehaviourGroup.UndoRedo), 0, (int) UndoActionType.DeletePosed, byteArray);
        }
    }

    /// <summary>
    /// A two-byte payload holding only the instance ID. Unlock uses the same layout.
    /// </summary>
    public void Lock(int instanceID)
    {
        byte[] byteArray = null;

        using (MemoryStream memoryStream = new MemoryStream())
        {
            using (BinaryWriter writer = new BinaryWriter(memoryStream))
            {
                writer.Write((short) instanceID);
                writer.Flush();
                byteArray = memoryStream.ToArray();
            }
        }

        if (_networkedBehaviourManager != null)
        {
            _networkedBehaviourManager.ByteArrayActionServerRpc(
                ((int) BehaviourGroup.UndoRedo), 0, (int) UndoActionType.Lock, byteArray);
        }
    }

    public void Unlock(int instanceID)
    {
        byte[] byteArray = null;

        using (MemoryStream memoryStream = new MemoryStream())
        {
            using (BinaryWriter writer = new BinaryWriter(memoryStream))
            {
                writer.Write((short) instanceID);
                writer.Flush();
                byteArray = memoryStream.ToArray();
            }
        }

        if (_networkedBehaviourManager != null)
        {
            _networkedBehaviourManager.ByteArrayActionServerRpc(
                ((int) BehaviourGroup.UndoRedo), 0, (int) UndoActionType.Unlock, byteArray);
        }
    }

    /// <summary>
    /// A six-byte payload of three int16 values. The group indices are narrowed to 16 bits in the
    /// same way as the instance ID.
    /// </summary>
    public void Group(int instanceID, int previousGroupIndex, int newGroupIndex)
    {
        byte[] byteArray = null;

        using (MemoryStream memoryStream = new MemoryStream())
        {
            using (BinaryWriter writer = new BinaryWriter(memoryStream))
            {
                writer.Write((short) instanceID);
                writer.Write((short) previousGroupIndex);
                writer.Write((short) newGroupIndex);
                writer.Flush();
                byteArray = memoryStream.ToArray();
            }
        }

        if (_networkedBehaviourManager != null)
        {
            _networkedBehaviourManager.ByteArrayActionServerRpc(
                ((int) BehaviourGroup.UndoRedo), 0, (int) UndoActionType.Group, byteArray);
        }
    }

    /// <summary>
    /// The instance ID is followed by a length-prefixed node name. The decoder hands that name to
    /// the handler as the group name.
    /// </summary>
    public void Ungroup(int instanceID, string nodeName)
    {
        byte[] byteArray = null;

        using (MemoryStream memoryStream = new MemoryStream())
        {
            using (BinaryWriter writer = new BinaryWriter(memoryStream))
            {
                writer.Write((short) instanceID);
                writer.Write(nodeName);
                writer.Flush();
                byteArray = memoryStream.ToArray();
            }
        }

        if (_networkedBehaviourManager != null)
        {
            _networkedBehaviourManager.ByteArrayActionServerRpc(
                ((int) BehaviourGroup.UndoRedo), 0, (int) UndoActionType.Ungroup, byteArray);
        }
    }

    /// <summary>
    /// A 58-byte payload: the int16 instance ID, then the undo pose (three position floats and four
    /// rotation floats), then the redo pose in the same order.
    /// </summary>
    public void Move(
        int instanceID,
        Vector3 undoPosition,
        Quaternion undoRotation,
        Vector3 redoPosition,
        Quaternion redoRotation)
    {
        byte[] byteArray = null;

        using (MemoryStream memoryStream = new MemoryStream())
        {
            using (BinaryWriter writer = new BinaryWriter(memoryStream))
            {
                writer.Write((short) instanceID);
                writer.Write(undoPosition.x);
                writer.Write(undoPosition.y);
                writer.Write(undoPosition.z);
                writer.Write(undoRotation.x);
                writer.Write(undoRotation.y);
                writer.Write(undoRotation.z);
                writer.Write(undoRotation.w);
                writer.Write(redoPosition.x);
                writer.Write(redoPosition.y);
                writer.Write(redoPosition.z);
                writer.Write(redoRotation.x);
                writer.Write(redoRotation.y);
                writer.Write(redoRotation.z);
                writer.Write(redoRotation.w);

                writer.Flush();
                byteArray = memoryStream.ToArray();
            }
        }

        if (_networkedBehaviourManager != null)
        {
            _networkedBehaviourManager.ByteArrayActionServerRpc(
                ((int) BehaviourGroup.UndoRedo), 0, (int) UndoActionType.Move, byteArray);
        }
    }

    /// <summary>
    /// Writes count entries of undo and redo poses. Each array must hold at least count items.
    /// </summary>
    public void MoveMulti(
        int instanceID,
        int count,
        Vector3[] undoPositions,
        Quaternion[] undoRotations,
        Vector3[] redoPositions,
        Quaternion[] redoRotations)
    {
        byte[] byteArray = null;

        using (MemoryStream memoryStream = new MemoryStream())
        {
            using (BinaryWriter writer = new BinaryWriter(memoryStream))
            {
                writer.Write((short) instanceID);
                // The count is written ahead of the entries so the decoder can size its arrays.
                // Each entry is 56 bytes, so three entries make 4 + 168 = 172 bytes.
                writer.Write((short) count);

                for (int i = 0; i < count; i++)
                {
                    writer.Write(undoPositions[i].x);
                    writer.Write(undoPositions[i].y);
                    writer.Write(undoPositions[i].z);
                    writer.Write(undoRotations[i].x);
                    writer.Write(undoRotations[i].y);
                    writer.Write(undoRotations[i].z);
                    writer.Write(undoRotations[i].w);
                    writer.Write(redoPositions[i].x);
                    writer.Write(redoPositions[i].y);
                    writer.Write(redoPositions[i].z);
                    writer.Write(redoRotations[i].x);
                    writer.Write(redoRotations[i].y);
                    writer.Write(redoRotations[i].z);
                    writer.Write(redoRotations[i].w);
                }

                writer.Flush();
                byteArray = memoryStream.ToArray();
            }
        }

        if (_networkedBehaviourManager != null)
        {
            _networkedBehaviourManager.ByteArrayActionServerRpc(
                ((int) BehaviourGroup.UndoRedo), 0, (int) UndoActionType.MoveMulti, byteArray);
        }
    }

    /// <summary>
    /// Same pose layout as Move, but the scenery is identified by a length-prefixed path string
    /// instead of an instance ID.
    /// </summary>
    public void MoveScenery(
        string sceneryPath,
        Vector3 undoPosition,
        Quaternion undoRotation,
        Vector3 redoPosition,
        Quaternion redoRotation)
    {
        byte[] byteArray = null;

        using (MemoryStream memoryStream = new MemoryStream())
        {
            using (BinaryWriter writer = new BinaryWriter(memoryStream))
            {
                writer.Write(sceneryPath);
                writer.Write(undoPosition.x);
                writer.Write(undoPosition.y);
                writer.Write(undoPosition.z);
                writer.Write(undoRotation.x);
                writer.Write(undoRotation.y);
                writer.Write(undoRotation.z);
                writer.Write(undoRotation.w);
                writer.Write(redoPosition.x);
                writer.Write(redoPosition.y);
                writer.Write(redoPosition.z);
                writer.Write(redoRotation.x);
                writer.Write(redoRotation.y);
                writer.Write(redoRotation.z);
                writer.Write(redoRotation.w);

                writer.Flush();
                byteArray = memoryStream.ToArray();
            }
        }

        if (_networkedBehaviourManager != null)
        {
            _networkedBehaviourManager.ByteArrayActionServerRpc(
                ((int) BehaviourGroup.UndoRedo), 0, (int) UndoActionType.MoveScenery, byteArray);
        }
    }

    /// <summary>
    /// Unlike MoveMulti, each entry carries its own instance ID. The payload is an int16 count
    /// followed by 58-byte entries, so two models give 2 + 116 = 118 bytes, and count must not
    /// exceed any array's length.
    /// </summary>
    public void MultiModelMove(
        int count,
        int[] instanceIDs,
        Vector3[] undoPositions,
        Quaternion[] undoRotations,
        Vector3[] redoPositions,
        Quaternion[] redoRotations)
    {
        byte[] byteArray = null;

        using (MemoryStream memoryStream = new MemoryStream())
        {
            using (BinaryWriter writer = new BinaryWriter(memoryStream))
            {
                writer.Write((short) count);

                for (int i = 0; i < count; i++)
                {
                    writer.Write((short) instanceIDs[i]);
                    writer.Write(undoPositions[i].x);
                    writer.Write(undoPositions[i].y);
                    writer.Write(undoPositions[i].z);
                    writer.Write(undoRotations[i].x);
                    writer.Write(undoRotations[i].y);
                    writer.Write(undoRotations[i].z);
                    writer.Write(undoRotations[i].w);
                    writer.Write(redoPositions[i].x);
                    writer.Write(redoPositions[i].y);
                    writer.Write(redoPositions[i].z);
                    writer.Write(redoRotations[i].x);
                    writer.Write(redoRotations[i].y);
                    writer.Write(redoRotations[i].z);
                    writer.Write(redoRotations[i].w);
                }

                writer.Flush();
                byteArray = memoryStream.ToArray();
            }
        }

        if (_networkedBehaviourManager != null)
        {
            _networkedBehaviourManager.ByteArrayActionServerRpc(
                ((int) BehaviourGroup.UndoRedo), 0, (int) UndoActionType.MultiModelMove, byteArray);
        }
    }

    /// <summary>
    /// Sent with no payload. PerformByteArrayAction admits the null array for this type, and the
    /// receiver calls NetworkedUndo on its handler.
    /// </summary>
    public void Undo()
    {
        if (_networkedBehaviourManager != null)
        {
            _networkedBehaviourManager.ByteArrayActionServerRpc(((int) BehaviourGroup.UndoRedo), 0, ((int) UndoActionType.Undo), null);
        }
    }

    /// <summary>
    /// Sent with no payload, like Undo. The receiver calls NetworkedRedo.
    /// </summary>
    public void Redo()
    {
        if (_networkedBehaviourManager != null)
        {
            _networkedBehaviourManager.ByteArrayActionServerRpc(((int) BehaviourGroup.UndoRedo), 0, ((int) UndoActionType.Redo), null);
        }
    }

    /// <summary>
    /// Sent with no payload, like Undo. The receiver calls NetworkedUndoAll.
    /// </summary>
    public void UndoAll()
    {
        if (_networkedBehaviourManager != null)
        {
            _networkedBehaviourManager.ByteArrayActionServerRpc(((int) BehaviourGroup.UndoRedo), 0, ((int) UndoActionType.UndoAll), null);
        }
    }

    /// <summary>
    /// Decodes one entry from the reader's current position and dispatches it. Each case reads its
    /// full layout before checking for a handler, so with or without a handler the reader ends just
    /// past the entry. LoadState relies on this because state entries are packed back to back with
    /// no length prefix. isRedoAction is true only for entries from a state's redo sections.
    /// </summary>
    private void ProcessNetworkedMessage(UndoActionType undoActionType, BinaryReader reader, bool isRedoAction = false)
    {
        // Types with no case here consume no bytes and do nothing.
        switch (undoActionType)
        {
            case UndoActionType.Add:
            case UndoActionType.Delete:
                int instanceID = reader.ReadInt16();
                // Guid(byte[]) uses the same byte order as ToByteArray on the sending side, so the
                // identifier round-trips.
                Guid modelGuid = new Guid(reader.ReadBytes(16));
                Vector3 position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                Quaternion rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                bool isComponent = reader.ReadBoolean();
                // The count decides how many 16-byte Guids follow. A zero count produces an empty
                // list rather than null.
                int additiveExperiencesCount = reader.ReadInt16();
                List<Guid> additiveExperiences = new List<Guid>();

                for (int i = 0; i < additiveExperiencesCount; i++)
                {
                    additiveExperiences.Add(new Guid(reader.ReadBytes(16)));
                }

                if (undoActionType == UndoActionType.Add && _actionHandler != null)
                {
                    _actionHandler.NetworkedAdd(
                        instanceID,
                        modelGuid,
                        position,
                        rotation,
                        isComponent,
                        additiveExperiences,
                        isRedoAction);
                }
                else if (undoActionType == UndoActionType.Delete && _actionHandler != null)
                {
                    _actionHandler.NetworkedDelete(
                        instanceID,
                        modelGuid,
                        position,
                        rotation,
                        isComponent,
                        additiveExperiences,
                        isRedoAction);
                }

                break;

            case UndoActionType.AddPosed:
            case UndoActionType.DeletePosed:
                // These reuse locals declared in the Add case, which C# allows because all cases
                // of a switch share one scope.
                instanceID = reader.ReadInt16();
                string poseableName = reader.ReadString();
                position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                isComponent = reader.ReadBoolean();

                if (undoActionType == UndoActionType.AddPosed && _actionHandler != null)
                {
                    _actionHandler.NetworkedAddPosed(
                        instanceID,
                        poseableName,
                        position,
                        rotation,
                        isComponent,
                        isRedoAction);
                }
                else if (undoActionType == UndoActionType.DeletePosed && _actionHandler != null)
                {
                    _actionHandler.NetworkedDeletePosed(
                        instanceID,
                        poseableName,
                        position,
                        rotation,
                        isComponent,
                        isRedoAction);
                }

                break;

            case UndoActionType.AddPointCloud:
            case UndoActionType.DeletePointCloud:
                instanceID = reader.ReadInt16();
                Guid pointCloudId = new Guid(reader.ReadBytes(16));
                // Read as a signed int16, matching the cast made in AddPointCloud.
                int readInEvery = reader.ReadInt16();
                if (undoActionType == UndoActionType.AddPointCloud && _actionHandler != null)
                {
                    // Only the add case is dispatched.
                    _actionHandler.NetworkedAddPointCloud(
                        instanceID,
                        pointCloudId,
                        readInEvery,
                        isRedoAction
                        );
                }
                break;

            case UndoActionType.Lock:
            case UndoActionType.Unlock:
                instanceID = reader.ReadInt16();

                if (undoActionType == UndoActionType.Lock && _actionHandler != null)
                {
                    _actionHandler.NetworkedLock(instanceID, isRedoAction);
                }
                else if (undoActionType == UndoActionType.Unlock && _actionHandler != null)
                {
                    _actionHandler.NetworkedUnlock(instanceID, isRedoAction);
                }

                break;

            case UndoActionType.Group:
                // The read order must match Group's writer: instance ID, previous index, new
                // index.
                instanceID = reader.ReadInt16();
                int previousGroupIndex = reader.ReadInt16();
                int newGroupIndex = reader.ReadInt16();

                if (_actionHandler != null)
                {
                    _actionHandler.NetworkedGroup(instanceID, previousGroupIndex, newGroupIndex, isRedoAction);
                }

                break;

            case UndoActionType.Ungroup:
                instanceID = reader.ReadInt16();
                // The string written by Ungroup as nodeName is read here and passed on as the
                // group name.
                string groupName = reader.ReadString();

                if (_actionHandler != null)
                {
                    _actionHandler.NetworkedUngroup(instanceID, groupName, isRedoAction);
                }

                break;

            case UndoActionType.Move:
                instanceID = reader.ReadInt16();
                Vector3 undoPosition = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                Quaternion undoRotation = new Quaternion(
                    reader.ReadSingle(),
                    reader.ReadSingle(),
                    reader.ReadSingle(),
                    reader.ReadSingle());
                Vector3 redoPosition = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                Quaternion redoRotation = new Quaternion(
                    reader.ReadSingle(),
                    reader.ReadSingle(),
                    reader.ReadSingle(),
                    reader.ReadSingle());

                if (_actionHandler != null)
                {
                    _actionHandler.NetworkedMove(
                        instanceID,
                        undoPosition,
                        undoRotation,
                        redoPosition,
                        redoRotation,
                        isRedoAction);
                }

                break;

            case UndoActionType.MoveScenery:
                string sceneryPath = reader.ReadString();
                undoPosition = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                undoRotation = new Quaternion(
                    reader.ReadSingle(),
                    reader.ReadSingle(),
                    reader.ReadSingle(),
                    reader.ReadSingle());
                redoPosition = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                redoRotation = new Quaternion(
                    reader.ReadSingle(),
                    reader.ReadSingle(),
                    reader.ReadSingle(),
                    reader.ReadSingle());

                if (_actionHandler != null)
                {
                    _actionHandler.NetworkedMoveScenery(
                        sceneryPath,
                        undoPosition,
                        undoRotation,
                        redoPosition,
                        redoRotation,
                        isRedoAction);
                }

                break;

            case UndoActionType.MultiModelMove:
                // The count is a signed int16 and sizes every array. A negative value makes the
                // array allocation throw.
                int actionCount = reader.ReadInt16();
                int[] instanceIDs = new int[actionCount];
                Vector3[] undoPositions = new Vector3[actionCount];
                Quaternion[] undoRotations = new Quaternion[actionCount];
                Vector3[] redoPositions = new Vector3[actionCount];
                Quaternion[] redoRotations = new Quaternion[actionCount];

                for (int i = 0; i < actionCount; i++)
                {
                    instanceIDs[i] = reader.ReadInt16();
                    undoPositions[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    undoRotations[i] = new Quaternion(
                        reader.ReadSingle(),
                        reader.ReadSingle(),
                        reader.ReadSingle(),
                        reader.ReadSingle());
                    redoPositions[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    redoRotations[i] = new Quaternion(
                        reader.ReadSingle(),
                        reader.ReadSingle(),
                        reader.ReadSingle(),
                        reader.ReadSingle());
                }

                if (_actionHandler != null)
                {
                    _actionHandler.NetworkedMultiModelMove(
                        actionCount,
                        instanceIDs,
                        undoPositions,
                        undoRotations,
                        redoPositions,
                        redoRotations,
                        isRedoAction);
                }

                break;

            // The count only sizes the arrays here. Unlike MultiModelMove, the handler gets no
            // separate count and must use the arrays' length.
            case UndoActionType.MoveMulti:
                instanceID = reader.ReadInt16();
                actionCount = reader.ReadInt16();
                undoPositions = new Vector3[actionCount];
                undoRotations = new Quaternion[actionCount];
                redoPositions = new Vector3[actionCount];
                redoRotations = new Quaternion[actionCount];

                for (int i = 0; i < actionCount; i++)
                {
                    undoPositions[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    undoRotations[i] = new Quaternion(
                        reader.ReadSingle(),
                        reader.ReadSingle(),
                        reader.ReadSingle(),
                        reader.ReadSingle());
                    redoPositions[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    redoRotations[i] = new Quaternion(
                        reader.ReadSingle(),
                        reader.ReadSingle(),
                        reader.ReadSingle(),
                        reader.ReadSingle());
                }

                if (_actionHandler != null)
                {
                    _actionHandler.NetworkedMoveMulti(
                        instanceID,
                        undoPositions,
                        undoRotations,
                        redoPositions,
                        redoRotations,
                        isRedoAction);
                }

                break;

            // Undo, Redo and UndoAll carry no payload, so these cases read nothing.
            case UndoActionType.Undo:
                if (_actionHandler != null)
                {
                    _actionHandler.NetworkedUndo();
                }

                break;

            case UndoActionType.Redo:
                if (_actionHandler != null)
                {
                    _actionHandler.NetworkedRedo();
                }

                break;

            case UndoActionType.UndoAll:
                if (_actionHandler != null)
                {
                    _actionHandler.NetworkedUndoAll();
                }

                break;
        }
    }

    /// <summary>
    /// Marks state processing so single actions are queued, starts a fresh chunk list, and polls
    /// each frame until exactly segmentsToReceive chunks have arrived. With zero segments the wait
    /// ends at once and an empty state results, which replays no entries but still runs the queued
    /// actions.
    /// </summary>
    private IEnumerator WaitForSegments(int segmentsToReceive)
    {
        Debug.LogWarning("Waiting for " + segmentsToReceive + " state segments.");
        _processingState = true;
        _stateChunks = new List<byte[]>();
        yield return new WaitUntil(() => _stateChunks.Count == segmentsToReceive);
        byte[] state = GetStateFromChunks();
        // Without a handler, _processingState stays set, so incoming actions keep queuing until
        // SetActionHandler starts the replay.
        if (_actionHandler != null)
            StartCoroutine(LoadState(state));
        // Keeps the assembled bytes only while no handler is set, so they are replayed when one is attached.
        _state = _actionHandler == null ? state : null;
        // Clearing releases the chunk buffers. The assembled state is a separate array, so it is
        // unaffected.
        _stateChunks.Clear();
    }

    /// <summary>
    /// Works in two passes: it sums the chunk lengths to allocate one array, then copies each chunk
    /// at a running offset. Chunks of 3 and 5 bytes give an 8-byte state, with the second chunk
    /// starting at offset 3.
    /// </summary>
    private byte[] GetStateFromChunks()
    {      
        Debug.LogWarning("Assembling state from chunks. Number of chunks: " + _stateChunks.Count);
        int size = 0;
        for (int i = 0; i < _stateChunks.Count; i++)
        {
            size = size + _stateChunks[i].Length;
        }
        Debug.LogWarning("Total length of sum of chunks: " + size);
        byte[] state = new byte[size];
        int offset = 0;
        for (int i = 0; i < _stateChunks.Count; i++)
        {
            Array.Copy(_stateChunks[i], 0, state, offset, _stateChunks[i].Length);
            offset = offset + _stateChunks[i].Length;
        }
        Debug.LogWarning("Total length of assembled state: " + state.Length);
        return state;
    }

    /// <summary>
    /// Waits for the application to settle, then reads the state as sections. Each section is an
    /// int16 entry count followed by that many entries, each a type byte plus that type's payload.
    /// The first section is replayed as undo history; every later one is treated as redo. For
    /// example, one Move and one Lock followed by a redo section holding one Lock take 2 + 59 + 3 +
    /// 2 + 3 = 69 bytes.
    /// </summary>
    private IEnumerator LoadState(byte[] state)
    {
        int childSize = 0;
        bool readingUndoStack = false;
        bool readUndoStack = false;
        bool readingRedoStack = false;
        
        // Because && binds tighter than ||, the layout loading checks apply only when
        // ProductionLayoutManager exists. The coroutine yields one frame each time any condition
        // still holds.
        while (!ApplicationManager.Instance.IsEverythingLoaded || 
            ApplicationManager.Instance.LayoutActionListener.ProcessingState() ||
            ProductionLayoutManager.Instance != null && 
            (ProductionLayoutManager.Instance.IsLoading || LayoutBehaviour.Instance.IsProcessingActions()))
        {
            yield return null;
        }
        
        using (MemoryStream memoryStream = new MemoryStream(state))
        {
            using (BinaryReader reader = new BinaryReader(memoryStream))
            {
                // Reading stops at the end of the buffer, so an empty state goes straight to the
                // queued actions.
                while (memoryStream.Position < memoryStream.Length)
                {
                    // readUndoStack becomes true after the first section, so every section after
                    // it takes the redo branch.
                    if (!readUndoStack)
                    {
                        childSize = reader.ReadInt16();
                        readingUndoStack = true;
                    }
                    else
                    {
                        childSize = reader.ReadInt16();
                        readingRedoStack = true;
                    }

                    for (int i = 0; i < childSize; i++)
                    {
                        UndoActionType undoActionType = (UndoActionType)reader.ReadByte();
                        ProcessNetworkedMessage(undoActionType, reader, readingRedoStack);
                    }
                    
                    // Only the first section sets readUndoStack. Later sections just reset the
                    // redo flag, which the next one sets again.
                    if (readingUndoStack)
                    {
                        readUndoStack = true;
                        readingUndoStack = false;
                    }
                    else
                    {
                        readingRedoStack = false;
                    }
                }
            }
        }

        // Queued actions run after the history, in the order they arrived, as current actions
        // rather than redo entries.
        for (int i = 0; i < _additionalDelayedCommands.Count; i++)
        {
            UndoActionType undoActionType = _additionalDelayedCommands[i].Item1;
            using (MemoryStream memoryStream = new MemoryStream(_additionalDelayedCommands[i].Item2))
            {
                using (BinaryReader reader = new BinaryReader(memoryStream))
                {
                    ProcessNetworkedMessage(undoActionType, reader);
                }
            }
        }

        // _processingState is cleared only one frame after the queued actions have run.
        yield return null;
        _processingState = false;
    }

    /// <summary>
    /// Takes the sender from the same GameObject and registers as the application's undo listener.
    /// A later Awake on another instance replaces that registration.
    /// </summary>
    private void Awake()
    {
        _networkedBehaviourManager = GetComponent<NetworkedBehaviourManager>();
        ApplicationManager.Instance.UndoActionListener = this;
    }

    /// <summary>
    /// Clears the registration only if it still points here, leaving alone any listener registered
    /// since. It then deactivates the handler.
    /// </summary>
    private void OnDestroy()
    {
        if (ApplicationManager.Instance.UndoActionListener == this)
        {
            ApplicationManager.Instance.UndoActionListener = null;
        }

        if (_actionHandler != null)
        {
            _actionHandler.SetActiveState(false);
        }
    }
}
