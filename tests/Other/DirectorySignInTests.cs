/*
 * Exercises AADManager's directory sign-in against files in the test server's data folder.
 * AddProvider writes the providers file the server offers and, optionally, the discovery document
 * at the address every provider points to. The tests then start the endpoint check, pump frames
 * until the background task ends, and assert on the provider list, availability and error. S6 also
 * wires the sign-in UI's paged provider panel and attempts a sign-in.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ActiveDirectory;
using TMPro;
using Tests.XR;
using UnityEngine;
using XR.External;
using XR.StartUp;
using Xunit;

namespace Tests.Other
{
    /// <summary>S6: directory sign-in through the identity library against the web-service stand-in.</summary>
    public class DirectorySignInTests : OtherServerScene
    {
        /// <summary>
        /// Every provider gets a new client id but the same discovery address. A null discovery
        /// leaves no file at that address.
        /// </summary>
        private void AddProvider(string discoveryFile, string discovery, params string[] names)
        {
            string url = WebClientManager.Instance.WebURL.TrimEnd('/') + "/userdata/" + discoveryFile;
            File.WriteAllText(Path.Combine(Data, "service", "clientapp", "oidcproviders.xml"), "<ArrayOfOidcProvider>" + string.Concat(names.Select(name =>
                "<OidcProvider><Name>" + name + "</Name><ClientId>" + Guid.NewGuid() +
                "</ClientId><DiscoveryEndpoint>" + url + "</DiscoveryEndpoint><Scope>openid profile</Scope></OidcProvider>")) + "</ArrayOfOidcProvider>");
            if (discovery != null)
            {
                Directory.CreateDirectory(Path.Combine(Data, "service", "userdata"));
                File.WriteAllText(Path.Combine(Data, "service", "userdata", discoveryFile), discovery);
            }
        }

        /// <summary>
        /// Adds a text label under the transform held in the panel's itemContainer field.
        /// </summary>
        private static TextMeshProUGUI Label(PagedSelectionBehaviour pages)
        {
            var label = new GameObject("Item").AddComponent<TextMeshProUGUI>();
            label.transform.SetParent(SceneWiring.Get<Transform>(pages, "itemContainer"));
            return label;
        }

        [Fact]
        public void S6_DirectorySignIn()
        {
            string signIn = WebClientManager.Instance.WebURL.TrimEnd('/') + "/OidcSignIn";
            // Both providers share one discovery document whose sign-in and end-session endpoints
            // point at the server's OidcSignIn address.
            AddProvider("openid-configuration",
                "{\"authorization_endpoint\":\"" + signIn + "\",\"end_session_endpoint\":\"" + signIn + "/end\"}", "Plant directory", "Office directory");
            AADManager aad = Create<AADManager>("AAD");

            // The server has directory sign-in; its providers' end points come from their discovery documents.
            Assert.True(aad.HasADSupport());
            aad.StartCheckingForADEndPoints();
            RunUntil(() => !aad.IsRunningBackgroundTask);
            // The names come back sorted, not in the order they were written.
            Assert.Equal(new[] { "Office directory", "Plant directory" }, aad.ProviderNames);
            Assert.True(aad.IsADSignInAvailable);
            Assert.Equal(string.Empty, aad.Error);

            // The sign-in button offers both on the paged panel, again after going back from it.
            ActiveDirectoryUIManager ui = SceneWiring.Get<ActiveDirectoryUIManager>(SceneWiring.Create<SignInViewModel>("SignIn"), "_adUIManager");
            PagedSelectionBehaviour pages = SceneWiring.Create<PagedSelectionBehaviour>("Pages");
            pages.transform.SetParent(ui.ProviderSelectionPanel.transform);
            SceneWiring.Set(ui.ProviderSelectionPanel, "_adProvidersPagedBehaviour", pages);
            // There are three slots for two providers, so the third one ends up hidden.
            TextMeshProUGUI[] labels = { Label(pages), Label(pages), Label(pages) };
            // One frame lets the newly created components start before the buttons are pressed.
            PlayerLoop.RunFrame();
            ui.OnActiveDirectorySignInButtonPressed();
            ui.ProviderSelectionPanel.OnADSelectionPanelBackButtonPressed();
            ui.OnActiveDirectorySignInButtonPressed();
            // The second slot holds the second name in sorted order.
            Assert.Equal("Plant directory", labels[1].text);
            Assert.False(labels[2].gameObject.activeSelf);

            // The identity library accepts no plain-http authority, and the stand-in signs nobody in.
            Task<ADSignInResult> result = aad.SignIn("Plant directory");
            RunUntil(() => result.IsCompleted);
            Assert.Equal(SignInResult.Failed, result.Result.result);
            Assert.False(aad.IsSignedIn);
            // A failed sign-in leaves no sign-out address, and signing out while not signed in
            // keeps IsSignedIn false.
            Assert.Equal(string.Empty, aad.SignOutURL);
            aad.SignOut();
            Assert.False(aad.IsSignedIn);
        }

        [Fact]
        public void DirectoryProviders_WithoutDiscoveryDocumentUseTheDiscoveryAddress()
        {
            // No discovery file is written, yet the provider is still listed.
            AddProvider("missing", null, "Plant directory");
            AADManager aad = Create<AADManager>("AAD");
            aad.StartCheckingForADEndPoints();
            RunUntil(() => !aad.IsRunningBackgroundTask);
            Assert.Equal(new[] { "Plant directory" }, aad.ProviderNames);
        }

        [Fact]
        public void DirectoryProviders_NoneConfigured()
        {
            // AddProvider is not called here, and the check ends with sign-in unavailable and a
            // fixed error.
            AADManager aad = Create<AADManager>("AAD");
            aad.StartCheckingForADEndPoints();
            RunUntil(() => !aad.IsRunningBackgroundTask);
            Assert.False(aad.IsADSignInAvailable);
            Assert.Equal("Active Directory has not been configured for the connected server", aad.Error);
        }
    }
}
