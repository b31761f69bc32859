using System;
using System.IO;
using System.Threading;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Tests.XR;
using UnityEngine;
using XR.General;
using XR.Visualize;
using XRServer;
using Xunit;

namespace Tests.Root
{
    /// <summary>U2: the collaborative session's scene, started by its network client as the engine starts it.</summary>
    public class SessionActionsTests : XRTestServer
    {
        /// <summary>
        /// The multi-user scene as the lobby leaves it (MultiUserGlobals set for the session on that port), with
        /// the core UI and viewer scenes and the managers the session's controllers report to, not yet started.
        /// </summary>
        private NetworkClientMain Scene(int port, out MultiUserManager multiUser, out HideShowManager hideShow, out NetworkedBehaviourManager session)
        {
            SynchronizationContext.SetSynchronizationContext(null);
            // The session starts with no model: an earlier scene's assembly is not loaded here.
            global::XR.CADLoad.AssemblyManager.Instance.Clear();
            MultiUserGlobals.SetData("Design review", port, new AvatarData { userName = "Bob", devicePlatform = DevicePlatform.Desktop }, Guid.Empty, string.Empty);

            CoreUIScene.Viewer(Path.Combine(Data, "cache"));
            CoreUIScene.Wired<Solrelia.SwapMaterial.SwapMaterialManager>("SwapMaterial", 1);
            CoreUIScene.Wired<ProductStructureManager>("ProductStructureManager", 1);
            CoreUIScene.Wired<global::XR.Animation.AnimationManager>("Animations", 1);
            var sides = new Transform[6];
            for (int i = 0; i < sides.Length; i++) sides[i] = new GameObject("Side" + i).transform;
            var sectionBox = CoreUIScene.Wired<SectionBoxUpdater>("SectionBox", 0, "_sectioningBoxSides", sides, "_sectioningBoxSideOrigins", sides);
            CoreUIScene.Wired<Solrelia.ModelManipulation.ManipulationManager>("Manipulation", 0, "_boxMoveMaterial", new Material((Shader)null) { name = "Move" },
                "_manipulationHandler", CoreUIScene.Wired<Solrelia.ModelManipulation.ManipulationHandler>("ManipulationHandler", 1, "_sectionBoxUpdater", sectionBox));
            CoreUIScene.Wired<Solrelia.BootFiles.BootFilesManager>("BootFiles", 0, "_shareLinkFiles", new string[0]);
            new GameObject("Connections").AddComponent<MultiUserConnectionsManager>();

            // The multi-user scene: its manager, the session's object, the user prefab and the network client.
            hideShow = new GameObject("HideShow").AddComponent<HideShowManager>();
            var managerObject = new GameObject("MultiUser", typeof(RectTransform), typeof(AudioSource));
            multiUser = CoreUIScene.Wired<MultiUserManager>(managerObject, 1, "_hideShowManager", hideShow,
                "commentsManager", CoreUIScene.Wired<Comments.CommentsManager>("Comments", 2));
            var sessionObject = new GameObject("Session");
            sessionObject.AddComponent<NetworkObject>();
            session = sessionObject.AddComponent<NetworkedBehaviourManager>();
            GameObject userPrefab = Resources.Load<GameObject>("Tests/User-" + Guid.NewGuid().ToString("N"));
            userPrefab.AddComponent<NetworkObject>();
            userPrefab.AddComponent<UserNetworkBehaviour>();
            var network = new GameObject("Network");
            NetworkManager networkManager = network.AddComponent<NetworkManager>();
            networkManager.NetworkConfig.PlayerPrefab = userPrefab;
            return CoreUIScene.Wired<NetworkClientMain>("NetworkClient", 0,
                "_networkManager", networkManager, "_unityTransport", network.AddComponent<UnityTransport>(),
                "_clientManager", CoreUIScene.Wired<MultiUserClient.ClientManager>("ClientManager", 0),
                "remoteUserPrefab", Resources.Load<GameObject>("Tests/RemoteUser-" + Guid.NewGuid().ToString("N")));
        }

        [Fact]
        public void U2_CollaborativeSession()
        {
            // A session runs on the server and the lobby has joined it (U1).
            (int port, string _) = global::XR.External.WebClientManager.Instance.CreateSessionAsync("Bob", "Design review", true, null).Result;
            NetworkClientMain client = Scene(port, out MultiUserManager multiUser, out HideShowManager hideShow, out NetworkedBehaviourManager session);

            // The engine starts the scene: the client connects to the session's server on the lobby's port.
            PlayerLoop.RunFrame();
            Assert.NotEqual(InteractionMenuMode.SelectModel, InteractionMenuManager.Instance.InteractionMenuMode);
            Assert.Equal((ushort)port, UnityEngine.Object.FindObjectOfType<UnityTransport>().ConnectionData.Port);
            RunUntil(() => client.IsConnected && multiUser.IsPresenter);
            Assert.Equal("Bob", client.Name);
            Assert.Equal("Bob", client.LocalUserBehaviour.AvatarData.userName);

            // The first user presents; with no model in the session, the presenter is offered the model selection.
            RunUntil(() => InteractionMenuManager.Instance.InteractionMenuMode == InteractionMenuMode.SelectModel);
            Assert.True(((Component)ApplicationManager.Instance.ModelSelectionMenu).gameObject.activeSelf);

            // The presenter's hide and show-all actions go through the session's server to the scene's hide/show manager.
            var models = new GameObject("Models");
            GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            part.transform.SetParent(models.transform, false);
            part.layer = LayerMask.NameToLayer("CADModel");
            part.AddComponent<global::XR.CADLoad.MeshNodeViewModel>().InstanceName = "0:Motor:";
            hideShow.AddToInstances(models.transform);
            var actions = (NetworkedActionManager)session.ActionManager;
            Assert.Same(ApplicationManager.Instance.HideShowActionListener, actions.GetController(NetworkedActionType.HideShow));
            ApplicationManager.Instance.HideShowActionListener.SetInstanceVisibility(0, false, "0:Motor:");
            Assert.False(part.GetComponent<MeshRenderer>().enabled);
            ApplicationManager.Instance.HideShowActionListener.ShowAllInstances();
            Assert.True(part.GetComponent<MeshRenderer>().enabled);
        }

        [Fact]
        public void LostServerEndsTheSession()
        {
            NetworkClientMain client = Scene(7777, out MultiUserManager multiUser, out HideShowManager _, out NetworkedBehaviourManager _);
            PlayerLoop.RunFrame();
            RunUntil(() => multiUser.IsPresenter);

            // The connection drops without the user leaving: the session says so.
            UnityEngine.Object.FindObjectOfType<NetworkManager>().Shutdown();
            Assert.True(client.HasShutdown);
            Assert.False(client.IsConnected);
            var errors = (ErrorPanelViewModel)ApplicationManager.Instance.ErrorDisplay;
            Assert.True(errors.gameObject.activeSelf);
            Assert.Equal("Server Error", SceneWiring.Get<TMPro.TMP_Text>(errors, "_titleText").text);
        }
    }
}
