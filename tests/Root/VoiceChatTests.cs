using System.Collections.Generic;
using Dissonance;
using Solrelia.InteractionMenu;
using Tests.XR;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Tests.Root
{
    /// <summary>U4: voice chat set up once the local client joins the session, through the voice library.</summary>
    public class VoiceChatTests : RootScene
    {
        [Fact]
        public void U4_VoiceChat()
        {
            // Work an earlier scene posted to the main thread runs first, before this scene's errors are counted.
            PlayerLoop.RunFrame();
            var errors = new List<string>();
            Application.LogCallback log = (message, stack, type) => { if (type == LogType.Exception) errors.Add(message + stack); };
            Application.logMessageReceived += log;
            try
            {
                InteractionMenuManager menu = CoreUIScene.Menu();
                MenuRowMiscellaneous row = CoreUIScene.Row<MenuRowMiscellaneous>("MenuRowMiscellaneous");
                row.Initialise();

                // The voice set-up waits, inactive, until the session's client has connected.
                var setup = new GameObject("DissonanceSetup");
                setup.SetActive(false);
                DissonanceComms comms = setup.AddComponent<DissonanceComms>();
                setup.AddComponent<DissonanceClient>();
                Create<DissonanceManager>("DissonanceManager", "dissonanceSetup", setup);
                NetworkManager network = new GameObject("Network").AddComponent<NetworkManager>();
                PlayerLoop.RunFrames(3);
                Assert.False(setup.activeSelf);
                Assert.Null(DissonanceClient.Instance);

                network.StartHost();
                PlayerLoop.RunFrames(3);
                Assert.True(errors.Count == 0, string.Join("\n----\n", errors));
                Assert.True(setup.activeSelf);
                DissonanceClient client = DissonanceClient.Instance;
                Assert.NotNull(client);
                Assert.True(client.IsAvailable);
                // Muted while the menu's mic toggle is off; no microphone on this machine.
                Assert.True(client.IsMuted);
                Assert.False(client.HasMicrophone);

                // The user turns the mic toggle on (its value-changed event calls the row).
                row.OnEnableMicToggleValueChanged(true);
                Assert.False(comms.IsMuted);

                // Leaving voice mutes and deafens; coming back listens again.
                client.DisableDissonance();
                Assert.True(comms.IsMuted);
                Assert.True(comms.IsDeafened);
                client.EnableDissonance();
                Assert.False(comms.IsDeafened);
                Assert.True(errors.Count == 0, string.Join("\n----\n", errors));
            }
            finally
            {
                Application.logMessageReceived -= log;
            }
        }
    }
}
