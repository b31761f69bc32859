/*
 * Builds a selectable list of config URLs from the list the user configuration received from the
 * config file, creating one row prefab per named entry under _rowParent. Pressing a row calls back
 * into ConfigURLSelected, which passes the choice to the web service view model. Initialise runs
 * once, guarded by a flag, either from Start or earlier through the panel interface.
 */
using TMPro;
using UnityEngine;
using XR.StartUp;

namespace Solrelia.BootFiles
{
    public class BaseConfigURLSelectionPanel : MonoBehaviour, IConfigURLSelectionPanel
    {
        [SerializeField]
        private ConfigURLListingRow _configURLListingRowPrefab;

        [SerializeField]
        private Transform _rowParent;

        [SerializeField]
        protected WebServiceViewModel _webServiceViewModel;

        [SerializeField]
        private TMP_Text _title;
        
        private ConfigurationFileURL[] _configFileURLs;
        private bool _hasInitialised;

        /// <summary>
        /// Calls after the first do nothing, so rows are never created twice.
        /// </summary>
        public void Initialise()
        {
            if (!_hasInitialised)
            {
                IUserConfiguration applicationManager = ApplicationManager.Instance;
                // Null when the config had no URL list, so rows are only populated when it is set.
                _configFileURLs = applicationManager.PreDefinedURLs;
                if (_configFileURLs != null)
                {
                    PopulateURLListingRow(_configFileURLs);
                }

                // The title changes only when one is given; otherwise the label keeps its scene
                // text.
                if (!string.IsNullOrEmpty(applicationManager.PreDefinedURLsTitle))
                {
                    SetTitleText(applicationManager.PreDefinedURLsTitle);
                }

                _hasInitialised = true;
            }
        }

        public void ConfigURLSelected(ConfigurationFileURL configurationFileURL)
        {
            _webServiceViewModel.ConfigFileURLSelected(configurationFileURL);
        }

        public void SetTitleText(string titleText)
        {
            _title.text = titleText;
        }

        /// <summary>
        /// Entries with no Name are skipped, because the Name is the URL the row shows and passes
        /// back; an entry with only a Description gets no row.
        /// </summary>
        private void PopulateURLListingRow(ConfigurationFileURL[] configFileURLs)
        {
            foreach (var configFileURL in configFileURLs)
            {
                if (!string.IsNullOrEmpty(configFileURL.Name))
                {
                    var configURLListingRow = Instantiate(_configURLListingRowPrefab, _rowParent);
                    configURLListingRow.SetText(configFileURL, this);
                }
            }
        }

        private void Start()
        {
            Initialise();
        }
    }
}
