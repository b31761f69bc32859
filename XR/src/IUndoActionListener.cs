using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Interface for communicating with host Undo logic
/// </summary>
public interface IUndoActionListener
{
    void SetActionHandler(IUndoActionHandler handler);

    /// <summary>
    /// A component has been added
    /// </summary>
    /// <param name="instanceId"></param>
    void Add(int instanceID, Guid modelGuid, Vector3 position, Quaternion rotation, bool isComponent, List<Guid> additiveExperiences);

    /// <summary>
    /// A posable component has been added
    /// </summary>
    /// <param name="instanceId"></param>
    void AddPosed(int instanceID, string poseableName, Vector3 position, Quaternion rotation, bool isComponent);

    /// <summary>
    /// A pointcloud has been added
    /// </summary>
    /// <param name="instanceId"></param>
    /// <param name="id"></param>
    /// <param name="readOneInEvery"></param>
    void AddPointCloud(int instanceId, Guid id, uint readOneInEvery);

    /// <summary>
    /// A component has been deleted
    /// </summary>
    /// <param name="instanceId"></param>
    void Delete(int instanceID, Guid modelGuid, Vector3 position, Quaternion rotation, bool isComponent, List<Guid> additiveExperiences);

    /// <summary>
    /// A posable component has been deleted
    /// </summary>
    /// <param name="instanceId"></param>
    void DeletePosed(int instanceID, string poseableName, Vector3 position, Quaternion rotation, bool isComponent);

    /// <summary>
    /// A component has been locked
    /// </summary>
    /// <param name="instanceId"></param>
    void Lock(int instanceID);

    /// <summary>
    /// A component has been unlocked
    /// </summary>
    /// <param name="instanceId"></param>
    void Unlock(int instanceID);

    void Group(int instanceID, int previousGroupIndex, int newGroupIndex);

    void Ungroup(int instanceID, string nodeName);

    /// <summary>
    /// Records both end states so one entry can be used for undo and redo alike.
    /// </summary>
    void Move(int instanceID, Vector3 undoPosition, Quaternion undoRotation, Vector3 redoPosition, Quaternion redoRotation);

    /// <summary>
    /// Applies several stored poses to one instance; count is the shared array length.
    /// </summary>
    void MoveMulti(int instanceID, int count, Vector3[] undoPositions, Quaternion[] undoRotations, Vector3[] redoPositions, Quaternion[] redoRotations);

    void MoveScenery(string sceneryPath, Vector3 undoPosition, Quaternion undoRotation, Vector3 redoPosition, Quaternion redoRotation);

    /// <summary>
    /// All the arrays are parallel and count long; index i pairs with instanceIDs[i].
    /// </summary>
    void MultiModelMove(int count, int[] instanceIDs, Vector3[] undoPositions, Quaternion[] undoRotations, Vector3[] redoPositions, Quaternion[] redoRotations);

    void Undo();

    void Redo();

    void UndoAll();
}
