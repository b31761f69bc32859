using UnityEngine;
using XR.External;

namespace Tallafen.ProductionLayout
{
    /// <summary>
    /// One undoable move of several components at once; each struct holds per-transform undo and
    /// redo poses indexed in the same order as UndoManager.GetTransforms returns for that instance.
    /// </summary>
    public class MultiModelMoveAction : BaseMoveAction
    {
        #region Private Fields
        /// <summary>
        /// The collection of models and their redo and undo positions
        /// </summary>
        private UndoRedoModelStruct[] _modelStructs;
        /// <summary>
        /// Whether the Redo position has been established yet
        /// </summary>
        private bool _redoEstablished;
        /// <summary>
        /// A reference to the component manager for this project
        /// </summary>
        private ComponentManager _componentManager;
        #endregion Private Fields

        public MultiModelMoveAction(UndoRedoModelStruct[] modelStructs, bool redoIncluded = false)
        {
            _modelStructs = modelStructs;
            _componentManager = BaseComponentManager.Instance;

            foreach (UndoRedoModelStruct model in modelStructs)
            {
                // Get the component instance reference from the instace ID
                ComponentInstance ci = _componentManager.GetComponentForInstance(model._instanceID);
                if (ci != null)
                {
                    // store this component's initial transform
                    // This is used because the last thing that's stored is the Redo Transform
                    UndoManager.Instance.SetTransform(model._instanceID, ci.transform);
                }
            }

            // Pass true when the structs already carry redo poses; otherwise the first Undo
            // captures the current poses as the redo state before restoring.
            _redoEstablished = redoIncluded;
        }


        public override void Redo()
        {
            foreach (UndoRedoModelStruct model in _modelStructs)
            {
                // Retrieve all transform objects connected to this instance
                Transform[] modelTransforms = UndoManager.Instance.GetTransforms(model._instanceID);
                // Each transform index i is also used to index _redoPositions and _redoRotations,
                // so those arrays must be at least as long as the transform list.
                int numTransforms = modelTransforms.Length;
                for (int i = 0; i < numTransforms; i++)
                {
                    // iterate through all transforms and restore their last Redo position and rotation
                    if (modelTransforms[i] != null && modelTransforms[i].gameObject != null)
                    {
                        // Local, not world, values are restored, so the poses stay correct
                        // relative to the parent even if the components root has been moved or
                        // rotated since.
                        modelTransforms[i].localPosition = model._redoPositions[i];
                        modelTransforms[i].localRotation = model._redoRotations[i];

                        // update this model's transform after the reset
                        ComponentInstance ci = modelTransforms[i].GetComponent<ComponentInstance>();
                        if (ci != null)
                        {
                            // Alternatives follow their original model, so they are repositioned
                            // before the instance refreshes its own transform data.
                            if (ci.OriginalComponentModel != null)
                            {
                                ci.OriginalComponentModel.RepositionAlternativeComponentModels();
                            }
                            ci.UpdateTransform(); // also updates ReportingPosition for AGVs
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves the original position and rotation for this component
        /// </summary>
        public override void Undo()
        {
            // The redo pose has to be captured before the undo pose overwrites the transforms, or
            // the move being undone would be lost.
            if (!_redoEstablished)
            {
                SetRedoPosition();
            }
            foreach (UndoRedoModelStruct model in _modelStructs)
            {
                // Retrieve all transform objects connected to this instance
                Transform[] modelTransforms = UndoManager.Instance.GetTransforms(model._instanceID);
                int numTransforms = modelTransforms.Length;
                for (int i = 0; i < numTransforms; i++)
                {
                    // iterate through all transforms and restore their last Undo position and rotation
                    if (modelTransforms[i] != null && modelTransforms[i].gameObject != null)
                    {
                        modelTransforms[i].localPosition = model._undoPositions[i];
                        modelTransforms[i].localRotation = model._undoRotations[i];

                        // update this model's transform after the reset
                        ComponentInstance ci = modelTransforms[i].GetComponent<ComponentInstance>();
                        if (ci != null)
                        {
                            if (ci.OriginalComponentModel != null)
                            {
                                ci.OriginalComponentModel.RepositionAlternativeComponentModels();
                            }
                            ci.UpdateTransform(); // also updates ReportingPosition for AGVs
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets this move action's RedoPosition to this instance's current position and rotation
        /// </summary>
        public override void SetRedoPosition()
        {
            foreach (UndoRedoModelStruct model in _modelStructs)
            {
                // Retrieve all transform objects connected to this instance
                Transform[] modelTransforms = UndoManager.Instance.GetTransforms(model._instanceID);
                int numTransforms = modelTransforms.Length;
                for (int i = 0; i < numTransforms; i++)
                {
                    // iterate through all transforms and store their current position and rotation as the Redo position
                    if (modelTransforms[i] != null && modelTransforms[i].gameObject != null)
                    {
                        // Transforms that have been destroyed keep whatever redo value they had
                        // before.
                        model._redoPositions[i] = modelTransforms[i].localPosition;
                        model._redoRotations[i] = modelTransforms[i].localRotation;
                    }
                }
            }

            _redoEstablished = true;
        }

        /// <summary>
        /// Sets this move action's RedoPosition to the first redo position and rotation of the given models
        /// </summary>
        public void SetRedoPosition(UndoRedoModelStruct[] modelStructs)
        {
            // Walks this action's own structs, so the given array must have at least as many
            // entries, in the same order, as _modelStructs.
            for (int modelCount = 0; modelCount < _modelStructs.Length; modelCount++)
            {
                // Retrieve all transform objects connected to this instance
                Transform[] modelTransforms = UndoManager.Instance.GetTransforms(_modelStructs[modelCount]._instanceID);
                int numTransforms = modelTransforms.Length;
                for (int i = 0; i < numTransforms; i++)
                {
                    // iterate through all transforms and store the given Redo position and rotation
                    if (modelTransforms[i] != null && modelTransforms[i].gameObject != null)
                    {
                        // Only element 0 of the given redo arrays is read, and it is copied to
                        // every transform of the instance; this matches the single pose per model
                        // that NetworkUndoAction sends.
                        _modelStructs[modelCount]._redoPositions[i] = modelStructs[modelCount]._redoPositions[0];
                        _modelStructs[modelCount]._redoRotations[i] = modelStructs[modelCount]._redoRotations[0];
                    }
                }
            }

            _redoEstablished = true;
        }
        /// <summary>
        /// Sends the undo method over to relevant clients
        /// </summary>
        /// <param name="undoActionListener"></param>
        public override void NetworkUndoAction(IUndoActionListener undoActionListener)
        {
            if (NetworkUndoActionBlocked)
            {
                // Blocked actions are only logged and never sent, so other clients do not get this
                // move.
                Debug.LogWarning($"NetworkUndoAction for {GetType()} was called when NetworkUndoAction is blocked");
                return;
            }
            int[] instanceIds = new int[_modelStructs.Length];
            Vector3[] undoPositions = new Vector3[_modelStructs.Length];
            Quaternion[] undoRotations = new Quaternion[_modelStructs.Length];

            Vector3[] redoPositions = new Vector3[_modelStructs.Length];
            Quaternion[] redoRotations = new Quaternion[_modelStructs.Length];

            for (int i = 0; i < _modelStructs.Length; i++)
            {
                instanceIds[i] = _modelStructs[i]._instanceID;
                // Only the first transform pose of each model goes over the network; poses of any
                // further transforms stay on this client.
                undoPositions[i] = _modelStructs[i]._undoPositions[0];
                undoRotations[i] = _modelStructs[i]._undoRotations[0];

                redoPositions[i] = _modelStructs[i]._redoPositions[0];
                redoRotations[i] = _modelStructs[i]._redoRotations[0];
            }
            undoActionListener.MultiModelMove(_modelStructs.Length, instanceIds, undoPositions, undoRotations, redoPositions, redoRotations);
        }

        /// <summary>
        /// Clones this move action
        /// </summary>
        /// <returns>the newly cloned action</returns>
        public override BaseMoveAction Clone()
        {
            // The clone shares the same struct array rather than copying it, and its redo is not
            // marked as established, so its first Undo captures the current poses again.
            return new MultiModelMoveAction(_modelStructs);
        }
    }
}
