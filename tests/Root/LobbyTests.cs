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
            // Another user has started a session on the server.
            (int port, string error) = WebClientManager.Instance.CreateSessionAsync("Ann", "Design review", true, null).Result;
            Assert.True(port > 0, error);

            // The start-up scene's lobby, with one running-session button.
            CoreUIScene.Menu();
            CoreUIScene.Row<MenuRowMiscellaneous>("MenuRowMiscellaneous").Initialise();
            CoreUIScene.Wired<DeviceManager>("Devices", 0, "_devicePlatform", DevicePlatform.Desktop);
            var startUp = new GameObject("StartUp");
            startUp.SetActive(false);
            var buttonObject = new GameObject("Session", typeof(RectTransform), typeof(ButtonBehaviour));
            SessionButtonViewModel sessionButton = CoreUIScene.Wired<SessionButtonViewModel>(buttonObject, 1);
            SessionButtonViewModel savedButton = CoreUIScene.Wired<SessionButtonViewModel>(new GameObject("Saved", typeof(RectTransform), typeof(ButtonBehaviour)), 1);
            LobbyViewModel lobby = CoreUIScene.Wired<LobbyViewModel>("Lobby", 2,
                "_startUpManager", startUp.AddComponent<global::XR.StartUp.StartUpManager>(),
                "sessionButtons", new[] { sessionButton },
                "savedButtons", new[] { savedButton },
                "inviteButtons", new UserButtonViewModel[0]);
            PlayerLoop.RunFrame();

            // No licence is held (the licence service always refuses): creating a session stops at the check.
            var errorPanel = SceneWiring.Get<ErrorPanelViewModel>(lobby, "errorPanelVM");
            TMP_Text errorText = SceneWiring.Get<TMP_Text>(errorPanel, "_errorText");
            lobby.CreateSession();
            Assert.True(errorPanel.gameObject.activeSelf);
            Assert.Contains("No Collaboration License present.", errorText.text);

            // The running sessions are listed from the server (free of the check), and joining one is refused.
            lobby.ShowJoinView();
            RunUntil(() => !SceneWiring.Get<GameObject>(lobby, "loadingText").activeSelf);
            Assert.Equal("Design review", SceneWiring.Get<TextMeshProUGUI>(sessionButton, "sessionNameText").text);
            SceneWiring.Get<TMP_InputField>(lobby, "joinUserName").text = "Bob";
            errorText.text = string.Empty;
            sessionButton.Selected();
            Assert.Equal("Failed to Join Session.\n\nNo Collaboration License present.", errorText.text);
            Assert.NotEqual("Design review", MultiUserGlobals.SessionName);

            // The lobby has read the user's avatar from the server: its loading coroutine goes on the frame after its worker ends.
            var worker = SceneWiring.Get<System.ComponentModel.BackgroundWorker>(lobby, "_worker");
            RunUntil(() => !worker.IsBusy);
            PlayerLoop.RunFrame();

            // Behind the check: the lobby hands the chosen session and the user's avatar to the session scene.
            var session = SceneWiring.Get<SessionData>(sessionButton, "_sessionData");
            var avatar = SceneWiring.Get<AvatarData>(lobby, "_avatarData");
            avatar.userName = "Bob";
            typeof(LobbyViewModel).GetMethod("SetJoinGlobalData", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(lobby, new object[] { session.name, session.port, avatar });
            Assert.Equal("Design review", MultiUserGlobals.SessionName);
            Assert.Equal(port, MultiUserGlobals.Port);
            Assert.Equal("Bob", MultiUserGlobals.AvatarData.userName);
            Assert.Equal(DevicePlatform.Desktop, MultiUserGlobals.AvatarData.devicePlatform);

            // Ann saves the session and stops it: the lobby lists it among the saved sessions, and it can be started again.
            SynchronizationContext.SetSynchronizationContext(null);
            Assert.True(string.IsNullOrEmpty(WebClientManager.Instance.SaveSessionAsync("Design review", System.Guid.NewGuid(), "Line B").Result));
            Assert.Equal(string.Empty, WebClientManager.Instance.CloseSessionAsync("Design review").Result);
            lobby.ShowSavedView();
            RunUntil(() => !SceneWiring.Get<GameObject>(lobby, "savedLoadingText").activeSelf);
            Assert.Equal("Design review", SceneWiring.Get<TextMeshProUGUI>(savedButton, "sessionNameText").text);
            Assert.Equal("Line B", SceneWiring.Get<SessionData>(savedButton, "_sessionData").savedExperienceName);
            Assert.True(WebClientManager.Instance.CreateSessionAsync("Ann", "Design review", true, null).Result.Item1 > 0);
        }
    }
}
