/*
 * Connects the production layout to the network in both directions. Local edits call the public
 * send methods, and each one packs its edit into one of the manager's typed server RPCs, tagged
 * with the layout action type, model reference 0 and a LayoutAction id. Incoming actions arrive
 * through the Perform* overrides, which switch on the same id and pass the unpacked values to the
 * ILayoutActionHandler or the checklists manager. A late joiner instead receives a state alert and
 * a run of byte chunks, which are joined and replayed record by record in a coroutine. An active
 * flag or a state that arrives before a handler is attached is buffered, and SetActionHandler
 * applies it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using TS_Ungroup;
using Unity.Netcode;
using UnityEngine;
using XR;
using XRServer;
using CADFile = XR.External.CADFile;

namespace Tallafen.ProductionLayout
{
    /// <summary>
    /// Awake registers this component as the application's layout action listener. The send methods
    /// need the NetworkedBehaviourManager that sits on the same GameObject.
    /// </summary>
    public class NetworkedLayoutBehaviour : BaseNetworkedBehaviour, ILayoutActionListener
    {
        /// <summary>
        /// Starts true and holds the last requested active flag only while no handler is attached;
        /// SetActionHandler pushes it to the handler.
        /// </summary>
        private bool _isActive = true;
        private ILayoutActionHandler _actionHandler;
        private NetworkedBehaviourManager _networkedBehaviourManager;

        /// <summary>
        /// Holds the assembled state until a handler is attached; SetActionHandler loads it once
        /// and then sets this back to null.
        /// </summary>
        private byte[] _state;
        /// <summary>
        /// A fresh list replaces this on each state alert; chunks are appended in arrival order and
        /// joined in that order.
        /// </summary>
        private List<byte[]> _stateChunks;
        /// <summary>
        /// Maps each component instance to the node names it should ungroup. The names are
        /// collected while state is replayed and applied only after the matching scenery component
        /// has been added.
        /// </summary>
        private Dictionary<int, List<string>> _ungroupRequests;
        /// <summary>
        /// Holds bounds received for an instance whose network add is still running; they are
        /// applied and removed once that add task completes.
        /// </summary>
        private Dictionary<int, Vector3> _pendingMissingComponentBoundsRequests = new Dictionary<int, Vector3>();
        /// <summary>
        /// Add tasks started by network AddComponent actions, keyed by instance id; an entry exists
        /// only while its task is awaited.
        /// </summary>
        private Dictionary<int, Task<bool>> _outstandingComponentAddTasks = new Dictionary<int, Task<bool>>();

        /// <summary>
        /// True from the state alert until LoadState finishes its replay; callers read it through
        /// ProcessingState.
        /// </summary>
        private bool _processingState;

        #region Unity Messages

        public override void SetActiveState(bool isActive)
        {
            // With a handler attached, the flag goes straight to it and is not stored; otherwise
            // it is kept for SetActionHandler to apply.
            if (_actionHandler != null)
            {
                _actionHandler.SetActiveState(isActive);
                return;
            }

            _isActive = isActive;
        }

        public override void SetState(byte[] state)
        {
            // Loading waits while no handler exists, because every replayed record calls into the
            // handler. A second SetState before a handler is attached replaces the earlier buffer.
            if (_actionHandler != null)
            {
                StartCoroutine(LoadState(state));
                return;
            }

            _state = state;
        }

        public override void ReceiveStateAlert(int numberSegments)
        {
            // The alert carries only the chunk count. WaitForSegments resets the chunk list and
            // finishes once that many chunks have been added through ReceiveChunk.
            StartCoroutine(WaitForSegments(numberSegments));
        }

        public override void ReceiveChunk(byte[] chunk)
        {
            // Appends to the list that WaitForSegments created, so each chunk must arrive after
            // its alert.
            _stateChunks.Add(chunk);
        }



        /* IN THE EVENT THAT NOT ALL PARAMS ARE USED, THEY SHOULD BE SENT AS THE DEFAULT VALUE. */
        public override void PerformAnyAction(int modelRef, int actionId, bool[] bools, int[] ints, string[] strings, Vector3[] vector3s)
        {
            // Array positions are fixed per action and must match the send methods. For
            // AddPointCloud, ints holds the instance and the read-one-in-every value and strings
            // holds the GUID. For AddSliceComponent, bools holds the component flag, ints the
            // instance, and strings the output and base model GUIDs.
            switch ((LayoutAction)actionId)
            {
                // This case runs even without a handler, because the info goes to
                // ProductionLayoutManager through StoreLayoutSaveInfoFromNetwork.
                // UpdateLayoutSaveInfo sends the name, id and modified time as strings 0 to 2 and
                // the saved flag as bools[0].
                case LayoutAction.LayoutSaveInfo:
                    string tallafenName = strings[0];
                    string tallafenID = strings[1];
                    string modDateTime = strings[2];
                    bool hasBeenSaved = bools[0];

                    StoreLayoutSaveInfoFromNetwork(tallafenName, tallafenID, modDateTime, hasBeenSaved);
                    break;
                case LayoutAction.AddPointCloud:
                    if (_actionHandler != null)
                    {
                        int pointCloudInstanceID = ints[0];
                        // new Guid(string) throws FormatException on a malformed string, which
                        // ends this call before the handler is reached.
                        Guid pointCloudId = new Guid(strings[0]);
                        int pointCloudReadOneInEveryValue = ints[1];

                        // The value crosses the network as a signed int and is cast back to uint
                        // here. In the default unchecked context both casts keep the bit pattern,
                        // so any uint the sender passed comes back unchanged.
                        _actionHandler.PointCloudAdd(pointCloudInstanceID, pointCloudId, (uint)pointCloudReadOneInEveryValue);
                    }
                    break;
                case LayoutAction.RemovePointCloud:
                    if (_actionHandler != null)
                    {
                        int pointCloudInstanceID = ints[0];

                        _actionHandler.PointCloudRemove(pointCloudInstanceID);
                    }
                    break;
                case LayoutAction.AddSliceComponent:
                    if (_actionHandler != null)
                    {
                        int sliceInstanceId = ints[0];
                        bool sliceIsComponent = bools[0];
                        Guid outputGuid = new Guid(strings[0]);
                        Guid baseModelGuid = new Guid(strings[1]);
                        _actionHandler.SliceComponentAdd(sliceInstanceId, outputGuid, baseModelGuid, sliceIsComponent);
                    }
                    break;
                case LayoutAction.EraseSealerLine:
                    break;
                case LayoutAction.SetCaldedorProject:
                    break;
                default:
                    break;
            }
        }

        public override void PerformBoolAction(int modelRef, int actionId, bool value)
        {
            // Only ToggleTableView uses the single-bool channel; other ids are ignored.
            if (actionId == (int)LayoutAction.ToggleTableView)
            {
                if (_actionHandler != null)
                {
                    _actionHandler.HandleActionTableMode(value);
                }
            }
        }

        public override void PerformIntAction(int modelRef, int actionId, int value)
        {
            // Lock, unlock and sealer erasure go to the handler. Checklist step changes skip the
            // handler and go to the checklists manager singleton.
            switch ((LayoutAction)actionId)
            {
                case LayoutAction.LockComponent:
                    _actionHandler.ComponentLock(value);
                    break;
                case LayoutAction.UnlockComponent:
                    _actionHandler.ComponentUnlock(value);
                    break;
                case LayoutAction.EraseSealerLines:
                    _actionHandler.EraseSealerLines(value);
                    break;
                case LayoutAction.EraseSealerLine:
                    _actionHandler.EraseSealerLine(value);
                    break;
                case LayoutAction.ChecklistStepChange:
                    Solrelia.Checklists.ChecklistsManager.Instance.NetworkReceiveChecklistStepChange(value);
                    break;
            }
        }

        public override void PerformIntBoolAction(int modelRef, int actionId, int iValue, bool bValue)
        {
            if (actionId == (int)LayoutAction.RemoveComponent)
            {
                // The bool tells the handler whether the instance is a component, matching the
                // flag the sender passed to ComponentRemove.
                _actionHandler.ComponentRemove(iValue, bValue);
            }
        }

        public override void PerformIntBoolStringStringArrayAction(int modelRef, int actionId, int iValue, bool bValue, string sValue, string[] sValues)
        {
            //Async since there are possibly additive experiences to add to the world
            if (actionId == (int)LayoutAction.AddComponent)
            {
                // The task is discarded rather than awaited, so this call returns at once. Its
                // progress is tracked in _outstandingComponentAddTasks, so a bounds request that
                // arrives meanwhile can wait for it.
                _ = PerformAddComponentLogicAsync(iValue, bValue, sValue, sValues);
            }
        }

        public override void PerformIntIntStringAction(int modelRef, int actionId, int iValue1, int iValue2, string text)
        {
            // Scenery and sub-component adds carry two instance ids and a path. Checklist
            // modifications reuse the same shape for step index, modification type and content.
            switch ((LayoutAction)actionId)
            {
                case LayoutAction.AddSceneryComponent:
                    _actionHandler.SceneryComponentAdd(iValue1, iValue2, text);
                    break;
                case LayoutAction.AddSubComponent:
                    _actionHandler.SubComponentAdd(iValue1, iValue2, text);
                    break;
                case LayoutAction.ChecklistStepModify:
                    Solrelia.Checklists.ChecklistsManager.Instance.NetworkReceiveChecklistStepModify(iValue1, iValue2, text);
                    break;
            }
        }

        public override void PerformIntVectorArrayAction(int modelRef, int actionId, int value, Vector3[] vectors)
        {
            switch ((LayoutAction)actionId)
            {
                case LayoutAction.TransformComponent:
                    // ComponentTransform sends exactly a position followed by a rotation; an array
                    // of any other length is dropped with no effect.
                    if (vectors.Length == 2)
                    {
                        _actionHandler.ComponentTransform(value, vectors[0], vectors[1], true);
                    }
                    break;
                case LayoutAction.SealerGunLine:
                    // The vector array is passed on unchanged; the sender and the handler define
                    // its layout.
                    _actionHandler.SealerGunLine(value, vectors);
                    break;
            }
        }

        public override void PerformIntVectorAction(int modelRef, int actionId, int value, Vector3 vectorValue)
        {
            if (actionId == (int)LayoutAction.MissingComponentBounds)
            {
                bool addTaskFinished = true;

                // Scans for a still-running add of the same instance. If one is found, the bounds
                // are parked and PerformAddComponentLogicAsync applies them once the add is done;
                // a finished or unknown add lets them go straight to the handler. Dictionary.Add
                // throws if bounds for that instance are already parked.
                foreach (KeyValuePair<int, Task<bool>> dictEntry in _outstandingComponentAddTasks)
                {
                    if (dictEntry.Key == value && !dictEntry.Value.IsCompleted)
                    {
                        _pendingMissingComponentBoundsRequests.Add(value, vectorValue);
                        addTaskFinished = false;
                        break;
                    }
                }

                if (_actionHandler != null && addTaskFinished)
                {
                    // With no handler attached and no add running, the bounds are not applied
                    // anywhere.
                    _actionHandler.MissingComponentBounds(value, vectorValue);
                }
            }
        }

        public override void PerformIntStringAction(int modelRef, int actionId, int value, string text)
        {
            switch ((LayoutAction)actionId)
            {
                case LayoutAction.UngroupComponent:
                    _actionHandler.UngroupComponent(value, text);
                    break;
                case LayoutAction.UngroupComponentUndo:
                    _actionHandler.UngroupComponentUndo(value, text);
                    break;
                case LayoutAction.AddPoseableComponent:
                    _actionHandler.PoseableComponentAdd(value, text);
                    break;
                case LayoutAction.SetCaldedorProject:
                    _actionHandler.SetCaldedorProject(text);
                    break;
            }
        }

        public override void PerformIntIntAction(int modelRef, int actionId, int iValue1, int iValue2)
        {
            if (actionId == (int)LayoutAction.ChangePoseablePose)
            {
                _actionHandler.PoseablePoseChange(iValue1, iValue2);
            }
        }

        public override void PerformBoolStringAction(int modelRef, int actionId, bool bValue, string sValue)
        {
            if (actionId == (int)LayoutAction.ChecklistLoad)
            {
                Solrelia.Checklists.ChecklistsManager.Instance.NetworkReceiveChecklistLoad(bValue, sValue);
            }
        }

        public override void PerformIntIntVectorAction(int modelRef, int actionId, int iValue1, int iValue2, Vector3 vectorValue)
        {
            if (actionId == (int)LayoutAction.GroupingComponent)
            {
                _actionHandler.GroupingComponent(iValue1, iValue2, vectorValue);
            }
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Attaching a handler replays what arrived early: first the stored active flag, then any
        /// buffered state as a LoadState coroutine. Passing null only detaches the handler and
        /// leaves both buffers in place.
        /// </summary>
        public void SetActionHandler(ILayoutActionHandler handler)
        {
            _actionHandler = handler;

            if (_actionHandler != null)
            {
                _actionHandler.SetActiveState(_isActive);

                if (_state != null)
                {
                    StartCoroutine(LoadState(_state));
                    _state = null;
                }
            }
        }

        public void TableView(bool isOn)
        {
            // Every send method uses the layout action type and model reference 0, so receivers
            // tell actions apart by the LayoutAction id alone.
            _networkedBehaviourManager.BoolActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.ToggleTableView, isOn);
        }

        public void ComponentAdd(int instanceId, Guid id, bool isComponent, List<Guid> additiveExperiences = null)
        {
            // Sends only when the manager exists and this peer is a client; otherwise the add is
            // not shared. The GUIDs travel as strings, and PerformAddComponentLogicAsync parses
            // them back.
            if (_networkedBehaviourManager != null && _networkedBehaviourManager.IsClient)
            {
                List<String> additiveExperienceStrings = new List<string>();
                if (additiveExperiences != null)
                {
                    for (int i = 0; i < additiveExperiences.Count; i++)
                    {
                        additiveExperienceStrings.Add(additiveExperiences[i].ToString());
                    }
                }
                         
                _networkedBehaviourManager.IntBoolTextTextArrayActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.AddComponent, instanceId,
                    isComponent, id.ToString(), additiveExperienceStrings.ToArray().ToNGOArray());
            }
        }
        
        public void PointCloudAdd(int instanceId, Guid id, uint readOneInEveryX)
        {
            if (_networkedBehaviourManager != null && _networkedBehaviourManager.IsClient)
            {
                // Empty arrays rather than null fill the slots this action does not use.
                bool[] bools = new bool[0];
                // The uint is cast to int to fit the ints array; PerformAnyAction casts it back.
                int[] ints = new int[2] { instanceId, (int)readOneInEveryX };
                string[] strings = new string[1] { id.ToString() };
                Vector3[] vectors = new Vector3[0];
                _networkedBehaviourManager.AnyActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.AddPointCloud, bools, ints, strings.ToNGOArray(), vectors);
            }
        }

        public void PointCloudRemove(int instanceId)
        {
            if (_networkedBehaviourManager != null && _networkedBehaviourManager.IsClient)
            {
                bool[] bools = new bool[0];
                int[] ints = new int[1] { instanceId };
                string[] strings = new string[0];
                Vector3[] vectors = new Vector3[0];
                _networkedBehaviourManager.AnyActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.RemovePointCloud, bools, ints, strings.ToNGOArray(), vectors);
            }
        }

        public void SliceComponentAdd(int instanceId, Guid outputId, Guid baseModelId, bool isComponent)
        {
            if (_networkedBehaviourManager != null && _networkedBehaviourManager.IsClient)
            {
                bool[] bools = new bool[1] { isComponent };
                int[] ints = new int[1] { instanceId };
                // The order must match PerformAnyAction: strings[0] is the output GUID and
                // strings[1] is the base model GUID.
                string[] strings = new string[2] { outputId.ToString(), baseModelId.ToString() };
                Vector3[] vectors = new Vector3[0];

                _networkedBehaviourManager.AnyActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.AddSliceComponent, bools, ints, strings.ToNGOArray(), vectors);
            }
        }

        public void SceneryComponentAdd(int sceneryInstance, int componentInstance, string path)
        {
            _networkedBehaviourManager.IntIntTextActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.AddSceneryComponent, sceneryInstance, componentInstance, path);
        }

        public void SubComponentAdd(int rootInstance, int componentInstance, string path)
        {
            _networkedBehaviourManager.IntIntTextActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.AddSubComponent, rootInstance, componentInstance, path);
        }

        public void ComponentRemove(int instanceId, bool isComponent)
        {
            _networkedBehaviourManager.IntBoolActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.RemoveComponent, instanceId, isComponent);
        }

        public void ComponentLock(int instanceId)
        {
            _networkedBehaviourManager.IntActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.LockComponent, instanceId);
        }

        public void ComponentUnlock(int instanceId)
        {
            _networkedBehaviourManager.IntActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.UnlockComponent, instanceId);
        }

        public void ComponentTransform(int instanceId, Vector3 position, Vector3 rotation)
        {
            if (_networkedBehaviourManager != null && _networkedBehaviourManager.IsClient)
            {
                // The rotation follows the position as a Vector3, and the receiver accepts only an
                // array of exactly these two entries.
                _networkedBehaviourManager.IntVectorArrayActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.TransformComponent, instanceId, new Vector3[] { position, rotation });
            }
        }

        public void SealerGunLine(int instanceId, Vector3[] points)
        {
            _networkedBehaviourManager.IntVectorArrayActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.SealerGunLine, instanceId, points);
        }

        public void EraseSealerLines(int id)
        {
            _networkedBehaviourManager.IntActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.EraseSealerLines, id);
        }

        public void EraseSealerLine(int id)
        {
            _networkedBehaviourManager.IntActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.EraseSealerLine, id);
        }

        public void AutoDimension(int instanceId, int index, bool isOn, Vector3 pointA, Vector3 pointB)
        {
            // The index and the on flag are packed into the first vector, followed by the two end
            // points. For example, index 2 switched on becomes (2, 1, 0).
            _networkedBehaviourManager.IntVectorArrayActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.AutoDimension,
                instanceId, new Vector3[] { new Vector3(index, isOn ? 1 : 0, 0), pointA, pointB });
        }

        public void MissingComponentBounds(int componentId, Vector3 bounds)
        {
            // If a receiver's add of the same instance is still running, it parks these bounds
            // until that add finishes.
            _networkedBehaviourManager.IntVectorActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.MissingComponentBounds, componentId, bounds);
        }

        public void UngroupComponent(int componentId, string nodeName)
        {
            _networkedBehaviourManager.IntStringActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.UngroupComponent, componentId, nodeName);
        }

        public void UngroupComponentUndo(int componentId, string nodeName)
        {
            _networkedBehaviourManager.IntStringActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.UngroupComponentUndo, componentId, nodeName);
        }

        /// <summary>
        /// Sent as AddPoseableComponent; receivers pass the name to PoseableComponentAdd.
        /// </summary>
        public void PosedComponentAdd(int instanceId, string posedModelName)
        {
            _networkedBehaviourManager.IntStringActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.AddPoseableComponent, instanceId, posedModelName);
        }

        public void PoseablePoseChange(int instanceId, int poseIndex)
        {
            _networkedBehaviourManager.IntIntActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.ChangePoseablePose, instanceId, poseIndex);
        }

        public void ChecklistLoad(bool isInstanceLoad, string checklistID)
        {
            _networkedBehaviourManager.BoolStringActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.ChecklistLoad, isInstanceLoad, checklistID);
        }

        public void ChecklistStepChanged(int stepIndex)
        {
            _networkedBehaviourManager.IntActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.ChecklistStepChange, stepIndex);
        }

        public void ChecklistStepModify(int stepIndex, int modificationType, string modificationContent)
        {
            _networkedBehaviourManager.IntIntTextActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.ChecklistStepModify, stepIndex, modificationType, modificationContent);
        }

        public void GroupComponent(int componentId, int groupId, Vector3 colour)
        {
            _networkedBehaviourManager.IntIntVectorActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.GroupingComponent, componentId, groupId, colour);
        }

        public void OpenCaldedorProject(string caldedorProjectID)
        {
            // The int argument is unused; an empty id in CloseCaldedorProject means no project.
            _networkedBehaviourManager.IntStringActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.SetCaldedorProject, 0, caldedorProjectID);
        }

        public void CloseCaldedorProject()
        {
            _networkedBehaviourManager.IntStringActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.SetCaldedorProject, 0, string.Empty);
        }
        
        public void UpdateLayoutSaveInfo(string experienceName, string experienceID, string lastModifiedDateTime, bool hasBeenSaved)
        {
            bool[] bools = new bool[] { hasBeenSaved };
            string[] strings = new string[] { experienceName, experienceID, lastModifiedDateTime };
            // The receiver reads only strings 0 to 2 and bools[0] for this action, so ints and
            // vectors are passed as null.
            _networkedBehaviourManager.AnyActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.LayoutSaveInfo, bools, null, strings.ToNGOArray(), null);
        }

        /// <summary>
        /// Lets callers tell whether a late-join state transfer is still running.
        /// </summary>
        public bool ProcessingState()
        {
            return _processingState;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Waits for the expected number of chunks, then loads the joined state, or keeps it until
        /// a handler is attached if none is set yet. The coroutine never ends if fewer chunks
        /// arrive, and more chunks than expected also never match the count.
        /// </summary>
        private IEnumerator WaitForSegments(int segmentsToReceive)
        {
            Debug.LogWarning("Waiting for " + segmentsToReceive + " state segments.");
            // Set before the wait so that ProcessingState reports true for the whole transfer and
            // replay.
            _processingState = true;
            _stateChunks = new List<byte[]>();
            yield return new WaitUntil(() => _stateChunks.Count == segmentsToReceive);
            byte[] state = GetStateFromChunks();
            // SetState loads now if a handler exists, otherwise buffers for SetActionHandler.
            SetState(state);
            // Clearing is harmless to the loaded state, because the chunks were already copied
            // into a separate array.
            _stateChunks.Clear();
        }

        /// <summary>
        /// Joins the chunks in arrival order in two passes: first it sums the lengths, then it
        /// copies each chunk at a running offset. For example, chunks of 1000, 1000 and 200 bytes
        /// give a 2200-byte array filled at offsets 0, 1000 and 2000.
        /// </summary>
        private byte[] GetStateFromChunks()
        {
            Debug.LogWarning("Assembling state from chunks. Number of chunks: " + _stateChunks.Count);
            int totalLength = 0;
            for (int i = 0; i < _stateChunks.Count; i++)
            {
                totalLength += _stateChunks[i].Length;
            }
            Debug.LogWarning("Total length of sum of chunks: " + totalLength);
            
            byte[] state = new byte[totalLength];
            int currentIndex = 0;
            for (int i = 0; i < _stateChunks.Count; i++)
            {
                Array.Copy(_stateChunks[i], 0, state, currentIndex, _stateChunks[i].Length);
                currentIndex += _stateChunks[i].Length;
            }

            Debug.LogWarning("Total length of assembled state: " + state.Length);
            
            return state;
        }

        /// <summary>
        /// Replays a serialized layout as a stream of records, each a LayoutAction byte followed by
        /// that action's fields, until the stream ends. Instance ids, counts and indices are
        /// 16-bit, GUIDs are 16 raw bytes, vectors are three singles, and strings are
        /// length-prefixed as BinaryWriter writes them. It runs as a coroutine so that component
        /// adds and ungrouping can finish over several frames before the next record is applied.
        /// The checklists manager is told the late join is complete only after the last record.
        /// </summary>
        private IEnumerator LoadState(byte[] state)
        {
            var checklistsManager = Solrelia.Checklists.ChecklistsManager.Instance;

            //Ungroup requests need to be accumulated until the component is placed
            _ungroupRequests = new Dictionary<int, List<string>>();
            // Shared across cases: the scenery add, ungroup, poseable add and pose change cases
            // each set it before use.
            int compInstanceID = 0;

            using (MemoryStream dataStream = new MemoryStream(state))
            {
                using(BinaryReader reader = new BinaryReader(dataStream))
                {
                    // A record whose action byte has no case consumes nothing more, so every
                    // action written to the state needs a case here to keep the reader aligned on
                    // record boundaries.
                    while (dataStream.Position < dataStream.Length)
                    {
                        switch ((LayoutAction)reader.ReadByte())
                        {
                            case LayoutAction.ToggleTableView:
                                bool tableModeOn = reader.ReadBoolean();
                                _actionHandler.HandleActionTableMode(tableModeOn);
                                break;
                            case LayoutAction.RemoveComponent:
                                int removeComponentInstance = reader.ReadInt16();
                                bool isComponent = reader.ReadBoolean();
                                _actionHandler.ComponentRemove(removeComponentInstance, isComponent);
                                break;
                            case LayoutAction.AddComponent:
                                int instance = reader.ReadInt16();
                                Guid guid = new Guid(reader.ReadBytes(16));
                                bool isComponent2 = reader.ReadBoolean();
                                int numOfAddExps = reader.ReadInt16();

                                List<Guid> additiveExperiences = new List<Guid>();

                                if (numOfAddExps > 0)
                                {
                                    for (int i = 0; i < numOfAddExps; i++)
                                    {
                                        additiveExperiences.Add(new Guid(reader.ReadBytes(16)));
                                    }
                                }

                                // ComponentAdd returns a Task<bool>, which Task.Run unwraps. The
                                // coroutine then polls it once per frame instead of blocking. A
                                // false result skips the settling wait below.
                                Task<bool> addComponentTask = Task.Run(() => _actionHandler.ComponentAdd(instance, guid, isComponent2, additiveExperiences));

                                yield return new WaitUntil(() => addComponentTask.IsCompleted);
                                if (addComponentTask.Result)
                                {
                                    float loadTime = Time.time + 2f; //2 seconds for wait slack on ungroup request coming in to finish prior to continuing. Otherwise the component can be locked from ungrouping.
                                    // The loop ends as soon as the instance exists and no
                                    // ungrouping is running, which can be one frame after the add.
                                    // Otherwise it keeps yielding until two seconds have passed
                                    // and neither layout loading nor ungrouping is active.
                                    while (Time.time < loadTime || ProductionLayoutManager.Instance.IsLoading || UngroupManager.Instance.IsProcessing)
                                    {
                                        if (UngroupManager.Instance.IsProcessing)
                                        {
                                            Debug.LogWarning("Halting LoadState loop to wait for Ungroup Processing");
                                        }

                                        yield return null;

                                        if (!UngroupManager.Instance.IsProcessing && BaseComponentManager.Instance.HasInstance(instance))
                                        {
                                            break;
                                        }
                                    }
                                    if (!BaseComponentManager.Instance.HasInstance(instance))
                                    {
                                        Debug.LogWarning("Failed to load component: id=" + instance);
                                    }
                                }
                                
                                break;
                            case LayoutAction.AddSceneryComponent:
                                int sceneryInstanceId = reader.ReadInt16();
                                compInstanceID = reader.ReadInt16();
                                _actionHandler.SceneryComponentAdd(sceneryInstanceId, compInstanceID, reader.ReadString());
                                // Ungroup records for this instance appear earlier in the state
                                // and were only collected then. They are applied now that the
                                // scenery component exists, one node at a time.
                                if (_ungroupRequests.ContainsKey(compInstanceID))
                                {
                                    foreach (string nodeName in _ungroupRequests[compInstanceID])
                                    {
                                        _actionHandler.UngroupComponent(compInstanceID, nodeName);

                                        float loadTime = Time.time + 2f;
                                        // Each node waits at least two seconds, and then until
                                        // ungrouping is idle, before the next node or record is
                                        // handled.
                                        while (Time.time < loadTime || UngroupManager.Instance.IsProcessing)
                                        {
                                            if (UngroupManager.Instance.IsProcessing)
                                            {
                                                Debug.LogWarning("Halting LoadState loop to wait for Ungroup Actions to be completed");
                                            }
                                            yield return null;
                                        }
                                    }
                                }
                                
                                break;
                            case LayoutAction.AddSubComponent:
                                int rootInstance = reader.ReadInt16();
                                int componentInstance = reader.ReadInt16();
                                _actionHandler.SubComponentAdd(rootInstance, componentInstance, reader.ReadString());
                                break;
                            case LayoutAction.TransformComponent:
                                int transformComponentInstance = reader.ReadInt16();
                                _actionHandler.ComponentTransform(
                                    transformComponentInstance,
                                    new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                                    new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                                    true);
                                break;
                            case LayoutAction.LockComponent:
                                _actionHandler.ComponentLock(reader.ReadInt16());
                                break;
                            case LayoutAction.UnlockComponent:
                                _actionHandler.ComponentUnlock(reader.ReadInt16());
                                break;
                            case LayoutAction.MissingComponentBounds:
                                // Reads the instance id and then the x, y and z of the bounds, in
                                // argument order.
                                _actionHandler.MissingComponentBounds(reader.ReadInt16(), new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
                                break;
                            case LayoutAction.UngroupComponent:
                                // Only collects node names; the ungroups run when a scenery add
                                // for the same instance is replayed. Names for an instance that is
                                // never added as scenery are not applied by this method.
                                compInstanceID = reader.ReadInt16();
                                int numOfNodes = reader.ReadInt16();
                                for (int i = 0; i < numOfNodes; i++)
                                {
                                    if(!_ungroupRequests.ContainsKey(compInstanceID))
                                    {
                                        _ungroupRequests.Add(compInstanceID, new List<string>());
                                    }

                                    _ungroupRequests[compInstanceID].Add(reader.ReadString());
                                }
                                
                                break;
                            case LayoutAction.AddPoseableComponent:
                                compInstanceID = reader.ReadInt16();
                                string poseableModelName = reader.ReadString();
                                _actionHandler.PoseableComponentAdd(compInstanceID, poseableModelName);
                                break;
                            case LayoutAction.ChangePoseablePose:
                                compInstanceID = reader.ReadInt16();
                                int poseIndex = reader.ReadInt16();
                                _actionHandler.PoseablePoseChange(compInstanceID, poseIndex);
                                break;
                            case LayoutAction.ChecklistLoad:
                                bool isInstanceLoad = reader.ReadBoolean();
                                string checklistID = reader.ReadString();
                                checklistsManager.NetworkReceiveChecklistLoad(isInstanceLoad, checklistID);
                                break;
                            case LayoutAction.ChecklistStepChange:
                                // Step changes and modifications go to the checklists manager's
                                // late-join store rather than to the live network methods that
                                // PerformIntAction and PerformIntIntStringAction call.
                                checklistsManager.StoreLateUserJoinChecklistStep(reader.ReadInt16());
                                break;
                            case LayoutAction.ChecklistStepModify:
                                int modifyStepIndex = reader.ReadInt16();
                                int modType = reader.ReadInt16();
                                string modContent = reader.ReadString();
                                checklistsManager.StoreLateUserJoinChecklistModification(modifyStepIndex, modType, modContent);
                                break;
                            case LayoutAction.GroupingComponent:
                                int groupCompInstance = reader.ReadInt16();
                                int groupId = reader.ReadInt16();
                                Vector3 col = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                                _actionHandler.GroupingComponent(groupCompInstance, groupId, col);
                                break;
                            case LayoutAction.SealerGunLine:
                                int glueCompInstance = reader.ReadInt16();
                                Vector3 pointCount = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                                // The x of the first vector holds the count, and the record then
                                // has pc + 1 more vectors of 12 bytes each. For pc = 3, at least
                                // 48 bytes must remain, and points gets 5 entries: the header
                                // vector followed by four read vectors.
                                int pc = (int)pointCount.x;
                                if (pc > 0 && ((long)pc + 1) * 12 > dataStream.Length - dataStream.Position)
                                {
                                    throw new EndOfStreamException("Sealer line point count exceeds remaining state data: " + pc);
                                }
                                if (pc > 0)
                                {
                                    Vector3[] points = new Vector3[pc + 2];
                                    points[0] = pointCount;

                                    for (int i = 1; i < pc + 2; i++)
                                    {
                                        points[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                                    }

                                    _actionHandler.SealerGunLine(glueCompInstance, points);
                                }
                                break;
                            case LayoutAction.LayoutSaveInfo:
                                string tallafenNameString = reader.ReadString();
                                string experienceIDString = reader.ReadString();
                                string dateModifiedString = reader.ReadString();
                                bool bHasBeenSaved = reader.ReadBoolean();
                                // Skipped when the name is empty or this user is the presenter, so
                                // this record does not overwrite the presenter's save info.
                                if (!String.IsNullOrEmpty(tallafenNameString) && !MultiUserManager.Instance.IsPresenter)
                                {
                                    StoreLayoutSaveInfoFromNetwork(tallafenNameString, experienceIDString, dateModifiedString, bHasBeenSaved);
                                }
                                break;
                            case LayoutAction.AutoDimension:
                                // The nine floats are read only to move past this record; they are
                                // not applied.
                                Vector3 section1 = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                                Vector3 pointA = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                                Vector3 pointB = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                                break;
                            case LayoutAction.AddPointCloud:
                                int pointCloudInstanceID = reader.ReadInt16();
                                Guid pointCloudId = new Guid(reader.ReadBytes(16));
                                // The state stores this value as 16-bit, while live AddPointCloud
                                // actions carry a full int.
                                int pointCloudReadValue = reader.ReadInt16();

                               
                                _actionHandler.PointCloudAdd(pointCloudInstanceID, pointCloudId, (uint)pointCloudReadValue);
                                break;
                            case LayoutAction.AddSliceComponent:
                                int sliceInstanceId = reader.ReadInt16();
                                bool sliceCmp = reader.ReadBoolean();
                                Guid outputGuid = new Guid(reader.ReadBytes(16));
                                Guid baseModelGuid = new Guid(reader.ReadBytes(16));
                                _actionHandler.SliceComponentAdd(sliceInstanceId, outputGuid, baseModelGuid, sliceCmp);
                                break;
                            case LayoutAction.SetCaldedorProject:
                                string caldedorProjectID = reader.ReadString();
                                _actionHandler.SetCaldedorProject(caldedorProjectID);
                                break;  
                            default:
                                break;
                        }
                    }
                }
            }

            _processingState = false;
            checklistsManager.NotifyLateUserJoinComplete();
        }

        void StoreLayoutSaveInfoFromNetwork(string tallafenNameString, string experienceIDString, string dateModifiedString, bool hasBeenSaved)
        {
            // A string that fails to parse leaves DateTime.MinValue. A malformed id makes new Guid
            // throw FormatException.
            DateTime.TryParse(dateModifiedString, out DateTime modifiedDateTime);

            if (ProductionLayoutManager.Instance != null) {
                ProductionLayoutManager.Instance.StoreLayoutSavedInfo(tallafenNameString, new Guid(experienceIDString), modifiedDateTime, hasBeenSaved, false);
            }
            else {
                Debug.LogWarning("Attempting to Save Layout Info to ProductionLayoutManager when it is not available, should be resolved by late join logic");
            }
        }

        /// <summary>
        /// Runs the handler's add for a network AddComponent and records the task, so
        /// PerformIntVectorAction can see that it is still running. After the await, the entry is
        /// removed, and any bounds parked for the instance meanwhile are applied and discarded.
        /// Dictionary.Add throws if the same instance id is still recorded from an earlier add.
        /// </summary>
        private async Task PerformAddComponentLogicAsync(int instanceID, bool isComponent, string modelGuid, string[] additiveExperienceStrings)
        {
            List<Guid> additiveExperiences = new List<Guid>();

            foreach (string additiveExperienceString in additiveExperienceStrings)
            {
                // Each string must parse as a GUID, or new Guid throws and the add never starts.
                additiveExperiences.Add(new Guid(additiveExperienceString));
            }

            Task<bool> addComponentTask = _actionHandler.ComponentAdd(instanceID, new Guid(modelGuid), isComponent, additiveExperiences);
            _outstandingComponentAddTasks.Add(instanceID, addComponentTask);
            await addComponentTask;

            //If the task completes but theres an unfinished BoundsRequest, then resume with that
            _outstandingComponentAddTasks.Remove(instanceID);
            if (_pendingMissingComponentBoundsRequests.ContainsKey(instanceID))
            {
                if (_actionHandler != null)
                {
                    _actionHandler.MissingComponentBounds(instanceID, _pendingMissingComponentBoundsRequests[instanceID]);
                }

                // Removed even when no handler is attached, so parked bounds are never retried.
                _pendingMissingComponentBoundsRequests.Remove(instanceID);
            }
        }

        #endregion

        #region Unity Messages

        void Awake()
        {
            // The send methods use this manager directly, so it must sit on the same GameObject.
            _networkedBehaviourManager = GetComponent<NetworkedBehaviourManager>();
            // The last instance to wake becomes the listener.
            ApplicationManager.Instance.LayoutActionListener = this;
        }

        private void OnDestroy()
        {
            // Clears the registration only if it still points here, so a newer listener is left in
            // place.
            if (ApplicationManager.Instance.LayoutActionListener == this)
            {
                ApplicationManager.Instance.LayoutActionListener = null;
            }
        }

        #endregion
    }
}
