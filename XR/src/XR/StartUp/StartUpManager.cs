/*
 * Drives the startup scene. Awake configures XR rendering, player position and camera, hides the
 * sign-in panels and registers a file cache manager if none exists. Start restores the logo and,
 * when no web client exists yet, creates one for a share-link, custom or default server and begins
 * validation. When a web client already exists, Start instead re-shows sign-in and refreshes
 * content. StartOnValidate waits for validation with a timeout; on success it refreshes licensing
 * and preferences, updates content and runs the license check before showing sign-in. A
 * startup-in-progress error gets one delayed retry, and other failures open the web service
 * dialog.
 */
using System.Collections;
using System.Threading.Tasks;
using Solrelia.BootFiles;
using Solrelia.Minimap;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.XR;
using XR.External;
using XR.General;
using XR.Utility;
using XR.VersionCompatibility;

namespace XR.StartUp
{
    public class StartUpManager : MonoBehaviour
    {
        [Header("Lobby Logo")]
        [SerializeField] private Sprite _defaultSolreliaLogo;
        [SerializeField] private Image _companyLogoImage;

        [Header("UI Panel Groups")]
        [SerializeField] GameObject _startUpGroup;
        [SerializeField] GameObject _multiUserLobbyGroup;

        [Header("Start Up")]
        [SerializeField] private MessagePanelViewModel messagePanelVM;
        [Tooltip("The View Model for showing an error panel.")]
        [SerializeField] private ErrorPanelViewModel errorPanelVM;
        [Tooltip("The View Model for the options dialog.")]
        [SerializeField] private StartOptionsViewModel optionsVM;
        [SerializeField] GameObject _shareLinkPanel;
        [Tooltip("The View Model for showing a progress bar.")]
        [SerializeField] private ProgressPanelViewModel progressPanelVM;
        [Tooltip("The View Model for the sign in dialog.")]
        [SerializeField] private SignInViewModel signInVM;
        [SerializeField] private ButtonBehaviour startButton;
        [Tooltip("The View Model for the Web Service dialog.")]
        [SerializeField] private WebServiceViewModel webServiceVM;

        /// <summary>
        /// Alternates on consecutive startup-in-progress errors: the first schedules a retry and
        /// clears it, the next sets it again without retrying. A failed license check also sets it
        /// back to true.
        /// </summary>
        bool _autoRetryOnStartupError = true;
        /// <summary>
        /// Seconds to wait before StartOnValidate is rerun after a startup-in-progress error.
        /// </summary>
        float _autoRetryDelayTime = 10f;

        /// <summary>
        /// Supplies share-link state; when StartAsShareLink is set, the share-link panel replaces
        /// sign-in and the session's server is used.
        /// </summary>
        private BaseBootFilesManager _shareLink;
        
        /// <summary>
        /// Seeded in Start from ApplicationManager.ShowMultiUserLobby and updated only when
        /// SetCurrentUIState accepts a state.
        /// </summary>
        private UIState _currentUIState;

        private BoxCollider _navBounds;

        public void OnExit()
        {
            ApplicationManager.Instance.Exit();
        }

        /// <summary>
        /// Multi-user stays in this scene and switches to the lobby panel group; single-user leaves
        /// for the "Visualisation" scene.
        /// </summary>
        public void OnStart(bool isMultiUser)
        {
            InteractionMenuManager.Instance.RefreshDebugPanel();

            if (isMultiUser)
            {
                SetCurrentUIState(UIState.MultiUserLobby);
            }
            else
            {
                SceneManager.LoadScene("Visualisation");
            }
        }

        public void SetCurrentUIState(UIState newUIState)
        {
            if (newUIState == UIState.MultiUserLobby)
            {
                // The lobby needs collaboration server version data; without it an error is shown
                // and the current state and panels are left untouched.
                if (SoftwareVersionManager.Instance.XRServerData == null ||
                    SoftwareVersionManager.Instance.XRServerData.VersionNumberData == null)
                {
                    errorPanelVM.ShowError("Collaboration Not Available", "Unable to find Collaboration Software, please check TVP installation", true);
                    
                    return;
                }
            }
            
            _currentUIState = newUIState;

            // Both groups are hidden first so at most one is visible; a UIState not handled below
            // leaves both hidden.
            _startUpGroup.SetActive(false);
            _multiUserLobbyGroup.SetActive(false);

            switch (newUIState)
            {
                case UIState.StartUp:
                    _startUpGroup.SetActive(true);
                    break;
                
                case UIState.MultiUserLobby:
                    // Warns about a version mismatch with the collaboration server before the
                    // lobby is shown.
                    ShowSoftwareCompatibilityMessageIfNeeded(SoftwareVersionManager.SoftwareType.XRServer);
                    _multiUserLobbyGroup.SetActive(true);
                    break;
            }
        }

        public void UpdateContentFromTVP(bool refreshSoftwareVersionManager)
        {
            // The start button is only changed while it is visible; it is disabled when
            // preferences turn off single-user mode.
            if (startButton.gameObject.activeSelf)
                startButton.interactable = !PreferenceManager.Instance.IsSingleUserDisabled;
            ApplicationManager.Instance.HideSceneryBounds(PreferenceManager.Instance.IsHideSceneryBounds);

            // Get company logo
            DownloadCompanyLogo();

            // Get the default layout
            Task.Run(() =>
            {
                // GetDefaultLayoutAsync is async void, so Wait() only waits for the lambda to start
                // the call; the layout request is not awaited here.
                WebClientManager.Instance.GetDefaultLayoutAsync();
            }).Wait();
            
            // Version checks need the web client. When refreshing, the check runs in the callback
            // so it sees freshly loaded version data.
            if (WebClientManager.Instance.IsEnabled)
            {
                if (refreshSoftwareVersionManager)
                {
                    SoftwareVersionManager.Instance.BeginRefresh(() => { ShowSoftwareCompatibilityMessageIfNeeded(SoftwareVersionManager.SoftwareType.TVP); });
                }
                else
                {
                    ShowSoftwareCompatibilityMessageIfNeeded(SoftwareVersionManager.SoftwareType.TVP);
                }
            }
        }

        /// <summary>
        /// Being async void, this returns to the caller at the first await; the logo is applied
        /// later, when the download finishes.
        /// </summary>
        private async void DownloadCompanyLogo()
        {
            Texture2D downloadedLogoTex = await WebClientManager.Instance.GetCompanyLogoAsync();
            OnLogoDownloadFinished(downloadedLogoTex);
        }

        void OnLogoDownloadFinished(Texture2D downloadedLogoTex)
        {
            // A null texture falls back to the default sprite; otherwise the sprite covers the
            // whole texture with a centred pivot, e.g. a 256x128 texture gives Rect(0,0,256,128)
            // and pivot (0.5,0.5).
            Sprite newLogoSprite = (downloadedLogoTex != null) ?
                Sprite.Create(downloadedLogoTex, new Rect(0, 0, downloadedLogoTex.width, downloadedLogoTex.height), new Vector2(0.5f, 0.5f)) : _defaultSolreliaLogo;

            // Set logo in UI
            _companyLogoImage.sprite = newLogoSprite;
            // Stored on ApplicationManager so Start can reapply it the next time this scene loads
            // without downloading again.
            ApplicationManager.Instance.CompanyLogo = newLogoSprite;
        }

        void ShowSoftwareCompatibilityMessageIfNeeded(SoftwareVersionManager.SoftwareType software)
        {
            // Check TVP and XR Server to show whether there is a mismatch

            SoftwareVersionManager softwareVersionManager = SoftwareVersionManager.Instance;
            VersionNumberData versionNumberData;
            string title = "Version Mismatch";

            switch (software)
            {
                case SoftwareVersionManager.SoftwareType.TVP:
                    // The per-software flag suppresses repeat warnings; it is set only after a
                    // warning has been shown.
                    if (softwareVersionManager.HasShownTVPMessage)
                        return;

                    // The null-conditional yields null when no server data exists, which the
                    // comparison step below handles.
                    versionNumberData = softwareVersionManager.TVPData?.VersionNumberData;
                    break;

                case SoftwareVersionManager.SoftwareType.XRServer:
                    if (softwareVersionManager.HasShownXRServerMessage)
                        return;

                    versionNumberData = softwareVersionManager.XRServerData?.VersionNumberData;
                    break;

                default:
                    Debug.LogError("Unhandled SoftwareType in ShowSoftwareCompatibilityMessageIfNeeded, returning");
                    return;
            }

            // Versions are compared only down to release detail, so differences finer than that
            // level do not produce a warning.
            const VersionNumberData.DetailLevel kMinDetailLevel = VersionNumberData.DetailLevel.Release;

            // Comparison failure can lead to false message warning
            int comparison = -1;
            if (versionNumberData != null)
            {
                comparison = softwareVersionManager.ThisAppVersionNumber.Compare(versionNumberData, kMinDetailLevel);
            }

            // Any non-zero result, whether this app is older or newer, produces a warning;
            // versionNumberData may be null when the text is built.
            if (comparison != 0)
            {
                string message = softwareVersionManager.GetCompatibilityWarningText(software, kMinDetailLevel, softwareVersionManager.ThisAppVersionNumber, versionNumberData);
                messagePanelVM.ShowMessage(title, message);

                // setting flag so we don't show repeat warnings
                switch (software)
                {
                    case SoftwareVersionManager.SoftwareType.TVP:
                        softwareVersionManager.HasShownTVPMessage = true;
                        break;
                    case SoftwareVersionManager.SoftwareType.XRServer:
                        softwareVersionManager.HasShownXRServerMessage = true;
                        break;
                }
            }
        }
        

        /// <summary>
        /// Waits up to 120 seconds of game time, checking every frame, then aborts. Success shows
        /// sign-in options without allowing sign-in. On failure, an error panel is shown whose
        /// close action exits the application.
        /// </summary>
        IEnumerator PostRegisterLicenseCheck()
        {
            BaseLicensingManager.Instance.StartLicenseRequest();

            progressPanelVM.ShowProgress("Starting Up...");

            float waitUntil = Time.time + 120f;
            while (BaseLicensingManager.Instance.IsChecking)
            {
                if (Time.time > waitUntil)
                {
                    BaseLicensingManager.Instance.Abort();
                    break;
                }
                yield return null;
            }

            progressPanelVM.SetProgress(1);
            if (BaseLicensingManager.Instance.IsValid)
            {
                ShowSignInOptions(false);
            }
            else
            {
                errorPanelVM.SetCloseAction(() =>
                {
                    ApplicationManager.Instance.Exit();
                });
                errorPanelVM.ShowError("License Error", BaseLicensingManager.Instance.Error);
            }
        }

        private void ShowSignInOptions(bool canSignIn)
        {
            // With a share link, the sign-in and options panels are hidden and only the share-link
            // panel is shown; otherwise the reverse.
            if (_shareLink.StartAsShareLink)
            {
                signInVM.gameObject.SetActive(false);
                optionsVM.gameObject.SetActive(false);
                _shareLinkPanel.SetActive(true);
            }
            else
            {
                signInVM.Show(canSignIn);

                optionsVM.Show(this);
                signInVM.gameObject.EnsureActive();
                _shareLinkPanel.SetActive(false);
            }
        }

        IEnumerator StartOnValidate()
        {
            bool automaticRetry = false;

            BaseLicensingManager.Instance.StartTVPValidateRequest();

            // If the request has already finished, no progress panel is shown and the wait is
            // skipped.
            if (BaseLicensingManager.Instance.IsChecking)
            {
                progressPanelVM.ShowProgress("Starting Up...");

                // Polling once per second means the 30-second abort can fire up to a second late.
                float waitUntil = Time.time + 30f;
                while (BaseLicensingManager.Instance.IsChecking)
                {
                    if (Time.time > waitUntil)
                    {
                        BaseLicensingManager.Instance.AbortValidateTVP();
                        break;
                    }
                    yield return new WaitForSeconds(1f);
                }
            }

            if (BaseLicensingManager.Instance.IsValid)
            {
                // The order matters: licensing is refreshed before its version is written, and
                // preferences are refreshed before content is updated from them. The license check
                // completes before sign-in is offered.
                BaseLicensingManager.Instance.RefreshClientFunctionality();

                yield return new WaitWhile(() =>BaseLicensingManager.Instance.IsProcessing); // Wait while processing starts
                BaseLicensingManager.Instance.WriteTVPLicensingVersionToPlayerPrefs();

                PreferenceManager.Instance.BeginRefresh();
                
                yield return new WaitWhile(() => PreferenceManager.Instance.IsProcessing); // Wait while processing starts
                UpdateContentFromTVP(true);

                yield return StartCoroutine(PerformLicenseCheck());

                ShowSignInOptions(WebClientManager.Instance.IsEnabled);
                
                progressPanelVM.SetProgress(1);
            }
            else if (!string.IsNullOrEmpty(BaseLicensingManager.Instance.Error) && BaseLicensingManager.Instance.Error.EndsWith("(403) StartupInProgress."))
            {
                //tvp is still starting up ask them to try again recursivly
                if (_autoRetryOnStartupError)
                {
                    // First startup-in-progress error: schedule a retry after _autoRetryDelayTime
                    // and disarm the flag so a repeat error does not loop.
                    _autoRetryOnStartupError = false;
                    automaticRetry = true;
                }
                else
                {
                    // Second consecutive occurrence: stop retrying, re-arm the flag for later
                    // attempts, and fall through to the connection-changed notification.
                    _autoRetryOnStartupError = true;
                    progressPanelVM.SetProgress(1);
                }
            }
            else
            {
                yield return new WaitForSeconds(5f);  // Delay in order to allow starting up visualiser to close
                // On success, content and sign-in are refreshed without the license check of the
                // success path above; on failure, the application exits.
                webServiceVM.Show(success =>
                {
                    if (success)
                    {
                        UpdateContentFromTVP(true);
                        ShowSignInOptions(WebClientManager.Instance.IsEnabled);
                    }
                    else
                    {
                        // Exit
                        ApplicationManager.Instance.Exit();
                    }
                }, true);

                webServiceVM.gameObject.EnsureActive();

                progressPanelVM.SetProgress(1);
            }

            // Calls after a few second delay just in case TVP is still starting up.
            if (automaticRetry)
            {
                // The retry reruns the whole validation, and the connection-changed notification
                // is deferred until a run does not retry.
                StartCoroutine(AutomaticRetryConnection(_autoRetryDelayTime));
            }
            else
            {
                ApplicationManager.Instance.NotifyTVPConnectionChanged();
            }
        }

        IEnumerator PerformLicenseCheck()
        {
            // User-based licensing marks the app online and requests features without waiting.
            // Otherwise a license request is polled every frame with no timeout, and a failure
            // re-arms the startup auto-retry.
            if(BaseLicensingManager.Instance.UserBasedLicensing)
            {
                BaseLicensingManager.Instance.SetWorkOfflineStatus(false);
                
                BaseLicensingManager.Instance.GetAvailableUserFeatures();
            }
            else
            {
                BaseLicensingManager.Instance.StartLicenseRequest();

                while (BaseLicensingManager.Instance.IsChecking)
                {
                    yield return null;
                }
            
                if (BaseLicensingManager.Instance.IsValid)
                {
                    BaseLicensingManager.Instance.SetWorkOfflineStatus(false);
                    progressPanelVM.SetProgress(1);
                }
                else
                {
                    _autoRetryOnStartupError = true;
                    progressPanelVM.SetProgress(1);
                }
            }

            yield return null;
        }

        /// <summary>
        /// Used only to reschedule StartOnValidate after a delay in seconds.
        /// </summary>
        IEnumerator AutomaticRetryConnection(float delayTime)
        {
            yield return new WaitForSeconds(delayTime);

            StartCoroutine(StartOnValidate());
        }

        /// <summary>
        /// Runs when Start finds an existing web client: it re-shows sign-in and refreshes content
        /// without a version refresh or a new validation request.
        /// </summary>
        private void ResetSignInConnectionState()
        {
            ShowSignInOptions(WebClientManager.Instance.IsEnabled);
            
            UpdateContentFromTVP(false);
                
            PreferenceManager.Instance.BeginRefresh();
            BaseLicensingManager.Instance.RefreshClientFunctionality();
            if (BaseLicensingManager.Instance.UserBasedLicensing)
            {
                BaseLicensingManager.Instance.GetAvailableUserFeatures();
            }
        }

        #region Unity Events

        private void Awake()
        {
            // Renders eye textures at twice the default width and height.
            XRSettings.eyeTextureResolutionScale = 2.0f;

            ApplicationManager.Instance.PlayerTransform.position = Vector3.zero;
            Camera.main.clearFlags = CameraClearFlags.Skybox;

            _shareLink = BaseBootFilesManager.Instance;
            // Reads the singleton and discards it, so any setup its getter performs happens during
            // Awake.
            _ = ApplicationManager.Instance;

            signInVM.gameObject.SetActive(false);
            optionsVM.gameObject.SetActive(false);
            _shareLinkPanel.SetActive(false);

            MinimapManager.Instance.SetMinimapAvailability(false);

            // Registers the cache manager only once, so reloading this scene keeps the existing
            // one.
            if (!Managers.Has<FileCacheManager>())
            {
                Managers.Add<FileCacheManager>(new TutorialSupportedCacheManager(ApplicationManager.XR_COMMON_FOLDER_PATH));
            }
        }

        private void Start()
        {
            _navBounds = GetComponent<BoxCollider>();
            SceneColoursManager.Instance.Initialise();

            BaseGazeManager.Instance.SetFadeCanvasState(false);

            // A request to return to the lobby is applied by the SetCurrentUIState call at the end
            // of Start.
            _currentUIState = ApplicationManager.Instance.ShowMultiUserLobby ? UIState.MultiUserLobby : UIState.StartUp;

            // Apply custom logo
            if (ApplicationManager.Instance.CompanyLogo != null)
            {
                _companyLogoImage.sprite = ApplicationManager.Instance.CompanyLogo;
            }

            // Setup Web Client Service
            if (WebClientManager.Instance == null)
            {
                // See if there is a share link
                string serverURL;
                // Server choice order: share-link session server, then custom URL, then a built-in
                // default selected by IsProApp.
                if (_shareLink.StartAsShareLink)
                {
                    serverURL = _shareLink.SessionData.Server;
                }
                else
                {
                    serverURL = ApplicationManager.Instance.CustomUrl;

                    if (string.IsNullOrEmpty(serverURL))
                    {
                        serverURL = ApplicationManager.Instance.IsProApp ? "https://vendor-cloud.example" : "http://203.0.113.10";
                    }
                }

                // Start Web Client
                WebClientManager.Create(serverURL);    //creates a new OR resets the existing web client manager singleton

                // Validation starts only when the web client is first created here.
                StartCoroutine(StartOnValidate());
            }
            else
            {
                ResetSignInConnectionState();
            }

            // Set end state
            SetCurrentUIState(_currentUIState);
        }

        #endregion
    }
}
