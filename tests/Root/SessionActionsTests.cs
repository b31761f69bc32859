using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using XR.SnapshotSequence;
using XRServer;
using Xunit;

namespace Tests.Root
{
    /// <summary>U2: a collaborative session's actions go through the server to each action type's controller.</summary>
    public class SessionActionsTests : RootScene
    {
        /// <summary>
        /// The client factory with the program's own map of action types to controllers; it leaves
        /// out only the linking of the controllers to the experience scene's managers.
        /// </summary>
        private class SessionClient : IClientServer
        {
            private readonly MultiUserClient.ClientManager _client;

            public SessionClient(MultiUserClient.ClientManager client) { _client = client; }

            public bool IsVerbose => false;

            public T CreateBehaviour<T>(NetworkBehaviour owner)
            {
                var manager = owner.gameObject.AddComponent<NetworkedActionManager>();
                manager.Initialise();
                return (T)(object)manager;
            }

            public Type GetNetworkBehaviour(NetworkedActionType actionType) => _client.GetNetworkBehaviour(actionType);
        }

        private class SnapshotViewer : ISnapshotActionHandler
        {
            public readonly List<string> Actions = new List<string>();
            public void SetActiveState(bool isActive, bool isError = false) => Actions.Add("active " + isActive);
            public void HandleActionHome() => Actions.Add("home");
            public void HandleActionShowStage(int stage) => Actions.Add("stage " + stage);
            public void HandleActionAnnotations(bool isOn) => Actions.Add("annotations " + isOn);
            public void HandleActionShowAll(bool isOn) => Actions.Add("show all " + isOn);
            public void HandleActionHideAll(bool isOn) => Actions.Add("hide all " + isOn);
        }

        [Fact]
        public void U2_SessionActions()
        {
            ClientServerManager.CreateInstance(new SessionClient(Create<MultiUserClient.ClientManager>("ClientManager")));
            // The session's object is placed in the scene; the server spawns it when it starts.
            var sessionObject = new GameObject("Session");
            sessionObject.AddComponent<NetworkObject>();
            NetworkedBehaviourManager session = sessionObject.AddComponent<NetworkedBehaviourManager>();
            new GameObject("Network").AddComponent<NetworkManager>().StartServer();
            PlayerLoop.RunFrame();

            // The session's object carries one controller per action type.
            var actions = (NetworkedActionManager)session.ActionManager;
            Assert.IsType<NetworkedUndoBehaviour>(actions.GetController(NetworkedActionType.Undo));
            Assert.Null(actions.GetController(NetworkedActionType.Visualization));
            var snapshots = (NetworkedSnapshotsBehaviour)actions.GetController(NetworkedActionType.Snapshot);
            Assert.Same(snapshots, ApplicationManager.Instance.SnapshotActionListener);

            // The presenter's snapshot navigation reaches the viewer through the server.
            var viewer = new SnapshotViewer();
            snapshots.SetActionHandler(viewer);
            snapshots.Next(2);
            snapshots.Annotations(true);
            snapshots.Home();
            Assert.Equal(new[] { "active True", "stage 2", "annotations True", "home" }, viewer.Actions);

            // Losing the presenter role makes every controller passive.
            actions.SetActiveState(false);
            Assert.Equal("active False", viewer.Actions[viewer.Actions.Count - 1]);
        }
    }
}
