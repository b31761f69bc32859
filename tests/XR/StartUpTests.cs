using System.Collections;
using UnityEngine;
using XR.External;
using TMPro;
using UnityEngine.UI;
using XR.General;
using XR.StartUp;
using XR.ManageCache;
using System.Reflection;
using XR.VersionCompatibility;
using Xunit;

namespace Tests.XR
{
    /// <summary>Start-up and settings jobs against the web-service stand-in.</summary>
    public class StartUpTests : XRTestServer
    {
        [Fact]
        public void S7_Licences()
        {
            LicensingManager licensing = Licensing;
            Assert.Same(licensing, BaseLicensingManager.Instance);

            // The connection check passes against the stand-in.
            licensing.StartTVPValidateRequest();
            RunUntil(() => !licensing.IsChecking);
            Assert.True(licensing.IsValid, licensing.Error);

            // Behind it, the machine licence is asked of the service, which refuses: the check stays failed.
            licensing.StartLicenseRequest();
            RunUntil(() => !licensing.IsChecking);
            Assert.False(licensing.IsValid);
            Assert.Equal("No licence is available from this server.", licensing.Error);

            // A feature check-out is refused the same way, and grants nothing.
            licensing.StartCoroutine(licensing.CheckFeatureLicense(EFeatureType.Visualization));
            RunUntil(() => !licensing.IsChecking);
            Assert.False(licensing.IsValid);
            Assert.False(licensing.CollaborationLicense);
            Assert.False(licensing.CheckUserFeatureAvailable(EFeatureType.GuidesAuthor));
            Assert.False(string.IsNullOrEmpty(MachineID.GetID()));

            // The user opens the offline licensing screen: no licence is held, and none can be taken offline.
            var view = SceneWiring.Create<OfflineLicensingViewModel>("OfflineLicensing");
            TextMeshProUGUI status = SceneWiring.Get<TextMeshProUGUI>(view, "_offlineLicensesText");
            RunUntil(() => !string.IsNullOrEmpty(status.text));
            Assert.Equal("No offline licenses have been detected.\n", status.text);
            Assert.False(SceneWiring.Get<Toggle>(view, "_visualization").interactable);
            view.ViewRetainLicensesUI();
            TextMeshProUGUI refusal = SceneWiring.Get<TextMeshProUGUI>(view, "_offlineLicensingErrorMessage");
            RunUntil(() => !string.IsNullOrEmpty(refusal.text));
            Assert.Equal("In order to request offline licenses, first connect to a web service that is using User Based Licensing", refusal.text);
            Assert.False(SceneWiring.Get<GameObject>(view, "_offlineLicensingContent").activeSelf);
            TextMeshProUGUI error = SceneWiring.Get<TextMeshProUGUI>(SceneWiring.Get<ErrorPanelViewModel>(view, "_errorPanel"), "_errorText");
            view.TakeLicensesOffline();
            PlayerLoop.RunFrame();
            Assert.Equal("No licenses selected to take offline", error.text);
            view.Back();

            // The dialog as sign-in opens it for an offline user: the server's cache, then one line per licence held (none here).
            var cache = new FileCacheManager(System.IO.Path.Combine(Data, "common"));
            cache.ChangeServerCache(WebClientManager.Instance.ServerID, WebClientManager.Instance.HostName);
            Managers.Add<FileCacheManager>(cache);
            try
            {
                var dialog = SceneWiring.Create<OfflineLicensingDialogViewModel>("OfflineLicensingDialog");
                dialog.ShowDialogPanel(true);
                GameObject buttons = SceneWiring.Get<GameObject>(dialog, "_allButtonOptions");
                RunUntil(() => buttons.activeSelf);
                Assert.Equal("Offline licenses have been detected.\n", SceneWiring.Get<TextMeshProUGUI>(dialog, "_messageText").text);
                CacheSelectionRow row = SceneWiring.Get<CacheSelectionRow>(dialog, "_serverCacheEntry");
                Assert.Equal(WebClientManager.Instance.HostName, SceneWiring.Get<TextMeshProUGUI>(row, "_serverCacheName").text);
                Assert.True(SceneWiring.Get<GameObject>(dialog, "_offlineContinueButton").activeSelf);
                dialog.KeepLicenses();
                Assert.False(dialog.gameObject.activeSelf);
            }
            finally
            {
                Managers.Remove<FileCacheManager>(cache);
            }

            // No offline licence is held, so working offline refuses too.
            licensing.StartCoroutine(licensing.UpdateOfflineLicenseFeatureStatus());
            PlayerLoop.RunFrame();
            Assert.Empty(licensing.AllOfflineLicenseFeatures);
            licensing.SetWorkOfflineStatus(true);
            licensing.StartCoroutine(licensing.CheckFeatureLicense(EFeatureType.FactoryLayout));
            RunUntil(() => !licensing.IsChecking);
            Assert.False(licensing.IsValid);

            // An entry in the prefs with a future date can't be verified: it counts as expired.
            PlayerPrefs.SetString("OfflineLicenses_" + WebClientManager.Instance.ServerID, "GuidesAuthor=" + System.DateTime.UtcNow.AddDays(30).Ticks);
            licensing.StartCoroutine(licensing.UpdateOfflineLicenseFeatureStatus());
            PlayerLoop.RunFrame();
            Assert.Equal(new[] { EFeatureType.GuidesAuthor }, licensing.ExpiredOfflineLicenseFeatures);
            Assert.False(licensing.OfflineGuidesLicensesFound);
        }

        [Fact]
        public void S7_AbortedRequestIgnoresItsLateAnswer()
        {
            LicensingManager licensing = Licensing;
            licensing.StartTVPValidateRequest();
            licensing.Abort();
            Assert.False(licensing.IsChecking);
            Assert.False(licensing.IsValid);
            string error = licensing.Error;
            PlayerLoop.RunFrames(30);
            Assert.False(licensing.IsValid);
            Assert.Equal(error, licensing.Error);
        }

        [Fact]
        public void S8_PreferencesAndVersion()
        {
            bool preferencesChanged = false;
            PreferenceManager.Instance.OnPreferencesChanged += () => preferencesChanged = true;
            PreferenceManager.Instance.BeginRefresh();
            bool versionRefreshed = false;
            SoftwareVersionManager.Instance.BeginRefresh(() => versionRefreshed = true);
            RunUntil(() => preferencesChanged && versionRefreshed);

            Assert.True(PreferenceManager.Instance.GuidesSupport);
            Assert.True(PreferenceManager.Instance.EnableChecklists);
            Assert.False(PreferenceManager.Instance.IsVerboseDebug);
            Assert.Equal("60", PreferenceManager.Instance.EntryValue("FrameRate"));
            Assert.True(string.IsNullOrEmpty(SoftwareVersionManager.Instance.Error), SoftwareVersionManager.Instance.Error);
            Assert.Equal("1.0.0.0", SoftwareVersionManager.Instance.XRServerData.Version);
            Assert.NotNull(SoftwareVersionManager.Instance.TVPData);
        }
    
        [Fact]
        public void S5_SignInAndOut()
        {
            bool? signedIn = null;
            // The start-up scene holds the directory sign-in manager beside the sign-in panel.
            new GameObject("AAD").AddComponent<ActiveDirectory.AADManager>();
            SignInViewModel signIn = SceneWiring.Create<SignInViewModel>("SignIn");
            signIn.SignInStatusChanged += isSignedIn => signedIn = isSignedIn;
            PlayerLoop.RunFrame();

            // A wrong password is refused by the server and shown as a sign-in error.
            SceneWiring.Get<TMP_InputField>(signIn, "userName").text = "demo@example.com";
            SceneWiring.Set(signIn, "_name", "demo@example.com");
            SceneWiring.Set(signIn, "_password", "wrong");
            signIn.SignIn();
            // The panel reports the result before its worker thread has quite finished.
            RunUntil(() => signedIn.HasValue && !SceneWiring.Get<System.ComponentModel.BackgroundWorker>(signIn, "_signInWorker").IsBusy);
            Assert.False(signedIn.Value);
            Assert.False(WebClientManager.Instance.IsSignedIn);

            signedIn = null;
            SceneWiring.Set(signIn, "_password", "demo-password");
            signIn.SignIn();
            RunUntil(() => signedIn.HasValue);
            Assert.True(signedIn.Value);
            Assert.True(WebClientManager.Instance.IsSignedIn);
            Assert.Equal("demo@example.com", SceneWiring.Get<TextMeshProUGUI>(signIn, "_connectedAsText").text);

            signIn.SignOut();
            RunUntil(() => !WebClientManager.Instance.IsSignedIn && !SceneWiring.Get<System.ComponentModel.BackgroundWorker>(signIn, "_signOutWorker").IsBusy);
            PlayerLoop.RunFrames(5);
            Assert.False(WebClientManager.Instance.IsSignedIn);
        }
    
        [Fact]
        public void S4_ChooseServer()
        {
            WebServiceViewModel webService = SceneWiring.Create<WebServiceViewModel>("WebService");
            PlayerLoop.RunFrame();
            bool? connected = null;
            webService.Show(ok => connected = ok);
            SceneWiring.Get<Toggle>(webService, "localToggle").isOn = false;
            SceneWiring.Get<Toggle>(webService, "customToggle").isOn = true;
            TMP_InputField url = SceneWiring.Get<TMP_InputField>(webService, "customUrl");

            // A URL that is not absolute is refused before anything is connected.
            url.text = "not a server";
            webService.Apply();
            Assert.Equal("Please enter a valid URL address.", SceneWiring.Get<TextMeshProUGUI>(webService, "errorText").text);
            Assert.Null(connected);

            // The server on this machine: connected, and the URL kept for next time.
            url.text = ServiceUrl;
            webService.Apply();
            RunUntil(() => connected.HasValue);
            Assert.True(connected.Value);
            Assert.True(WebClientManager.Instance.IsEnabled);
            Assert.Equal(new System.Uri(ServiceUrl), new System.Uri(WebClientManager.Instance.WebURL));
            Assert.Contains(ServiceUrl, PlayerPrefs.GetString("CustomURLs"));
            Assert.Equal(ServiceUrl, ApplicationManager.Instance.CustomUrl);
        }
    
        [Fact]
        public void S3_StartUpFlow()
        {
            // The start-up scene's other objects, and a first start: the URL setting points at this
            // machine and no web client exists yet.
            new GameObject("Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            new GameObject("Gaze").AddComponent<GazeManagerDesktop>();
            new GameObject("AAD").AddComponent<ActiveDirectory.AADManager>();
            SceneWiring.Create<SolreliaDesktop.InteractionSystem.Player>("Player");
            SceneWiring.Create<Solrelia.Minimap.MinimapManager>("Minimap");
            // The built-in colours are set up in the scene; the engine never leaves a serialized list null.
            SceneWiring.Set(SceneWiring.Create<SceneColoursManager>("SceneColours"), "_sceneColours", new System.Collections.Generic.List<SceneColoursDefinition>());
            SceneWiring.Create<Solrelia.BootFiles.BootFilesManager>("BootFiles");
            ApplicationManager.Instance.UseCustomWebService(ServiceUrl);
            typeof(WebClientManager).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

            StartUpManager startUp = SceneWiring.Create<StartUpManager>("StartUp");
            SignInViewModel signIn = SceneWiring.Get<SignInViewModel>(startUp, "signInVM");
            Assert.False(signIn.gameObject.activeSelf);

            // The probe, functionality, preferences and licence steps run, then sign-in is offered.
            RunUntil(() => signIn.gameObject.activeSelf);
            Assert.Equal(new System.Uri(ServiceUrl), new System.Uri(WebClientManager.Instance.WebURL));
            Assert.True(WebClientManager.Instance.IsEnabled);
            Assert.True(Licensing.IsValid, Licensing.Error);
            Assert.True(Licensing.UserBasedLicensing);
            Assert.True(PreferenceManager.Instance.GuidesSupport);
            Assert.Equal(BaseLicensingManager.LicensingVersion.FlexibleLicensing, Licensing.PreviousLicensingVersion);
            // The server's company logo (userdata/companylogo.png, 8 x 4) is on the start-up screen.
            RunUntil(() => ApplicationManager.Instance.CompanyLogo != null);
            Assert.Equal(8, SceneWiring.Get<Image>(startUp, "_companyLogoImage").sprite.texture.width);

            // The user's licences are asked of the server, which refuses: nothing is available.
            RunUntil(() => !Licensing.IsProcessing);
            Assert.False(Licensing.CheckUserFeatureAvailable(EFeatureType.Visualization));
            Assert.False(Licensing.IsGuidesOperatorAvailable);
        }
    }
}
