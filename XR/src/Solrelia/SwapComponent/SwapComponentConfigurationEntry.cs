using XR.External;
using XR.UI;
using TMPro;
using UnityEngine;

namespace Solrelia.SwapComponent
{
    /// <summary>
    /// Behaviour of single swap component configuration entry.
    /// </summary>
    public class SwapComponentConfigurationEntry : MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI _configurationNameText;
        [SerializeField]
        private GameObject _blockingPanel;

        private SwapComponentConfigurationManager _swapComponentConfigurationManager;

        private SwapComponentConfiguration _swapComponentConfiguration;

        /// <summary>
        /// When set, _swapComponentConfiguration stays null and LoadConfiguration never reads it.
        /// </summary>
        private bool _defaultConfigurationEntry;

        /// <summary>
        /// Sets entry as default configuration to fully reset layout without swapped components.
        /// </summary>
        public void SetDefaultConfigurationEntry(SwapComponentConfigurationManager swapComponentConfigurationManager)
        {
            _swapComponentConfigurationManager = swapComponentConfigurationManager;
            _configurationNameText.text = "Default Configuration";
            _defaultConfigurationEntry = true;
        }

        /// <summary>
        /// Sets entry with details of swap component configuration.
        /// </summary>
        public void SetConfigurationEntryDetails(SwapComponentConfiguration swapComponentConfiguration, SwapComponentConfigurationManager swapComponentConfigurationManager)
        {
            _swapComponentConfigurationManager = swapComponentConfigurationManager;
            _swapComponentConfiguration = swapComponentConfiguration;
            _configurationNameText.text = _swapComponentConfiguration.ConfigurationName;
        }

        /// <summary>
        /// Performs behaviour to load configuration onto swap manager.
        /// </summary>
        public void LoadConfiguration()
        {
            if (_defaultConfigurationEntry)
            {
                _swapComponentConfigurationManager.LoadDefaultConfiguration();
            }
            else
            {
                _swapComponentConfigurationManager.LoadConfiguration(_swapComponentConfiguration);
            }
        }

        public void CheckConfigurationEntryAvailability()
        {
        }
    }
}
