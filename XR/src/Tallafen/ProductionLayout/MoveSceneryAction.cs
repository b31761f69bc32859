/*
 * Records a move of one scenery object, which UndoManager finds by its full path string rather
 * than by instance id. It keeps the before and after local position and rotation for undo, redo
 * and network replay. The after pose comes from the constructor or SetRedoPosition, or from the
 * live transform on the first Undo, before the before pose is restored. After each pose change, a
 * ComponentInstance on the object, if there is one, is updated.
 */
using UnityEngine;

namespace Tallafen.ProductionLayout
{
	public class MoveSceneryAction : BaseMoveAction
	{
		private string _fullPath;
		private Vector3 _undoPosition;
		private Quaternion _undoRotation;
		private Vector3 _redoPosition;
		private Quaternion _redoRotation;
		private bool _redoEstablished;

		public MoveSceneryAction(string fullPath, Vector3 position, Quaternion rotation)
		{
			_fullPath = fullPath;
			_undoPosition = position;
			_undoRotation = rotation;
		}

		public MoveSceneryAction(string fullPath, Vector3 position, Quaternion rotation, Vector3 redoPosition, Quaternion redoRotation)
		{
			_fullPath = fullPath;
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
                // This must run before the undo pose is written, or the moved pose could not be
                // recovered for Redo.
                SetRedoPosition();
            }

            var component = UndoManager.Instance.GetTransform(_fullPath);

            // If the lookup fails, the pose change is skipped without error, so the path must
            // still lead to the object when undo or redo runs.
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
			var component = UndoManager.Instance.GetTransform(_fullPath);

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
			var component = UndoManager.Instance.GetTransform(_fullPath);

			if (component != null && component.gameObject != null)
			{
				_redoPosition = component.localPosition;
				_redoRotation = component.localRotation;
			}
			// The flag is set even when the path finds nothing, so a later Undo does not try the
			// capture again and Redo uses the stored value.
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
			
			// send MoveScenery action with full path as scenery object has no network object id
			undoActionListener.MoveScenery(_fullPath, _undoPosition, _undoRotation, _redoPosition, _redoRotation);
		}

		public override BaseMoveAction Clone()
		{
			// Only the undo pose is copied, so the clone captures its own redo pose on its first
			// Undo.
			return new MoveSceneryAction(_fullPath, _undoPosition, _undoRotation);
		}
	}
}
