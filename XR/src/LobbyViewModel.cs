using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using Microsoft.Identity.Client;
using System;
using XR.External;
using Unity.Netcode.Transports.UTP;
using XRServer;
using Solrelia.BootFiles;

public class LobbyViewModel : BaseLobbyViewModel
{

    CanvasGroup _canvasGroup;

    /// <summary>
    /// Implemented method from BaseSessionJoinPanel. Sets global data after a user clicks create
    /// </summary>
    /// <param name="sessionName"> The name of the session</param>
    /// <param name="port">The port that was connected with</param>
    /// <param name="avatarData">The users local avatar data</param>
    protected override void SetCreateGlobalData(string sessionName, int port, AvatarData avatarData)
    {
        if(PreferenceManager.Instance.IsVerboseDebug) { UnityEngine.Debug.LogFormat("Create Session ({0}, {1}, {2})", sessionName, port, avatarData); }
        // Pass both the session name and player name to the global variables
        MultiUserGlobals.SetData(sessionName, port, avatarData, Guid.Empty, string.Empty);
    }

    /// <summary>
    /// Implemented method from BaseSessionJoinPanel. Sets global data after a user clicks create with locally loaded model
    /// </summary>
    /// <param name="sessionName"> The name of the session</param>
    /// <param name="port">The port that was connected with</param>
    /// <param name="avatarData">The users local avatar data</param>
    protected override void SetCreateGlobalData(string sessionName, int port, AvatarData avatarData, Guid modelID, string experienceName)
    {
        if(PreferenceManager.Instance.IsVerboseDebug) { UnityEngine.Debug.LogFormat("Create Session ({0}, {1}, {2})", sessionName, port, avatarData); }
        // Pass both the session name and player name to the global variables
        MultiUserGlobals.SetData(sessionName, port, avatarData, modelID, experienceName);
    }

    /// <summary>
    /// Implemented method from BaseSessionJoinPanel. Called after a user joins a session to set the MultiUserGlobals
    /// </summary>
    /// <param name="sessionName"> The name of the session</param>
    /// <param name="port">The port that was connected with</param>
    /// <param name="avatarData">The users local avatar data</param>
    protected override void SetJoinGlobalData(string sessionName, int port, AvatarData avatarData)
    {
        if(PreferenceManager.Instance.IsVerboseDebug) { UnityEngine.Debug.LogFormat("Join Session ({0}, {1}, {2})", sessionName, port, avatarData); }
        // Pass both the session name and player name to the global variables
        MultiUserGlobals.SetData(sessionName, port, avatarData, Guid.Empty, string.Empty);
    }

    /// <summary>
    /// Implemented method from BaseSessionJoinPanel. Called after a user opens an existing model.
    /// </summary>
    /// <param name="sessionName"> The name of the session</param>
    /// <param name="port">The port that was connected with</param>
    /// <param name="avatarData">The users local avatar data</param>
    /// <param name="modelId">The id of the model to be opened</param>
    /// <param name="experience">The name or Id of the experience they were opening</param>
    protected override void SetOpenGlobalData(string sessionName, int port, AvatarData avatarData, Guid modelId, string experience)
    {
        if(PreferenceManager.Instance.IsVerboseDebug) { UnityEngine.Debug.LogFormat("Open Saved ({0}, {1}, {2}, {3}, {4})", sessionName, port, avatarData, modelId, experience); }
        // Pass both the session name and player name to the global variables
        MultiUserGlobals.SetData(sessionName, port, avatarData, modelId, experience);
    }

    /// <summary>
    /// Called when the Lobby is being opened via a share link from a browser. Opens the correct
    /// model and avatarData based on the provided ShareLinkSessionData. 
    /// </summary>
    ///<param name="shareLinkSessionData">The ShareLinkSessionData holding data decoded from the provided url</param>
    public void OpenSessionFromShareLink(ShareLinkSessionData shareLinkSessionData)
    {
        //Turn on the base object with alpha 0
        gameObject.SetActive(true);
        GetComponent<CanvasGroup>().alpha = 0;

        OpenSavedSession(shareLinkSessionData.GetSavedSessionDataFromShareLink());
    }

}
