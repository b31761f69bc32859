/*
 * Undo record for an ungroup that keeps the instance id and node name and replays them through
 * UngroupManager. The two method delegates are bound when the record is built, so they call the
 * UngroupManager instance that existed at that moment.
 */
using System;
using UnityEngine;
using TS_Ungroup;
using static Tallafen.ProductionLayout.BaseComponentManager;

namespace Tallafen.ProductionLayout
{
    public class UngroupAction : IUndoAction
    {
        private int _instanceId;
        private string _nodeName;
        private Action<int, string> _undoUngroup, _redoUngroup;

        public UngroupAction(int instanceId, string nodeName)
        {
            _instanceId = instanceId;
            _nodeName = nodeName;

            _undoUngroup = UngroupManager.Instance.UndoUngroup;
            _redoUngroup = UngroupManager.Instance.RedoUngroup;
        }

        public void Undo()
        {
            _undoUngroup(_instanceId, _nodeName);
        }

        public void Redo()
        {
            _redoUngroup(_instanceId, _nodeName);
        }
    }
}
