/*
 * Records the addition of a model instance so it can be undone and redone. The constructor binds
 * the layout singleton's delete and add handlers once, so LayoutBehaviour.Instance must exist when
 * the action is created. Undo deletes the instance by its id. Redo re-adds it under the same id
 * with the stored model, pose, component flag and experience list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tallafen.ProductionLayout
{
    public class AddAction : IUndoAction
    {
        private int _instanceId;
        private Guid _modelId;
        private Vector3 _position;
        private Quaternion _rotation;
        private bool _isComponent;
        private List<Guid> _additiveExperiences;
        Action<int, bool> _removeComponent;
        Action<int, Guid, bool, Vector3, Quaternion, List<Guid>> _addComponent;

        public AddAction(int instanceId, Guid modelId, Vector3 position, Quaternion rotation, bool isComponent, List<Guid> additiveExperiences)
        {
            _instanceId = instanceId;
            _modelId = modelId;
            _position = position;
            _rotation = rotation;
            _isComponent = isComponent;
            // The list reference is stored as given, so any later change the caller makes to that
            // list is what Redo passes on.
            _additiveExperiences = additiveExperiences;

            _removeComponent = LayoutBehaviour.Instance.ComponentDeleted;
            _addComponent = LayoutBehaviour.Instance.ComponentAdded;
        }

        public void Undo()
        {
            _removeComponent.Invoke(_instanceId, _isComponent);
        }

        public void Redo()
        {
            _addComponent.Invoke(_instanceId, _modelId, _isComponent, _position, _rotation, _additiveExperiences);
        }
    }
}
