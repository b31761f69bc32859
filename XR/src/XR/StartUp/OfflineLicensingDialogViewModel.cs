/*
 * Shows a dialog that summarises the offline licenses on this machine and lets the user keep,
 * return or extend them. ShowDialogPanel hides the buttons, activates the object and starts a
 * coroutine. That coroutine refreshes license status from the licensing manager singleton and,
 * when player prefs match, reacquires missing licenses. It then builds the message text and picks
 * the button layout. Returning and extending each run a licensing-manager coroutine between
 * progress values 0 and 1. Extending then re-reads the status, shows a summary message and
 * rebuilds the dialog through ShowDialogPanel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.General;
using XR.ManageCache;
using XR.Utility;
using XR.External;

namespace XR.StartUp
{
    public class OfflineLicensingDialogViewModel : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _messageText;
        [SerializeField] private MessagePanelViewModel _messagePanelViewModel;

        [Header("Server Cache Info")]
        [SerializeField] private CacheSelectionRow _serverCacheEntry;

        [Header("Buttons")]
        [SerializeField] private GameObject _allButtonOptions;
        [SerializeField] private GameObject _buttonOptions;
        [SerializeField] private Button _returnLicensesButton;
        [SerializeField] private Button _extendLicensesButton;
        [SerializeField] private GameObject _keepLicensesButton;
        [SerializeField] private GameObject _continueButton;
        [SerializeField] private GameObject _offlineContinueButton;

        [Header("ProgressPanel")]
        [SerializeField] private ProgressPanelViewModel _progressPanelVM;

        bool _showingAsOffline;

        public void ShowDialogPanel(bool asOfflineUser = false)
        {
            // Hiding the whole button area first means stale buttons cannot be pressed while the
            // coroutine is still gathering license data; it is re-enabled only at the end of
            // MonitorProcessOfflineMessages.
            _allButtonOptions.SetActive(false);
            gameObject.SetActive(true);
            // Unity cannot start a coroutine on an inactive GameObject, so the SetActive(true)
            // above must come first.
            StartCoroutine(MonitorProcessOfflineMessages(asOfflineUser));
        }
        
        public void RemoveExpiredLicenses()
        {
            // Same removal as KeepLicenses, but the dialog stays open.
            BaseLicensingManager.Instance.RemoveExpiredOfflineLicenses(BaseLicensingManager.Instance.ExpiredOfflineLicenseFeatures);
        }

        public void ReturnLicenses()
        {
            StartCoroutine(MonitorConvertOfflineToOnline());
        }

        public void ExtendLicenses()
        {
            StartCoroutine(MonitorExtendLicenses());
        }

        public void KeepLicenses()
        {
            // Expired entries are removed before the dialog closes, so keeping leaves only the
            // unexpired offline licenses.
            BaseLicensingManager.Instance.RemoveExpiredOfflineLicenses(BaseLicensingManager.Instance.ExpiredOfflineLicenseFeatures);
            gameObject.SetActive(false);
        }

        private IEnumerator MonitorProcessOfflineMessages(bool asOfflineUser = false)
        {
            _progressPanelVM.SetMessage("Processing Offline Licenses");
            _progressPanelVM.SetProgress(0f);

            // SERVER CACHE
            ServerCacheHandler serverCacheEntry = Managers.Get<FileCacheManager>().CurrentServerCache;
            _serverCacheEntry.SetServerCache(serverCacheEntry, null, null);

            string offlineMessageString = "";
            string licensesMessageString = "";

            LicensingManager licensingManager = BaseLicensingManager.Instance;

            // The status lists read below are only current after this refresh completes.
            yield return StartCoroutine(licensingManager.UpdateOfflineLicenseFeatureStatus());

            // If player prefs do not match then an offline license should be acquired from an online machine.
            if (licensingManager.OfflinePlayerPrefsMatch && licensingManager.MissingOfflineLicenseFeatures.Count > 0)
            {
                // That coroutine ends by calling ShowDialogPanel(false), which starts another pass
                // of this method with the reacquired licenses while this pass also continues to
                // completion.
                yield return StartCoroutine(MonitorReacquireMissingLicenses());
            }

            List<EFeatureType> allOfflineLicenses = licensingManager.AllOfflineLicenseFeatures;

            // A new list is built so that adding the expired features does not alter the manager's
            // own list; valid and expired are listed together and told apart per entry by date.
            List<EFeatureType> validOfflineLicenses = new List<EFeatureType>(licensingManager.ValidOfflineLicenseFeatures);
            validOfflineLicenses.AddRange(licensingManager.ExpiredOfflineLicenseFeatures);

            List<Tuple<EFeatureType, DateTime>> validOfflineLicenseFeatureExpiryDate = licensingManager.GetOfflineLicenseExpiryDates(validOfflineLicenses);
            List<Tuple<EFeatureType, string>> missingOfflineLicenseFeatures = licensingManager.MissingOfflineLicenseFeatures;
            // Every missing feature is shown with this one shared date rather than a per-feature
            // date.
            DateTime missingLicenseFeatureDate = licensingManager.MissingOfflineLicensesExpiryDate;

            bool hasExpiredLicenses = false;

            for (int i = 0; i < validOfflineLicenseFeatureExpiryDate.Count; i++)
            {
                licensesMessageString += licensingManager.GetFeatureNameFromFeatureType(validOfflineLicenseFeatureExpiryDate[i].Item1) + " is valid until " + validOfflineLicenseFeatureExpiryDate[i].Item2.ToLocalTime();
                // Expiry is compared in UTC but shown in local time; for example, an entry that
                // expired an hour ago gets "(Expired)" and sets hasExpiredLicenses.
                if (validOfflineLicenseFeatureExpiryDate[i].Item2 < DateTime.UtcNow)
                {
                    licensesMessageString += " (Expired)";
                    hasExpiredLicenses = true;
                }
                licensesMessageString += "\n";
            }

            for (int i = 0; i < missingOfflineLicenseFeatures.Count; i++)
            {
                licensesMessageString += licensingManager.GetFeatureNameFromFeatureType(missingOfflineLicenseFeatures[i].Item1) + " is valid until " + missingLicenseFeatureDate.ToLocalTime();
                licensesMessageString += " (Missing)";
                licensesMessageString += "\n";
            }

            // Default layout with return, extend and keep available and both continue buttons
            // hidden; the branches below override it.
            _buttonOptions.SetActive(true);
            _returnLicensesButton.interactable = true;
            _extendLicensesButton.interactable = true;
            _keepLicensesButton.SetActive(true);
            _continueButton.SetActive(false);
            _offlineContinueButton.SetActive(false);

            if (hasExpiredLicenses)
            {
                // Compares counts only. With 3 offline licenses all expired, keep is swapped for
                // continue, because nothing would be left to keep.
                if(licensingManager.ExpiredOfflineLicenseFeatures.Count == allOfflineLicenses.Count)
                {
                    offlineMessageString = "Offline licenses have been detected, all licenses have expired, all expired offline licenses will automatically be removed when proceeding.\n";
                    _keepLicensesButton.SetActive(false);
                    _continueButton.SetActive(true);
                }
                else
                {
                    offlineMessageString = "Offline licenses have been detected, one or more licenses have expired, expired offline licenses will automatically be removed when proceeding.\n";
                }

                // Offline users get only the offline continue button, whatever else was chosen
                // above.
                if(asOfflineUser)
                {
                    _buttonOptions.SetActive(false);
                    _offlineContinueButton.SetActive(true);
                }
            }
            else
            {
                if (asOfflineUser)
                {
                    offlineMessageString = "Offline licenses have been detected.\n";
                    _buttonOptions.SetActive(false);
                    _offlineContinueButton.SetActive(true);
                }
                else
                {
                    offlineMessageString = "Offline licenses have been detected, please determine what action to take.\n";
                }
            }

            // Header line first, then one line per license.
            _messageText.text = offlineMessageString + licensesMessageString;

            // Buttons are revealed only now that their layout has been fully configured.
            _allButtonOptions.SetActive(true);
            _progressPanelVM.SetProgress(1f);
            yield return null;
        }

        private IEnumerator MonitorConvertOfflineToOnline()
        {
            _progressPanelVM.SetMessage("Returning Licenses");
            _progressPanelVM.SetProgress(0f);

            // Progress jumps from 0 to 1; no intermediate values are reported while the manager
            // works.
            yield return StartCoroutine(BaseLicensingManager.Instance.MonitorConvertOfflineLicensesToOnline());
            
            _progressPanelVM.SetProgress(1f);
            // The dialog closes once the manager coroutine finishes, without checking its result.
            gameObject.SetActive(false);
            yield return null;
        }

        private IEnumerator MonitorExtendLicenses()
        {
            _progressPanelVM.SetMessage("Extending Licenses");
            _progressPanelVM.SetProgress(0f);

            yield return StartCoroutine(BaseLicensingManager.Instance.MonitorExtendOfflineLicenses());

            _progressPanelVM.SetProgress(1f);

            // Waits for the summary to be shown and the dialog to be rebuilt before this coroutine
            // ends.
            yield return StartCoroutine(ShowExtendedOfflineLicenseMessage());
            yield return null;
        }

        private IEnumerator ShowExtendedOfflineLicenseMessage()
        {
            // Get all the license features and log stats
            yield return StartCoroutine(BaseLicensingManager.Instance.UpdateOfflineLicenseFeatureStatus());

            // Status was refreshed just above, so these dates reflect the extension; unlike the
            // initial dialog, this covers AllOfflineLicenseFeatures and sets no expired flag.
            List<Tuple<EFeatureType, DateTime>> allLicenseFeatureExpirdyDates = BaseLicensingManager.Instance.GetOfflineLicenseExpiryDates(BaseLicensingManager.Instance.AllOfflineLicenseFeatures);

            string extendedMessage = "Offline licenses have been extended.\n";
            for (int i = 0; i < allLicenseFeatureExpirdyDates.Count; i++)
            {
                extendedMessage += BaseLicensingManager.Instance.GetFeatureNameFromFeatureType(allLicenseFeatureExpirdyDates[i].Item1) + " is valid until " + allLicenseFeatureExpirdyDates[i].Item2.ToLocalTime();
                if (allLicenseFeatureExpirdyDates[i].Item2 < DateTime.UtcNow)
                {
                    extendedMessage += " (Expired)";
                }
                extendedMessage += "\n";
            }

            _messagePanelViewModel.ShowMessage("Offline Licensing Extension", extendedMessage);

            // Reopens the dialog so its text and buttons are rebuilt from the extended dates.
            // Because false is passed, the non-offline-user layout is used.
            ShowDialogPanel(false);

            yield return null;
        }

        private IEnumerator MonitorReacquireMissingLicenses()
        {
            _progressPanelVM.SetMessage("Acquiring Missing Licenses");
            _progressPanelVM.SetProgress(0f);

            yield return StartCoroutine(BaseLicensingManager.Instance.MonitorReacquireMissingOfflineLicenses());

            // Also passes false, so a dialog first opened for an offline user is rebuilt with the
            // non-offline-user layout.
            ShowDialogPanel(false);

            _progressPanelVM.SetProgress(1f);
            yield return null;
        }
    }
}
