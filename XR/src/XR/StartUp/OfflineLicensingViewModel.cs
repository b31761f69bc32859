/*
 * Drives an offline-licensing screen with two tabs: a status tab that reports which offline
 * licenses exist and when they expire, and a licensing tab where the user picks features with
 * toggles and then checks them out for offline work, returns them or extends them. The public
 * handlers switch the tab graphics and panels and start coroutines. Each coroutine sets the shared
 * progress panel to 0, waits on a LicensingManager coroutine, reads the manager's feature lists
 * only after that wait, and then updates the buttons, blocking panel and message or error panels.
 * OnEnable opens the status tab and limits the toggles to available features, and OnDisable
 * restores the external work-offline button.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;

namespace XR.StartUp
{
    public class OfflineLicensingViewModel : MonoBehaviour
    {
        /// <summary>
        /// Hidden while this view is enabled and shown again when it is disabled; both uses are
        /// null-checked, so it may be left unassigned.
        /// </summary>
        [SerializeField] GameObject _workOfflineButton;

        /// <summary>
        /// The two tab buttons each have an "on" graphic; the View methods keep exactly one graphic
        /// and one panel active at a time.
        /// </summary>
        [Header("Offline Licensing Mode Buttons")]
        [SerializeField] Button _offlineLicensesButton;
        [SerializeField] GameObject _offlineLicensesOnGraphic;
        [SerializeField] Button _offlineLicensingButton;
        [SerializeField] GameObject _offlineLicensingOnGraphic;
        
        [Header("Offline Licenses Content")]
        [SerializeField] GameObject _offlineLicensesPanel;
        [SerializeField] TextMeshProUGUI _offlineLicensesText;
        
        [Header("Offline Licensing Content")]
        [SerializeField] GameObject _offlineLicensingPanel;
        [SerializeField] GameObject _offlineLicensingContent;
        [SerializeField] TextMeshProUGUI _offlineLicensingErrorMessage;
        
        /// <summary>
        /// One toggle per feature type; MonitorTakeLicensesOffline reads them to build the checkout
        /// list, and ShowRetainedLicensingUI rewrites them to mirror stored offline licenses.
        /// </summary>
        [Header("Licensing Toggles")]
        [SerializeField] Toggle _visualization;
        [SerializeField] Toggle _factoryLayout;
        [SerializeField] Toggle _designReview;
        [SerializeField] Toggle _guidesOperator;

        [Header("Panels")]
        [SerializeField] GameObject _blockingPanel;
        [SerializeField] MessagePanelViewModel _messagePanel;
        [SerializeField] ProgressPanelViewModel _progressPanel;
        [SerializeField] ErrorPanelViewModel _errorPanel;
        [SerializeField] ErrorPanelViewModel _detailsErrorPanel;
        
        [Header("Buttons")]
        [SerializeField] Button _acquireLincensesButton;
        [SerializeField] Button _beginWorkOfflineButton;
        [SerializeField] Button _cancelWorkOfflineButton;
        [SerializeField] Button _extendOfflineButton;
        
        /// <summary>
        /// Raised after taking licenses offline and after returning them, but not after extending.
        /// </summary>
        public System.Action OnOfflineLicensesChanged;

        /// <summary>
        /// Assigned from BaseLicensingManager.Instance in Awake and Start; every coroutine
        /// dereferences it without a null check.
        /// </summary>
        LicensingManager _licensingManager;

        bool _licensesAcquired = false;
        bool _takeOffline = false;

        /// <summary>
        /// Replaced only once every selected feature has passed its license check, so it never
        /// holds a partly validated selection.
        /// </summary>
        List<EFeatureType> _featuresToTakeOffline = new List<EFeatureType>();

        /// <summary>
        /// Activates the status tab, then refreshes its text through a coroutine, so the text
        /// updates after the manager finishes.
        /// </summary>
        public void ViewRetainedLicensesStatus()
        {
            _offlineLicensesOnGraphic.SetActive(true);
            _offlineLicensingOnGraphic.SetActive(false);
            _offlineLicensesPanel.SetActive(true);
            _offlineLicensingPanel.SetActive(false);
            StartCoroutine(ShowRetainedLicensesStatusMessage());
        }

        /// <summary>
        /// Activates the licensing tab; ShowRetainedLicensingUI then decides which buttons and
        /// messages it shows.
        /// </summary>
        public void ViewRetainLicensesUI()
        {
            _offlineLicensesOnGraphic.SetActive(false);
            _offlineLicensingOnGraphic.SetActive(true);
            _offlineLicensesPanel.SetActive(false);
            _offlineLicensingPanel.SetActive(true);
            StartCoroutine(ShowRetainedLicensingUI());
        }

        public void RefreshOfflineLicenses()
        {
            StartCoroutine(ShowRetainedLicensesStatusMessage());
        }

        public void TakeLicensesOffline()
        {
            StartCoroutine(MonitorTakeLicensesOffline());
        }

        public void ReturnOfflineLicenses()
        {
            StartCoroutine(MonitorConvertOfflineToOnline());
        }

        public void ExtendOfflineLicenses()
        {
            StartCoroutine(MonitorExtendOfflineLicenses());
        }

        /// <summary>
        /// Deactivating the object triggers OnDisable, which shows the work-offline button again.
        /// </summary>
        public void Back()
        {
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Builds the selection from the toggles in a fixed order: Visualization, FactoryLayout,
        /// DesignReview, GuidesOperator.
        /// </summary>
        IEnumerator MonitorTakeLicensesOffline()
        {
            List<EFeatureType> featuresToCheckout = new List<EFeatureType>();

            if(_visualization.isOn)
            {
                featuresToCheckout.Add(EFeatureType.Visualization);
            }

            if(_factoryLayout.isOn)
            {
                featuresToCheckout.Add(EFeatureType.FactoryLayout);
            }

            if(_designReview.isOn)
            {
                featuresToCheckout.Add(EFeatureType.DesignReview);
            }

            if (_guidesOperator.isOn)
            {
                featuresToCheckout.Add(EFeatureType.GuidesOperator);
            }

            // An empty selection reports an error and exits before the progress panel is touched.
            if (featuresToCheckout.Count == 0)
            {
                _errorPanel.ShowError("Experience License Check", "No licenses selected to take offline");
                yield break;
            }

            _progressPanel.SetMessage("Acquiring Licenses");
            _progressPanel.SetProgress(0f);


            //Fail if any fail
            for (int i = 0; i < featuresToCheckout.Count; i++)
            {
                // Checks run one at a time, and IsValid is read only after each check finishes.
                // The first failing feature shows the manager's error and stops the whole
                // take-offline operation, so nothing is taken offline unless all selected features
                // pass.
                yield return StartCoroutine(_licensingManager.CheckFeatureLicense(featuresToCheckout[i]));

                if (!_licensingManager.IsValid)
                {
                    _errorPanel.ShowError("Experience License Check", _licensingManager.Error);
                    // Clearing the error stops a stale message from appearing on a later check.
                    _licensingManager.ClearError();
                    // Progress is set to 1 on the failure path too, so the progress display is
                    // finished before the coroutine exits.
                    _progressPanel.SetProgress(1f);
                    yield break;
                }
            }

            _featuresToTakeOffline = featuresToCheckout;

            yield return StartCoroutine(_licensingManager.MonitorTakeLicensesOffline(_featuresToTakeOffline));

            if (OnOfflineLicensesChanged != null)
            {
                OnOfflineLicensesChanged();
            }

            // Builds one line per returned feature. For example, two features give the header line
            // plus two "<name> is valid until <local time>" lines.
            List<System.Tuple<EFeatureType, System.DateTime>> licensesExpiryDates = _licensingManager.GetOfflineLicenseExpiryDates(_featuresToTakeOffline);
            string licensesMessage = "Licenses have been checked out for offline work.\n";
            for (int i = 0; i < licensesExpiryDates.Count; i++)
            {
                licensesMessage += _licensingManager.GetFeatureNameFromFeatureType(licensesExpiryDates[i].Item1) + " is valid until " + licensesExpiryDates[i].Item2.ToLocalTime() + "\n";
            }

            // This button pattern marks the offline state: Begin hidden, Cancel and Extend shown,
            // and the blocking panel on. The opposite pattern marks the state with no offline
            // licenses, and the other coroutines use the same two patterns.
            _beginWorkOfflineButton.gameObject.SetActive(false);
            _cancelWorkOfflineButton.gameObject.SetActive(true);
            _extendOfflineButton.gameObject.SetActive(true);
            _blockingPanel.SetActive(true);

            _progressPanel.SetProgress(1f);

            _messagePanel.ShowMessage("Offline Licensing", licensesMessage);


            yield return null;
        }

        /// <summary>
        /// Waits on the manager's return coroutine, raises the change event, and then restores the
        /// no-offline-licenses button state. This coroutine reads no result from the manager.
        /// </summary>
        IEnumerator MonitorConvertOfflineToOnline()
        {
            _progressPanel.SetMessage("Returning Licenses");
            _progressPanel.SetProgress(0f);

            yield return StartCoroutine(_licensingManager.MonitorConvertOfflineLicensesToOnline());

            if (OnOfflineLicensesChanged != null)
            {
                OnOfflineLicensesChanged();
            }

            _beginWorkOfflineButton.gameObject.SetActive(true);
            _cancelWorkOfflineButton.gameObject.SetActive(false);
            _extendOfflineButton.gameObject.SetActive(false);
            _blockingPanel.SetActive(false);

            _progressPanel.SetProgress(1f);

            yield return null;
        }


        /// <summary>
        /// Unlike take-offline, the summary lists the manager's currently valid offline features
        /// rather than _featuresToTakeOffline. It therefore still works when the view was reopened
        /// and no selection was made in this session.
        /// </summary>
        IEnumerator MonitorExtendOfflineLicenses()
        {
            _progressPanel.SetMessage("Extending Licenses");
            _progressPanel.SetProgress(0f);

            yield return StartCoroutine(_licensingManager.MonitorExtendOfflineLicenses());

            List<System.Tuple<EFeatureType, System.DateTime>> licensesExpiryDates = _licensingManager.GetOfflineLicenseExpiryDates(_licensingManager.ValidOfflineLicenseFeatures);
            string licensesMessage = "Licenses have been checked out for offline work.\n";
            for (int i = 0; i < licensesExpiryDates.Count; i++)
            {
                licensesMessage += _licensingManager.GetFeatureNameFromFeatureType(licensesExpiryDates[i].Item1) + " is valid until " + licensesExpiryDates[i].Item2.ToLocalTime() + "\n";
            }

            _progressPanel.SetProgress(1f);

            _messagePanel.ShowMessage("Offline Licensing", licensesMessage);

            yield return null;
        }

        /// <summary>
        /// Decides what the licensing tab shows from the refreshed offline-license state: stored
        /// licenses found, user-based licensing off, not signed in, offline licensing unsupported,
        /// or ready to begin.
        /// </summary>
        IEnumerator ShowRetainedLicensingUI()
        {
            _progressPanel.SetMessage("Updating Information");
            _progressPanel.SetProgress(0f);

            // Refreshes the manager's offline status first, so every list read below reflects the
            // current state.
            yield return StartCoroutine(_licensingManager.UpdateOfflineLicenseFeatureStatus());

            //Check to see if we have invalid licenses where we should re-request (Only if settings match.)
            if(_licensingManager.OfflinePlayerPrefsMatch)
            {
                if(_licensingManager.MissingOfflineLicenseFeatures.Count > 0)
                {
                    yield return StartCoroutine(_licensingManager.MonitorReacquireMissingOfflineLicenses());
                }
            }

            // These are snapshots of the manager's lists at this point; only allExpiredFeatures is
            // re-read later.
            List<EFeatureType> allOfflineFeaturesPresent = _licensingManager.AllOfflineLicenseFeatures;
            List<EFeatureType> validOfflineFeatures = _licensingManager.ValidOfflineLicenseFeatures;
            List<EFeatureType> allExpiredFeatures = _licensingManager.ExpiredOfflineLicenseFeatures;
            List<System.Tuple<EFeatureType, string>> failedLicenseFeatures = _licensingManager.MissingOfflineLicenseFeatures;

            

            // The lambda captures the local variable, not its value, so the reassignment of
            // allExpiredFeatures below is what gets removed when the message panel closes.
            _messagePanel.SetCloseAction(() =>
            {
                _licensingManager.RemoveExpiredOfflineLicenses(allExpiredFeatures);
            });

            // Defaults to showing the toggles with no error text; the branches below hide the
            // content and show a reason where needed.
            _offlineLicensingContent.SetActive(true);
            _offlineLicensingErrorMessage.gameObject.SetActive(false);

            // Must run before OfflinePlayerPrefsFound is read, because that flag depends on this
            // check.
            _licensingManager.CheckOfflinePrefsValid();
            if (_licensingManager.OfflinePlayerPrefsFound)
            {
                // Clears all toggles and then switches on only the features present in stored
                // offline licenses, so the toggles mirror the stored set. The switch has no
                // default, so any other feature type changes no toggle.
                _visualization.isOn = false;
                _factoryLayout.isOn = false;
                _designReview.isOn = false;
                _guidesOperator.isOn = false;
                for (int j = 0; j < allOfflineFeaturesPresent.Count; j++)
                {
                    switch (allOfflineFeaturesPresent[j])
                    {
                        case EFeatureType.Visualization:
                            {
                                _visualization.isOn = true;
                                break;
                            }
                        case EFeatureType.FactoryLayout:
                            {
                                _factoryLayout.isOn = true;
                                break;
                            }
                        case EFeatureType.DesignReview:
                            {
                                _designReview.isOn = true;
                                break;
                            }
                        case EFeatureType.GuidesOperator:
                            {
                                _guidesOperator.isOn = true;
                                break;
                            }
                    }
                }

                // When the stored settings match, the licenses can be managed here. Otherwise the
                // text explains which sign-in is needed to change them.
                if (_licensingManager.OfflinePlayerPrefsMatch)
                {
                    if(failedLicenseFeatures.Count > 0)
                    {
                        // A second reacquire attempt if features are still missing; the expired
                        // list is then re-read so both the message and the close action use the
                        // updated state.
                        yield return StartCoroutine(_licensingManager.MonitorReacquireMissingOfflineLicenses());

                        allExpiredFeatures = _licensingManager.ExpiredOfflineLicenseFeatures;
                    }

                    if (allExpiredFeatures.Count > 0)
                    {
                        string licensesExpiryDateString = GetLicensesExpiryDateString();

                        // Equal counts mean every license has expired. For example, 2 present and
                        // 2 expired gives the re-acquire message and the begin state, and the
                        // early exit skips the offline-state buttons below.
                        if (allExpiredFeatures.Count == allOfflineFeaturesPresent.Count)
                        {
                            _messagePanel.ShowMessage("Offline Licensing", "All offline licenses have expired, in order to perform offline work you will need to re-acquire offline licenses.\n" + licensesExpiryDateString);
                            _beginWorkOfflineButton.gameObject.SetActive(true);
                            _cancelWorkOfflineButton.gameObject.SetActive(false);
                            _extendOfflineButton.gameObject.SetActive(false);
                            _blockingPanel.SetActive(false);

                            _progressPanel.SetProgress(1f);
                            yield break;
                        }
                        else
                        {
                            // Names the expired features separated by commas. For example, two
                            // expired features give "The following licenses have expired: A, B."
                            // followed by the expiry lines.
                            string expiredLicenseMessage = "The following licenses have expired: ";
                            for (int i = 0; i < allExpiredFeatures.Count; i++)
                            {
                                expiredLicenseMessage += _licensingManager.GetFeatureNameFromFeatureType(allExpiredFeatures[i]);
                                if (i + 1 < allExpiredFeatures.Count)
                                {
                                    expiredLicenseMessage += ", ";
                                }
                            }

                            expiredLicenseMessage += ". Please review your offline license settings, and re-acquire the licenses which have expired.\n";

                            _messagePanel.ShowMessage("Offline Licensing", expiredLicenseMessage + licensesExpiryDateString);
                        }
                    }

                    // Reached when no licenses expired or only some did, so the view stays in the
                    // offline state.
                    _beginWorkOfflineButton.gameObject.SetActive(false);
                    _cancelWorkOfflineButton.gameObject.SetActive(true);
                    _extendOfflineButton.gameObject.SetActive(true);
                    _blockingPanel.SetActive(true);
                }
                else
                {
                    //Already working offline, need to check the mode so we know what user to be
                    if (_licensingManager.IsWorkingOffline) //Means Licensing is the Mode, can not make changes...
                    {
                        _offlineLicensingContent.SetActive(false);
                        _offlineLicensingErrorMessage.gameObject.SetActive(true);

                        // The server name comes from the FileCacheManager's current server cache
                        // and is shown with the licensing user so the user knows where to
                        // reconnect.
                        string serverName = Managers.Get<FileCacheManager>().CurrentServerCache.ServerName;
                        string userName = _licensingManager.OfflineLicensingUser;
                        _offlineLicensingErrorMessage.text = "Offline licensing already present, in order to change offline licenses, reconnect to '" + serverName + "' as '" + userName + "'";
                    }
                    else //Must be connected to content, need to switch user to offline licensing user
                    {
                        // Shows the begin state but hides the toggles, so the user must sign in as
                        // the licensing user before changing anything.
                        _beginWorkOfflineButton.gameObject.SetActive(true);
                        _cancelWorkOfflineButton.gameObject.SetActive(false);
                        _extendOfflineButton.gameObject.SetActive(false);
                        _blockingPanel.SetActive(false);

                        string userName = _licensingManager.OfflineLicensingUser;

                        _offlineLicensingContent.SetActive(false);
                        _offlineLicensingErrorMessage.gameObject.SetActive(true);
                        _offlineLicensingErrorMessage.text = "Offline licenses detected from this web service. Sign in as the user responsible for these offline licenses for the ability to change them.\n\n" +
                                                        "Sign in as '" + userName + "' to access the offline licensing options.";
                    }
                }
            }
            else if (!_licensingManager.UserBasedLicensing)
            {
                _offlineLicensingContent.SetActive(false);
                _offlineLicensingErrorMessage.gameObject.SetActive(true);
                _offlineLicensingErrorMessage.text = "In order to request offline licenses, first connect to a web service that is using User Based Licensing";
            }
            else if (!WebClientManager.Instance.IsSignedIn)
            {
                _offlineLicensingContent.SetActive(false);
                _offlineLicensingErrorMessage.gameObject.SetActive(true);
                _offlineLicensingErrorMessage.text = "Sign in to begin the process of requesting offline licenses";
            }
            else if (!_licensingManager.RetainLicensesPossible)
            {
                _offlineLicensingContent.SetActive(false);
                _offlineLicensingErrorMessage.gameObject.SetActive(true);
                _offlineLicensingErrorMessage.text = "In order to request offline licenses, first connect to a web service that has offline licensing capability";
            }
            else
            {
                _beginWorkOfflineButton.gameObject.SetActive(true);
                _cancelWorkOfflineButton.gameObject.SetActive(false);
                _extendOfflineButton.gameObject.SetActive(false);
                _blockingPanel.SetActive(false);
            }

            _progressPanel.SetProgress(1f);

            yield return null;
        }

        /// <summary>
        /// Builds the status tab text after refreshing the manager's state and reacquiring missing
        /// licenses when the settings match.
        /// </summary>
        IEnumerator ShowRetainedLicensesStatusMessage()
        {
            _progressPanel.SetMessage("Updating Information");
            _progressPanel.SetProgress(0f);

            yield return StartCoroutine(_licensingManager.UpdateOfflineLicenseFeatureStatus());

            //Check to see if we have invalid licenses where we should re-request (Only if settings match.)
            if (_licensingManager.OfflinePlayerPrefsMatch)
            {
                if (_licensingManager.MissingOfflineLicenseFeatures.Count > 0)
                {
                    yield return StartCoroutine(_licensingManager.MonitorReacquireMissingOfflineLicenses());
                }
            }

            List<EFeatureType> allOfflineFeaturesPresent = _licensingManager.AllOfflineLicenseFeatures;
            List<EFeatureType> validOfflineFeatures = _licensingManager.ValidOfflineLicenseFeatures;
            List<EFeatureType> allExpiredFeatures = _licensingManager.ExpiredOfflineLicenseFeatures;
            // Built before expired licenses are removed, so expired entries still appear in the
            // text marked "(Expired)".
            string licensesExpiryDateString = GetLicensesExpiryDateString();

            string statusMessage = "";
            // Picks one of four headers: all expired, some expired, licenses present with none
            // expired, or none detected. For example, 3 present and 1 expired gives the "one or
            // more licenses have expired" header.
            if (allExpiredFeatures.Count > 0)
            {
                if(allExpiredFeatures.Count == allOfflineFeaturesPresent.Count)
                {
                    statusMessage = "Offline licenses have been detected, all licenses have expired, all expired offline licenses will automatically be removed.\n";
                }
                else
                {
                    statusMessage = "Offline licenses have been detected, one or more licenses have expired, expired offline licenses will automatically be removed.\n";
                }

                // Unlike the licensing tab, which waits for the message panel to close, this
                // removes expired licenses immediately.
                _licensingManager.RemoveExpiredOfflineLicenses(allExpiredFeatures);
            }
            else if (allOfflineFeaturesPresent.Count > 0)
            {
                statusMessage = "Offline licenses have been detected.\n";
            }
            else
            {
                statusMessage = "No offline licenses have been detected.\n";
            }

            _offlineLicensesText.text = statusMessage + licensesExpiryDateString;

            _progressPanel.SetProgress(1f);

            yield return null;
        }

        /// <summary>
        /// Lists the valid features with their own expiry dates, followed by the missing features.
        /// Every missing feature shares the single MissingOfflineLicensesExpiryDate, and the result
        /// is empty when both lists are empty.
        /// </summary>
        string GetLicensesExpiryDateString()
        {
            List<EFeatureType> allOfflineFeaturesPresent = _licensingManager.AllOfflineLicenseFeatures;
            List<System.Tuple<EFeatureType, System.DateTime>> licenseExpiryDates = _licensingManager.GetOfflineLicenseExpiryDates(_licensingManager.ValidOfflineLicenseFeatures);
            List<System.Tuple<EFeatureType, string>> failedLicenseFeatures = _licensingManager.MissingOfflineLicenseFeatures;
            System.DateTime missingExpiryDate = _licensingManager.MissingOfflineLicensesExpiryDate;

                

            string licensesExpiryDateString = "";
            for (int j = 0; j < licenseExpiryDates.Count; j++)
            {
                licensesExpiryDateString += _licensingManager.GetFeatureNameFromFeatureType(licenseExpiryDates[j].Item1) + " is valid until " + licenseExpiryDates[j].Item2.ToLocalTime();

                //Expired?
                if(licenseExpiryDates[j].Item2 < System.DateTime.UtcNow)
                {
                    licensesExpiryDateString += " (Expired)";
                }

                licensesExpiryDateString += "\n";
            }

            for (int j = 0; j < failedLicenseFeatures.Count; j++)
            {
                // For example, one missing feature adds "<name> is valid until <local time>
                // (Missing)".
                licensesExpiryDateString += _licensingManager.GetFeatureNameFromFeatureType(failedLicenseFeatures[j].Item1) + " is valid until " + missingExpiryDate.ToLocalTime();
                licensesExpiryDateString += " (Missing)";
                licensesExpiryDateString += "\n";
            }

            return licensesExpiryDateString;
        }

        void Awake()
        {
            // Unity runs Awake before OnEnable, so the manager is assigned by the time OnEnable
            // reads it.
            _licensingManager = BaseLicensingManager.Instance;
        }

        // Start is called before the first frame update
        void Start()
        {
            // Assigns the same instance again once the first frame starts.
            _licensingManager = BaseLicensingManager.Instance;
        }

        /// <summary>
        /// Each enable opens the status tab, which starts its refresh coroutine, and then sets each
        /// toggle's interactability from the manager's availability flags.
        /// </summary>
        private void OnEnable()
        {
            if(_workOfflineButton != null)
            {
                _workOfflineButton.SetActive(false);
            }

            ViewRetainedLicensesStatus();

            // Calls the singleton directly; the field holds the same instance once Awake has run.
            BaseLicensingManager.Instance.CheckOfflinePrefsValid();

            bool visualization = _licensingManager.IsVisualizationAvailable;
            bool factoryLayout = _licensingManager.IsFactoryLayoutAvailable;
            bool designReview = _licensingManager.IsDesignReviewAvailable;
            bool guidesOperator = _licensingManager.IsGuidesOperatorAvailable;

            // A feature that is unavailable is both locked and switched off, so a stale selection
            // cannot be taken offline.
            _visualization.interactable = visualization;
            if(!visualization)
            {
                _visualization.isOn = false;
            }

            _factoryLayout.interactable = factoryLayout;
            if (!factoryLayout)
            {
                _factoryLayout.isOn = false;
            }

            _designReview.interactable = designReview;
            if (!designReview)
            {
                _designReview.isOn = false;
            }

            _guidesOperator.interactable = guidesOperator;
            if (!guidesOperator)
            {
                _guidesOperator.isOn = false;
            }
        }

        private void OnDisable()
        {
            if (_workOfflineButton != null)
            {
                _workOfflineButton.SetActive(true);
            }
        }
    }
}
