/*
 * Stores the before and after local position and rotation of one component, which UndoManager
 * finds by instance id, so the move can be undone, redone or sent to networked peers. The after
 * pose comes from the constructor, from an explicit SetRedoPosition call, or from the live
 * transform on the first Undo, while the transform still holds the moved pose. After each pose
 * change, the component's ComponentInstance, if present, is told to update its transform.
 */
using UnityEngine;

namespace Tallafen.ProductionLayout
{
	public class MoveAction : BaseMoveAction
	{
		private int _instanceId;
		private Vector3 _undoPosition;
		private Quaternion _undoRotation;
		private Vector3 _redoPosition;
		private Quaternion _redoRotation;
		private bool _redoEstablished;

		public MoveAction(int instanceId, Vector3 position, Quaternion rotation)
		{
			_instanceId = instanceId;
			_undoPosition = position;
			_undoRotation = rotation;
		}

		public MoveAction(int instanceId, Vector3 position, Quaternion rotation, Vector3 redoPosition, Quaternion redoRotation)
		{
			_instanceId = instanceId;
			_undoPosition = position;
			_undoRotation = rotation;
			_redoPosition = redoPosition;
			_redoRotation = redoRotation;
			_redoEstablished = true;
		}

		public override void Undo()
		{
            if (!_redoEstablished)
            {
                // This capture must come before the undo pose is written, because after that the
                // moved pose would be lost.
                SetRedoPosition();
            }

			var component = UndoManager.Instance.GetTransform(_instanceId);

            // A missing or destroyed component is skipped without error, and Redo does the same.
            if (component != null && component.gameObject != null)
            {
				component.localPosition = _undoPosition;
                component.localRotation = _undoRotation;
                var component_instance = component.GetComponent<ComponentInstance>();
                if (component_instance != null)
                {
                    component_instance.UpdateTransform();
                }
			}
		}

		public override void Redo()
		{
			var component = UndoManager.Instance.GetTransform(_instanceId);

			if (component != null && component.gameObject != null)
			{
				component.localPosition = _redoPosition;
				component.localRotation = _redoRotation;
                var component_instance = component.GetComponent<ComponentInstance>();
                if (component_instance != null)
                {
                    component_instance.UpdateTransform();
                }
			}
		}

		public override void SetRedoPosition()
		{
			var component = UndoManager.Instance.GetTransform(_instanceId);

            if (component != null && component.gameObject != null)
            {
                _redoPosition = component.localPosition;
                _redoRotation = component.localRotation;
			}
			// The redo pose is marked established even when the transform is missing, so it keeps
			// its default or earlier value.
			_redoEstablished = true;
		}

		public void SetRedoPosition(Vector3 position, Quaternion rotation)
		{
			_redoPosition = position;
			_redoRotation = rotation;
			_redoEstablished = true;
		}

        public override void NetworkUndoAction(IUndoActionListener undoActionListener)
		{
			if (NetworkUndoActionBlocked)
			{
				Debug.LogWarning($"NetworkUndoAction for {GetType()} was called when NetworkUndoAction is blocked");
				return;
			}
			
			// send Move action with ids since a transform is not serializable over the network
			undoActionListener.Move(_instanceId, _undoPosition, _undoRotation, _redoPosition, _redoRotation);
			
		}

		public override BaseMoveAction Clone()
		{
			// The clone keeps only the undo pose, so it captures its redo pose again on its first
			// Undo.
			return new MoveAction(_instanceId, _undoPosition, _undoRotation);
		}
	}
}
