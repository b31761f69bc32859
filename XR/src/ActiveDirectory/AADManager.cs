using System;
using System.Linq;
using System.Net;
using System.ComponentModel;
using System.IO;

using UnityEngine;

using XR;
using XR.External;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.Identity.Client;

#if UNITY_ANDROID || UNITY_IOS
using Microsoft.Identity.Client.Desktop;
#endif

#if WINDOWS_UWP
using Windows.Security.Authentication.Web;
using System.Diagnostics;
#endif

namespace ActiveDirectory
{
    /// <summary>
    /// AAD/OIDC sign in service shared for XR and AR
    /// </summary>
    public class AADManager : MonoBehaviour
    {
        public static AADManager Instance { get; private set; }

        /// <summary>
        /// Value of the redirect_uri in the OIDC post request and used locally for the callback web server
        /// </summary>
        const string OIDC_REDIRECT = "http://localhost:63834";

        private string _cacheFilePath;

        private readonly System.Object FileLock = new System.Object();
        private IClientApplicationBase _clientApp;
        private IAccount _selectedAccount;
        private readonly BackgroundWorker _worker = new BackgroundWorker();

        private string _hostTVP;
        private string _webUrl = string.Empty;

        private readonly Dictionary<string, OidcProvider> _providers = new Dictionary<string, OidcProvider>();

        private bool _hasAD;
        private string _signedInProvider = string.Empty;
        
        private string _error;

        private OidcProvider _provider = null;
        private System.Threading.CancellationTokenSource _currentCancelToken;
        private bool _adCheckComplete = false;

        public bool IsADSignInAvailable => _providers.Count > 0;
        public bool IsADSignInUIAvailable => !_adCheckComplete || (_adCheckComplete && IsADSignInAvailable);
        public string Error => _error;
        public bool IsRunningBackgroundTask { get; private set; }

        public bool IsSignedIn => !String.IsNullOrWhiteSpace(_signedInProvider);

        public string[] ProviderNames { get; private set; }

        public string SignOutURL
        {
            get 
            {
                if (IsSignedIn == false)
                {
                    return string.Empty;
                }
                return _providers[_signedInProvider].endSession; 
            }
        }

        public string SignedInProviderName => _signedInProvider;

        /// <summary>
        /// Tests if AD is supported on the tvp and begins a background worker to find the AD endpoints if they exist on the server
        /// IsADSignInAvailable is set to true if there are valid endpoints
        /// </summary>
        public void StartCheckingForADEndPoints()
        {
            if (WebClientManager.Instance.WebURL != _webUrl && !_worker.IsBusy)
            {
                _adCheckComplete = false;
                _webUrl = WebClientManager.Instance.WebURL;
                _error = string.Empty;
                _providers.Clear();
                ProviderNames = null;
                _worker.DoWork -= GetAvailableProviders;
                _worker.RunWorkerCompleted -= WorkerCompleted;
                _worker.DoWork += GetAvailableProviders;
                _worker.RunWorkerCompleted += WorkerCompleted;

                IsRunningBackgroundTask = true;
                _worker.RunWorkerAsync();
            }
        }

        private void WorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            IsRunningBackgroundTask = false;
            _adCheckComplete = true;
            // pick up any server address change requested while the worker was busy
            StartCheckingForADEndPoints();
        }

        /// <summary>
        /// Tests to see if TVP has discovery end point
        /// </summary>
        public bool HasADSupport()
        {
            string host = WebClientManager.Instance.HostName;
            if (!String.IsNullOrEmpty(host) && host != _hostTVP)
            {
                _hostTVP = host;
                HttpStatusCode code = Task.Run(()=> WebClientManager.Instance.TestEndPoint("OidcSignIn", true, true)).Result;
                if (PreferenceManager.Instance.IsVerboseDebug)
                    Debug.Log($"[AAD] TVP Check: {_hostTVP}/OidcSignIn = {code}");
                _hasAD = code != HttpStatusCode.NotFound;
            }
            return _hasAD;
        }

        /// <summary>
        /// Tries to sign with the client app using InTune or MSAL depending on the platform.
        /// If InTune fails on the UWP then MSAL will be used to sign in.
        /// Fails on Android.
        /// </summary>
        public async Task<ADSignInResult> SignIn(string providerName)
        {
            var signInResult = new ADSignInResult();


            _signedInProvider = String.Empty;

            if (!Guid.TryParse(_providers[providerName].ClientId, out _))
            {
                Debug.Log("[AAD] Note that the Client ID is not a valid GUID [" + _providers[providerName].ClientId + "]");
            }

            _currentCancelToken = new System.Threading.CancellationTokenSource();
            AuthenticationResult playerCenteredToken = await TryLoginAsync(_providers[providerName], _currentCancelToken.Token);

            if (playerCenteredToken == null)
            {
                //failed to get a cached token, if there is one then clear it as the login may have failed due to this
                if (File.Exists(_cacheFilePath))
                {
                    File.Delete(_cacheFilePath);
                    if (_clientApp != null)
                    {
                        await _clientApp.RemoveAsync(_selectedAccount);
                        _clientApp = null;
                        _selectedAccount = null;
                    }
                    signInResult.result = SignInResult.FailedWithCache;
                    Debug.LogWarning("[AAD] the AD login returned without setting the result - cached data cleared");
                }
                else
                {
                    Debug.LogWarning("[AAD] the AD login returned without setting the result");
                    signInResult.result = SignInResult.Failed;
                }
            }
            else if (String.IsNullOrEmpty(playerCenteredToken.IdToken) || String.IsNullOrEmpty(playerCenteredToken.AccessToken))
            {
                Debug.LogWarning("[AAD] the AD login returned without setting the token");
                signInResult.result = SignInResult.Failed;
            }
            else
            {
                Debug.Log("[AAD] Signed in with ADFS as " + playerCenteredToken.Account.Username);
                signInResult.result = SignInResult.SignedIn;
                signInResult.userName = playerCenteredToken.Account.Username;
                signInResult.idToken = playerCenteredToken.IdToken;
                signInResult.accessToken = playerCenteredToken.AccessToken;
                _signedInProvider = providerName;
            }

            return signInResult;
        }

        public void CancelSignIn()
        {
            _currentCancelToken.Cancel();
        }

        /// <summary>
        /// Clears token and effectively signs out of ADFS
        /// </summary>
        public async void SignOut()
        {
            Debug.Log("AD Sign Out...");
            if (File.Exists(_cacheFilePath))
            {
                File.Delete(_cacheFilePath);
            }
            if (_clientApp != null)
            {
                await _clientApp.RemoveAsync(_selectedAccount);
                _clientApp = null;
            }

            _signedInProvider = String.Empty;
            _selectedAccount = null;
        }

        private async Task<AuthenticationResult> TryLoginAsync(OidcProvider provider, CancellationToken cancelToken)
        {
            AuthenticationResult authResult = null;

            string[] scopes = provider.GetScopes();
            if (PreferenceManager.Instance.IsVerboseDebug)
                Debug.Log($"[AAD] Provider: {provider.Name} Id={provider.ClientId}, auth={provider.authorization}, scope={provider.Scope}");


            //debug
            try
            {
                IAccount account = PublicClientApplication.OperatingSystemAccount;
                Debug.Log($"[AAD] OS Account = {account.Username}({account.Environment})");
            }
            catch (Exception e)
            {
                Debug.Log($"[AAD] OS Account not available: " + e.Message);
            }

            //force tenant update if we have changed ads server
            if (_clientApp != null && provider != _provider)
            {
                _clientApp = null;
            }

            try
            {
                if (_clientApp == null)
                {
                    if (PreferenceManager.Instance.IsVerboseDebug)
                        Debug.Log($"[AAD] Creating new public client application...");
                    _clientApp = PublicClientApplicationBuilder.Create(provider.ClientId)
                                    .WithAuthority(provider.authorization, true)
                                    .WithRedirectUri(OIDC_REDIRECT)
                                    .WithLogging((level, message, containsPii) => 
                                    {
                                        if (PreferenceManager.Instance.IsVerboseDebug)
                                            Debug.Log($"[MSAL]: {level} {message} ");
                                    }, Microsoft.Identity.Client.LogLevel.Warning, false, true)

                                    .Build();
                    _provider = provider;

                    // Assume in-memory token caching, to be overridden if necessary. 
                    _clientApp.UserTokenCache.SetBeforeAccess(BeforeAccessHandler);
                    _clientApp.UserTokenCache.SetAfterAccess(AfterAccessHandler);
                    if (PreferenceManager.Instance.IsVerboseDebug)
                        Debug.Log($"[AAD] Created new client application");
                }
                else
                {
                    if (PreferenceManager.Instance.IsVerboseDebug)
                        Debug.Log($"[AAD] Using previous client application...");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[AAD] Failed to create public app for Client ID [" + provider.ClientId + "]: " + ex.Message);
                if (ex.InnerException != null)
                {
                    Debug.Log("[AAD] Additional exception info: " + ex.InnerException.Message);
                }
                return authResult;
            }



            try
            {
                var accounts = await _clientApp.GetAccountsAsync();
                if (PreferenceManager.Instance.IsVerboseDebug)
                    Debug.Log($"[AAD] Accounts = {accounts.Count()}");

                if (accounts.Any() && _selectedAccount == null)
                {
                    _selectedAccount = accounts.First();

                    // clear any previous sign in attempts
                    foreach (var acct in accounts)
                    {
                        if (PreferenceManager.Instance.IsVerboseDebug)
                            Debug.Log("[AAD] Account: " + acct.Username);

                        if (acct != _selectedAccount)
                        {
                            await _clientApp.RemoveAsync(acct);
                        }
                    }
                }

                if (_selectedAccount != null)
                {
                    if (PreferenceManager.Instance.IsVerboseDebug)
                        Debug.Log($"[AAD] Using Account {_selectedAccount.Environment}");
                    try
                    {
                        if (PreferenceManager.Instance.IsVerboseDebug)
                            Debug.Log($"[AAD] attempting to obtain token silently using scopes: [" + provider.Scope + "]");
                        authResult = await _clientApp.AcquireTokenSilent(provider.GetScopes(), _selectedAccount).ExecuteAsync(cancelToken);
                        if (authResult != null)
                        {
                            Debug.Log("[AAD] signed in!");
                        }
                        else
                        {
                            Debug.Log("[AAD] failed to acquire silent token");
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.Log($"[AAD] failed to acquire silent token: " + ex.Message);
                        authResult = null;
                    }
                }
                //we should use a web-browser to prompt the user for credentials
                if (authResult == null)
                {
                    if (PreferenceManager.Instance.IsVerboseDebug)
                        Debug.Log($"[AAD] not signed in - requesting via browser using scopes: [" + String.Join(",", scopes) + "]...");

                    try
                    {
                        SystemWebViewOptions options = new SystemWebViewOptions
                        {
                            HtmlMessageError = "<p> An error occurred: {0}. Details {1} </p>",
                            HtmlMessageSuccess = "<p> Success! You may now close this browser. </p>"
                        };
                        //we need to use the browser - setting embedded to false


                        authResult = await (_clientApp as IPublicClientApplication).AcquireTokenInteractive(scopes)
                            .WithUseEmbeddedWebView(false)
                            .WithSystemWebViewOptions(options)
                            .ExecuteAsync(cancelToken).ConfigureAwait(false);


                        if (authResult != null)
                        {
                            _selectedAccount = authResult.Account;
                            Debug.Log("[AAD] signed in!");
                        }
                        else
                        {
                            Debug.Log("[AAD] failed to acquire token");
                        }
                    }
                    catch (Exception error)
                    {
                        Debug.LogError("[AAD] Sign in request failed: " + error.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[AAD] Failed to sign in to AD: " + ex.Message);
                if (ex.InnerException != null)
                {
                    Debug.Log("[AAD] Additional exception info: " + ex.InnerException.Message);
                }
            }
            return authResult;
        }

        private void GetAvailableProviders(object sender, DoWorkEventArgs e)
        {
            var (providers, tvpErrorString ) = Task.Run(() => WebClientManager.Instance.GetOIDCProvidersAsync()).Result;
            if (providers == null || providers.Length == 0)
            {
                _error = "Active Directory has not been configured for the connected server";
            }
            else 
            { 
                //lets ask each of the discovered services for its auth and session end point
                foreach (var provider in providers)
                {
                    if (PreferenceManager.Instance.IsVerboseDebug)
                        Debug.Log($"[AAD] Checking Provider[{provider.Name}]: " + provider.DiscoveryEndpoint);
                    var (jsonText, _) = Task.Run(() => WebClientManager.Instance.GetTextAsync(provider.DiscoveryEndpoint)).Result;
                    if (!String.IsNullOrEmpty(jsonText))
                    {
                        OidcData data;
                        try
                        {
                            data = JsonUtility.FromJson<OidcData>(jsonText);
                        }
                        catch
                        {
                            Debug.LogError("Failed to obtain JSON for AAD provider - using discovry URL as end point...");
                            data = new OidcData
                            {
                                authorization_endpoint = provider.DiscoveryEndpoint
                            };
                        }

                        if (string.IsNullOrEmpty(data.authorization_endpoint))
                        {
                            Debug.LogWarning("[AAD] Could not get authorisation for provider " + provider.DiscoveryEndpoint);
                        }
                        else
                        {
                            provider.authorization = data.authorization_endpoint;
                            if (string.IsNullOrEmpty(data.end_session_endpoint))
                            {
                                Debug.LogWarning("[AAD] Could not get end session for provider " + provider.DiscoveryEndpoint);
                            }
                            else
                            {
                                provider.endSession = data.end_session_endpoint;
                            }
                            Debug.Log("Testing if authorization URL can be reached...");
#if UNITY_WEBGL
                            var code = Task.Run(() => WebClientManager.Instance.TestEndPoint(provider.authorization, useTVP: false)).Result;
#else
                            var code = Task.Run(() => WebClientManager.Instance.TestEndPoint(provider.authorization, useTVP: false)).Result;
#endif
                            if (code == HttpStatusCode.MethodNotAllowed)
                            {
                                //this is actually the expected response code, but change reported one
                                code = HttpStatusCode.Accepted;
                            }
                            Debug.Log($"[AAD] Provider[{provider.Name}] URL Check = {code}");
                            _providers.Add(provider.Name, provider);
                        }
                    }
                    else
                    {
                        Debug.LogError("Failed to obtain JSON for AAD provider - using discovery URL as end point...");
                        provider.authorization = provider.DiscoveryEndpoint;
#if UNITY_WEBGL
                        var code = Task.Run(() => WebClientManager.Instance.TestEndPoint(provider.authorization, useTVP: false)).Result;
#else
                        var code = Task.Run(() => WebClientManager.Instance.TestEndPoint(provider.authorization, useTVP: false)).Result;
#endif
                        Debug.Log($"[AAD] Provider[{provider.Name}] URL Check = {code}");
                        _providers.Add(provider.Name, provider);
                    }
                } //foreach
            }
            
            if (String.IsNullOrEmpty(_error) && _providers.Count == 0)
            {
                _error = "Active Directory is not available as no services can be reached";
            }
            else
            { 
                ProviderNames = _providers.Keys.ToArray();
                Array.Sort(ProviderNames);
                Debug.Log($"[AAD] Providers Found = {ProviderNames.Length}");
            }
        }

        /// <summary>
        /// Respond to the TVP reporting that we need to log into a different ADFS relying party 
        /// This will primarily happen in the setup (restricted) workzone / at the time of license validation
        /// When not signed in we check with the TVP to discover the ADFS provider (with sign in end point)
        /// At this time we need to clear our client app to force the MSAL to sign us in we the correct provider
        /// </summary>
        private void OnTVPChanged()
        {
            _clientApp = null;
            _signedInProvider = String.Empty;
            _selectedAccount = null;
        }

        private void BeforeAccessHandler(TokenCacheNotificationArgs args)
        {
            lock (FileLock)
            {
                try
                {
                    byte[] data = null;
                    if (File.Exists(_cacheFilePath))
                    {
                        data = File.ReadAllBytes(_cacheFilePath);
                        args.TokenCache.DeserializeMsalV3(data, shouldClearExistingCache: false);
                        Debug.Log("[AAD] user token read from cache");
                    }
                    
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[AAD] failed to read token from cache: " + e.Message);
                }
            }
        }

        private void AfterAccessHandler(TokenCacheNotificationArgs args)
        {
            // if the access operation resulted in a cache update
            if (args.HasStateChanged)
            {
                lock (FileLock)
                {
                    try
                    {
                        File.WriteAllBytes(_cacheFilePath, args.TokenCache.SerializeMsalV3());
                        Debug.Log("[AAD] user token stored in cache");
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning("[AAD] failed to store token in cache: " + e.Message);
                    }
                }
            }
        }

        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
                _cacheFilePath = Path.Combine(Application.persistentDataPath, "MsalCache.bin3");
                ApplicationManager.Instance.TVPConnectionChanged += OnTVPChanged;
            }
            else
            {
                Destroy(this);
            }
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
                ApplicationManager.Instance.TVPConnectionChanged -= OnTVPChanged;
            }
        }
    }
}
