using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Tests.XR;
using UnityEngine;
using XR.CADLoad;
using XR.External;
using XR.General;
using XR.ModelSelect;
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
        private NetworkClientMain Scene(int port, out MultiUserManager multiUser, out NetworkedBehaviourManager session)
        {
            SynchronizationContext.SetSynchronizationContext(null);
            // The session starts with no model: an earlier scene's assembly is not loaded here.
            global::XR.CADLoad.AssemblyManager.Instance.Clear();
            MultiUserGlobals.SetData("Design review", port, new AvatarData { userName = "Bob", devicePlatform = DevicePlatform.Desktop }, Guid.Empty, string.Empty);

            CoreUIScene.Viewer(Path.Combine(Data, "cache"));
            CoreUIScene.SwapMaterial();
            CoreUIScene.Wired<ProductStructureManager>("ProductStructureManager", 1, "_productStructurePanel", ProductStructurePanel.Instance);
            CoreUIScene.Wired<global::XR.Animation.AnimationManager>("Animations", 1);
            var sides = new Transform[6];
            for (int i = 0; i < sides.Length; i++) sides[i] = new GameObject("Side" + i).transform;
            var sectionBox = CoreUIScene.Wired<SectionBoxUpdater>("SectionBox", 0, "_sectioningBoxSides", sides, "_sectioningBoxSideOrigins", sides);
            CoreUIScene.Wired<Solrelia.ModelManipulation.ManipulationManager>("Manipulation", 0, "_boxMoveMaterial", new Material((Shader)null) { name = "Move" },
                "_manipulationHandler", CoreUIScene.Wired<Solrelia.ModelManipulation.ManipulationHandler>("ManipulationHandler", 1, "_sectionBoxUpdater", sectionBox));
            CoreUIScene.Wired<Solrelia.BootFiles.BootFilesManager>("BootFiles", 0, "_shareLinkFiles", new string[0]);
            new GameObject("Connections").AddComponent<MultiUserConnectionsManager>();
            CoreUIScene.Wired<QualityManager>("Quality", "_qualityLevels", new[] { ViewerModel.Materials() });

            // The multi-user scene: its manager, the session's objects (actions, synchronised model), the user prefab and the network client.
            var managerObject = new GameObject("MultiUser", typeof(RectTransform), typeof(AudioSource));
            multiUser = CoreUIScene.Wired<MultiUserManager>(managerObject, 1, "_hideShowManager", new GameObject("HideShow").AddComponent<HideShowManager>(),
                "commentsManager", CoreUIScene.Wired<Comments.CommentsManager>("Comments", 2));
            var sessionObject = new GameObject("Session");
            sessionObject.AddComponent<NetworkObject>();
            session = sessionObject.AddComponent<NetworkedBehaviourManager>();
            var model = new GameObject("CADModel");
            model.AddComponent<NetworkObject>();
            model.AddComponent<CADModelNetworkBehaviour>();
            GameObject userPrefab = Resources.Load<GameObject>("Tests/User-" + Guid.NewGuid().ToString("N"));
            userPrefab.AddComponent<NetworkObject>();
            userPrefab.AddComponent<UserNetworkBehaviour>();
            var network = new GameObject("Network");
            NetworkManager networkManager = network.AddComponent<NetworkManager>();
            networkManager.NetworkConfig.PlayerPrefab = userPrefab;
            return CoreUIScene.Wired<NetworkClientMain>("NetworkClient", 0,
                "_networkManager", networkManager, "_unityTransport", network.AddComponent<UnityTransport>(),
                "_clientManager", CoreUIScene.Wired<MultiUserClient.ClientManager>("ClientManager", 0, "modelContainer", SceneWiring.Get<Transform>(multiUser, "modelContainer")),
                "remoteUserPrefab", Resources.Load<GameObject>("Tests/RemoteUser-" + Guid.NewGuid().ToString("N")));
        }

        [Fact]
        public void U2_CollaborativeSession()
        {
            // A session runs on the server and the lobby has joined it (U1).
            (int port, string _) = global::XR.External.WebClientManager.Instance.CreateSessionAsync("Bob", "Design review", true, null).Result;
            NetworkClientMain client = Scene(port, out MultiUserManager multiUser, out NetworkedBehaviourManager session);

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

            // The presenter picks a model of the server's: the session checks the licence first, which the service refuses.
            var id = new Guid("7a9b0c1d-2e3f-4a5b-8c6d-7e8f90a1b2c3");
            var file = new CADFile(id, "Cloud assembly", new DateTime(2026, 1, 5, 9, 30, 0, DateTimeKind.Utc), 532, null);
            ((SelectModelViewModel)ApplicationManager.Instance.ModelSelectionMenu).LoadModel(file, null);
            var errors = (ErrorPanelViewModel)ApplicationManager.Instance.ErrorDisplay;
            TMPro.TMP_Text error = SceneWiring.Get<TMPro.TMP_Text>(errors, "_errorText");
            RunUntil(() => SceneWiring.Get<TMPro.TMP_Text>(errors, "_titleText").text == "Experience License Check");
            Assert.Equal("No licence is available from this server.", error.text);

            // Behind it, the presenter's load request reaches the session's synchronised model, which checks again: refused.
            error.text = string.Empty;
            client.LocalUserBehaviour.LoadServerRpc(id.ToString(), ExperienceType.Visualization, Guid.Empty.ToString(), false, null);
            RunUntil(() => error.text == "No licence is available from this server.");
            Assert.Null(AssemblyManager.Instance.Root);

            // Behind both, the synchronised model has the multi-user manager load the file from the server into its container;
            // an id the server doesn't list is an error, and the load ends.
            MethodInfo load = typeof(CadModelBehaviour).GetMethod("LoadModel", BindingFlags.Instance | BindingFlags.NonPublic);
            load.Invoke(client.ModelBehaviour, new object[] { Guid.NewGuid().ToString(), new List<Guid>() });
            RunUntil(() => error.text == "The requested CAD model could not be found!");
            Assert.False(multiUser.IsLoading);
            load.Invoke(client.ModelBehaviour, new object[] { id.ToString(), new List<Guid>() });
            RunUntil(() => !multiUser.IsLoading);
            Assert.Same(SceneWiring.Get<Transform>(multiUser, "modelContainer"), AssemblyManager.Instance.Root.transform.parent);

            // The presenter's hide and show-all actions go through the session's server to the loaded part.
            MeshRenderer plate = AssemblyManager.Instance.Root.transform.Find("Plate_1").GetComponentInChildren<MeshRenderer>();
            var actions = (NetworkedActionManager)session.ActionManager;
            Assert.Same(ApplicationManager.Instance.HideShowActionListener, actions.GetController(NetworkedActionType.HideShow));
            ApplicationManager.Instance.HideShowActionListener.SetInstanceVisibility(0, false, "0:Plate_1:");
            Assert.False(plate.enabled);
            ApplicationManager.Instance.HideShowActionListener.ShowAllInstances();
            Assert.True(plate.enabled);
        }

        [Fact]
        public void LostServerEndsTheSession()
        {
            NetworkClientMain client = Scene(7777, out MultiUserManager multiUser, out NetworkedBehaviourManager _);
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
