/*
 * Serializable record of one model's undo and redo poses, keyed by instance id, with positions and
 * rotations held in separate arrays.
 */
using System;

using UnityEngine;

namespace Tallafen.ProductionLayout
{
    [Serializable]
    public struct UndoRedoModelStruct
    {
        public int _instanceID;

        public Vector3[] _undoPositions;
        public Quaternion[] _undoRotations;

        public Vector3[] _redoPositions;
        public Quaternion[] _redoRotations;
    }
}
