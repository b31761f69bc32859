/*
 * Runs the sign-in and sign-out panel for both the normal and share-link variants. Signing in or
 * out runs on a BackgroundWorker (Connect or Disconnect), while main-thread coroutines poll the
 * completion flags that the workers set in their finally blocks, then update buttons and errors
 * and raise SignInStatusChanged. A non-empty provider argument selects Active Directory sign-in,
 * which gets a timeout coroutine that cancels after _activeDirectoryTimeoutDuration seconds. Start
 * restores remembered usernames and credentials from PlayerPrefs and attaches input listeners.
 * Awake attaches the worker handlers, and OnDestroy detaches handlers and listeners.
 */
using Ionic.Zip;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ActiveDirectory;
using XR.External;
using XR.Keyboard;
using XR.General;
using TMPro;
using Solrelia.BootFiles;
using UnityEngine;
using UnityEngine.UI;
using XR.Utility;

namespace XR.StartUp
{
    public class SignInViewModel : MonoBehaviour
    {
        #region Variables

        /// <summary>
        /// These are the PlayerPrefs keys: USER holds the last username, USERS holds the
        /// comma-separated remembered usernames, and PASSWORD holds the password passed through the
        /// Encrypt extension.
        /// </summary>
        private const string USER = "UserName";
        private const string USERS = "UserNames";
        private const string PASSWORD = "Password";

        [SerializeField] private CanvasGroup signInDetailsGroup;

        [SerializeField]
        private OfflineLicensingDialogViewModel _offlineLicensingDialogViewModel;

        [SerializeField]
        [Tooltip("The View Model for showing a progress bar.")]
        private ProgressPanelViewModel progressPanelVM;

        [SerializeField]
        [Tooltip("The View Model for showing an error panel.")]
        private ErrorPanelViewModel errorPanelVM;

        [SerializeField] private TMP_InputField userName;
        [SerializeField] private TMP_InputField password;
        [SerializeField] private Toggle rememberMe;
        [SerializeField] private ButtonBehaviour signInButton;
        [SerializeField] private ButtonBehaviour signOutButton;
        [SerializeField] private GameObject disableAll;
        [SerializeField] private TextMeshProUGUI _connectedAsText;

        [Header("Sign In/Out")]
        [SerializeField] private TextMeshProUGUI _headerText;
        [SerializeField] private GameObject _signInUI;
        [SerializeField] private GameObject _signOutUI;

        [Header("ShareLink")]
        [SerializeField] private bool _isShareLinkPanel;
        [SerializeField] private LobbyViewModel _lobbyVM;
        [SerializeField] private TextMeshProUGUI _shareLinkServerNameText;
        [SerializeField] private TextMeshProUGUI _shareLinkSessionNameText;

        [Header("AD Support")]
        [SerializeField] private ActiveDirectoryUIManager _adUIManager;

        /// <summary>
        /// Their DoWork handlers are attached in Awake, so Connect and Disconnect run off the main
        /// thread and communicate only through the fields below.
        /// </summary>
        private readonly BackgroundWorker _signInWorker = new BackgroundWorker();
        private readonly BackgroundWorker _signOutWorker = new BackgroundWorker();
        /// <summary>
        /// This is in seconds, measured against Time.time by MonitorActiveDirectorySignInTimeout.
        /// </summary>
        private float _activeDirectoryTimeoutDuration = 120f;

        /// <summary>
        /// The field is static, so it is shared by every instance. Start uses it for the
        /// connected-as text when a session already exists.
        /// </summary>
        private static string _userName;
        private string _name;
        private string _password;
        /// <summary>
        /// The worker threads set these flags in finally blocks, and the monitor coroutines poll
        /// them once per frame.
        /// </summary>
        private bool _isSignInComplete;
        private bool _isSignOutComplete;
        private bool _hasSignedIn;
        private string _error;

        private bool _isDestroyed;

        private Coroutine _activeDirectoryTimeoutCoroutine;
        /// <summary>
        /// Both flags are reset at the start of every SignIn. A timeout sets
        /// _activeDirectoryTimedOut and then cancels, so after a timeout both flags are true.
        /// </summary>
        private bool _activeDirectorySignInCancelled;
        private bool _activeDirectoryTimedOut;

        /// <summary>
        /// This is raised with the sign-in result after each attempt, and with false after
        /// sign-out.
        /// </summary>
        public Action<bool> SignInStatusChanged;

        #endregion

        #region Public Functions
        /// <summary>
        /// Shows the sign in view.
        /// </summary>
        /// <param name="canSignIn">Determines if sign in is allowed.</param>
        public void Show(bool canSignIn)
        {
            gameObject.SetActive(true);

            // The UI follows the stored _hasSignedIn here, which is not refreshed from the web
            // client as UpdateState does.
            ChangeSignInUIState();

            // When sign in is not allowed, the disableAll overlay blocks the panel and AD sign in
            // is hidden. Offline licences are checked only when the previous licensing version was
            // flexible licensing.
            if (!canSignIn)
            {
                disableAll.SetActive(true);
                _adUIManager.SetADSignInAvailable(false);

                //Check for offline licensing
                if (BaseLicensingManager.Instance.PreviousLicensingVersion ==
                    BaseLicensingManager.LicensingVersion.FlexibleLicensing)
                {
                    CoroutineManager.Instance.StartCoroutine(CheckOfflineLicenseStatus());
                }
            }
            else
            {
                // Share-link panels skip the AD endpoint check entirely.
                if (!_isShareLinkPanel)
                {
                    _adUIManager.SetSignInElementsActive(false);
                    CoroutineManager.Instance.StartCoroutine(CheckForAD());
                }
            }
        }

        /// <summary>
        /// Update the current state based off whether we can Sign In
        /// </summary>
        /// <param name="canSignIn">Determines if sign in is allowed.</param>
        public void UpdateState(bool canSignIn)
        {
            disableAll.SetActive(!canSignIn);

            // Reading the web client's state lets the panel reflect a sign-in or sign-out made
            // elsewhere.
            _hasSignedIn = WebClientManager.Instance.IsSignedIn;

            ChangeSignInUIState();

            //Check for signed in 
            if (!_hasSignedIn)
            {
                SetSignInDetailsGroupBlocked(false);
                signInButton.interactable = true;

                if (!_isShareLinkPanel)
                {
                    signOutButton.interactable = false;
                }
            }

            //Check for offline licensing
            if (!canSignIn)
            {
                if (BaseLicensingManager.Instance.PreviousLicensingVersion ==
                    BaseLicensingManager.LicensingVersion.FlexibleLicensing)
                {
                    StartCoroutine(CheckOfflineLicenseStatus());
                }
            }
            else
            {
                // The AD probe runs only when sign in is allowed, this is not a share-link panel,
                // and no one is signed in yet.
                if (!_isShareLinkPanel && !_hasSignedIn)
                {
                    _adUIManager.SetSignInElementsActive(false);
                    StartCoroutine(CheckForAD());
                }
            }
        }

        /// <summary>
        /// Checks if both username and password entered is valid
        /// </summary>
        public void CheckIfValid()
        {
            // The username must be at least 4 characters and the password at least 2. For example,
            // "abcd"/"xy" enables the button but "abc"/"xy" does not. The null checks come before
            // Length, so null values simply disable the button.
            signInButton.interactable = !string.IsNullOrEmpty(_name) && _name.Length > 3 &&
                                        !string.IsNullOrEmpty(_password) && _password.Length > 1;
        }

        /// <summary>
        /// Sign in using the provided Active Directory Provider option
        /// </summary>
        /// <param name="arg"></param>
        public void SignIn(string arg = null)
        {
            // arg is an AD provider name; null or empty selects username and password sign-in in
            // Connect.
            if (PreferenceManager.Instance.IsVerboseDebug)
            {
                Debug.Log($"[SignIn] Sign in using AD Provider: {arg}");
            }

            //If we want to save username or password, store it
            if (rememberMe.isOn)
            {
                // Ticking "remember me" adds the username to the remembered list and stores it,
                // the encrypted password and the list as CSV. Unticking deletes only the username
                // and password keys, so the remembered list stays.
                _userNames.Append(userName.text, 50);
                PlayerPrefs.SetString(USER, userName.text);
                PlayerPrefs.SetString(PASSWORD, password.text.Encrypt());
                PlayerPrefs.SetString(USERS, _userNames.ToCSV());
            }
            else
            {
                //Remove from memory
                PlayerPrefs.DeleteKey(USER);
                PlayerPrefs.DeleteKey(PASSWORD);
            }

            // These are reset before the worker starts so that a cancel or timeout from an earlier
            // attempt cannot change this attempt's outcome in Connect.
            _activeDirectorySignInCancelled = false;
            _activeDirectoryTimedOut = false;

            //Show spinner while doing stuff
            SetSignInProgressPanelStatus(arg);
            // This must be cleared before RunWorkerAsync, or MonitorSignIn would see the previous
            // attempt's true and finish at once.
            _isSignInComplete = false;

            //Run background task
            _signInWorker.RunWorkerAsync(arg);

            // Only AD sign in shows the browser prompt and starts a timeout. The handle is kept so
            // that MonitorSignIn can stop it once the worker finishes.
            if (!string.IsNullOrEmpty(arg))
            {
                _adUIManager.MessagePanel.ShowMessage("Active Directory Sign In", "Check web browser for sign in requirements");

                _activeDirectoryTimeoutCoroutine = StartCoroutine(MonitorActiveDirectorySignInTimeout());
            }

            //Start Runnable
            StartCoroutine(MonitorSignIn());
        }

        /// <summary>
        /// Only the AD path gives the progress panel a cancel callback; username and password
        /// sign-in cannot be cancelled from it.
        /// </summary>
        private void SetSignInProgressPanelStatus(string arg = null)
        {
            progressPanelVM.SetProgress(0f, true);

            if (string.IsNullOrEmpty(arg))
            {
                progressPanelVM.ShowProgress("Signing in...", null, true);
            }
            else
            {
                progressPanelVM.ShowProgress("Active Directory Sign in...", CancelActiveDirectorySignIn, true);
            }
        }

        /// <summary>
        /// Sign out from any account
        /// </summary>
        /// <param name="signOutOfActiveDirectory">Sign out of Active Directory as well as current account?</param>
        public void SignOut(bool signOutOfActiveDirectory = false)
        {
            //Show spinner while doing stuff
            progressPanelVM.ShowProgress("Signing out...", null, true);
            progressPanelVM.SetProgress(0f, true);
            // This is cleared before the worker starts so that MonitorSignOut waits for this run.
            _isSignOutComplete = false;
            // The bool argument tells Disconnect whether to sign out of Active Directory too.
            _signOutWorker.RunWorkerAsync(signOutOfActiveDirectory);

            //Start Runnable
            StartCoroutine(MonitorSignOut());
        }
        #endregion

        #region Private Functions
        /// <summary>
        /// Starts the AD endpoint check and waits, without blocking, until AADManager's background
        /// task ends, then shows or hides AD sign in based on what it found.
        /// </summary>
        private IEnumerator CheckForAD()
        {
            _adUIManager.SetErrorText("Checking for Active Directory...");
            AADManager.Instance.StartCheckingForADEndPoints();

            if (AADManager.Instance.IsRunningBackgroundTask)
            {
                yield return new WaitWhile(() => AADManager.Instance.IsRunningBackgroundTask);
            }

            //Check if we have been destroyed whilst running this coroutine so we don't try to call a Unity component that no longer exists
            if (_isDestroyed)
            {
                yield break;
            }

            _adUIManager.SetADSignInAvailable(AADManager.Instance.IsADSignInAvailable);
        }
        /// <summary>
        /// Connect to TVP server
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e">Contains the AD Provider as an argument (argument may be null)</param>
        private void Connect(object sender, DoWorkEventArgs e)
        {
            // This runs on the sign-in worker thread. The finally sets _isSignInComplete even if a
            // call throws, so MonitorSignIn always stops waiting.
            try
            {
                //Check in all floating licences when signing in
                if (BaseLicensingManager.Instance.UserBasedLicensing)
                {
                    // Floating feature licences are checked in before any new sign-in.
                    BaseLicensingManager.Instance.CheckInAllFeatureLicenses();
                }

                // _hasSignedIn starts false so that only a successful path below sets it;
                // MonitorSignIn reads it afterwards.
                _hasSignedIn = false;

                //Check if argument that contains the AD Provider is populated. If so, the we perform an AD login
                if (e.Argument != null && !string.IsNullOrEmpty(e.Argument.ToString()))
                {
                    if (PreferenceManager.Instance.IsVerboseDebug)
                    {
                        Debug.Log($"[SignIn] Requesting AD sign in...");
                    }

                    // .Result blocks this worker thread, not the main thread, until the AD sign in
                    // returns. Meanwhile the timeout coroutine or the cancel button may set the
                    // cancelled flags.
                    ADSignInResult signInResult = Task.Run(() => AADManager.Instance.SignIn(e.Argument.ToString())).Result;

                    // A FailedWithCache result gets exactly one more attempt, skipped if the
                    // attempt was already timed out or cancelled.
                    if (signInResult.result == SignInResult.FailedWithCache && !_activeDirectoryTimedOut && !_activeDirectorySignInCancelled)
                    {
                        if (PreferenceManager.Instance.IsVerboseDebug)
                        {
                            Debug.Log($"[SignIn] Retrying with cleared cache...");
                        }

                        signInResult = Task.Run(() => AADManager.Instance.SignIn(e.Argument.ToString())).Result;
                    }

                    if (PreferenceManager.Instance.IsVerboseDebug)
                    {
                        Debug.Log($"[SignIn] Result = {signInResult.result}");
                    }

                    // The timeout is checked before cancellation because a timeout also sets the
                    // cancelled flag. With the order reversed, a timeout would end with an empty
                    // error.
                    if (_activeDirectoryTimedOut)
                    {
                        // If AD Sign in timed out
                        _error = "Timeout detected whilst performing Active Directory Sign In";
                    }
                    else if (_activeDirectorySignInCancelled)
                    {
                        // If AD Sign in cancelled, don't show an error
                        _error = "";
                    }
                    else
                    {
                        //Using the result from AD Login, log into the TVP server using the ID + access tokens
                        if (signInResult.result == SignInResult.SignedIn)
                        {
                            // The AD tokens and username are passed to the web client's OIDC sign
                            // in. An empty return message means success, and anything else is a
                            // failure message.
                            string message =
                                Task.Run(() => WebClientManager.Instance.SignInOIDCAsync(signInResult.idToken, signInResult.accessToken, signInResult.userName)).Result;

                            if (string.IsNullOrEmpty(message))
                            {
                                if (PreferenceManager.Instance.IsVerboseDebug)
                                {
                                    Debug.Log($"[SignIn] Signed in to TVP as {signInResult.userName} ({message})");
                                }

                               _hasSignedIn = true;
                                _userName = signInResult.userName;
                                // Other listeners are told the connection changed only after
                                // _userName is set.
                                ApplicationManager.Instance.NotifyTVPConnectionChanged();
                            }
                            else
                            {
                                _error = "Failed to sign in to the TVP server using Active Directory";
                                Debug.LogError($"[SignIn] Failed to sign in to TVP - {message}");
                            }
                        }
                        else if (signInResult.result == SignInResult.FailedWithBadID)
                        {
                            _error = "Active Directory sign in failed due to an invalid Client ID.";
                            Debug.LogError($"[SignIn] Failed to sign in to AD - Bad Client ID");
                        }
                        else
                        {
                            //AAD sign in issues, something went wrong with AD login so display a sign in failed error to the user
                            _error = "Active Directory sign in failed. Please review the log for further details.";
                            Debug.LogError($"[SignIn] Failed to sign in to AD");
                        }
                    }
                }
                //Else the user has opted in to adding a TVP username in
                else
                {
                    // Username and password sign in: an empty result means success. A non-empty
                    // result is the failure text, kept in _error for the error panel.
                    string result = Task.Run(() => WebClientManager.Instance.SignInAsync(_name, _password)).Result;
                    _error = result;

                    if (string.IsNullOrEmpty(result))
                    {
                        _userName = _name;
                        _hasSignedIn = true;
                        ApplicationManager.Instance.NotifyTVPConnectionChanged();
                    }
                }

                // Named user feature licences are fetched only after a successful sign in.
                if (_hasSignedIn)
                {
                    // Get the available named user feature licenses after signing in
                    if (BaseLicensingManager.Instance.UserBasedLicensing)
                    {
                        BaseLicensingManager.Instance.GetAvailableUserFeatures();
                    }
                }
            }
            finally
            {
                _isSignInComplete = true;
            }
        }

        /// <summary>
        /// Disconnect from TVP server
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Disconnect(object sender, DoWorkEventArgs e)
        {
            // This runs on the sign-out worker thread, with the same check-in step as Connect. The
            // finally sets _isSignOutComplete even if a call throws, so MonitorSignOut always
            // finishes.
            try
            {
                //Check in all floating licences when signing out
                if (BaseLicensingManager.Instance.UserBasedLicensing)
                {
                    BaseLicensingManager.Instance.CheckInAllFeatureLicenses();
                }

                WebClientManager.Instance.SignOut();

                //If the argument is true, then sign out of AD as well
                if (e.Argument != null && (bool)e.Argument)
                {
                    // The AD session is ended only when SignOut was asked to do so.
                    AADManager.Instance.SignOut();
                }

                // Clear the named user feature licenses after signing out
                if (BaseLicensingManager.Instance.UserBasedLicensing)
                {
                    BaseLicensingManager.Instance.GetAvailableUserFeatures();
                }

            }
            finally
            {
                _isSignOutComplete = true;
            }
        }

        /// <summary>
        /// Monitor sign in progress
        /// </summary>
        private IEnumerator MonitorSignIn()
        {
            // Polls once per frame for the worker's finally to run.
            while (!_isSignInComplete)
            {
                yield return null;
            }

            //Remove blocking panel
            _adUIManager.MessagePanel.gameObject.SetActive(false);

            // The timeout coroutine is stopped here so that it cannot cancel or flag a timeout
            // after the result is already handled.
            if (_activeDirectoryTimeoutCoroutine != null)
            {
                StopCoroutine(_activeDirectoryTimeoutCoroutine);
                _activeDirectoryTimeoutCoroutine = null;
            }

            // When not signed in, an error panel is shown unless the user cancelled without a
            // timeout: a plain cancel shows nothing, while a timeout (cancelled and timed out)
            // shows the timeout message.
            if (_hasSignedIn)
            {
                // The share-link panel opens the session and returns early, so it skips the final
                // progress update and SignInStatusChanged.
                if (_isShareLinkPanel)
                {
                    OpenShareLinkSession();
                    yield break;
                }

                SetSignInDetailsGroupBlocked(true);

                signInButton.interactable = false;

                if (!_isShareLinkPanel)
                {
                    signOutButton.interactable = true;
                }

                _connectedAsText.text = _userName;

                ChangeSignInUIState();

                //Deactivate the provider panel
                if (!_isShareLinkPanel)
                {
                    _adUIManager.ProviderSelectionPanel.SetActive(false);
                }

                // When offline licences exist, their status is refreshed. If any features remain
                // and the stored offline prefs match, the offline licensing dialog is shown with
                // false.
                if (BaseLicensingManager.Instance.CheckOfflineLicensesPresent())
                {
                    yield return StartCoroutine(BaseLicensingManager.Instance.UpdateOfflineLicenseFeatureStatus());
                    if (BaseLicensingManager.Instance.AllOfflineLicenseFeatures.Count != 0)
                    {
                        BaseLicensingManager.Instance.CheckOfflinePrefsValid();
                        if (BaseLicensingManager.Instance.OfflinePlayerPrefsMatch)
                        {
                            _offlineLicensingDialogViewModel.ShowDialogPanel(false);
                        }
                    }
                }
            }
            else if(!_activeDirectorySignInCancelled || (_activeDirectorySignInCancelled && _activeDirectoryTimedOut))
            {
                //Show error panel if failed due to anything but an AD sign in cancellation
                errorPanelVM.ShowError("Sign In", "Failed to sign in.\n" + _error, true);
            }

            // Completes the progress bar and reports the outcome to subscribers for both success
            // and failure.
            progressPanelVM.SetProgress(1f, true);
            if (SignInStatusChanged != null)
            {
                SignInStatusChanged(_hasSignedIn);
            }
        }

        /// <summary>
        /// Mointors if an Active Directory sign in has timed out (this will mean that it takes longer
        /// than _activeDirectoryTimeoutDuration). If the sign in times out, CancelActiveDirectorySignIn will be called
        /// </summary>
        /// <returns></returns>
        private IEnumerator MonitorActiveDirectorySignInTimeout()
        {
            // The deadline is fixed once. For example, starting at Time.time 10 with the default
            // 120 gives a timeout at 130.
            float timeoutTime = Time.time + _activeDirectoryTimeoutDuration;

            while (true)
            {
                // The coroutine stops quietly when the user cancelled or the worker finished. Only
                // reaching the deadline sets the timed-out flag, and it does so before cancelling
                // so that Connect sees the timeout.
                if(_activeDirectorySignInCancelled || _isSignInComplete)
                {
                    yield break;
                }

                if (Time.time >= timeoutTime)
                {
                    break;
                }

                yield return null;
            }

            //If we have timed out.
            _activeDirectoryTimedOut = true; 
            CancelActiveDirectorySignIn();
        }

        /// <summary>
        /// Called via scene object, sign in with a specific AD provider.
        /// </summary>
        /// <param name="providerIndex">The index of the provider.</param>
        public void SignInWithProvider(int providerIndex)
        {
            // providerIndex must be a valid index into AADManager's ProviderNames, and the name at
            // that index becomes the AD sign-in argument.
            SignIn(AADManager.Instance.ProviderNames[providerIndex]);
        }

        /// <summary>
        /// Cancel Active Directory sign in
        /// </summary>
        private void CancelActiveDirectorySignIn()
        {
            // The flag is set before asking AADManager to cancel, so it is already true when
            // Connect's blocked AD call returns.
            _activeDirectorySignInCancelled = true;
            AADManager.Instance.CancelSignIn();
        }

        /// <summary>
        /// Monitor sign out progress
        /// </summary>
        private IEnumerator MonitorSignOut()
        {
            while (!_isSignOutComplete)
            {
                yield return null;
            }

            // Sign out is treated as finished regardless of what happened in Disconnect, and the
            // panel returns to its signed-out state.
            _hasSignedIn = false;

            progressPanelVM.SetProgress(1f, true);

            SetSignInDetailsGroupBlocked(false);

            signInButton.interactable = true;

            if (!_isShareLinkPanel)
            {
                signOutButton.interactable = false;
            }

            ChangeSignInUIState();

            if (SignInStatusChanged != null)
            {
                SignInStatusChanged(false);
            }
        }

        private void ChangeSignInUIState()
        {
            // The share-link panel has no header or sign-in and sign-out sections to switch.
            if(_isShareLinkPanel)
            {
                return;
            }

            _headerText.text = _hasSignedIn ? "Signed In" : "Sign In";
            _signInUI.SetActive(!_hasSignedIn);
            _signOutUI.SetActive(_hasSignedIn);

            _adUIManager.SetSignedInState(_hasSignedIn);
        }

        private IEnumerator CheckOfflineLicenseStatus()
        {
            LicensingManager licensingManager = BaseLicensingManager.Instance;
            // Waits for the update coroutine, then also polls the refreshing flag until the
            // manager reports it is done.
            yield return CoroutineManager.Instance.StartCoroutine(licensingManager.UpdateOfflineLicenseFeatureStatus());
            while (licensingManager.RefreshingOfflineLicenseFeatureStatus)
            {
                yield return null;
            }

            // The dialog is shown only when at least one offline licence feature is known.
            if (licensingManager.AllOfflineLicenseFeatures.Count != 0)
            {
                // Show any expired or days remaining notifications
                _offlineLicensingDialogViewModel.ShowDialogPanel(true);
            }
        }
        private void OpenShareLinkSession()
        {
            // A session opens only when the application was booted as a share link.
            if (_isShareLinkPanel && BaseBootFilesManager.Instance.StartAsShareLink)
            {
                _lobbyVM.OpenSessionFromShareLink(BaseBootFilesManager.Instance.SessionData);
            }

        }

        private void KeyboardViewModel_KeyboardInvoked(KeyboardViewModel keyboardVM)
        {
            // Suggestions are given only for the username field, and only when there is at least
            // one remembered name.
            if(keyboardVM.InputField == userName && _userNames.Count > 0)
            {
                keyboardVM.SetSuggestions(_userNames);
            }
        }

        /// <summary>
        /// Enables or disables the contents of the signInDetailsGroup object
        /// </summary>
        /// <param name="blockSignIn">Whether to disable the signInDetailsGroup object</param>
        private void SetSignInDetailsGroupBlocked(bool blockSignIn)
        {
            // A blocked group also drops to half opacity to show it is inactive.
            signInDetailsGroup.interactable = !blockSignIn;
            signInDetailsGroup.alpha = blockSignIn ? 0.5f : 1.0f;
        }

        #endregion

        #region Unity Functions

        /// <summary>
        /// Remembered usernames are loaded from the USERS CSV in Start, grown in SignIn, and
        /// offered as keyboard suggestions.
        /// </summary>
        private readonly List<string> _userNames = new List<string>();

        private void Awake()
        {
            // The worker handlers are attached here so that they exist before any SignIn or
            // SignOut call.
            _adUIManager.Initialise(this);

            _signInWorker.DoWork += Connect;
            _signOutWorker.DoWork += Disconnect;
        }

        private void OnDestroy()
        {
            // CheckForAD reads this after its wait so that it does not touch the UI manager of a
            // destroyed panel.
            _isDestroyed = true;

            _signInWorker.DoWork -= Connect;
            _signOutWorker.DoWork -= Disconnect;

            // Removes the listeners that Start added.
            userName.onValueChanged.RemoveAllListeners();
            password.onValueChanged.RemoveAllListeners();

            KeyboardViewModel.KeyboardInvoked -= KeyboardViewModel_KeyboardInvoked;
        }

        private void Start()
        {
            // The stored list is split on commas. For example, "ann,bob" restores two names, and
            // an empty value adds none.
            string previousUsers = PlayerPrefs.GetString(USERS, string.Empty);
            if(!string.IsNullOrEmpty(previousUsers))
            {
                _userNames.AddRange(previousUsers.Split(','));
            }

            _name = PlayerPrefs.GetString(USER);
            // Decrypt reverses the Encrypt applied when the password was remembered in SignIn.
            _password = PlayerPrefs.GetString(PASSWORD).Decrypt();

            // Set the text manually so that the input field callbacks are invoked
            userName.text = _name;
            password.text = _password;

            // Closing the error panel does nothing further here.
            errorPanelVM.SetCloseAction(() => {});

            // The input listeners are not attached yet, so validity is computed directly from the
            // restored values to enable the button for remembered credentials.
            CheckIfValid();

            //Make sure we know, are we signed in or not
            _hasSignedIn = WebClientManager.Instance.IsSignedIn;

            // Update the UI To show previous signed in user or ready to use UI
            if (_hasSignedIn)
            {
                SetSignInDetailsGroupBlocked(true);
                signInButton.interactable = false;

                if (!_isShareLinkPanel)
                {
                    signOutButton.interactable = true;
                }

                _connectedAsText.text = _userName;
            }
            else
            {
                if (!_isShareLinkPanel)
                {
                    signOutButton.interactable = false;
                }
            }
            ChangeSignInUIState();

            // These keep _name and _password in step with the fields and re-check validity on
            // every edit.
            userName.onValueChanged.AddListener(name =>
            {
                _name = name;
                CheckIfValid();
            });

            password.onValueChanged.AddListener(pw =>
            {
                _password = pw;
                CheckIfValid();
            });

            // The share-link labels are filled from the boot session data only when the
            // application started as a share link.
            if (_isShareLinkPanel)
            {
                if (BaseBootFilesManager.Instance.StartAsShareLink)
                {
                    _shareLinkServerNameText.text = BaseBootFilesManager.Instance.SessionData.Server;
                    _shareLinkSessionNameText.text = BaseBootFilesManager.Instance.SessionData.Name;
                }
            }

            // The static keyboard event is unsubscribed in OnDestroy.
            KeyboardViewModel.KeyboardInvoked += KeyboardViewModel_KeyboardInvoked;
        }

        #endregion
    }
}
