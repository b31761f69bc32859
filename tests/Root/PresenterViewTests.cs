using System.IO;
using Tests.XR;
using TMPro;
using UnityEngine;
using XR.External;
using Xunit;

namespace Tests.Root
{
    /// <summary>U5: the presenter streams their view over WebRTC to a viewer of the session, in one process.</summary>
    public class PresenterViewTests : XRTestServer
    {
        private static WebRTCNetworkManager WebRTC(string name)
        {
            WebRTCVideoFeedManager feed = CoreUIScene.Wired<WebRTCVideoFeedManager>(name + "Feed", "_renderTexture", new RenderTexture(256, 256, 0));
            return CoreUIScene.Wired<WebRTCNetworkManager>(name, "_webRTCVideoFeedManager", feed);
        }

        [Fact]
        public void U5_PresenterView()
        {
            // The server's preferences turn presenter view on.
            EnablePreference("EnablePresenterViewLegacy");
            Assert.True(PreferenceManager.Instance.EnablePresenterView);

            CoreUIScene.Menu();
            NetworkClientMain client = new GameObject("NetworkClient").AddComponent<NetworkClientMain>();
            client.enabled = false;
            new GameObject("Connections").AddComponent<MultiUserConnectionsManager>();
            client.SetPresenterState(true);

            WebRTCNetworkManager hostNetwork = WebRTC("HostWebRTC");
            PresenterViewManager presenter = CoreUIScene.Wired<PresenterViewManager>("PresenterView",
                "_webRTCNetworkManager", hostNetwork,
                "_devicePresenterCapability", PresenterViewManager.DevicePresenterCapability.All);
            PlayerLoop.RunFrame();
            Assert.True(SceneWiring.Get<GameObject>(presenter, "_presenterInitialPanel").activeSelf);

            // The presenter opens the stream: the server is established at the session's address.
            presenter.BeginWebRTCNetworkRequest();
            RunUntil(() => hostNetwork.WebRTCServerState == WebRTCNetworkManager.ServerState.Established);
            Assert.Equal("Server Established", SceneWiring.Get<TextMeshProUGUI>(presenter, "_presenterPanelHeaderText").text);
            Assert.True(hostNetwork.GetVideoFeedWidth() > 0);

            // A viewer joins the stream; the presenter counts one viewer.
            WebRTCNetworkManager viewerNetwork = WebRTC("ViewerWebRTC");
            int viewerConnections = 0;
            viewerNetwork.ConnectedUsersCountChanged = count => viewerConnections = count;
            viewerNetwork.StartCoroutine(viewerNetwork.ConnectToNetwork(false, MultiUserGlobals.SessionName + "-Network",
                hostNetwork.GetVideoFeedWidth(), hostNetwork.GetVideoFeedHeight()));
            RunUntil(() => viewerConnections == 1);
            RunUntil(() => SceneWiring.Get<TextMeshProUGUI>(presenter, "_connectedCountText").text == "1");

            // The presenter stops: the server closes and the panel waits for requests again.
            presenter.DisconnectFromWebRTC();
            Assert.Equal(WebRTCNetworkManager.ServerState.None, hostNetwork.WebRTCServerState);
            Assert.True(SceneWiring.Get<GameObject>(presenter, "_presenterInitialPanel").activeSelf);
            Assert.Equal("0", SceneWiring.Get<TextMeshProUGUI>(presenter, "_connectedCountText").text);

            // A call on the handler is joined, left and joined again.
            WebRTCNetworkHandler handler = SceneWiring.Get<WebRTCNetworkHandler>(hostNetwork, "_webRTCNetworkHandler");
            handler.JoinCall("PresenterCall");
            handler.LeaveCall();
            handler.JoinCall("PresenterCall");
            Assert.True(SceneWiring.Get<bool>(handler, "_callActive"));
        }
    }
}
