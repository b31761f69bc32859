/*
 * Relays swap-component changes between the network and a local handler. Calls from the handler
 * side (load, reset, remove, configuration segments) go out through the NetworkedBehaviourManager
 * found on the same object. Incoming actions and late-join state are applied to the handler, or
 * held in fields until SetActionHandler supplies one. Late-join state arrives as an alert with a
 * segment count followed by chunks; WaitForSegments waits for all of them, joins them and passes
 * the bytes to SetState. While that wait and LoadState run, _processingDelayedCommands stops
 * SetActionHandler from running queued actions, so LoadState runs them after the state is applied.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using XRServer;

namespace Solrelia.SwapComponent
{
    /// <summary>
    /// Relays swap-component commands between the local handler and the network; when no handler is
    /// attached yet, active state, late-join state and actions are held here and applied once
    /// SetActionHandler is called.
    /// </summary>
    public class NetworkedSwapComponentBehaviour : BaseNetworkedBehaviour, ISwapComponentActionListener
    {
        /// <summary>
        /// These members are cast to int and used as action ids by both the sending and the
        /// receiving methods, so both ends depend on this order; reordering the members changes the
        /// ids.
        /// </summary>
        private enum SwapComponentAction
        {
            LoadAlternativeModel,
            ResetModel,
            RemoveModel,
            NewConfigurationString
        }

        /// <summary>
        /// Defaults to active and only matters while no handler exists; SetActionHandler passes it
        /// on.
        /// </summary>
        private bool _isActive = true;

        private ISwapComponentActionHandler _actionHandler;

        private NetworkedBehaviourManager _networkedBehaviourManager;

        /// <summary>
        /// Assembled late-join state that arrived before a handler; SetActionHandler starts loading
        /// it and then sets this to null.
        /// </summary>
        private byte[] _state;

        /// <summary>
        /// Replaced with a new list by WaitForSegments and filled by ReceiveChunk; its count is
        /// what ends the wait.
        /// </summary>
        List<byte[]> _stateChunks;

        /// <summary>
        /// Each closure reads _actionHandler when it is invoked, not when it is queued, so it
        /// reaches whichever handler is set by then.
        /// </summary>
        List<Action> _additionalDelayedCommands = new List<Action>();

        /// <summary>
        /// Raised at the start of WaitForSegments and lowered at the end of LoadState; exposed
        /// read-only as Processing.
        /// </summary>
        private bool _processingDelayedCommands = false;

        public bool Processing
        {
            get
            {
                return _processingDelayedCommands;
            }
        }

        public override void SetActiveState(bool isActive)
        {
            if (_actionHandler != null)
            {
                _actionHandler.SetActiveState(isActive);
            }
            else
            {
                _isActive = isActive;
            }
        }

        /// <summary>
        /// LoadState yields after each record, so the state is applied over several frames rather
        /// than all at once.
        /// </summary>
        public override void SetState(byte[] state)
        {
            if (_actionHandler != null)
            {
                StartCoroutine(LoadState(state));
            }
            else
            {
                _state = state;
            }
        }

        /// <summary>
        /// Only ResetModel is handled, the bool value is ignored, and any other action id does
        /// nothing.
        /// </summary>
        public override void PerformBoolAction(int modelRef, int actionId, bool value)
        {
            switch (actionId)
            {
                case (int)SwapComponentAction.ResetModel:
                    if (_actionHandler != null)
                        _actionHandler.ResetToOriginal(modelRef);
                    else
                        _additionalDelayedCommands.Add(() => _actionHandler.ResetToOriginal(modelRef));
                    break;
            }
        }

        public override void PerformIntStringAction(int modelRef, int actionId, int value, string sValue)
        {
            switch (actionId)
            {
                // sValue carries the alternative's GUID as text; new Guid throws if it is not a
                // valid GUID string, and for a queued action that happens when the action is run.
                case (int)SwapComponentAction.LoadAlternativeModel:
                    if (_actionHandler != null)
                        _actionHandler.LoadAlternativeModel(modelRef, value, new Guid(sValue), true);
                    else
                        _additionalDelayedCommands.Add(() => _actionHandler.LoadAlternativeModel(modelRef, value, new Guid(sValue), true));
                    break;
            }
        }

        public override void ReceiveStateAlert(int numberSegments)
        {
            StartCoroutine(WaitForSegments(numberSegments));
        }

        public override void ReceiveChunk(byte[] chunk)
        {
            _stateChunks.Add(chunk);
        }

        public override void PerformIntIntStringAction(int modelRef, int actionId, int iValue1, int iValue2, string sValue)
        {
            switch (actionId)
            {
                // iValue1 and iValue2 are the total segment count and the segment index, in the
                // order SetConfigurationXMLString sends them.
                case (int)SwapComponentAction.NewConfigurationString:
                    if (_actionHandler != null)
                        _actionHandler.ReceiveConfigurationXMLStringSegment(iValue1, iValue2, sValue);
                    else
                        _additionalDelayedCommands.Add(() => _actionHandler.ReceiveConfigurationXMLStringSegment(iValue1, iValue2, sValue));
                    break;
            }
        }

        /// <summary>
        /// Applies the active state first, then either loads the stored state (LoadState later runs
        /// the queued actions) or runs the queued actions directly. Passing null only clears the
        /// handler.
        /// </summary>
        public void SetActionHandler(ISwapComponentActionHandler handler)
        {
            _actionHandler = handler;

            if (_actionHandler != null)
            {
                _actionHandler.SetActiveState(_isActive);

                if (_state != null)
                {
                    StartCoroutine(LoadState(_state));
                    // Cleared so a later SetActionHandler call does not load the same state again.
                    _state = null;
                }
                else if (!_processingDelayedCommands)
                {
                    // Actions that arrived without a handler run now; with a state still to
                    // load, LoadState runs them after it.
                    foreach (Action comm in _additionalDelayedCommands)
                    {
                        comm.Invoke();
                    }
                    _additionalDelayedCommands.Clear();
                }
            }
        }

        /// <summary>
        /// Each outgoing call sends only if Awake found a NetworkedBehaviourManager; without one,
        /// the call does nothing.
        /// </summary>
        public void LoadAlternativeModel(int instanceID, int alternativeIndex, string alternativeGUID)
        {
            if (_networkedBehaviourManager != null)
            {
                _networkedBehaviourManager.IntStringActionServerRpc(10, instanceID,
                    (int)SwapComponentAction.LoadAlternativeModel, alternativeIndex, alternativeGUID);
            }
        }

        public void ResetToOriginal(int instanceID)
        {
            if (_networkedBehaviourManager != null)
            {
                _networkedBehaviourManager.BoolActionServerRpc(10, instanceID,
                    (int)SwapComponentAction.ResetModel, true);
            }
        }

        public void RemoveModel(int instanceID)
        {
            if (_networkedBehaviourManager != null)
            {
                _networkedBehaviourManager.BoolActionServerRpc(10, instanceID,
                    (int)SwapComponentAction.RemoveModel, true);
            }
        }

        public void SetConfigurationXMLString(int totalSegments, int segmentIndex, string configurationXMLString)
        {
            if (_networkedBehaviourManager != null)
            {
                _networkedBehaviourManager.IntIntTextActionServerRpc(10, 
                    0, //This is a global action, so instance ref is irrelevant but required
                    (int)SwapComponentAction.NewConfigurationString, 
                    totalSegments, segmentIndex, 
                    configurationXMLString);
            }
        }

        /// <summary>
        /// Starts a fresh chunk list so that chunks from an earlier transfer are not counted. It
        /// also raises the flag before waiting, so that SetActionHandler leaves queued actions
        /// alone.
        /// </summary>
        IEnumerator WaitForSegments(int segmentsToReceive)
        {
            UnityEngine.Debug.LogError("Waiting for " + segmentsToReceive + " state segments.");
            _stateChunks = new List<byte[]>();
            _processingDelayedCommands = true;
            // WaitUntil checks once per frame and ends only when the count equals
            // segmentsToReceive exactly.
            yield return new UnityEngine.WaitUntil(() => _stateChunks.Count == segmentsToReceive);
            byte[] assembledState = GetStateFromChunks();
            // Loads now if a handler exists, otherwise keeps the state until one is set.
            SetState(assembledState);
            // The assembled array is a separate copy, so clearing the chunks here does not affect
            // the state passed on.
            _stateChunks.Clear();
        }

        /// <summary>
        /// Joins the chunks in arrival order by first summing their lengths to size one array, then
        /// copying each chunk at a running offset. For example, chunks of 3 and 5 bytes give 8
        /// bytes, with the second chunk starting at offset 3; no chunks give an empty array.
        /// </summary>
        byte[] GetStateFromChunks()
        {
            UnityEngine.Debug.LogError("Assembling state from chunks. Number of chunks: " + _stateChunks.Count);
            int totalLength = 0;
            for (int i = 0; i < _stateChunks.Count; i++)
            {
                totalLength += _stateChunks[i].Length;
            }

            UnityEngine.Debug.LogError("Total length of sum of chunks: " + totalLength);

            byte[] assembledState = new byte[totalLength];
            int currentOfffset = 0;
            for (int i = 0; i < _stateChunks.Count; i++)
            {
                Array.Copy(_stateChunks[i], 0, assembledState, currentOfffset, _stateChunks[i].Length);
                currentOfffset += _stateChunks[i].Length;
            }

            UnityEngine.Debug.LogError("Total length of assembled state: " + assembledState.Length);

            return assembledState;
        }

        /// <summary>
        /// Reads fixed 21-byte records until the stream ends: two Int16 values (2 + 2), a 16-byte
        /// GUID and a one-byte bool for visibility. A 42-byte state therefore loads two models over
        /// two frames.
        /// </summary>
        IEnumerator LoadState(byte[] state)
        {
            using (var dataStream = new MemoryStream(state))
            using (var reader = new BinaryReader(dataStream))
            {
                while (dataStream.Position < dataStream.Length)
                {
                    // Both refs are Int16 on the wire and widened to int here, so the sender is
                    // limited to the Int16 range.
                    int instanceRef = reader.ReadInt16();
                    int alternativeRef = reader.ReadInt16();
                    Guid subItemGuid = new Guid(reader.ReadBytes(16));
                    bool visible = reader.ReadBoolean();

                    _actionHandler.LoadAlternativeModel(instanceRef, alternativeRef, subItemGuid, visible);
                    yield return null;
                }
            }

            // Queued actions run only after every state record, so they apply on top of the
            // late-join state.
            if (_additionalDelayedCommands.Count > 0)
            {
                foreach (Action comm in _additionalDelayedCommands)
                {
                    comm.Invoke();
                }
                _additionalDelayedCommands.Clear();
            }

            
            // Lowering the flag lets later SetActionHandler calls run queued actions directly
            // again.
            _processingDelayedCommands = false;
            _actionHandler.ProcessedLateJoinState();
        }

        void Awake()
        {
            _networkedBehaviourManager = GetComponent<NetworkedBehaviourManager>();

            // Registers this as the application's listener; a later instance's Awake replaces it.
            ApplicationManager.Instance.SwapComponentActionListener = this;
        }

        void OnDestroy()
        {
            // Unregisters only while still the registered listener, so destroying an older
            // instance does not remove a newer one.
            if (ApplicationManager.Instance.SwapComponentActionListener == this)
            {
                ApplicationManager.Instance.SwapComponentActionListener = null;
            }

            if (_actionHandler != null)
            {
                _actionHandler.SetActiveState(false);
            }
        }
    }
}
