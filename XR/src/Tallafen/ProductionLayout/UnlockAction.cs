/*
 * An undo entry for unlocking a component. Undo locks the component with the stored instance id,
 * and Redo unlocks it again. Both callbacks are bound to the LayoutBehaviour instance that exists
 * when the action is constructed.
 */
using UnityEngine;
using System;

namespace Tallafen.ProductionLayout
{
    public class UnlockAction : IUndoAction
    {
        private int _instanceId;
        private Action<int> _unlockComponent;
        private Action<int> _lockComponent;

        public UnlockAction(int instanceId)
        {
            _instanceId = instanceId;
            _unlockComponent = LayoutBehaviour.Instance.ComponentUnlocked;
            _lockComponent = LayoutBehaviour.Instance.ComponentLocked;
        }

        public void Undo()
        {
            _lockComponent.Invoke(_instanceId);
        }

        public void Redo()
        {
            _unlockComponent.Invoke(_instanceId);
        }
    }
}
