using XR.General;
using UnityEngine;
using TMPro;
using System.Collections.Generic;
using XR.External;

namespace Solrelia.SwapComponent
{
    /// <summary>
    /// Components used by XR interface for configuration panel and associated UI.
    /// </summary>
    public class SwapComponentConfigurationPanel : MonoBehaviour
    {
        [SerializeField]
        private GameObject _noConfigurationsPanel;
        [SerializeField]
        private Transform _configurationsContentAreaTransform;
        [SerializeField]
        private SwapComponentConfigurationEntry _configurationPrefab;

        [Header("Save Configuration")]
        [SerializeField]
        private GameObject _saveConfigurationButton;
        [SerializeField]
        private GameObject _saveConfigurationPanel;
        [SerializeField]
        private TMP_InputField _configurationNameInputField;

        private SwapComponentConfigurationManager _swapConfigurationManager;

        private List<SwapComponentConfigurationEntry> _configurationsEntries;

        /// <summary>
        /// Sets swap configuration manager reference on panel.
        /// </summary>
        public void SetSwapConfigurationManager(SwapComponentConfigurationManager swapConfigurationManager)
        {
            _swapConfigurationManager = swapConfigurationManager;
            // The default entry is always created first, so the list is never empty and the "no
            // configurations" panel is hidden.
            SwapComponentConfigurationEntry defaultEntryScript = UnityEngine.Object.Instantiate(_configurationPrefab, _configurationsContentAreaTransform);
            defaultEntryScript.SetDefaultConfigurationEntry(_swapConfigurationManager);

            if (_configurationsEntries == null)
            {
                _configurationsEntries = new List<SwapComponentConfigurationEntry>();
            }

            _configurationsEntries.Add(defaultEntryScript);
            _noConfigurationsPanel.SetActive(false);
        }

        /// <summary>
        /// Adds configuration entries to the list.
        /// </summary>
        /// <param name="configurations"></param>
        public void AddConfigurations(List<SwapComponentConfiguration> configurations)
        {
            if (_configurationsEntries == null)
            {
                _configurationsEntries = new List<SwapComponentConfigurationEntry>();
            }

            // An empty list leaves the placeholder as it is, since the default entry may already
            // be showing.
            if (configurations.Count > 0)
            {
                _noConfigurationsPanel.SetActive(false);
            }

            // New entries are appended after existing ones, so the offset skips the default entry
            // and earlier configurations.
            int entryStartIndex = _configurationsEntries.Count;
            for (int i = 0; i < configurations.Count; i++)
            {
                _configurationsEntries.Add(UnityEngine.Object.Instantiate(_configurationPrefab, _configurationsContentAreaTransform));
                _configurationsEntries[entryStartIndex + i].SetConfigurationEntryDetails(configurations[i], _swapConfigurationManager);
            }
        }

        /// <summary>
        /// Clears list of all configuration entries.
        /// </summary>
        public void ClearConfigurationPanel()
        {
            // Removes the default entry too, so SetSwapConfigurationManager has to run again to
            // restore it.
            for (int i = 0; i < _configurationsEntries.Count; i++)
            {
                Destroy(_configurationsEntries[i].gameObject);
            }
            _configurationsEntries.Clear();

            _noConfigurationsPanel.SetActive(true);
        }

        /// <summary>
        /// Shows save configuration UI, prompting user for name of configuration.
        /// </summary>
        public void ShowSaveConfigurationUI()
        {
            SetSavePanelState(true);
        }

        /// <summary>
        /// Sends configuration to manager to check name against file saved in NVStore for configuration.
        /// </summary>
        public void SaveConfiguration()
        {
            string configurationNameText = _configurationNameInputField.text;
            _swapConfigurationManager.SaveConfiguration(configurationNameText);

            // The field is cleared after the name has been read and passed on, so the next save
            // starts blank.
            _configurationNameInputField.text = "";
            SetSavePanelState(false);
        }

        /// <summary>
        /// Cancels save configuration and clears panel.
        /// </summary>
        public void CancelSaveConfiguration()
        {
            _configurationNameInputField.text = "";
            SetSavePanelState(false);
        }

        /// <summary>
        /// Sets state of save configuration panel and blocks gestures for input field.
        /// </summary>
        /// <param name="state"></param>
        private void SetSavePanelState(bool state)
        {
            _saveConfigurationPanel.SetActive(state);
            // Gestures stay blocked while the name field is open; every path that closes the panel
            // must pass false here.
            BaseGestureManager.Instance.InputFieldFocused = state;
        }

        private void Awake()
        {
            //Hides save configuration button association with working offline.
            if (BaseLicensingManager.Instance.IsWorkingOffline)
            {
                _saveConfigurationButton.SetActive(false);
            }
        }
    }
}
