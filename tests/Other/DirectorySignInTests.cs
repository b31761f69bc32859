using System;
using System.IO;
using System.Threading.Tasks;
using ActiveDirectory;
using XR.External;
using Xunit;

namespace Tests.Other
{
    /// <summary>S6: directory sign-in through the identity library against the web-service stand-in.</summary>
    public class DirectorySignInTests : OtherServerScene
    {
        private void AddProvider(string name, string discoveryFile, string discovery)
        {
            string url = WebClientManager.Instance.WebURL.TrimEnd('/') + "/userdata/" + discoveryFile;
            File.WriteAllText(Path.Combine(Data, "service", "clientapp", "oidcproviders.xml"),
                "<ArrayOfOidcProvider><OidcProvider><Name>" + name + "</Name><ClientId>" + Guid.NewGuid() +
                "</ClientId><DiscoveryEndpoint>" + url + "</DiscoveryEndpoint><Scope>openid profile</Scope></OidcProvider></ArrayOfOidcProvider>");
            if (discovery != null)
            {
                Directory.CreateDirectory(Path.Combine(Data, "service", "userdata"));
                File.WriteAllText(Path.Combine(Data, "service", "userdata", discoveryFile), discovery);
            }
        }

        [Fact]
        public void S6_DirectorySignIn()
        {
            string signIn = WebClientManager.Instance.WebURL.TrimEnd('/') + "/OidcSignIn";
            AddProvider("Plant directory", "openid-configuration",
                "{\"authorization_endpoint\":\"" + signIn + "\",\"end_session_endpoint\":\"" + signIn + "/end\"}");
            AADManager aad = Create<AADManager>("AAD");

            // The server has directory sign-in; its providers' end points come from their discovery documents.
            Assert.True(aad.HasADSupport());
            aad.StartCheckingForADEndPoints();
            RunUntil(() => !aad.IsRunningBackgroundTask);
            Assert.Equal(new[] { "Plant directory" }, aad.ProviderNames);
            Assert.True(aad.IsADSignInAvailable);
            Assert.Equal(string.Empty, aad.Error);

            // The identity library accepts no plain-http authority, and the stand-in signs nobody in.
            Task<ADSignInResult> result = aad.SignIn("Plant directory");
            RunUntil(() => result.IsCompleted);
            Assert.Equal(SignInResult.Failed, result.Result.result);
            Assert.False(aad.IsSignedIn);
            Assert.Equal(string.Empty, aad.SignOutURL);
            aad.SignOut();
            Assert.False(aad.IsSignedIn);
        }

        [Fact]
        public void DirectoryProviders_WithoutDiscoveryDocumentUseTheDiscoveryAddress()
        {
            AddProvider("Plant directory", "missing", null);
            AADManager aad = Create<AADManager>("AAD");
            aad.StartCheckingForADEndPoints();
            RunUntil(() => !aad.IsRunningBackgroundTask);
            Assert.Equal(new[] { "Plant directory" }, aad.ProviderNames);
        }

        [Fact]
        public void DirectoryProviders_NoneConfigured()
        {
            AADManager aad = Create<AADManager>("AAD");
            aad.StartCheckingForADEndPoints();
            RunUntil(() => !aad.IsRunningBackgroundTask);
            Assert.False(aad.IsADSignInAvailable);
            Assert.Equal("Active Directory has not been configured for the connected server", aad.Error);
        }
    }
}
