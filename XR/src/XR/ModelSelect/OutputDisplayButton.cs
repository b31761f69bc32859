/*
 * Shows one output entry as a button and blocks it with a panel when it can't be chosen.
 * DisplayOutput links the output, builds a CADFile from the output's own details, and blocks the
 * button if the output is already loaded as scenery or if it is offline and not cached. A click
 * passes the linked pair to the overlay set by Initialise, which must run first.
 */
using TMPro;
using UnityEngine;
using XR.External;

namespace XR.ModelSelect
{
    public class OutputDisplayButton : MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI _displayName;

        [SerializeField]
        private FileSelectBlockingPanel _blockingPanel;

        private Output _linkedOutputFile;

        private CADFile _linkedCADFile;

        private LayoutSelectOutput _linkedSelectOverlay;

        public void Initialise(LayoutSelectOutput selectOverlay)
        {
            _linkedSelectOverlay = selectOverlay;
        }

        public void DisplayOutput(Output linkedOutputFile, CADFile linkedCADFile)
        {
            // Clears any message left from the previous output before the checks below.
            gameObject.SetActive(true);

            if (_blockingPanel != null)
            {
                _blockingPanel.SetPanelActiveState(false, "");
            }

            _displayName.text = linkedOutputFile.Name;

            _linkedOutputFile = linkedOutputFile;
            // The new CADFile takes the output's id, name, date and size, and the renderer
            // recommendations of the linked file, which is also passed as the last argument.
            _linkedCADFile = new CADFile(_linkedOutputFile.Id, _linkedOutputFile.Name, _linkedOutputFile.ModifiedDate, _linkedOutputFile.FileSize, linkedCADFile.RendererRecommendations, linkedCADFile);

            _linkedOutputFile.AssociatedCADFile = _linkedCADFile;

            bool isLoaded = Tallafen.ProductionLayout.BaseComponentManager.Instance.IsSceneryAlreadyLoaded(_linkedOutputFile.Id);
            // A scenery load blocks the button and skips the cache check.
            if (isLoaded)
            {
                _blockingPanel.SetPanelActiveState(isLoaded, "Loaded as Scenery");
                return;
            }

            // Only in offline mode does a missing cache entry block the output.
            if (!WebClientManager.Instance.IsEnabled && !General.Managers.Get<FileCacheManager>().GetCachedStatus(ManageCache.CachedFile.CachedFileType.Output, _linkedOutputFile.Id))
            {
                _blockingPanel.SetPanelActiveState(true, "Not available in Cache");
            }
        }

        public void HideAndUnlink()
        {
            _linkedOutputFile = null;
            _linkedCADFile = null;
            _displayName.text = "";
            gameObject.SetActive(false);
        }

        public void OnOutputSelectedClicked()
        {
            _linkedSelectOverlay.OnOutputSelected(_linkedOutputFile, _linkedCADFile);
        }
    }
}
