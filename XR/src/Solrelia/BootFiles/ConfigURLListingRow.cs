/*
 * One clickable row in the config URL list. SetText fills the description and URL labels from a
 * ConfigurationFileURL and stores the owning panel. A button press then builds a new
 * ConfigurationFileURL from the label text and hands it to that panel.
 */
using TMPro;
using UnityEngine;

namespace Solrelia.BootFiles
{
    public class ConfigURLListingRow : MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI _descriptionTextLabel;

        [SerializeField]
        private TextMeshProUGUI _urlTextLabel;

        private IConfigURLSelectionPanel _configURLSelectionPanel;

        private bool _haslinkedContent;

        public string URL => _urlTextLabel.text;
        public string Description => _descriptionTextLabel.text;

        public bool HasLinkedContent => _haslinkedContent;

        public void SetText(ConfigurationFileURL configurationFileURL, IConfigURLSelectionPanel configURLSelectionPanel)
        {
            // A missing description is shown as placeholder text, and OnButtonPressed later passes
            // that placeholder on as the description.
            if (string.IsNullOrEmpty(configurationFileURL.Description))
            {
                _descriptionTextLabel.text = "No description found for URL";
            }
            else
            {
                _descriptionTextLabel.text = configurationFileURL.Description;
            }

            if (!string.IsNullOrEmpty(configurationFileURL.Name))
            {
                _urlTextLabel.text = configurationFileURL.Name;
            }
            
            _configURLSelectionPanel = configURLSelectionPanel;
            _haslinkedContent = true;
        }

        /// <summary>
        /// Does nothing until SetText has run, so a row that was never linked ignores presses.
        /// </summary>
        public void OnButtonPressed()
        {
            if (_haslinkedContent)
            {
                ConfigurationFileURL configFileURL = new ConfigurationFileURL(_urlTextLabel.text, _descriptionTextLabel.text);
                _configURLSelectionPanel.ConfigURLSelected(configFileURL);
            }
        }
    }
}
