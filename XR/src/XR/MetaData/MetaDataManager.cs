using System.Collections;
using System.Threading.Tasks;
using UnityEngine;

namespace XR.MetaData
{
    /// <summary>
    /// Manages necessary web components to abstract from controller
    /// </summary>
    public class MetaDataManager : MonoBehaviour
    {
        private MetaDataPanelViewModel _metaDataDisplay;
        private LoadMetadata _requestData;
        private ItemData _currentData;
        /// <summary>
        /// ReevaluateDisplayedData needs _metaDataDisplay set by ShowData and _currentData loaded,
        /// because GetFilteredItemData reads the unfiltered data directly.
        /// </summary>
        private ItemData _currentDataFiltered;
        private Coroutine _loadRoutine;

        /// <summary>
        /// Initialise data fetching from async web request source, start coroutine to wait until complete
        /// </summary>
        /// <param name="name">Gameobject/controller name</param>
        /// <param name="requestData">Func which triggers async web request in controller</param>
        public void ShowData(string name, System.Func<Task<ItemData>> requestData)
        {
            _metaDataDisplay = ApplicationManager.Instance.MetaDataDisplay;

            if (_metaDataDisplay != null)
            {
                // Only one load is kept in flight: any earlier request is cancelled before it is
                // replaced.
                if (_requestData != null)
                {
                    if (_loadRoutine != null)
                    {
                        StopCoroutine(_loadRoutine);
                    }
                    _requestData.CancelLoad();
                }

                _requestData = new LoadMetadata(requestData);
                _requestData.LoadInBackgroundAsync();
                _metaDataDisplay.ShowPanel(name, this);
                _loadRoutine = StartCoroutine(LoadData());
            }
        }

        /// <summary>
        /// Sets visiblity off
        /// </summary>
        public void Close()
        {
            _metaDataDisplay = ApplicationManager.Instance.MetaDataDisplay;

            if (_metaDataDisplay != null)
            {
                _metaDataDisplay.MinimisePanel();
            }
        }

        /// <summary>
        /// Called to have the current metadata re-evaluated on return from the filtering panel
        /// Is called by the MataData display panel so it can also re-evaluate its display items
        /// </summary>
        public void ReevaluateDisplayedData()
        {
            //the filtered data is sent across to the display panel to be displayed on the user's meta data panel
            _currentDataFiltered = _metaDataDisplay.FilteringPanel.GetFilteredItemData(_currentData);
        }

        private IEnumerator LoadData()
        {
            try
            {
                // The do-while yields at least one frame before the first completion check.
                do
                {
                    yield return null;
                } while (!_requestData.IsComplete && !_metaDataDisplay.WasClosed); //poll until show data is complete, or the display panel is closed/hidden

                // Closure is checked first, so a closed panel gets neither results nor an error,
                // even when the load finished in the same frame.
                if (_metaDataDisplay.WasClosed)
                {
                    _requestData.CancelLoad();
                }
                else if (_requestData.IsError)
                {
                    _metaDataDisplay.ShowError("Error: " + _requestData.Error);
                }
                else if (!_requestData.WasCancelled)
                {
                    //oversees filtering metadata received and providing that data
                    //to the metadata and filtering display panels
                    ManageNewMetaData(_requestData.Metadata);

                    //displayes the data on the metadata display panel
                    _metaDataDisplay.DisplayData(_currentDataFiltered);
                }
            }
            finally
            {
                // Cleared on every exit path, so the next ShowData has no finished request to
                // cancel.
                _requestData = null;
            }
        }

        /// <summary>
        /// Called when incoming metadata is recieved from the web server, to send it over to the filtering
        /// panel for filtering settings to be applied to categories/data, then re-evaluate the current data
        /// for the new filtering settings the panel is in, to then pass into the display panel for visual
        /// representation
        /// </summary>
        private void ManageNewMetaData(ItemData newMetaData)
        {
            // The unfiltered data is kept so later refilters start from the full set. It is added
            // to the filtering dictionary before filtering, otherwise new categories would be
            // missing from the dictionary and lose all their items.
            _currentData = newMetaData;

            //passes data to metadata filtering panel for evaluation
            _metaDataDisplay.FilteringPanel.AddNewItemDataToFilteringDictionary(newMetaData);

            //re-evaluate data which is used in 'DisplayData()' call when both panels are initialised
            ReevaluateDisplayedData();
        }

        /// <summary>
        /// Called by the filtering panel on the closing of the filtering options. We store a reference to the
        /// current data we have received before sending it through the filters, so we can reevaluate data and
        /// re-display it with filtering changes, without losing the reference to the data
        /// </summary>
        public void RefilterAndDisplayCurrentData()
        {
            //we need to make sure that there is data
            //to refilter and display
            if (_currentData == null)
            {
                // Refiltering can be requested from the filtering panel before any load has
                // completed.
                Debug.LogError("There is no current metadata");
                return;
            }

            //re-evaluate current data as soon as we return from the filtering panel
            ReevaluateDisplayedData();

            //display the re-evaluated current data
            _metaDataDisplay.DisplayData(_currentDataFiltered);
        }
    }
}
