/*
 * Undo entry for a deleted component, holding the instance id, model id, pose, component flag and
 * additive experience ids captured at deletion. Undo rebuilds the component through the layout's
 * add handler with those values, and Redo deletes it again by instance id and flag. Both handlers
 * are bound from LayoutBehaviour.Instance in the constructor, so that instance must exist when the
 * action is created.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tallafen.ProductionLayout
{
    public class DeleteAction : IUndoAction
    {
        private int _instanceId;
        private Guid _modelId;
        private Vector3 _position;
        private Quaternion _rotation;

        private bool _isComponent;

        private List<Guid> _additiveExperiences;

        private Action<int, bool> _removeComponent;
        private Action<int, Guid, bool, Vector3, Quaternion, List<Guid>> _addComponent;

        public DeleteAction(int instanceId, Guid modelId, Vector3 position, Quaternion rotation, bool isComponent, List<Guid> additiveExperiences)
        {
            _instanceId = instanceId;
            _modelId = modelId;
            _position = position;
            _rotation = rotation;
            _isComponent = isComponent;
            _additiveExperiences = additiveExperiences;

            _removeComponent = LayoutBehaviour.Instance.ComponentDeleted;
            _addComponent = LayoutBehaviour.Instance.ComponentAdded;
        }

        public void Undo()
        {
            _addComponent(_instanceId, _modelId, _isComponent, _position, _rotation, _additiveExperiences);
        }

        public void Redo()
        {
            _removeComponent(_instanceId, _isComponent);
        }
    }

}
