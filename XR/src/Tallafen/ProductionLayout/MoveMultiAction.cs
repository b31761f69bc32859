/*
 * Stores before and after local poses for the group of transforms that UndoManager returns for one
 * instance id, and matches each pose to a transform by array index. The after poses come from the
 * constructor, from an explicit SetRedoPosition call, or from the live transforms on the first
 * Undo, before the before poses are written back. Each changed transform that has a
 * ComponentInstance is told to update. The order of the group returned by GetTransforms must
 * therefore stay the same across recording, undo and redo.
 */
using UnityEngine;

namespace Tallafen.ProductionLayout
{
	public class MoveMultiAction : BaseMoveAction
	{
		private int _instanceId;
		private Vector3[] _undoPositions;
		private Quaternion[] _undoRotations;
		private Vector3[] _redoPositions;
		private Quaternion[] _redoRotations;
		private bool _redoEstablished;

		public MoveMultiAction(int instanceId, Vector3[] positions, Quaternion[] rotations)
		{
			// The input arrays are copied element by element, so later changes to the caller's
			// arrays do not alter the recorded poses. The rotations array needs at least as many
			// entries as the positions array.
			int length = positions.Length;
			_instanceId = instanceId;
			_undoPositions = new Vector3[length];
			_undoRotations = new Quaternion[length];
			_redoPositions = new Vector3[length];
			_redoRotations = new Quaternion[length];

			for (int i = 0; i < length; i++)
			{
				_undoPositions[i] = positions[i];
				_undoRotations[i] = rotations[i];
			}
		}

		public MoveMultiAction(int instanceId, Vector3[] positions, Quaternion[] rotations, Vector3[] redoPositions, Quaternion[] redoRotations)
		{
			int length = positions.Length;
			_instanceId = instanceId;
			_undoPositions = new Vector3[length];
			_undoRotations = new Quaternion[length];
			_redoPositions = new Vector3[length];
			_redoRotations = new Quaternion[length];

			for (int i = 0; i < length; i++)
			{
				_undoPositions[i] = positions[i];
				_undoRotations[i] = rotations[i];
				_redoPositions[i] = redoPositions[i];
				_redoRotations[i] = redoRotations[i];
			}
			_redoEstablished = true;
		}

		public override void Undo()
		{

            // The redo poses are read from the transforms before the transforms are reset, because
            // otherwise the moved poses would be gone.
            if (!_redoEstablished)
            {
                SetRedoPosition();
            }

			Transform[] transforms = UndoManager.Instance.GetTransforms(_instanceId);
			int Length = transforms.Length;
			for (int i = 0; i < Length; i++)
            {
                // Null or destroyed entries are skipped, and those objects stay where they are.
                if (transforms[i] != null && transforms[i].gameObject != null)
                {
                    transforms[i].localPosition = _undoPositions[i];
                    transforms[i].localRotation = _undoRotations[i];
                    var component_instance = transforms[i].GetComponent<ComponentInstance>();
                    if (component_instance != null)
                    {
                        component_instance.UpdateTransform();
                    }
                }
            }
		}

		public override void Redo()
		{
			Transform[] transforms = UndoManager.Instance.GetTransforms(_instanceId);
			int Length = transforms.Length;
			for (int i = 0; i < Length; i++)
            {
                if (transforms[i] != null && transforms[i].gameObject != null)
                {
                    transforms[i].localPosition = _redoPositions[i];
                    transforms[i].localRotation = _redoRotations[i];
                    var component_instance = transforms[i].GetComponent<ComponentInstance>();
                    if (component_instance != null)
                    {
                        component_instance.UpdateTransform();
                    }
                }
            }
		}

		public override void SetRedoPosition()
		{
			Transform[] transforms = UndoManager.Instance.GetTransforms(_instanceId);
			int Length = transforms.Length;
			for (int i = 0; i < Length; i++)
            {
                if (transforms[i] != null && transforms[i].gameObject != null)
                {
                    // An entry whose transform is missing keeps its earlier redo value, which is
                    // the type default unless a pose was given before.
                    _redoPositions[i] = transforms[i].localPosition;
                    _redoRotations[i] = transforms[i].localRotation;
                }
            }
			_redoEstablished = true;
		}

		/// <summary>
		/// Copies the given poses by index into the arrays sized at construction, so the given
		/// arrays must not be longer than the recorded group.
		/// </summary>
		public void SetRedoPosition(Vector3[] positions, Quaternion[] rotations)
		{
			int length = positions.Length;
			for (int i = 0; i < length; i++)
			{
				_redoPositions[i] = positions[i];
				_redoRotations[i] = rotations[i];
			}
			_redoEstablished = true;
		}
		public override void NetworkUndoAction(IUndoActionListener undoActionListener)
		{
			if (NetworkUndoActionBlocked)
			{
				Debug.LogWarning($"NetworkUndoAction for {GetType()} was called when NetworkUndoAction is blocked");
				return;
			}

			// send MoveMulti action with ids since a transform is not serializable over the network
			undoActionListener.MoveMulti(_instanceId, _undoPositions.Length, _undoPositions, _undoRotations, _redoPositions, _redoRotations);
		}

		public override BaseMoveAction Clone()
		{
			// The constructor copies the undo poses into new arrays, and the clone's redo stays
			// unestablished, so the clone captures its own redo poses on its first Undo.
			return new MoveMultiAction(_instanceId, _undoPositions, _undoRotations);
		}
	}
}
