/*
 * Relays waypoint actions between the network layer and a waypoints handler that may be attached
 * only later. State, the active flag and actions that arrive before a handler exists are buffered
 * in _state, _isActive and _additionalDelayedCommands, and SetActionHandler replays them. A full
 * state arrives as an alert with a segment count followed by chunks. WaitForSegments waits for all
 * of them, GetStateFromChunks joins them, and LoadState feeds each stored string to the handler
 * one per frame before flushing the delayed commands. Saves and XML segments made locally go out
 * through the sibling NetworkedBehaviourManager as server RPCs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using XRServer;

public class NetworkedWaypointsBehaviour : BaseNetworkedBehaviour, IWaypointsActionListener
{
    /// <summary>
    /// Handed to the handler when one is attached, so an active flag received early is not lost.
    /// </summary>
    private bool _isActive = true;
    private IWaypointsActionHandler _actionHandler = null;
    private NetworkedBehaviourManager _networkedBehaviourManager;
    /// <summary>
    /// Actions queued in arrival order, run once a handler is attached or once a state load has
    /// finished.
    /// </summary>
    private List<Action> _additionalDelayedCommands = new List<Action>();
    /// <summary>
    /// Holds received or assembled state until a handler exists; set back to null once its load has
    /// started.
    /// </summary>
    private byte[] _state;
    /// <summary>
    /// Replaced by each ReceiveStateAlert; chunks are appended in arrival order, which becomes
    /// their byte order in the joined state.
    /// </summary>
    private List<byte[]> _stateChunks;

    // Sometimes, the network events will occur quickly and in close succession.
    // There may be a race condition between these events so we need to account for this
    // by keeping track of the delayed commands.
    bool _processingDelayedCommands = false;
    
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
    /// Without a handler the state is stored, replacing any state stored earlier.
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

    public override void PerformBoolAction(int modelRef, int actionId, bool value)
    {
        if (_actionHandler == null)
        {
            // The lambda reads the _actionHandler field when it runs, not when it is queued, so it
            // reaches whichever handler is set by replay time.
            _additionalDelayedCommands.Add(() => _actionHandler.RecieveWaypointsSavedNotification());
            return;
        }
        _actionHandler.RecieveWaypointsSavedNotification();
    }
    
    public override void PerformIntStringAction(int modelRef, int totalSegments, int segmentIndex, string waypointsXMLString)
    {
        if (_actionHandler == null)
        {
            _additionalDelayedCommands.Add(() => _actionHandler.RecieveWaypointsXMLStringSegment(totalSegments, segmentIndex, waypointsXMLString));
            return;
        }
        _actionHandler.RecieveWaypointsXMLStringSegment(totalSegments, segmentIndex, waypointsXMLString);
    }
    
    public override void ReceiveStateAlert(int numberSegments)
    {
        StartCoroutine(WaitForSegments(numberSegments));
    }

    public override void ReceiveChunk(byte[] chunk)
    {
        _stateChunks.Add(chunk);
    }

    public void SetActionHandler(IWaypointsActionHandler handler)
    {
        _actionHandler = handler;
        
        // Passing null only detaches the handler; buffered state and commands stay queued.
        if (_actionHandler != null)
        {
            _actionHandler.SetActiveState(_isActive);

            // Pending state goes first; the queued commands then run at the end of LoadState,
            // after that state has been applied.
            if (_state != null)
            {
                StartCoroutine(LoadState(_state));
                _state = null;
            }
            else if (!_processingDelayedCommands)
            {
                foreach (var command in _additionalDelayedCommands)
                {
                    command.Invoke();
                }

                _additionalDelayedCommands.Clear();
            }
        }
    }

    public void NotifySave()
    {
        // Without a manager found in Awake, outgoing saves and segments are dropped.
        if (_networkedBehaviourManager != null)
        {
            _networkedBehaviourManager.BoolActionServerRpc(9, 0, 0, true);
        }
    }

    public void SetWaypointsXMLString(int totalSegments, int segmentIndex, string waypointsXMLString)
    {
        if (_networkedBehaviourManager != null)
        {
            _networkedBehaviourManager.IntStringActionServerRpc(9, 0, totalSegments, segmentIndex, waypointsXMLString);
        }
    }

    private IEnumerator WaitForSegments(int segmentsToReceive)
    {
        Debug.LogError($"Waiting for {segmentsToReceive} state segments.");
        _stateChunks = new List<byte[]>();
        // Holds back immediate command replay in SetActionHandler until LoadState finishes.
        _processingDelayedCommands = true;
        
        // Checked once per frame; it completes only when the chunk count equals the announced
        // count exactly.
        yield return new WaitUntil(() => { return _stateChunks.Count == segmentsToReceive; });

        byte[] assembledState = GetStateFromChunks();
        if (_actionHandler != null)
        {
            StartCoroutine(LoadState(assembledState));
        }
        // Kept only while no handler is set, so it is loaded once when one is attached.
        _state = _actionHandler == null ? assembledState : null;
        _stateChunks.Clear();
    }

    private byte[] GetStateFromChunks()
    {
        Debug.LogError($"Assembling state from chunks. Number of chunks: {_stateChunks.Count}");
        
        int totalLength = 0;
        
        for (int i = 0; i < _stateChunks.Count; i++)
        {
            totalLength += _stateChunks[i].Length;
        }
        
        Debug.LogError($"Total length of sum of chunks: {totalLength}");
        
        // Chunks of 3 and 5 bytes give an 8-byte array, with the second chunk copied in at offset
        // 3.
        byte[] assembled = new byte[totalLength];

        int lastIndex = 0;
        for (int j = 0; j < _stateChunks.Count; j++)
        {
            Array.Copy(_stateChunks[j], 0, assembled, lastIndex, _stateChunks[j].Length);
            lastIndex += _stateChunks[j].Length;
        }

        Debug.LogError($"Total length of assembled state: {assembled.Length}");

        return assembled;
    }

    private IEnumerator LoadState(byte[] state)
    {
        using (MemoryStream dataStream = new MemoryStream(state))
        {
            using (BinaryReader reader = new BinaryReader(dataStream))
            {
                // Each record is a length-prefixed string read by BinaryReader.ReadString,
                // repeated until the stream ends.
                while (dataStream.Position < dataStream.Length)
                {
                    string waypointsXMLString = reader.ReadString();
                    _actionHandler.RecieveWaypointsXMLString(waypointsXMLString);
                    // One string per frame spreads the handler's work across frames.
                    yield return null;
                }
            }
        }

        // Commands queued while waiting for segments or during the load run only after the state
        // is in place.
        if (_additionalDelayedCommands.Count > 0)
        {
            foreach (var command in _additionalDelayedCommands)
            {
                command.Invoke();
            }

            _additionalDelayedCommands.Clear();
        }
        
        _processingDelayedCommands = false;
    }

    private void Awake()
    {
        _networkedBehaviourManager = GetComponent<NetworkedBehaviourManager>();
        // Registers as the global listener; the most recently awakened instance wins.
        ApplicationManager.Instance.WaypointsActionListener = this;
    }

    private void OnDestroy()
    {
        // Cleared only if still registered to this instance, so a newer instance keeps its
        // registration.
        if (ApplicationManager.Instance.WaypointsActionListener == this)
        {
            ApplicationManager.Instance.WaypointsActionListener = null;
        }
        
        if (_actionHandler != null)
        {
            _actionHandler.SetActiveState(false);
        }
    }
}
