/*
 * Undo entry for a deleted posed component, rebuilt from its poseable name rather than a model id.
 * Undo calls the layout's posed-add handler with the stored id, name, position and rotation; Redo
 * deletes by instance id, passing the component flag stored at deletion. Both delegates come from
 * LayoutBehaviour.Instance when constructed, so it must already exist.
 */
using System;
using UnityEngine;

namespace Tallafen.ProductionLayout
{
    public class DeletePosedAction : IUndoAction
    {
        private int _instanceId;
        private string _poseableName;
        private Vector3 _position;
        private Quaternion _rotation;

        private bool _isComponent;

        private Action<int, bool> _removeComponent;
        private Action<int, string, Vector3, Quaternion> _addComponent;

        public DeletePosedAction(int instanceId, string poseableName, Vector3 position, Quaternion rotation, bool isComponent)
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
            _addComponent(_instanceId, _poseableName, _position, _rotation);
        }

        public void Redo()
        {
            _removeComponent(_instanceId, _isComponent);
        }
    }
}
