/*
 * Records a point-cloud addition for undo and redo, binding the remove and add handlers from
 * LayoutBehaviour.Instance at construction, so the singleton must exist then. Undo removes the
 * cloud by instance id. Redo reloads the same model under that id with the stored readOneInEvery
 * value.
 */
using System;
using UnityEngine;

namespace Tallafen.ProductionLayout
{
    public class AddPointCloudAction : IUndoAction
    {
        private int _instanceId;
        private Guid _modelId;
        private uint _readOneInEvery;
        Action<int> _removePointCloud;
        Action<int, Guid, uint> _addPointCloud;

        public AddPointCloudAction(int instanceId, Guid modelId, uint readOneInEvery)
        {
            _instanceId = instanceId;
            _modelId = modelId;
            _readOneInEvery = readOneInEvery;

            _removePointCloud = LayoutBehaviour.Instance.PointCloudRemove;
            _addPointCloud = LayoutBehaviour.Instance.AddPointCloudUndoHandler;
        }

        public void Undo()
        {
            _removePointCloud.Invoke(_instanceId);
        }

        public void Redo()
        {
            _addPointCloud.Invoke(_instanceId, _modelId, _readOneInEvery);
        }

    }
}
