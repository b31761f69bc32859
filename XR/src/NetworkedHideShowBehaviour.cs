using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using XRServer;

/// <summary>
///     This class deals with changing and receiving of hide show states. These are handled through strings for now
///     to not create additional complexity. If this eventually has a lot of traffic, this can be changed to a more
///     ascii/binary based streaming
/// </summary>
public class NetworkedHideShowBehaviour : BaseNetworkedBehaviour, IHideShowActionListener
{
    /// <summary>
    /// The handler receives both remote actions and replayed state. It is set externally through
    /// SetActionHandler.
    /// </summary>
    private IHideShowActionHandler    _actionHandler;
    /// <summary>
    /// Only used while no handler is set; afterwards SetActiveState forwards straight to the
    /// handler.
    /// </summary>
    private bool                      _isActive = true;
    private NetworkedBehaviourManager _networkedBehaviourManager;
    private byte[]                    _state;
    private List<byte[]>              _stateChunks;

    /// <inheritdoc />
    public override void SetActiveState(bool isActive)
    {
        if (_actionHandler != null)
        {
            _actionHandler.SetActiveState(isActive);
            return;
        }

        _isActive = isActive;
    }

    /// <inheritdoc />
    public override void SetState(byte[] state)
    {
        if (_actionHandler != null)
            StartCoroutine(LoadState(state));
        else
            _state = state;
    }

    /// <inheritdoc />
    public override void PerformBoolStringAction(int modelRef, int actionId, bool bValue, string sValue)
    {
        switch (actionId)
        {
            // Action id 0 is a single visibility change and 1 is show-all. Any other id is
            // ignored.
            case 0:
                // actionId is always 0 on this branch, so the handler receives 0 as the instance
                // id.
                _actionHandler?.SetInstanceVisibility(actionId, bValue, sValue);
                break;
            case 1:
                _actionHandler?.ShowAllInstances();
                break;
        }
    }

    /// <summary>
    /// Each alert starts a new wait and replaces the chunk list, so chunks must follow their alert.
    /// </summary>
    public override void ReceiveStateAlert(int numberSegments)
    {
        StartCoroutine(WaitForSegments(numberSegments));
    }

    public override void ReceiveChunk(byte[] chunk)
    {
        // Requires a preceding ReceiveStateAlert; the list is null before the first one.
        _stateChunks.Add(chunk);
    }


    /// <summary>
    ///     Sets the action handler for this network behaviour manager. At this moment this is the active hide/show component
    ///     manager actionhandler in the hideshowmanager in the multiusermanager
    /// </summary>
    /// <param name="handler"></param>
    public void SetActionHandler(IHideShowActionHandler handler)
    {
        _actionHandler = handler;
        if (_actionHandler == null) return;
        _actionHandler.SetActiveState(_isActive);
        if (_state != null)
            StartCoroutine(LoadState(_state));
    }

    /// <summary>
    ///     Informs the server that a show state of an instance has been changed and lets the server broadcast it to
    ///     everyone in the current experience
    /// </summary>
    /// <param name="instanceId"></param>
    /// <param name="visibility"></param>
    /// <param name="instanceName"></param>
    public void SetInstanceVisibility(int instanceId, bool visibility, string instanceName)
        //we don't need the instanceId for visibility changes but let's leave it for consistency
    {
        // The action id 0 sent here selects the single-visibility branch on receivers.
        _networkedBehaviourManager.BoolStringActionServerRpc((int)NetworkedActionType.HideShow, 0, 0,
            visibility, instanceName);
    }

    /// <summary>
    ///     Informs the server that all the instances need to be shown and permeate this to everyone as well
    /// </summary>
    public void ShowAllInstances()
    {
        _networkedBehaviourManager.BoolStringActionServerRpc((int)NetworkedActionType.HideShow, 0, 1, true, "");
    }

    /// <inheritdoc />
    public void OnComponentHidden(string instanceName)
    {
    }

    /// <inheritdoc />
    public void OnComponentShown(string instanceName)
    {
    }

    /// <inheritdoc />
    public void OnComponentAllShown()
    {
    }

    /// <summary>
    ///     Waits for the state chunks to arrive from the server in the size of the number of segments
    /// </summary>
    /// <param name="segmentsToReceive"></param>
    /// <returns></returns>
    private IEnumerator WaitForSegments(int segmentsToReceive)
    {
        Debug.LogError($"Waiting for {segmentsToReceive} state segments.");
        _stateChunks = new List<byte[]>();
        // Resumes only when the chunk count equals the announced number exactly.
        yield return new WaitUntil(() => _stateChunks.Count == segmentsToReceive);
        var newStateFromChunks = GetStateFromChunks();
        if (_actionHandler != null)
            StartCoroutine(LoadState(newStateFromChunks));
        _state = newStateFromChunks;
        _stateChunks.Clear();
    }

    /// <summary>
    ///     Combines the state chunks to one state and loads it
    /// </summary>
    /// <returns></returns>
    private byte[] GetStateFromChunks()
    {
        Debug.LogError($"Assembling state from chunks. Number of chunks: {_stateChunks.Count}");
        var stateLength = 0;
        // Example: chunks of 4 and 6 bytes give a 10-byte state, with the second copied at offset
        // 4.
        for (var i = 0; i < _stateChunks.Count; i++) stateLength += _stateChunks[i].Length;
        Debug.LogError($"Total length of sum of chunks: {stateLength}");
        var state = new byte[stateLength];
        var index = 0;
        for (var i = 0; i < _stateChunks.Count; i++)
        {
            Array.Copy(_stateChunks[i], 0, state, index, _stateChunks[i].Length);
            index += _stateChunks[i].Length;
        }

        Debug.LogError($"Total length of assembled state: {state.Length}");
        return state;
    }

    /// <summary>
    ///     Loads the hide show component manager state by reading it first. This call is a coroutine
    /// </summary>
    /// <param name="state"></param>
    /// <returns></returns>
    private IEnumerator LoadState(byte[] state)
    {
        // Strings are appended with nothing inserted between reads. Entry boundaries therefore
        // come only from the '|' characters inside the string data.
        var hiddenInstancesString = new StringBuilder();
        using (var dataStream = new System.IO.MemoryStream(state))
        {
            using (var reader = new System.IO.BinaryReader(dataStream))
            {
                while (dataStream.Position < dataStream.Length)
                {
                    // BinaryReader.ReadString expects a 7-bit encoded length prefix before each
                    // UTF-8 string.
                    hiddenInstancesString.Append(reader.ReadString());
                    yield return null;
                }
            }
        }

        // For example, "true,Gear|false,Shaft" splits into two requests. An empty segment, such as
        // one produced by a trailing '|', yields null and is skipped.
        var remoteUserRequests = hiddenInstancesString.ToString().Split('|');
        foreach (var requestString in remoteUserRequests)
        {
            var request = NetworkedHideShowRequest.GetRequestFromNetworkString(requestString);
            if (request != null)
                _actionHandler.SetInstanceVisibility(0, request.Show, request.PartName);
        }

        // Runs once, after every parsed entry has been passed to the handler.
        StartCoroutine(MultiUserManager.Instance.GetComponentManager.ProcessRequests());
    }


    /// <summary>
    ///     Links the hide show manager here and gets network behaviour manager
    /// </summary>
    private void Awake()
    {
        _networkedBehaviourManager          = GetComponent<NetworkedBehaviourManager>();
        ApplicationManager.Instance.HideShowActionListener = this;
    }

    /// <summary>
    ///     Disconnects this network behaviour from the manager
    /// </summary>
    private void OnDestroy()
    {
        if (ApplicationManager.Instance.HideShowActionListener == this)
            ApplicationManager.Instance.HideShowActionListener = null;
    }
}

/// <summary>
///     Request to send over the network
/// </summary>
public class NetworkedHideShowRequest
{
    public bool   Show;
    public string PartName;

    public NetworkedHideShowRequest(bool show, string partName)
    {
        Show     = show;
        PartName = partName;
    }

    /// <summary>
    ///     Handles the receiving of the network strings from server and translates them to hide show requests
    /// </summary>
    /// <param name="networkString"></param>
    /// <returns></returns>
    public static NetworkedHideShowRequest GetRequestFromNetworkString(string networkString)
    {
        // Strings without a comma are rejected before splitting.
        if (!networkString.Contains(",")) return null;
        // The split is on the first comma only, so part names may contain commas. For example,
        // "false,Bolt,M6" gives show false and the name "Bolt,M6".
        var split = networkString.Split(",", 2);
        if (split.Length != 2) return null;
        // bool.TryParse ignores case, so "True" and "false" both parse. Any other first field
        // gives null.
        if (bool.TryParse(split[0], out var show)) return new NetworkedHideShowRequest(show, split[1]);

        return null;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // Produces the "show,name" form that GetRequestFromNetworkString parses.
        return $"{Show},{PartName}";
    }
}
