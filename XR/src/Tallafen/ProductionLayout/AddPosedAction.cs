/*
 * Records the addition of a posed component, named by its poseable name rather than a model id, so
 * it can be undone and redone. Delete and add handlers are bound from LayoutBehaviour.Instance at
 * construction. Undo deletes by instance id and component flag, and Redo re-adds with the stored
 * name and pose.
 */
using System;
using UnityEngine;

namespace Tallafen.ProductionLayout
{
    public class AddPosedAction : IUndoAction
    {
        private int _instanceId;
        private String _poseableName;
        private Vector3 _position;
        private Quaternion _rotation;
        private bool _isComponent;
        Action<int, bool> _removeComponent;
        Action<int, String, Vector3, Quaternion> _addComponent;

        public AddPosedAction(int instanceId, string poseableName, Vector3 position, Quaternion rotation, bool isComponent)
        {
            _instanceId = instanceId;
            _poseableName = poseableName;
            _position = position;
            _rotation = rotation;
            _isComponent = isComponent;

            _removeComponent = LayoutBehaviour.Instance.ComponentDeleted;
            _addComponent = LayoutBehaviour.Instance.PosedComponentAdded;
        }

        public void Undo()
        {
            _removeComponent.Invoke(_instanceId, _isComponent);
        }

        public void Redo()
        {
            // The component flag is kept for Undo only; the posed add handler takes just the id,
            // name, position and rotation.
            _addComponent.Invoke(_instanceId, _poseableName, _position, _rotation);
        }
    }
}
