/*
 * Reads the boot files at startup: it collects ShareLink session files and a config.xml,
 * deserialises them with XmlSerializer, and writes config values into the user configuration taken
 * from ApplicationManager. Awake sets the static Instance, calls ProcessExistingBootFiles to
 * gather the .drsession paths and read the config, and then reads the first session file found.
 * Subclasses supply the config folder and can refuse ShareLink use through CanUseShareLinkFile. A
 * PlayerPrefs flag, keyed by a name from the user configuration, decides whether the config
 * settings are applied. They are applied on first boot and the flag is set; on later boots they
 * are applied only while the flag still reads "true".
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.BootFiles
{
    public abstract class BaseBootFilesManager : MonoBehaviour
    {
        #region NullableBool
        /// <summary>
        /// Three-state value for optional boolean config entries. Null stands for an entry that was
        /// absent or could not be parsed, and ProcessNullableBoolConfig leaves such a setting
        /// alone.
        /// </summary>
        public enum NullableBool
        {
            True,
            False,
            Null
        }
        #endregion //NullableBool
        
        /// <summary>
        /// These fields are serialized so the ShareLink state shows in the Inspector.
        /// _shareLinkFiles is filled from the ShareLink folder under StreamingAssets during Awake.
        /// </summary>
        [Header("ShareLink Debug")]
        [SerializeField]
        private string[] _shareLinkFiles;

        [SerializeField]
        private ShareLinkSessionData _sessionData;

        [SerializeField]
        private bool _hasValidShareLinkSession;

        [SerializeField]
        private bool _shareLinkSuccessfullyOpened;
        
        public ClientConfigurationFileData ClientConfigurationFileData => _clientConfigurationFileData;
        public ShareLinkSessionData SessionData => _sessionData;

        /// <summary>
        /// True only after a session file deserialised without error and before
        /// OnShareLinkSuccessfullyOpened has been called.
        /// </summary>
        public bool StartAsShareLink => _hasValidShareLinkSession && !_shareLinkSuccessfullyOpened;

        /// <summary>
        /// Every Awake overwrites this, with no check for an existing instance.
        /// </summary>
        public static BaseBootFilesManager Instance { get; private set; }
        /// <summary>
        /// ConfigFileFound is set as soon as config.xml exists, even if reading it then fails.
        /// ConfigFileContainsSettingsOverrides comes from HasConfigSettings on the deserialised
        /// data.
        /// </summary>
        public bool ConfigFileFound { get; private set; }
        public bool ConfigFileContainsSettingsOverrides { get; private set; }
        
        /// <summary>
        /// The location of the config file.
        /// Different models have different requirements where to look for the config file.
        /// </summary>
        protected abstract string ConfigFileLocation { get; }

        private const string SHARELINK_FOLDER_NAME = "ShareLink";
        /// <summary>
        /// This is a Directory.GetFiles search pattern, not a regular expression, and it matches
        /// any file name ending in .drsession.
        /// </summary>
        private const string SHARELINK_FILE_REGEX = "*.drsession";
        private const string CONFIG_FILENAME = "config.xml";

        /// <summary>
        /// Assigned from ApplicationManager.Instance in Awake, so it is null until Awake runs.
        /// </summary>
        protected IUserConfiguration _userConfig;

        private string _configFilePath;

        private ClientConfigurationFileData _clientConfigurationFileData;
        
        private string _error;

        private void Awake()
        {
            Instance = this;
            // _userConfig has to be set before ProcessExistingBootFiles, because reading the
            // config writes into it.
            _userConfig = ApplicationManager.Instance;

            ProcessExistingBootFiles();

            if (_shareLinkFiles.Length > 0)
            {
                // Directory.GetFiles does not guarantee any order, so when there are several
                // files, which one counts as "first" is not fixed.
                if (_shareLinkFiles.Length > 1)
                    Debug.LogWarning($"Multiple .drsession files located, using first file found: {Path.GetFileName(_shareLinkFiles[0])}");

                ReadShareLinkFile(_shareLinkFiles[0]);
            }
        }

        protected virtual bool CanUseShareLinkFile => true;
        
        /// <summary>
        /// Returns true whenever config.xml exists in ConfigFileLocation, whether or not reading it
        /// succeeded.
        /// </summary>
        protected virtual bool ProcessExistingBootFiles()
        {
            var potentialShareLinkFolder = Path.Combine(Application.streamingAssetsPath, SHARELINK_FOLDER_NAME);
            
            // ShareLink files are gathered only when the folder exists and the subclass allows it;
            // otherwise _shareLinkFiles keeps its serialized value.
            if (Directory.Exists(potentialShareLinkFolder) && CanUseShareLinkFile)
            {
                _shareLinkFiles = Directory.GetFiles(potentialShareLinkFolder, SHARELINK_FILE_REGEX);
            }
            else
            {
                Debug.Log("ShareLink folder does not exist");
            }

            // The path goes into a field because ReadClientConfigurationFile reads it from there
            // rather than taking a parameter.
            _configFilePath = Path.Combine(ConfigFileLocation, CONFIG_FILENAME);

            if (File.Exists(_configFilePath))
            {
                Debug.Log($"[BOOT] Using config file: {_configFilePath}");
                // need to know if we actually got some config before we choose what to do next
                ConfigFileFound = true;
                ReadClientConfigurationFile();
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Deserialises config.xml under the root element ConfigParameters and copies the URL list
        /// and its title to the user configuration. It then uses the PlayerPrefs flag to decide
        /// whether to apply the settings. It returns false only when the flag exists with a value
        /// other than "true". Any exception is logged, and the method still returns true.
        /// </summary>
        protected virtual bool ReadClientConfigurationFile()
        {
            var continueBootUpProcessing = true;

            try
            {
                XmlSerializer deserializer = new XmlSerializer(typeof(ClientConfigurationFileData),
                    new XmlRootAttribute("ConfigParameters"));

                // FileShare.ReadWrite lets the file open while another process holds it for
                // writing. The reader ignores DTDs and has no resolver, so no external entities
                // are fetched.
                using (Stream stream = new FileStream(_configFilePath, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite))
                using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                {
                    _clientConfigurationFileData = (ClientConfigurationFileData)deserializer.Deserialize(reader);
                }

                // The URL list is copied before the PlayerPrefs check, so it reaches the user
                // configuration even when the settings themselves are skipped.
                _userConfig.PreDefinedURLs = _clientConfigurationFileData.PreDefinedURLs;
                _userConfig.PreDefinedURLsTitle = _clientConfigurationFileData.PreDefinedURLsTitle;
                
                ConfigFileContainsSettingsOverrides = _clientConfigurationFileData.HasConfigSettings;

                // Example: on first boot the key is absent, so the settings are applied and the
                // key is set to "true". If another value is later stored under that key, the
                // file's settings are skipped on the following boots.
                if (PlayerPrefs.HasKey(_userConfig.ConfigFileOverride))
                {
                    if (PlayerPrefs.GetString(_userConfig.ConfigFileOverride) == "true")
                    {
                        SetPrefsWithClientConfigurationFile(_clientConfigurationFileData);
                    }

                    else
                    {
                        // don't apply the config and don't continue the other boot operations
                        continueBootUpProcessing = false;
                    }
                }

                // apply the client configuration
                else
                {
                    SetPrefsWithClientConfigurationFile(_clientConfigurationFileData);

                    //mark config file as already processed
                    PlayerPrefs.SetString(_userConfig.ConfigFileOverride, "true");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"Exception hit in BootFilesManafer ReadClientConfigurationFile, ex = {ex.Message}");
            }

            return continueBootUpProcessing;
        }

        /// <summary>
        /// Writes only definite values; NullableBool.Null leaves the existing setting as it is.
        /// </summary>
        protected void ProcessNullableBoolConfig(string preference, NullableBool value)
        {
            switch (value)
            {
                case NullableBool.True:
                    _userConfig.UpdateSettingsProperty(preference, true);
                    break;

                case NullableBool.False:
                    _userConfig.UpdateSettingsProperty(preference, false);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// The validity flag is cleared first so that a failed read leaves it false. On failure the
        /// message is kept in _error and _sessionData is set to null.
        /// </summary>
        private void ReadShareLinkFile(string path)
        {
            _hasValidShareLinkSession = false;
            
            try
            {
                // No root override is passed here, unlike the config read, because
                // ShareLinkSessionData declares its own XmlRoot of Session.
                XmlSerializer deserializer = new XmlSerializer(typeof(ShareLinkSessionData));

                using (Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                {
                    _sessionData = (ShareLinkSessionData)deserializer.Deserialize(reader);
                }

                _hasValidShareLinkSession = true;
            }
            catch (Exception ex)
            {
                _error = $"Failed to process the ShareLink session data:\n{ex.Message}";
                _sessionData = null;
                Debug.LogError(_error);
            }
        }

        /// <summary>
        /// Converts text with bool.TryParse, which ignores case: "TRUE" gives True and "false"
        /// gives False, while "yes", empty text or null give Null.
        /// </summary>
        protected NullableBool GetNullableBoolValueFromString(string boolInput)
        {
            if (!string.IsNullOrEmpty(boolInput))
            {
                if (bool.TryParse(boolInput, out var value))
                {
                    return value ? NullableBool.True : NullableBool.False;
                }
            }

            return NullableBool.Null;
        }

        public void OnShareLinkSuccessfullyOpened()
        {
            _shareLinkSuccessfullyOpened = true;
        }

        /// <summary>
        /// Applies the two boolean settings shared by all clients. BootFilesManager overrides this,
        /// calls it first, and then applies the emulated height settings.
        /// </summary>
        public virtual void SetPrefsWithClientConfigurationFile(ClientConfigurationFileData clientConfigurationFileData)
        {
            var transitioningOn = GetNullableBoolValueFromString(clientConfigurationFileData.UseTransitioning);
            var doubleSidedOn = GetNullableBoolValueFromString(clientConfigurationFileData.RenderDoubleSided);

            ProcessNullableBoolConfig(_userConfig.TransitionClip, transitioningOn);
            ProcessNullableBoolConfig(_userConfig.DoubleSided, doubleSidedOn);
        }
    }
}
