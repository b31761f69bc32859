using System.Collections;
using System.Reflection;
using System.Threading;
using Solrelia.InteractionMenu;
using TMPro;
using Tests.XR;
using UnityEngine;
using XR.External;
using XR.General;
using XRServer;
using Xunit;

namespace Tests.Root
{
    /// <summary>U1: the multi-user lobby, behind the collaboration licence, on the web-service stand-in.</summary>
    public class LobbyTests : XRTestServer
    {
        [Fact]
        public void U1_Lobby()
        {
            SynchronizationContext.SetSynchronizationContext(null);
            // No session has been joined in this run of the program.
            MultiUserGlobals.SetData(null, 0, default, System.Guid.Empty, null);

            // The start-up scene's lobby; the user types a name and a session name in its create view.
            CoreUIScene.Menu();
            CoreUIScene.Row<MenuRowMiscellaneous>("MenuRowMiscellaneous").Initialise();
            CoreUIScene.Wired<DeviceManager>("Devices", 0, "_devicePlatform", DevicePlatform.Desktop);
            var startUp = new GameObject("StartUp");
            startUp.SetActive(false);
            LobbyViewModel lobby = CoreUIScene.Wired<LobbyViewModel>("Lobby", 2,
                "_startUpManager", startUp.AddComponent<global::XR.StartUp.StartUpManager>(),
                "sessionButtons", new SessionButtonViewModel[0],
                "savedButtons", new SessionButtonViewModel[0],
                "inviteButtons", new UserButtonViewModel[0]);
            PlayerLoop.RunFrame();
            SceneWiring.Get<TMP_InputField>(lobby, "createUserName").text = "Ann";
            SceneWiring.Get<TMP_InputField>(lobby, "createSessionName").text = "Design review";

            // No licence is held (the licence service always refuses): creating a session stops at the check.
            var errorPanel = SceneWiring.Get<ErrorPanelViewModel>(lobby, "errorPanelVM");
            lobby.CreateSession();
            Assert.True(errorPanel.gameObject.activeSelf);
            Assert.Contains("No Collaboration License present.", SceneWiring.Get<TMP_Text>(errorPanel, "_errorText").text);

            // The lobby has read the user's avatar from the server: its loading coroutine goes on the frame after its worker ends.
            var worker = SceneWiring.Get<System.ComponentModel.BackgroundWorker>(lobby, "_worker");
            RunUntil(() => !worker.IsBusy);
            PlayerLoop.RunFrame();

            // Behind the check: the create worker asks the server for the session, and its monitor hands it to the session scene.
            typeof(BaseLobbyViewModel).GetMethod("CreateMultiUserSession", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(lobby, new object[] { null, null });
            lobby.StartCoroutine((IEnumerator)typeof(BaseLobbyViewModel).GetMethod("MonitorCreateSession", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(lobby, null));
            RunUntil(() => MultiUserGlobals.SessionName == "Design review");

            // The server lists it as running on the port the lobby handed on, with Ann's avatar.
            SynchronizationContext.SetSynchronizationContext(null);
            SessionData running = Assert.Single(WebClientManager.Instance.GetRunningSessionsAsync().Result.Item1);
            Assert.Equal("Design review", running.name);
            Assert.True(running.port > 0);
            Assert.Equal(running.port, MultiUserGlobals.Port);
            Assert.Equal("Ann", MultiUserGlobals.AvatarData.userName);
            Assert.Equal(DevicePlatform.Desktop, MultiUserGlobals.AvatarData.devicePlatform);
        }
    }
}
