using TMPro;
using UnityEngine;
using XR.General;
using Xunit;

namespace Tests.Root
{
    /// <summary>U1: the multi-user lobby, behind the collaboration licence.</summary>
    public class LobbyTests : RootScene
    {
        [Fact]
        public void U1_LobbyRefusedWithoutLicence()
        {
            // No licence is granted (the licence service always refuses): no collaboration or comments licence.
            var licensing = new GameObject("Licensing").AddComponent<LicensingManager>();
            Assert.False(licensing.CollaborationLicense);
            Assert.False(licensing.CommentsLicense);

            var errorObject = new GameObject("Error");
            errorObject.SetActive(false);
            ErrorPanelViewModel error = errorObject.AddComponent<ErrorPanelViewModel>();
            TMP_Text title = new GameObject("Title").AddComponent<TextMeshProUGUI>();
            TMP_Text message = new GameObject("Message").AddComponent<TextMeshProUGUI>();
            SetSerialized(error, "_titleText", title);
            SetSerialized(error, "_errorText", message);

            var lobbyObject = new GameObject("Lobby");
            lobbyObject.SetActive(false);
            LobbyViewModel lobby = lobbyObject.AddComponent<LobbyViewModel>();
            SetSerialized(lobby, "errorPanelVM", error);

            // Creating a session stops at the check and says why (it never reaches the progress panel, which this lobby lacks).
            lobby.CreateSession();
            Assert.True(errorObject.activeSelf);
            Assert.Equal("Create Session", title.text);
            Assert.Contains("No Collaboration License present.", message.text);
        }
    }
}
