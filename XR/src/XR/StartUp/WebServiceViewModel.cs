using System;
using System.Collections;
using System.Collections.Generic;
using Solrelia.BootFiles;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;
using XR.Keyboard;
using XR.ManageCache;
using XR.Utility;

namespace XR.StartUp
{
	public class WebServiceViewModel : MonoBehaviour
	{
		[SerializeField]
		private TextMeshProUGUI errorText = null;

		[SerializeField]
		private Toggle localToggle = default;
		[SerializeField]
		private Toggle defaultToggle = default;
		[SerializeField]
		private Toggle customToggle = default;
		[SerializeField]
		private Toggle configFileToggle = default;

		[SerializeField]
		private ConfigURLListingRow openConfigURLSelectionPanelButton = default;

		[SerializeField]
		private ConfigURLSelectionPanel configFileURLSelectionPanel = default;

		[SerializeField]
		private TMP_InputField customUrl = null;

		[SerializeField]
		private GameObject exitButton = null;

		[SerializeField]
		private GameObject backButton = null;

		[SerializeField]
		private ProgressPanelViewModel progressBar = null;

		[SerializeField]
		private Button workOfflineButton = default;

		[SerializeField]
		private GameObject _offlineModeUI = default;

		[SerializeField]
		private OfflineLicensingViewModel _offlineLicensingViewModel = default;

		[SerializeField]
		private GameObject _ignoreProxyIndicator = default;

		[SerializeField, Header("Server Cache Selection")]
		private CacheSelectionPanel _cacheSelectionPanel = default;

		private const string CUSTOM_URLS = "CustomURLs";

		private Action<bool> _callback = null;

		//hack hack hack:
		//on startup error (http code 403 error 10003) auto retry connection
		private readonly List<string>             _urls = new List<string>(50);
		/// <summary>
		/// Set to true again after every success or terminal failure, so only a failure directly
		/// after an automatic retry skips a further retry.
		/// </summary>
		private          bool                     _autoRetryOnStartupError = true;
		/// <summary>
		/// Delay in seconds before AutomaticRetryConnection calls Apply again, which re-reads the
		/// toggles and starts a new validation.
		/// </summary>
		private          float                    _autoRetryDelayTime      = 10.0f;
		private          List<ServerCacheHandler> _offlineCapableCaches    = new List<ServerCacheHandler>();

		private bool isPreDefinedURLsToggleLayout;

		//The file cache manager responsible for downloading and storing the contents of the video server file cache so that
		//it can be accessed when working offline
		private FileCacheManager _fileCacheManager;

		public void Show(Action<bool> callback, bool hasExitButton = true)
		{
			_callback = callback;

			// The exit and back buttons are mutually exclusive; exactly one of them is shown.
			this.exitButton.SetActive(hasExitButton);
			this.backButton.SetActive(!hasExitButton);

			this.errorText.text = BaseLicensingManager.Instance.Error;

			//hack hack hack:
			// checking if PreDefinedURLs is null because we are currently transitioning form using
			// the property to using an interface.
			if (ApplicationManager.Instance.PreDefinedURLs != null)
			{
				if (ApplicationManager.Instance.PreDefinedURLs.Length == 0)
				{
					ShowDefaultToggleLayout();
				}
				else
				{
					ShowPreDefinedURLsToggleLayout();
				}
			}
			else
			{
				ShowDefaultToggleLayout();
			}

			SetConnectionUIState();

			// Also refreshes _offlineCapableCaches, which Apply later uses to choose the offline
			// cache.
			bool isLocalToggleEnabled = CheckLocalToggleAvailability();

			//There is a setting where we always want to override this setting without user confirmation and always turn local working off.
			if (WebClientManager.Instance != null && WebClientManager.Instance.IsEnabled)
			{
				this.localToggle.isOn = false;
			}
			else if (isLocalToggleEnabled)
			{
				this.localToggle.isOn = true;
				this.defaultToggle.isOn = false;
				this.customToggle.isOn = false;
			}

			_ignoreProxyIndicator.SetActive(ApplicationManager.Instance.UseNullProxy);

			this.gameObject.SetActive(true);
		}

		public void OnCustomWebToggle(bool isOn)
		{
			this.customUrl.interactable = isOn;
			// An empty field is seeded with a scheme prefix, so a typed host name becomes an
			// absolute URL.
			if (this.customUrl.text.Length == 0)
			{
				this.customUrl.text = "http://";
			}
		}

		public void OnConfigFileToggleChanged(bool isOn)
		{
			openConfigURLSelectionPanelButton.gameObject.SetActive(isOn);

			// Ensure when selecting the toggle there is a pre-defined URL selected.
			if (isOn && !openConfigURLSelectionPanelButton.HasLinkedContent)
			{
				if (ApplicationManager.Instance.PreDefinedURLs != null
				    && ApplicationManager.Instance.PreDefinedURLs.Length > 0
				    && ApplicationManager.Instance.PreDefinedURLs[0] != null)
				{
					openConfigURLSelectionPanelButton.SetText(ApplicationManager.Instance.PreDefinedURLs[0],
						configFileURLSelectionPanel);
				}
			}
		}

		public void ConfigFileURLSelected(ConfigurationFileURL configurationFileURL)
		{
			CloseConfigURLSelectionPanel();
			openConfigURLSelectionPanelButton.SetText(configurationFileURL, configFileURLSelectionPanel);
		}

		public void Apply()
		{
			if (this.localToggle.isOn)
			{
				// With exactly one offline-capable cache it is used directly; zero or several open
				// the selection panel.
				if (_offlineCapableCaches.Count == 1)
				{
					OnOfflineServerCacheSelected(_offlineCapableCaches[0]);
				}
				else
				{
					_cacheSelectionPanel.ShowCacheListing(_offlineCapableCaches, OnOfflineServerCacheSelected, null, null, true, false);
				}
			}
			else
			{
				string customUrl = string.Empty;
				if (this.customToggle.isOn)
				{
					customUrl = this.customUrl.text;

					// Only absolute, well-formed URLs are accepted; relative or empty input stops
					// here with an error and nothing is connected.
					if (string.IsNullOrEmpty(customUrl) || !Uri.IsWellFormedUriString(customUrl, UriKind.Absolute))
					{
						this.errorText.text = "Please enter a valid URL address.";
						return;
					}
				}
				else if (configFileToggle.isOn)
				{
					customUrl = openConfigURLSelectionPanelButton.URL;

					if (!Uri.IsWellFormedUriString(customUrl, UriKind.Absolute))
					{
						this.errorText.text = "Please choose a valid URL address.";
						return;
					}
				}

				//Use the default if no url provided for from the UI.
				if (string.IsNullOrEmpty(customUrl))
				{
					customUrl = "https://service.example";
				}

				//If this has not been instantiated we do it here before trying to set enable = false.
				WebClientManager.Create(customUrl);

				WebClientManager.Instance.SetEnabled(true);
				this.progressBar.ShowProgress("Connecting to Web Service...", null, true);
				StartCoroutine(PerformTVPUrlValidateCheck());
			}
		}

		public void Exit()
		{
			this.gameObject.SetActive(false);
			//Send Negative response...
			_callback(false);
		}

		public void ViewWorkOfflinePanel()
		{
			_offlineModeUI.SetActive(true);
		}

		public void OpenConfigURLSelectionPanel()
		{
			workOfflineButton.gameObject.SetActive(false);
			configFileURLSelectionPanel.gameObject.SetActive(true);
			configFileURLSelectionPanel.Initialise();
		}

		public void CloseConfigURLSelectionPanel()
		{
			workOfflineButton.gameObject.SetActive(true);
			configFileURLSelectionPanel.gameObject.SetActive(false);
		}

		private void OnOfflineServerCacheSelected(ServerCacheHandler serverCacheHandler)
		{
			// Set the file cache manager to use the selected cache.
			_fileCacheManager.ChangeServerCache(serverCacheHandler);
			_cacheSelectionPanel.CloseSelectionPanel();

			BeginOfflineWorking();
		}

		private void BeginOfflineWorking()
		{
			// Offline working needs an instance to disable; Create is given the default address
			// only so that one exists.
			if (WebClientManager.Instance == null)
			{
				WebClientManager.Create("https://service.example");
			}

			// Disabled before the offline status is set, so the web client is off before the
			// callback runs.
			WebClientManager.Instance.SetEnabled(false);

			BaseLicensingManager.Instance.SetWorkOfflineStatus(true);

			this.gameObject.SetActive(false);

			_callback(true);

			// Must set TVP to offline manually, since this was earlier bypassed.
			// Must invoke this event here, because we now have mechanisms in place to prevent infinite recursion to this call.
			ApplicationManager.Instance.NotifyTVPConnectionChanged();
		}

		private IEnumerator PerformTVPUrlValidateCheck()
		{
			bool automaticRetry = false;

			//Start the request.
			BaseLicensingManager.Instance.StartTVPValidateRequest();

			//Yield a safety timeout...
			float waitUntil = Time.time + 30f;
			// Polls once per frame for up to 30 seconds of Time.time; on timeout the request is
			// aborted and the IsValid and Error checks below decide the result.
			while (BaseLicensingManager.Instance.IsChecking)
			{
				if (Time.time > waitUntil)
				{
					BaseLicensingManager.Instance.AbortValidateTVP();
					break;
				}

				yield return null;
			}

			if (BaseLicensingManager.Instance.IsValid)
			{
				BaseLicensingManager.Instance.RefreshClientFunctionality();

				// if this does not return false, then we are processing the request and we need to wait until it is false to continue.
				yield return new WaitWhile(() => { return BaseLicensingManager.Instance.IsProcessing; });

				BaseLicensingManager.Instance.WriteTVPLicensingVersionToPlayerPrefs();
				localToggle.interactable = CheckLocalToggleAvailability();

				progressBar.ShowProgress("Requesting Client Preferences...", null, true);
				PreferenceManager.Instance.BeginRefresh();
				yield return new WaitWhile(() => { return PreferenceManager.Instance.IsProcessing; });

				//hack hack hack
				if (customToggle.isOn)
				{
					//Store connection in list
					string customUrl = this.customUrl.text;
					// Remembers the URL only after the server validated it, keeping at most 50
					// entries, and persists the list as CSV for keyboard suggestions on later
					// runs.
					_urls.Append(customUrl, 50);
					PlayerPrefs.SetString(CUSTOM_URLS, _urls.ToCSV());
					ApplicationManager.Instance.UseCustomWebService(customUrl);
				}
				else if (configFileToggle.isOn)
				{
					string customUrl = this.openConfigURLSelectionPanelButton.URL;
					ApplicationManager.Instance.UseCustomWebService(customUrl);
				}
				else
				{
					ApplicationManager.Instance.UseDefaultWebService();
				}

				//Immediately perform the license check, as this nicely covers the potential issue of not actually being
				//able to authenticate or connect to the licensing service.
				//Perhaps all things considered, the app will not start-up at all.
				yield return StartCoroutine(PerformLicenseCheck());

				this.progressBar.SetProgress(1.0f, true);

				//If this point is reached startup has not failed and we don't need to auto-retry on error.
				_autoRetryOnStartupError = true;

				// The panel is hidden only when licensing is still valid; the callback runs either
				// way.
				if (BaseLicensingManager.Instance.IsValid)
				{
					this.gameObject.SetActive(false);
				}

				// invoking callback will close the web service panel and allow instances an opportunity
				// to refresh data based on new connection etc
				_callback(true);
			}
			else if (!string.IsNullOrEmpty(BaseLicensingManager.Instance.Error)
			         && BaseLicensingManager.Instance.Error.EndsWith("(403) StartupInProgress."))
			{
				//Ran out of waiting to validate server health...
				if (_autoRetryOnStartupError)
				{
					_autoRetryOnStartupError = false;
					automaticRetry           = true; //retry connection and get a fresh response.
				}
				else
				{
					//It failed for a second time.
					_autoRetryOnStartupError = true;
					this.progressBar.SetProgress(1.0f, true);
				}
			}
			else
			{
				//If an error occurred something went wrong.
				string response = BaseLicensingManager.Instance.Error;
				// Leaves the progress bar up for 5 seconds before the error text is shown.
				yield return new WaitForSeconds(5.0f);    //Move onto error after 5s of processing in progressbar.
				this.errorText.text = response;

				_autoRetryOnStartupError = true;
				this.progressBar.SetProgress(1.0f, true);
			}

			// A 403 StartupInProgress error gets exactly one automatic retry: the first failure
			// clears _autoRetryOnStartupError and schedules Apply again, and a second failure sets
			// it back to true and ends the progress bar, so the next manual attempt is allowed one
			// retry again.
			if (automaticRetry)
			{
				StartCoroutine(AutomaticRetryConnection(_autoRetryDelayTime));
			}
			else
			{
				//Normal behaviour...
				ApplicationManager.Instance.NotifyTVPConnectionChanged();
			}
		}

		//License check based on user login. Since application type check has successfully completed to have gotten  up to here
		// the refresh token is still valid and will authorize, a call to GetAvailableUserFeatures to get the list of user features.
		private IEnumerator PerformLicenseCheck()
		{
			// User-based licensing requests the user features without waiting for them; only
			// device licensing is polled until done.
			if (BaseLicensingManager.Instance.UserBasedLicensing)
			{
				BaseLicensingManager.Instance.SetWorkOfflineStatus(false);
				BaseLicensingManager.Instance.GetAvailableUserFeatures();
			}

			//Perform Device licensing
			else
			{
				//We can authenticate, lets send a license request...
				BaseLicensingManager.Instance.StartLicenseRequest();

				//Wait until the license request is done...
				while (BaseLicensingManager.Instance.IsChecking)
				{
					yield return null;
				}

				//If the request is valid...
				if (BaseLicensingManager.Instance.IsValid)
				{
					BaseLicensingManager.Instance.SetWorkOfflineStatus(false);

					this.progressBar.SetProgress(1.0f, true);
				}
				else
				{
					this.errorText.text = BaseLicensingManager.Instance.Error;

					_autoRetryOnStartupError = true;
					this.progressBar.SetProgress(1.0f, true);
				}
			}

			yield return null;
		}

		private void KeyboardViewModel_KeyboardInvoked(KeyboardViewModel keyboardVM)
		{
			if (keyboardVM.InputField == customUrl)
			{
				if (_urls.Count > 0)
				{
					// Suggestions are offered only for the custom URL field and only when stored
					// URLs exist.
					keyboardVM.SetSuggestions(_urls);
				}
			}
		}

		/// <summary>
		/// Waits for the given delay and then tries to connect again.
		/// </summary>
		private IEnumerator AutomaticRetryConnection(float delayTime)
		{
			yield return new WaitForSeconds(delayTime);
			Apply();
		}

		/// <summary>
		/// Show the url selection layout where the user can pick between TVP hosted url or custom url.
		/// </summary>
		private void ShowDefaultToggleLayout()
		{
			defaultToggle.gameObject.SetActive(true);
			customToggle.gameObject.SetActive(true);
			configFileToggle.gameObject.SetActive(false);

			// We want the custom url to be enabled and editable by default. Applicable if the PreDefinedURLs is not available
			customToggle.isOn = true;
			customUrl.gameObject.SetActive(true);
			isPreDefinedURLsToggleLayout = false;
		}

		/// <summary>
		/// Show the url selection layout that has the ConfigFile being the only option.
		/// </summary>
		private void ShowPreDefinedURLsToggleLayout()
		{
			defaultToggle.gameObject.SetActive(false);
			customToggle.gameObject.SetActive(false);
			configFileToggle.gameObject.SetActive(true);
			configFileToggle.isOn = true;
			customUrl.gameObject.SetActive(false);
			isPreDefinedURLsToggleLayout = true;
		}

		private void OnOfflineLicensesChanged()
		{
			// UI state is recomputed only when offline working has become unavailable.
			if (!CheckLocalToggleAvailability())
			{
				SetConnectionUIState();
			}
		}

		private void SetConnectionUIState()
		{
			string customUrl = ApplicationManager.Instance.CustomUrl;

			if (!string.IsNullOrEmpty(customUrl))
			{
				if (isPreDefinedURLsToggleLayout)
				{
					// See if we can match the URL to one from the config file.
					ConfigurationFileURL configurationFileURL = null;
					if (ApplicationManager.Instance.PreDefinedURLs != null)
					{
						foreach (ConfigurationFileURL predefinedURL in ApplicationManager.Instance.PreDefinedURLs)
						{
							if (customUrl == predefinedURL.Name)
							{
								configurationFileURL = predefinedURL;
								break;
							}
						}
					}

					// The button keeps its previous text when the stored custom URL matches no
					// pre-defined URL by name.
					if (configurationFileURL != null && ApplicationManager.Instance.PreDefinedURLs.Length != 0)
					{
						openConfigURLSelectionPanelButton.SetText(configurationFileURL, configFileURLSelectionPanel);
					}
				}
				else
				{
					this.defaultToggle.isOn = false;
					this.customToggle.isOn = true;
					this.customUrl.text = customUrl;
				}
			}
			else
			{
				// No custom URL was set, pick the default URL
				this.defaultToggle.isOn = true;
				this.customToggle.isOn = false;
			}
		}

		private bool CheckLocalToggleAvailability()
		{
			bool isLocalToggleEnabled = false;

			// Replaces the cached list on every call, so Apply always uses the caches returned by
			// the latest check.
			_offlineCapableCaches = BaseLicensingManager.Instance.GetOfflineCapableServerCaches();
			isLocalToggleEnabled = _offlineCapableCaches.Count != 0;

			this.localToggle.interactable = isLocalToggleEnabled;

			return isLocalToggleEnabled;
		}

		private void Start()
		{
			_fileCacheManager = Managers.Get<FileCacheManager>();

			_offlineLicensingViewModel.OnOfflineLicensesChanged = OnOfflineLicensesChanged;

			//Build list of Urls stored in playerPrefs.
			string connections = PlayerPrefs.GetString(CUSTOM_URLS, string.Empty);
			if (!string.IsNullOrEmpty(connections))
			{
				// Splitting on ',' means a stored URL that itself contains a comma comes back as
				// several entries.
				_urls.AddRange(connections.Split(','));
			}

			KeyboardViewModel.KeyboardInvoked += KeyboardViewModel_KeyboardInvoked;

			// Make sure we set the open ConfigView button visibility after everything is set as it default is hidden.
			OnConfigFileToggleChanged(configFileToggle.isOn);
		}

		private void OnDestroy()
		{
			// Unsubscribes from the static event so the destroyed panel no longer receives
			// keyboard callbacks.
			KeyboardViewModel.KeyboardInvoked -= KeyboardViewModel_KeyboardInvoked;
		}
	}
}
