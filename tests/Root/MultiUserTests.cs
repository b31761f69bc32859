using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using XRServer;
using Xunit;

namespace Tests.Root
{
    /// <summary>U3: the participants of a session, joined through the client's own factory in one process.</summary>
    public class MultiUserTests : RootScene
    {
        private static GameObject Prefab(string name, Transform parent = null)
        {
            GameObject prefab = Resources.Load<GameObject>("Tests/" + name + "-" + Guid.NewGuid().ToString("N"));
            if (parent != null)
                prefab.transform.SetParent(parent, false);
            return prefab;
        }

        private static GameObject HostBorder(ClientNetworkBehaviour user)
        {
            RemoteUserFlexBehaviour card = user.GetComponentInChildren<RemoteUserFlexBehaviour>();
            return (GameObject)typeof(RemoteUserFlexBehaviour).GetField("hostBorder", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(card);
        }

        /// <summary>A user who joined from another client: spawned by the server, owned by that client.</summary>
        private static UserNetworkBehaviour Join(string name, ulong clientId)
        {
            var user = new GameObject(name);
            NetworkObject networkObject = user.AddComponent<NetworkObject>();
            UserNetworkBehaviour behaviour = user.AddComponent<UserNetworkBehaviour>();
            networkObject.SpawnWithOwnership(clientId);
            return behaviour;
        }

        [Fact]
        public void U3_Participants()
        {
            new GameObject("Camera") { tag = "MainCamera" }.AddComponent<Camera>();

            // The remote user's card: name, host border and avatar, copied for every other user.
            GameObject remotePrefab = Prefab("RemoteUser");
            RemoteUserFlexBehaviour card = remotePrefab.AddComponent<RemoteUserFlexBehaviour>();
            SetSerialized(card, "avatarName", Prefab("Name", remotePrefab.transform).AddComponent<Text>());
            SetSerialized(card, "hostBorder", Prefab("HostBorder", remotePrefab.transform));
            SetSerialized(card, "avatarContainer", Prefab("Avatar", remotePrefab.transform).transform);
            AvatarDisplayViewModel avatar = Prefab("AvatarModel").AddComponent<AvatarDisplayViewModel>();
            SetSerialized(card, "malePrefab", avatar);
            SetSerialized(card, "femalePrefab", avatar);

            // The session's client scene; its connection to the server is not started here.
            var clientManager = Create<MultiUserClient.ClientManager>("ClientManager");
            NetworkClientMain client = Create<NetworkClientMain>("NetworkClient", "remoteUserPrefab", remotePrefab);
            client.enabled = false;
            ClientServerManager.CreateInstance(clientManager);
            MultiUserConnectionsManager connections = Create<MultiUserConnectionsManager>("Connections");
            int hostChanges = 0;
            connections.SessionHostChanged += () => hostChanges++;

            var network = new GameObject("Network").AddComponent<NetworkManager>();
            network.StartServer();
            UserNetworkBehaviour ann = Join("Ann", 1);
            UserNetworkBehaviour bob = Join("Bob", 2);
            PlayerLoop.RunFrame();

            // Each user's data arrives; their cards show it and they are listed as connected.
            ann.SetUserDataServerRpc(new AvatarData { userName = "Ann", isMale = false });
            bob.SetUserDataServerRpc(new AvatarData { userName = "Bob", isMale = true });
            PlayerLoop.RunFrames(2);
            Assert.Equal(2, connections.GetCurrentConnections().Count);
            ClientNetworkBehaviour annClient = connections.GetCurrentConnections()[1];
            ClientNetworkBehaviour bobClient = connections.GetCurrentConnections()[2];
            Assert.Equal("Ann", annClient.GetComponentInChildren<Text>(true).text);

            // The participants panel's row for Ann, whose card is not a remote-user avatar, is filled and shown.
            RemoteUserManagementPanelEntry row = Create<RemoteUserManagementPanelEntry>("Row",
                "_userName", new GameObject("RowName").AddComponent<TMPro.TextMeshProUGUI>(),
                "_devicePlatformImage", new GameObject("RowPlatform").AddComponent<Image>());
            row.gameObject.SetActive(false);
            row.SetEntryData(annClient, true, null);
            Assert.True(row.gameObject.activeSelf);

            // The first to join hosts the session, and only the host may edit comments.
            Assert.True(ann.IsActiveHost);
            Assert.False(bob.IsActiveHost);
            Assert.True(HostBorder(annClient).activeSelf);
            Assert.True(ann.CanEditComments);
            Assert.False(bob.CanEditComments);

            // Hosting is handed over to Bob.
            ann.SetHostServerRpc(bob.OwnerClientId);
            Assert.False(ann.IsActiveHost);
            Assert.True(bob.IsActiveHost);
            Assert.False(HostBorder(annClient).activeSelf);
            Assert.True(HostBorder(bobClient).activeSelf);
            Assert.True(hostChanges >= 2);

            // Ann moves: her card follows where she is.
            ann.SetClientTransformServerRpc(new Vector3(2f, 0f, 1f), Vector3.zero);
            PlayerLoop.RunFrames(120);
            Assert.Equal(2f, ann.transform.localPosition.x, 2);
            Assert.Equal(0f, bob.transform.localPosition.x, 2);

            // When the host leaves, the session is told of it and the next user hosts.
            ClientNetworkBehaviour left = null;
            connections.UserDisconnected += user => left = user;
            UnityEngine.Object.Destroy(bob.gameObject);
            PlayerLoop.RunFrame();
            Assert.Same(bobClient, left);
            Assert.True(ann.IsActiveHost);
        }
    }
}
