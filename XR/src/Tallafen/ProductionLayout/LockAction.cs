/*
 * Records the locking of one component, identified by instance id, as an undoable step: Undo runs
 * the layout's unlock callback and Redo runs its lock callback.
 */
using System;
using UnityEngine;

namespace Tallafen.ProductionLayout
{
	public class LockAction : IUndoAction
	{
		private int _instanceId;
		private Action<int> _lockComponent;
		private Action<int> _unlockComponent;

		public LockAction(int instanceId)
		{
			_instanceId = instanceId;
			// Both callbacks come from the LayoutBehaviour singleton when the action is created,
			// so it must exist by then.
			_lockComponent = LayoutBehaviour.Instance.ComponentLocked;
			_unlockComponent = LayoutBehaviour.Instance.ComponentUnlocked;
		}

		public void Undo()
		{
			_unlockComponent?.Invoke(_instanceId);
		}

		public void Redo()
		{
			_lockComponent?.Invoke(_instanceId);
		}
	}
}
