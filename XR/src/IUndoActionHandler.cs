/*
 * Receiving side of networked undo history: most Networked methods mirror an IUndoActionListener
 * call with an isRedoAction flag that defaults to false, and undo, redo and undo-all arrive as
 * plain triggers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


/// <summary>
/// Interface to recieve incoming Undo network events from host
/// </summary>
public interface IUndoActionHandler
{

    void SetActiveState(bool isActive);


    #region client side methods

    void NetworkedAdd(int instanceID, Guid modelGuid, Vector3 position, Quaternion rotation, bool isComponent, List<Guid> additiveExperiences, bool isRedoAction = false);

    void NetworkedAddPosed(int instanceID, string poseableName, Vector3 position, Quaternion rotation, bool isComponent, bool isRedoAction = false);

    /// <summary>
    /// readOneInEvery is an int here while the listener's AddPointCloud takes a uint, so values
    /// above int.MaxValue cannot be carried through this call.
    /// </summary>
    void NetworkedAddPointCloud(int instanceId, Guid id, int readOneInEvery, bool isRedoAction = false);

    void NetworkedDelete(int instanceID, Guid modelGuid, Vector3 position, Quaternion rotation, bool isComponent, List<Guid> additiveExperiences, bool isRedoAction = false);

    void NetworkedDeletePosed(int instanceID, string poseableName, Vector3 position, Quaternion rotation, bool isComponent, bool isRedoAction = false);

    void NetworkedLock(int instanceID, bool isRedoAction = false);

    void NetworkedUnlock(int instanceID, bool isRedoAction = false);

    void NetworkedGroup(int instanceID, int previousGroupIndex, int newGroupIndex, bool isRedoAction = false);

    void NetworkedUngroup(int instanceID, string nodeName, bool isRedoAction = false);

    /// <summary>
    /// Carries both the undo and the redo pose, so either direction can be applied from the one
    /// message.
    /// </summary>
    void NetworkedMove(int instanceID, Vector3 undoPosition, Quaternion undoRotation, Vector3 redoPosition, Quaternion redoRotation, bool isRedoAction = false);

    /// <summary>
    /// The pose arrays are all for the one instanceID.
    /// </summary>
    void NetworkedMoveMulti(int instanceID, Vector3[] undoPositions, Quaternion[] undoRotations, Vector3[] redoPositions, Quaternion[] redoRotations, bool isRedoAction = false);

    /// <summary>
    /// Scenery is identified by a path string rather than an instance id, unlike the other move
    /// calls.
    /// </summary>
    void NetworkedMoveScenery(string sceneryPath, Vector3 undoPosition, Quaternion undoRotation, Vector3 redoPosition, Quaternion redoRotation, bool isRedoAction = false);

    /// <summary>
    /// Takes one instance id per entry alongside the pose arrays, with count passed separately from
    /// the array lengths; the listener's MoveMulti instead takes a single id plus count.
    /// </summary>
    void NetworkedMultiModelMove(int count, int[] instanceIDs, Vector3[] undoPositions, Quaternion[] undoRotations, Vector3[] redoPositions, Quaternion[] redoRotations,
        bool isRedoAction = false);

    /// <summary>
    /// Undo, redo and undo-all take no arguments, so they act on history the receiver already
    /// holds.
    /// </summary>
    void NetworkedUndo();

    void NetworkedRedo();

    void NetworkedUndoAll();

    #endregion
}
