using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using XR.External;
using XR.ManageCache;

namespace XR.General
{
    /// <summary>
    /// Checks the web service connection and the licences of this machine or user. Every licence
    /// is asked of the web service; a licence file that comes back must be verified before a
    /// feature is granted, and this build holds no key to verify one, so a check only passes
    /// through the service's own answer: refused, unregistered or unverifiable all leave IsValid
    /// false with the reason in Error.
    /// </summary>
    public abstract class BaseLicensingManager : MonoBehaviour
    {
        public enum LicensingVersion
        {
            None = 0,
            MachineLicensing = 1,
            FlexibleLicensing = 2
        }

        protected const string Feature_Visualization = "XR_Viz";
        protected const string Feature_FactoryLayout = "XR_FL";
        protected const string Feature_DesignReview = "XR_DR";
        protected const string Feature_GuidesAuthor = "XR_GA";
        protected const string Feature_GuidesOperator = "XR_GO";
        protected const string Feature_Collaboration = "XR_Collab";
        protected const string Feature_Comments = "XR_Comments";
        protected const string Feature_Checklists = "XR_Checklists";
        protected const string Feature_Caldedor = "XR_Caldedor";
        protected const string Feature_TimeAndMotion = "XR_TAM";
        protected const string Feature_VisualDigitalTwin = "XR_VDT";

        private const string FUNCTIONALITY_USER_LICENSING = "UserBasedLicensing";
        private const string FUNCTIONALITY_PANORAMIC = "Panoramic";
        private const string PREFS_LICENSING_VERSION = "LicensingVersion_";
        private const string PREFS_OFFLINE_LICENSES = "OfflineLicenses_";
        private const string PREFS_OFFLINE_USER = "OfflineLicensesUser_";
        private const string PREFS_OLD_OFFLINE_LICENSES = "OfflineLicenses";
        private const string LICENSE_UNVERIFIED = "The licence file returned by the Web Service could not be verified.";

        /// <summary>
        /// The licensing manager of the scene, set when it awakes.
        /// </summary>
        public static LicensingManager Instance { get; private set; }

        public bool IsChecking { get; private set; }
        public bool IsProcessing { get; private set; }
        public bool IsValid { get; private set; }
        public string Error { get; private set; } = string.Empty;
        public bool IsWorkingOffline { get; private set; }
        public bool UserBasedLicensing { get; private set; }
        public bool PanoramicFunctionalityAvailability { get; private set; }

        public bool CollaborationLicense => IsFeatureLicensed(Feature_Collaboration);
        public bool CommentsLicense => IsFeatureLicensed(Feature_Comments);
        public bool ChecklistsLicense => IsFeatureLicensed(Feature_Checklists);
        public bool IsCaldedorLicense { get; private set; }
        public bool IsGuidesLicense { get; private set; }
        public bool IsTimeAndMotionLicense { get; private set; }

        public virtual bool IsVisualizationAvailable => AvailableFeatureBool(Feature_Visualization, false);
        public virtual bool IsFactoryLayoutAvailable => AvailableFeatureBool(Feature_FactoryLayout, false);
        public virtual bool IsDesignReviewAvailable => AvailableFeatureBool(Feature_DesignReview, false);
        public virtual bool IsGuidesAuthorAvailable => AvailableFeatureBool(Feature_GuidesAuthor, false);
        public virtual bool IsGuidesOperatorAvailable => AvailableFeatureBool(Feature_GuidesOperator, false);
        public bool IsCaldedorAvailable => AvailableFeatureBool(Feature_Caldedor, false);
        public bool IsTimeAndMotionAvailable => AvailableFeatureBool(Feature_TimeAndMotion, false);

        public virtual string GuidesAuthorLicenseString => Feature_GuidesAuthor;
        public virtual string GuidesOperatorLicenseString => Feature_GuidesOperator;

        /// <summary>
        /// The licensing version recorded for the current server by the last successful connection.
        /// </summary>
        public LicensingVersion PreviousLicensingVersion =>
            Enum.TryParse(PlayerPrefs.GetString(PREFS_LICENSING_VERSION + ServerKey, string.Empty), out LicensingVersion version) ? version : LicensingVersion.None;

        // Offline (retained) licences of the current server, read from the player prefs.
        public List<EFeatureType> AllOfflineLicenseFeatures { get; private set; } = new List<EFeatureType>();
        public List<EFeatureType> ValidOfflineLicenseFeatures { get; private set; } = new List<EFeatureType>();
        public List<EFeatureType> ExpiredOfflineLicenseFeatures { get; private set; } = new List<EFeatureType>();
        public List<Tuple<EFeatureType, string>> MissingOfflineLicenseFeatures { get; private set; } = new List<Tuple<EFeatureType, string>>();
        public DateTime MissingOfflineLicensesExpiryDate { get; private set; }
        public bool OfflinePlayerPrefsFound { get; private set; }
        public bool OfflinePlayerPrefsMatch { get; private set; }
        public bool RefreshingOfflineLicenseFeatureStatus { get; private set; }
        public bool OfflineGuidesLicensesFound =>
            ValidOfflineLicenseFeatures.Contains(EFeatureType.GuidesAuthor) || ValidOfflineLicenseFeatures.Contains(EFeatureType.GuidesOperator);
        public string OfflineLicensingUser => PlayerPrefs.GetString(PREFS_OFFLINE_USER + ServerKey, string.Empty);

        /// <summary>
        /// Licences can be retained for offline work only under user-based licensing while signed in.
        /// </summary>
        public bool RetainLicensesPossible => UserBasedLicensing && WebClientManager.Instance != null && WebClientManager.Instance.IsSignedIn;

        // Standardised feature name -> available to the signed-in user.
        private readonly Dictionary<string, bool> _availableFeatures = new Dictionary<string, bool>();
        // Standardised feature name -> checkout id of a granted licence.
        private readonly Dictionary<string, string> _licensedFeatures = new Dictionary<string, string>();
        private BaseFileCacheManager _fileCacheManager;
        private int _requestNumber;

        private string ServerKey
        {
            get
            {
                var webClient = WebClientManager.Instance;
                return webClient != null && webClient.ServerID != Guid.Empty ? webClient.ServerID.ToString() : string.Empty;
            }
        }

        protected virtual void Awake()
        {
            Instance = this as LicensingManager;
        }

        #region Connection and functionality

        /// <summary>
        /// Probes the web service; IsChecking stays set until the answer arrives or the request is
        /// aborted.
        /// </summary>
        public async void StartTVPValidateRequest()
        {
            int request = BeginCheck();
            string error;
            try
            {
                error = WebClientManager.Instance == null ? "No Web Service is set." : await WebClientManager.Instance.CheckValidTVPAsync();
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            EndCheck(request, string.IsNullOrEmpty(error), error);
        }

        public void AbortValidateTVP()
        {
            Abort();
        }

        /// <summary>
        /// Stops waiting for the current request; its late answer is ignored and the check fails.
        /// </summary>
        public void Abort()
        {
            if (IsChecking)
            {
                _requestNumber++;
                IsChecking = false;
                IsValid = false;
                Error = "The request to the Web Service timed out.";
            }
        }

        public void ClearError()
        {
            Error = string.Empty;
        }

        /// <summary>
        /// Reads the client functionality of the server: whether it licenses per user and offers
        /// panoramas.
        /// </summary>
        public async void RefreshClientFunctionality()
        {
            if (IsProcessing)
            {
                return;
            }
            IsProcessing = true;
            try
            {
                var (functionality, error) = await WebClientManager.Instance.GetClientFunctionalityAsync();
                UserBasedLicensing = FunctionalityAvailable(functionality, FUNCTIONALITY_USER_LICENSING);
                PanoramicFunctionalityAvailability = FunctionalityAvailable(functionality, FUNCTIONALITY_PANORAMIC);
                if (!string.IsNullOrEmpty(error))
                {
                    Debug.LogWarning($"[Licensing] Client functionality: {error}");
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Licensing] Client functionality: {ex.Message}");
            }
            finally
            {
                IsProcessing = false;
            }
        }

        public void WriteTVPLicensingVersionToPlayerPrefs()
        {
            var version = UserBasedLicensing ? LicensingVersion.FlexibleLicensing : LicensingVersion.MachineLicensing;
            PlayerPrefs.SetString(PREFS_LICENSING_VERSION + ServerKey, version.ToString());
        }

        public void SetWorkOfflineStatus(bool isWorkingOffline)
        {
            IsWorkingOffline = isWorkingOffline;
        }

        public void SetCacheLinking(BaseFileCacheManager fileCacheManager)
        {
            _fileCacheManager = fileCacheManager;
        }

        /// <summary>
        /// The server caches that hold offline licences.
        /// </summary>
        public List<ServerCacheHandler> GetOfflineCapableServerCaches()
        {
            var caches = new List<ServerCacheHandler>();
            if (_fileCacheManager != null)
            {
                caches.AddRange(_fileCacheManager.ServerCacheHandlers.Where(cache =>
                    !string.IsNullOrEmpty(PlayerPrefs.GetString(PREFS_OFFLINE_LICENSES + cache.ServerID, string.Empty))));
            }
            return caches;
        }

        #endregion

        #region Machine and feature licences

        /// <summary>
        /// Asks the web service for this machine's licence.
        /// </summary>
        public async void StartLicenseRequest()
        {
            int request = BeginCheck();
            LicenseResult result;
            try
            {
                result = await WebClientManager.Instance.RequestLicenseAsync(MachineID.GetID());
            }
            catch (Exception ex)
            {
                result = new LicenseResult { error = ex.Message };
            }
            EndCheck(request, result);
        }

        /// <summary>
        /// Checks out the licence of a feature: from the user's licences under user-based
        /// licensing, else for this machine; offline only a valid retained licence counts.
        /// </summary>
        public IEnumerator CheckFeatureLicense(EFeatureType featureType)
        {
            GetFeatures(featureType, out string featureName, out string alternativeFeatureName);
            int request = BeginCheck();
            if (string.IsNullOrEmpty(featureName))
            {
                EndCheck(request, false, $"{GetFeatureNameFromFeatureType(featureType)} is not a licensed feature.");
                yield break;
            }
            if (IsWorkingOffline)
            {
                bool valid = ValidOfflineLicenseFeatures.Contains(featureType);
                EndCheck(request, false, valid ? LICENSE_UNVERIFIED : $"No offline licence is held for {GetFeatureNameFromFeatureType(featureType)}.");
                yield break;
            }

            var task = UserBasedLicensing
                ? WebClientManager.Instance.CheckoutUserLicenseFeatureFileAsync(MachineID.GetID(), featureName, alternativeFeatureName)
                : WebClientManager.Instance.RequestFeatureLicenseAsync(MachineID.GetID(), featureName, alternativeFeatureName);
            while (!task.IsCompleted)
            {
                yield return null;
            }
            EndCheck(request, task.IsFaulted ? new LicenseResult { error = task.Exception.GetBaseException().Message } : task.Result);
        }

        public IEnumerator CheckFeatureLicenseByExperience(XRServer.ExperienceType experienceType)
        {
            EFeatureType featureType;
            switch (experienceType)
            {
                case XRServer.ExperienceType.Layout:
                case XRServer.ExperienceType.FactoryLayout:
                    featureType = EFeatureType.FactoryLayout;
                    break;
                case XRServer.ExperienceType.DesignReview:
                    featureType = EFeatureType.DesignReview;
                    break;
                default:
                    featureType = EFeatureType.Visualization;
                    break;
            }
            yield return CheckFeatureLicense(featureType);
        }

        public IEnumerator GetCaldedorLicense()
        {
            yield return CheckFeatureLicense(EFeatureType.Caldedor);
            IsCaldedorLicense = IsValid;
        }

        public IEnumerator GetTimeAndMotionLicense()
        {
            yield return CheckFeatureLicense(EFeatureType.TimeAndMotion);
            IsTimeAndMotionLicense = IsValid;
        }

        /// <summary>
        /// Either guides licence (author or operator) gives IsGuidesLicense.
        /// </summary>
        public IEnumerator GetGuidesLicenses()
        {
            yield return CheckFeatureLicense(EFeatureType.GuidesAuthor);
            bool author = IsValid;
            yield return CheckFeatureLicense(EFeatureType.GuidesOperator);
            IsGuidesLicense = author || IsValid;
        }

        /// <summary>
        /// Fetches the features the signed-in user may check out.
        /// </summary>
        public async void GetAvailableUserFeatures()
        {
            IsProcessing = true;
            try
            {
                var (features, error) = await WebClientManager.Instance.GetAvailableUserFeaturesAsync();
                _availableFeatures.Clear();
                if (features != null)
                {
                    foreach (var feature in features)
                    {
                        _availableFeatures[GetStandardisedFeature(feature.Id ?? feature.Name)] = true;
                    }
                }
                else if (!string.IsNullOrEmpty(error))
                {
                    Error = error;
                }
            }
            catch (Exception ex)
            {
                Error = ex.Message;
            }
            finally
            {
                IsProcessing = false;
            }
        }

        public bool CheckUserFeatureAvailable(EFeatureType featureType)
        {
            GetFeatures(featureType, out string featureName, out string alternativeFeatureName);
            return AvailableFeatureBool(featureName, false) || AvailableFeatureBool(alternativeFeatureName, false);
        }

        /// <summary>
        /// Checks in every feature licence checked out by this client.
        /// </summary>
        public void CheckInAllFeatureLicenses()
        {
            var checkouts = _licensedFeatures.Values.ToList();
            _licensedFeatures.Clear();
            if (WebClientManager.Instance == null)
            {
                return;
            }
            foreach (var checkoutId in checkouts)
            {
                _ = WebClientManager.Instance.CheckinUserLicenseFeatureFileAsync(checkoutId, string.Empty);
            }
        }

        /// <summary>
        /// The experience type named by a listing (e.g. "FactoryLayout", "Guide") as a feature.
        /// </summary>
        public EFeatureType GetFeatureFromFeatureString(string feature)
        {
            if (Enum.TryParse(feature, true, out EFeatureType featureType) && featureType != EFeatureType.Unsupported)
            {
                return featureType;
            }
            switch (feature)
            {
                case "Layout":
                    return EFeatureType.FactoryLayout;
                case "Guide":
                case "Guides":
                    return EFeatureType.GuidesOperator;
                default:
                    return EFeatureType.Visualization;
            }
        }

        public string GetFeatureNameFromFeatureType(EFeatureType featureType)
        {
            switch (featureType)
            {
                case EFeatureType.ProductionLayout: return "Production Layout";
                case EFeatureType.FactoryLayout: return "Factory Layout";
                case EFeatureType.DesignReview: return "Design Review";
                case EFeatureType.GuidesAuthor: return "Guides Author";
                case EFeatureType.GuidesOperator: return "Guides Operator";
                case EFeatureType.VisualDigitalTwin: return "Visual Digital Twin";
                case EFeatureType.TimeAndMotion: return "Time and Motion";
                default: return featureType.ToString();
            }
        }

        /// <summary>
        /// The feature name to request for a feature type and the one to fall back to.
        /// </summary>
        protected virtual void GetFeatures(EFeatureType featureType, out string featureName, out string alternativeFeatureName)
        {
            alternativeFeatureName = string.Empty;
            switch (featureType)
            {
                case EFeatureType.ProductBuild:
                case EFeatureType.GuidesOperator: featureName = Feature_GuidesOperator; break;
                case EFeatureType.Visualization: featureName = Feature_Visualization; break;
                case EFeatureType.ProductionLayout:
                case EFeatureType.FactoryLayout: featureName = Feature_FactoryLayout; break;
                case EFeatureType.DesignReview: featureName = Feature_DesignReview; break;
                case EFeatureType.GuidesAuthor: featureName = Feature_GuidesAuthor; break;
                case EFeatureType.VisualDigitalTwin: featureName = Feature_VisualDigitalTwin; break;
                case EFeatureType.Caldedor: featureName = Feature_Caldedor; break;
                case EFeatureType.TimeAndMotion: featureName = Feature_TimeAndMotion; break;
                default: featureName = string.Empty; break;
            }
        }

        /// <summary>
        /// The standard name of a feature name; names without another form are their own.
        /// </summary>
        protected virtual string GetStandardisedFeature(string feature)
        {
            return feature;
        }

        /// <summary>
        /// Whether the signed-in user may use a feature, or defaultValue when the server named none.
        /// </summary>
        protected bool AvailableFeatureBool(string feature, bool defaultValue)
        {
            if (string.IsNullOrEmpty(feature))
            {
                return defaultValue;
            }
            return _availableFeatures.TryGetValue(GetStandardisedFeature(feature), out bool available) ? available : defaultValue;
        }

        private bool IsFeatureLicensed(string feature)
        {
            return _licensedFeatures.ContainsKey(feature);
        }

        #endregion

        #region Offline licences

        /// <summary>
        /// True when player prefs hold offline licences for the current server.
        /// </summary>
        public bool CheckOfflineLicensesPresent()
        {
            return !string.IsNullOrEmpty(PlayerPrefs.GetString(PREFS_OFFLINE_LICENSES + ServerKey, string.Empty));
        }

        /// <summary>
        /// Reads the offline licences of the current server from the player prefs into the
        /// all/expired lists: an entry in the prefs can't be verified, so none is counted valid.
        /// </summary>
        public IEnumerator UpdateOfflineLicenseFeatureStatus()
        {
            RefreshingOfflineLicenseFeatureStatus = true;
            AllOfflineLicenseFeatures = new List<EFeatureType>();
            ValidOfflineLicenseFeatures = new List<EFeatureType>();
            ExpiredOfflineLicenseFeatures = new List<EFeatureType>();
            MissingOfflineLicenseFeatures = new List<Tuple<EFeatureType, string>>();
            foreach (var (featureType, _) in ReadOfflineLicenses())
            {
                AllOfflineLicenseFeatures.Add(featureType);
                ExpiredOfflineLicenseFeatures.Add(featureType);
            }
            CheckOfflinePrefsValid();
            RefreshingOfflineLicenseFeatureStatus = false;
            yield break;
        }

        /// <summary>
        /// Offline licences belong to the user who took them offline; they match when that user
        /// is the one signed in (or nobody is signed in).
        /// </summary>
        public void CheckOfflinePrefsValid()
        {
            OfflinePlayerPrefsFound = CheckOfflineLicensesPresent();
            string user = OfflineLicensingUser;
            string signedIn = WebClientManager.Instance != null ? WebClientManager.Instance.SignedInUserName : null;
            OfflinePlayerPrefsMatch = OfflinePlayerPrefsFound && (string.IsNullOrEmpty(signedIn) || string.Equals(user, signedIn, StringComparison.OrdinalIgnoreCase));
        }

        public List<Tuple<EFeatureType, DateTime>> GetOfflineLicenseExpiryDates(List<EFeatureType> features)
        {
            return ReadOfflineLicenses().Where(entry => features.Contains(entry.Item1)).ToList();
        }

        public void RemoveExpiredOfflineLicenses(List<EFeatureType> expiredFeatures)
        {
            var kept = ReadOfflineLicenses().Where(entry => !expiredFeatures.Contains(entry.Item1)).ToList();
            WriteOfflineLicenses(kept);
            ExpiredOfflineLicenseFeatures = ExpiredOfflineLicenseFeatures.Except(expiredFeatures).ToList();
            AllOfflineLicenseFeatures = AllOfflineLicenseFeatures.Except(expiredFeatures).ToList();
        }

        /// <summary>
        /// Retains each feature's licence for offline work: it must be checked out and retained by
        /// the web service first.
        /// </summary>
        public IEnumerator MonitorTakeLicensesOffline(List<EFeatureType> features)
        {
            foreach (var featureType in features)
            {
                yield return CheckFeatureLicense(featureType);
                if (!IsValid)
                {
                    yield break;
                }
            }
        }

        /// <summary>
        /// Going back online: the offline licences are returned and the features checked out again.
        /// </summary>
        public IEnumerator MonitorConvertOfflineLicensesToOnline()
        {
            var features = new List<EFeatureType>(ValidOfflineLicenseFeatures);
            SetWorkOfflineStatus(false);
            foreach (var featureType in features)
            {
                yield return CheckFeatureLicense(featureType);
                if (!IsValid)
                {
                    yield break;
                }
            }
            WriteOfflineLicenses(new List<Tuple<EFeatureType, DateTime>>());
        }

        public IEnumerator MonitorExtendOfflineLicenses()
        {
            yield return MonitorTakeLicensesOffline(new List<EFeatureType>(AllOfflineLicenseFeatures));
        }

        public IEnumerator MonitorReacquireMissingOfflineLicenses()
        {
            var missing = MissingOfflineLicenseFeatures.Select(entry => entry.Item1).ToList();
            yield return MonitorTakeLicensesOffline(missing);
        }

        /// <summary>
        /// Moves the offline licence prefs of a server whose cache id changed to its new id.
        /// </summary>
        public void CorrectOldCachePlayerPrefs(Guid oldServerID, Guid newServerID)
        {
            foreach (var prefix in new[] { PREFS_OFFLINE_LICENSES, PREFS_OFFLINE_USER, PREFS_LICENSING_VERSION })
            {
                string value = PlayerPrefs.GetString(prefix + oldServerID, string.Empty);
                if (!string.IsNullOrEmpty(value))
                {
                    PlayerPrefs.SetString(prefix + newServerID, value);
                    PlayerPrefs.DeleteKey(prefix + oldServerID);
                }
            }
        }

        /// <summary>
        /// Removes the offline licence prefs of the old cache system, which were kept per machine.
        /// </summary>
        public void RemoveOldPlayerPrefs()
        {
            PlayerPrefs.DeleteKey(PREFS_OLD_OFFLINE_LICENSES);
        }

        // Entries are "Feature=ExpiryTicks" separated by ';'.
        private List<Tuple<EFeatureType, DateTime>> ReadOfflineLicenses()
        {
            var result = new List<Tuple<EFeatureType, DateTime>>();
            string stored = PlayerPrefs.GetString(PREFS_OFFLINE_LICENSES + ServerKey, string.Empty);
            foreach (var entry in stored.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = entry.Split('=');
                if (parts.Length == 2 && Enum.TryParse(parts[0], out EFeatureType featureType) && long.TryParse(parts[1], out long ticks))
                {
                    result.Add(Tuple.Create(featureType, new DateTime(ticks, DateTimeKind.Utc)));
                }
            }
            return result;
        }

        private void WriteOfflineLicenses(List<Tuple<EFeatureType, DateTime>> licenses)
        {
            if (licenses.Count == 0)
            {
                PlayerPrefs.DeleteKey(PREFS_OFFLINE_LICENSES + ServerKey);
                return;
            }
            PlayerPrefs.SetString(PREFS_OFFLINE_LICENSES + ServerKey, string.Join(";", licenses.Select(l => $"{l.Item1}={l.Item2.Ticks}")));
        }

        #endregion

        private int BeginCheck()
        {
            IsChecking = true;
            IsValid = false;
            Error = string.Empty;
            return ++_requestNumber;
        }

        private void EndCheck(int request, bool isValid, string error)
        {
            // An aborted request's late answer is dropped.
            if (request != _requestNumber)
            {
                return;
            }
            IsValid = isValid;
            Error = error ?? string.Empty;
            IsChecking = false;
        }

        /// <summary>
        /// A licence file must be verified before it grants anything; with no key to verify it,
        /// it is refused. Service refusals keep the service's message.
        /// </summary>
        private void EndCheck(int request, LicenseResult result)
        {
            string error;
            if (result.license != null && result.license.Length > 0)
            {
                error = LICENSE_UNVERIFIED;
            }
            else if (result.isUnregistered)
            {
                error = string.IsNullOrEmpty(result.error) ? "This machine is not registered with the Web Service." : result.error;
            }
            else
            {
                error = string.IsNullOrEmpty(result.error) ? "The licence was refused by the Web Service." : result.error;
            }
            EndCheck(request, false, error);
        }

        private static bool FunctionalityAvailable(Functionality[] functionality, string name)
        {
            var entry = functionality?.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            return entry != null && bool.TryParse(entry.Available, out bool available) && available;
        }
    }
}
