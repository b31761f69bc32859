/*
 * Undo entry for a removed point cloud: Undo re-adds it with the same instance id, model id and
 * read-one-in-every sampling value, and Redo removes it by instance id. Both handlers are taken
 * from LayoutBehaviour.Instance at construction.
 */
using System;

namespace Tallafen.ProductionLayout
{
public class DeletePointCloudAction : IUndoAction
{
    private int _instanceId;
    private Guid _modelId;
    private uint _readOneInEvery;

    private Action<int> _removePointCloud;
    private Action<int, Guid, uint> _addPointCloud;

    public DeletePointCloudAction(int instanceId, Guid id, uint readOneInEvery)
    {
        _instanceId = instanceId;
        _modelId = id;
        _readOneInEvery = readOneInEvery;

        _removePointCloud = LayoutBehaviour.Instance.PointCloudRemove;
        _addPointCloud = LayoutBehaviour.Instance.AddPointCloudUndoHandler;
    }

    public void Undo()
    {
        _addPointCloud(_instanceId, _modelId, _readOneInEvery);
    }

    public void Redo()
    {
        _removePointCloud(_instanceId);
    }
}
}
