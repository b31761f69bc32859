/*
 * Singleton undo/redo history for layout edits, held in two stacks of IUndoAction. A new action
 * goes on the history and clears the redo stack. Undo and Redo move one action between the stacks
 * after running it, while UndoAll moves everything at once and hands the revert to UndoAllAction.
 * The local paths also fire hook delegates, refresh the minimap and notify ApplicationManager's
 * undo listener. The Networked methods rebuild actions from received data, or mirror stack moves,
 * without running any action. Two caches map instance ids and '|'-separated scenery paths to
 * Transforms.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using TS_Ungroup;
using static Tallafen.ProductionLayout.BaseComponentManager;
using Solrelia.Minimap;

namespace Tallafen.ProductionLayout
{
    public class UndoManager : IUndoActionHandler
    {
        /// <summary>
        /// The top of _actionHistory is the most recent undoable action; the top of _redoActions is
        /// the next action Redo will replay.
        /// </summary>
        private readonly Stack<IUndoAction> _actionHistory = new Stack<IUndoAction>();
        private readonly Stack<IUndoAction> _redoActions = new Stack<IUndoAction>();

        /// <summary>
        /// Cache of scenery Transforms keyed by a '|'-separated path of child names below the
        /// component manager's transform; see GetTransform(string).
        /// </summary>
        private readonly Dictionary<string, Transform> _sceneryTransforms = new Dictionary<string, Transform>();

        /// <summary>
        /// Cache of component Transforms keyed by instance id, filled lazily by
        /// SetComponentTransform or set directly by SetTransform.
        /// </summary>
        private readonly Dictionary<int, Transform> _transforms = new Dictionary<int, Transform>();

        /// <summary>
        /// Created once by the static initialiser; the private constructor keeps it the only
        /// instance.
        /// </summary>
        private static readonly UndoManager _instance = new UndoManager();

        private bool _isActive = false;
        /// <summary>
        /// While true, SetState ignores every call, so neither Activate nor Deactivate can change
        /// _isActive.
        /// </summary>
        private bool _isIgnoringActiveStateChanges = false;
        /// <summary>
        /// While true, Add drops any BaseMoveAction, so moves made in that window leave no history.
        /// </summary>
        private bool _isIgnoringMoveActions = false;

        private IUndoActionListener _actionListener;
        private bool _isPresenter;

        /// <summary>
        /// Hooks for the local paths: the Additional ones run before an action is popped, and
        /// OnCompleteHandlingActions runs after the action has reached the other stack.
        /// </summary>
        public System.Action AdditionalUndoHandlingActions;
        public System.Action AdditionalRedoHandlingActions;
        public System.Action OnCompleteHandlingActions;
        /// <summary>
        /// Performs the actual revert for UndoAllAsync. It is invoked without a null check, so it
        /// has to be set before UndoAllAsync runs with a non-empty history.
        /// </summary>
        public System.Func<Task> UndoAllAction;

        public static UndoManager Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Both CanRedo and CanUndo report false while inactive, whatever the stacks hold, and this
        /// gates the local Undo, Redo and UndoAll.
        /// </summary>
        public bool CanRedo
        {
            get { return _isActive && _redoActions.Count > 0; }
        }

        public bool CanUndo
        {
            get { return _isActive && _actionHistory.Count > 0; }
        }

        public bool IsIgnoringMoveActions
        {
            get { return _isIgnoringMoveActions; }
        }

        private UndoManager()
        {

        }

        public void Activate()
        {
            SetState(true);
        }

        public void Add(IUndoAction undoAction)
        {
            // Only move actions are filtered; every other action type is still recorded while
            // moves are ignored.
            if (undoAction is BaseMoveAction && _isIgnoringMoveActions)
            {
                Debug.Log("UndoManager Add called with action of type " + undoAction.GetType() + " while ignoring move actions is true, not adding to stack");
                return;
            }

            _actionHistory.Push(undoAction);
            // Any new action discards the redo branch, as in a linear history.
            _redoActions.Clear();
        }

        public void Deactivate()
        {
            // History and caches are cleared before SetState. If state changes are being ignored,
            // the stacks are still emptied but _isActive keeps its value.
            _actionHistory.Clear();
            _redoActions.Clear();
            _transforms.Clear();
            _sceneryTransforms.Clear();

            SetState(false);
        }

        public Transform GetTransform(int instanceId)
        {
            // The first lookup for an id asks the component manager. If that manager has no
            // component for the id, nothing is cached and null is returned, so a later call tries
            // again.
            if (!_transforms.ContainsKey(instanceId))
            {
                SetComponentTransform(instanceId);
            }

            if (_transforms.ContainsKey(instanceId))
            {
                return _transforms[instanceId];
            }

            return null;
        }

        public Transform GetTransform(string fullPath)
        {
            if (_sceneryTransforms.ContainsKey(fullPath))
            {
                // A cached Transform whose object was destroyed compares equal to null under
                // Unity's overloaded operator, so its entry is dropped and the path is resolved
                // again.
                if (_sceneryTransforms[fullPath] != null)
                {
                    return _sceneryTransforms[fullPath];
                }
                else
                {
                    _sceneryTransforms.Remove(fullPath);
                }
            }

            Transform currentTransform = BaseComponentManager.Instance.transform;
            // Each name is found as a direct child of the previous node, starting at the component
            // manager's transform: "A|B" resolves to root.Find("A").Find("B"). A missing step
            // returns null without caching anything.
            string[] nodeNames = fullPath.Split('|');

            for (int i = 0; i < nodeNames.Length; i++)
            {
                currentTransform = currentTransform.Find(nodeNames[i]);
                if (currentTransform == null)
                {
                    return null;
                }
            }

            // Add cannot meet a duplicate key here, because any earlier entry for this path was
            // either returned or removed above.
            _sceneryTransforms.Add(fullPath, currentTransform);

            return currentTransform;
        }

        public Transform[] GetTransforms(int instanceId)
        {
            if (!_transforms.ContainsKey(instanceId))
            {
                SetComponentTransform(instanceId);
            }

            if (_transforms.ContainsKey(instanceId))
            {
                Transform root = _transforms[instanceId];

                // The result is always either a one-element array holding the cached Transform or
                // an empty array when the id is unknown.
                return new Transform[] { root };
            }

            return new Transform[0];
        }

        public void Redo()
        {
            if (CanRedo)
            {
                if (AdditionalRedoHandlingActions != null)
                {
                    AdditionalRedoHandlingActions();
                }
                // The hooks run before the pop. The action moves to the history even if its Redo
                // throws, because the catch swallows every exception.
                IUndoAction redoneAction = _redoActions.Pop();
                
                try
                {
                    redoneAction.Redo();
                }
                catch { }
                
                _actionHistory.Push(redoneAction);
                if (OnCompleteHandlingActions != null)
                {
                    OnCompleteHandlingActions();
                }

                // The listener is read from ApplicationManager at call time, not from
                // _actionListener.
                MinimapManager.Instance.UpdateMapRender();

                if (ApplicationManager.Instance.UndoActionListener != null)
                {
                    ApplicationManager.Instance.UndoActionListener.Redo();
                }
            }
        }

        public void SetState(bool isActive)
        {
            if(_isIgnoringActiveStateChanges)
            {
                Debug.Log("UndoManager is ignoring calls to set active state, returning without setting isActive to " + isActive);
                return;
            }
            _isActive = isActive;
        }

        public void SetIsIgnoringActiveStateChanges(bool isIgnoring)
        {
            Debug.Log("UndoManager Is Ignoring Active State Changes set to " + isIgnoring);
            _isIgnoringActiveStateChanges = isIgnoring;
        }

        public void SetIsIgnoringMoveActions(bool isIgnoring)
        {
            Debug.Log("UndoManager Is Ignoring Move Actions set to " + isIgnoring);
            _isIgnoringMoveActions = isIgnoring;
        }

        public void SetTransform(int instanceId, Transform transform)
        {
            // Overwrites any existing mapping, whereas SetComponentTransform only adds missing
            // ones.
            if (_transforms.ContainsKey(instanceId))
            {
                _transforms[instanceId] = transform;
            }
            else
            {
                _transforms.Add(instanceId, transform);
            }
        }

        public void SetTransform(string fullPath, Transform transform)
        {
            if (_sceneryTransforms.ContainsKey(fullPath))
            {
                _sceneryTransforms[fullPath] = transform;
            }
            else
            {
                _sceneryTransforms.Add(fullPath, transform);
            }
        }

        public void Undo()
        {
            if (CanUndo)
            {
                if (AdditionalUndoHandlingActions != null)
                {
                    AdditionalUndoHandlingActions();
                }
                // Mirrors Redo: an action whose Undo throws is still moved to the redo stack, so
                // the stacks keep following the user's steps.
                IUndoAction undoneAction = _actionHistory.Pop();
                
                try
                {
                    undoneAction.Undo();
                }
                catch { }
                
                _redoActions.Push(undoneAction);
                if (OnCompleteHandlingActions != null)
                {
                    OnCompleteHandlingActions();
                }

                MinimapManager.Instance.UpdateMapRender();

                if (ApplicationManager.Instance.UndoActionListener != null)
                {
                    ApplicationManager.Instance.UndoActionListener.Undo();
                }
            }
        }

        public async void UndoAll()
        {
            // async void wrapper for callers that cannot await; the caller cannot observe
            // completion.
            await UndoAllAsync();
        }

        public async Task UndoAllAsync()
        {
            if (CanUndo)
            {
                if (AdditionalUndoHandlingActions != null)
                {
                    AdditionalUndoHandlingActions();
                }

                // Popping newest first and pushing each action onto the redo stack leaves the
                // oldest on top. History [A, B, C] with C newest becomes a redo stack with A on
                // top, so Redo replays them in their original order. No action's own Undo runs
                // here.
                int count = _actionHistory.Count;
                for(int i = 0; i < count; i++)
                {
                    IUndoAction undoneAction = _actionHistory.Pop();
                    _redoActions.Push(undoneAction);
                }

                // The completion hook, minimap refresh and listener notification all wait until
                // the delegated revert has finished.
                await UndoAllAction();

                if (OnCompleteHandlingActions != null)
                {
                    OnCompleteHandlingActions();
                }

                MinimapManager.Instance.UpdateMapRender();

                if (ApplicationManager.Instance.UndoActionListener != null)
                {
                    ApplicationManager.Instance.UndoActionListener.UndoAll();
                }
            }
        }

        public void SetActiveState(bool isActive)
        {
            // Going active keeps an existing listener and only fills an empty one from
            // ApplicationManager. Going inactive drops it, and _isPresenter follows isActive
            // either way.
            if (isActive)
            {
                if (_actionListener == null)
                {
                    _actionListener = ApplicationManager.Instance.UndoActionListener;
                }
            }
            else
            {
                _actionListener = null;
            }

            _isPresenter = isActive;
        }

        public void NetworkedAdd(int instanceID, Guid modelGuid, Vector3 position, Quaternion rotation, bool isComponent, List<Guid> additiveExperiences, bool isRedoAction = false)
        {
            // Every Networked add method follows the same pattern: build the action from the
            // received values, then record it through Add, which clears the redo stack and may
            // drop moves. With isRedoAction set, the action is instead pushed straight onto the
            // redo stack, leaving the history untouched.
            IUndoAction toAdd = new AddAction(instanceID, modelGuid, position, rotation, isComponent, additiveExperiences);
            
            if (!isRedoAction)  
            {
                Add(toAdd);
            }
            else
            {
                AddToRedo(toAdd);
            }
        }

        public void NetworkedAddPosed(int instanceID, string poseableName, Vector3 position, Quaternion rotation, bool isComponent, bool isRedoAction = false)
        {
            IUndoAction toAdd = new AddPosedAction(instanceID, poseableName, position, rotation, isComponent);
            
            if (!isRedoAction)  
            {
                Add(toAdd);
            }
            else
            {
                AddToRedo(toAdd);
            }
        }

        public void NetworkedAddPointCloud(int instanceId, Guid id, int readOneInEvery, bool isRedoAction = false)
        {
            // The count is cast to uint without a range check, so it is expected to be
            // non-negative; -1 would become 4294967295.
            IUndoAction toAdd = new AddPointCloudAction(instanceId, id, (uint)readOneInEvery);
            
            if (!isRedoAction)  
            {
                Add(toAdd);
            }
            else
            {
                AddToRedo(toAdd);
            }
        }

        public void NetworkedDelete(int instanceID, Guid modelGuid, Vector3 position, Quaternion rotation, bool isComponent, List<Guid> additiveExperiences, bool isRedoAction = false)
        {
            IUndoAction toAdd = new DeleteAction(instanceID, modelGuid, position, rotation, isComponent, additiveExperiences);
            
            if (!isRedoAction)  
            {
                Add(toAdd);
            }
            else
            {
                AddToRedo(toAdd);
            }
        }

        public void NetworkedDeletePosed(int instanceID, string poseableName, Vector3 position, Quaternion rotation, bool isComponent, bool isRedoAction = false)
        {
            IUndoAction toAdd = new DeletePosedAction(instanceID, poseableName, position, rotation, isComponent);
            
            if (!isRedoAction)  
            {
                Add(toAdd);
            }
            else
            {
                AddToRedo(toAdd);
            }
        }

        public void NetworkedDeletePointCloud(int instanceId, Guid id, int readOneInEvery, bool isRedoAction = false)
        {
            IUndoAction toAdd = new DeletePointCloudAction(instanceId, id, (uint)readOneInEvery);
            
            if (!isRedoAction)  
            {
                Add(toAdd);
            }
            else
            {
                AddToRedo(toAdd);
            }
        }

        public void NetworkedLock(int instanceID, bool isRedoAction = false)
        {
            IUndoAction toAdd = new LockAction(instanceID);
            
            if (!isRedoAction)  
            {
                Add(toAdd);
            }
            else
            {
                AddToRedo(toAdd);
            }
        }

        public void NetworkedUnlock(int instanceID, bool isRedoAction = false)
        {
            IUndoAction toAdd = new UnlockAction(instanceID);
            
            if (!isRedoAction)
            {
                Add(toAdd);
            }
            else
            {
                AddToRedo(toAdd);
            }
        }

        public void NetworkedGroup(int instanceID, int previousGroupIndex, int newGroupIndex, bool isRedoAction = false)
        {
            // The component is resolved when the action is recorded, not when it is later undone.
            ComponentInstance instance = BaseComponentManager.Instance.GetComponentForInstance(instanceID);
            IUndoAction toAdd = new GroupingAction(instance, previousGroupIndex, newGroupIndex);
            
            if (!isRedoAction)
            {
                Add(toAdd);
            }
            else
            {
                AddToRedo(toAdd);
            }
        }

        public void NetworkedUngroup(int instanceID, string nodeName, bool isRedoAction = false)
        {
            IUndoAction toAdd = new UngroupAction(instanceID, nodeName);

            if (!isRedoAction)
            {
                Add(toAdd);
            }
            else
            {
                AddToRedo(toAdd);
            }
        }

        public void NetworkedMove(int instanceID, Vector3 undoPosition, Quaternion undoRotation, Vector3 redoPosition, Quaternion redoRotation, bool isRedoAction = false)
        {
            IUndoAction toAdd = new MoveAction(instanceID, undoPosition, undoRotation, redoPosition, redoRotation);
            
            if (!isRedoAction)
            {
                Add(toAdd);
            }
            else
            {
                AddToRedo(toAdd);
            }
        }

        public void NetworkedMoveMulti(int instanceID, Vector3[] undoPositions, Quaternion[] undoRotations, Vector3[] redoPositions, Quaternion[] redoRotations, bool isRedoAction = false)
        {
            IUndoAction toAdd = new MoveMultiAction(instanceID, undoPositions, undoRotations, redoPositions, redoRotations);
            
            if (!isRedoAction)
            {
                Add(toAdd);
            }
            else
            {
                AddToRedo(toAdd);
            }
        }

        public void NetworkedMoveScenery(string sceneryPath, Vector3 undoPosition, Quaternion undoRotation, Vector3 redoPosition, Quaternion redoRotation, bool isRedoAction = false)
        {
            IUndoAction toAdd = new MoveSceneryAction(sceneryPath, undoPosition, undoRotation, redoPosition, redoRotation);
            
            if (!isRedoAction)
            {
                Add(toAdd);
            }
            else
            {
                AddToRedo(toAdd);
            }
        }

        public void NetworkedMultiModelMove(int count, int[] instanceIDs, Vector3[] undoPositions, Quaternion[] undoRotations, Vector3[] redoPositions, Quaternion[] redoRotations, bool isRedoAction = false)
        {
            // count sets how many entries are read from each of the five arrays, so none may be
            // shorter than count. Each model gets one-element position and rotation arrays; for
            // example, count 2 builds two structs, and the second takes index 1 of every array.
            UndoRedoModelStruct[] undoRedoModelStructs = new UndoRedoModelStruct[count];
            for (int i = 0; i < count; i++)
            {
                undoRedoModelStructs[i]._instanceID = instanceIDs[i];
                undoRedoModelStructs[i]._undoPositions = new Vector3[] { undoPositions[i] };
                undoRedoModelStructs[i]._undoRotations = new Quaternion[] { undoRotations[i] };
                undoRedoModelStructs[i]._redoPositions = new Vector3[] { redoPositions[i] };
                undoRedoModelStructs[i]._redoRotations = new Quaternion[] { redoRotations[i] };
            }

            IUndoAction toAdd = new MultiModelMoveAction(undoRedoModelStructs, true);

            if (!isRedoAction)
            {
                Add(toAdd);
            }
            else
            {
                AddToRedo(toAdd);
            }
        }

        public void NetworkedUndo()
        {
            // Moves the stacks only, to mirror an undo made elsewhere: no action runs, no hook
            // fires, and neither CanUndo nor the active state is checked. Pop on an empty stack
            // throws InvalidOperationException.
            IUndoAction undoneAction = _actionHistory.Pop();
            _redoActions.Push(undoneAction);
        }

        public void NetworkedRedo()
        {
            // Redo counterpart: moves the top of the redo stack back onto the history without
            // running it.
            IUndoAction redoneAction = _redoActions.Pop();
            _actionHistory.Push(redoneAction);
        }

        public void NetworkedUndoAll()
        {
            // Same reordering as UndoAllAsync, without the hooks or the delegated revert.
            int count = _actionHistory.Count;
            for (int i = 0; i < count; i++)
            {
                IUndoAction undoneAction = _actionHistory.Pop();
                _redoActions.Push(undoneAction);
            }
        }

        private void SetComponentTransform(int instanceID)
        {
            ComponentInstance instance = BaseComponentManager.Instance.GetComponentForInstance(instanceID);

            if (instance != null)
            {
                // This is reached only when the id is not yet a key, so Add cannot meet a
                // duplicate.
                _transforms.Add(instanceID, instance.transform);
            }
        }

        private void AddToRedo(IUndoAction undoAction)
        {
            // Unlike Add, this leaves the history stack and the move filter untouched.
            _redoActions.Push(undoAction);
        }
    }
}
