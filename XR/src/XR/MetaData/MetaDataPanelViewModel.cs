using System.Collections.Generic;
using Solrelia.InteractionMenu;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XR.MetaData
{
    /// <summary>
    /// Manages all MetaData Display UI components
    /// and provides access to display data
    /// </summary>
    public class MetaDataPanelViewModel : BasePanelBehaviour
    {
        [Header("Meta Data Panel Specific Fields")]
        [SerializeField] private TextMeshProUGUI _nameText;
        [SerializeField] private TextMeshProUGUI _noMetaDataMessage;
        [SerializeField] private InteractionMenuToggle _interactionMenuToggle;
        [SerializeField] private Toggle _metaDataSearchToggle;
        [Header("MetaData Rows")]
        [SerializeField] private Transform _rowParent;
        [SerializeField] private CategoryPanelViewModel _categoryPrefab;
        [SerializeField] private ItemPanelViewModel _itemPrefab;
        [Header("Filtering")]
        [SerializeField] private Button _metaDataFilteringButton;
        [SerializeField] private MetaDataFilteringPanel _metaDataFilteringPanel;
        private readonly List<CategoryPanelViewModel> _categoryPanels = new List<CategoryPanelViewModel>();
        private readonly List<ItemPanelViewModel> _itemPanels = new List<ItemPanelViewModel>();
        private MetaDataManager _metaDataManager;
        private string _name;
        private string _activeActionKey = string.Empty;
        /// <summary>
        /// Assigned in Initialise rather than Awake, so it stays null until Initialise has run.
        /// </summary>
        public static MetaDataPanelViewModel Instance;
        public bool WasClosed { get; private set; }
        public MetaDataFilteringPanel FilteringPanel => _metaDataFilteringPanel;

        /// <summary>
        /// Override to add a flag for closure for webrequest being considered
        /// on show and closing
        /// </summary>
        public override void MinimisePanel()
        {
            base.MinimisePanel();
            // LoadData polls this flag and cancels its request once the panel is minimised.
            WasClosed = true;
        }

        /// <summary>
        /// Shows the panel in its downloading state and saves the name and manager it was opened with
        /// </summary>
        public void ShowPanel(string name, MetaDataManager metaDataManager)
        {
            base.ShowPanel();
            _name = name;
            _metaDataManager = metaDataManager;
            // Rows from the previous part are hidden while the new data downloads.
            DisableAllInstantiatedRows();
            _noMetaDataMessage.gameObject.SetActive(true);
            // The filtering panel is closed on every show so it cannot list categories from a
            // stale load.
            _metaDataFilteringPanel.gameObject.SetActive(false);
            _nameText.text = "Downloading data...";
            gameObject.SetActive(true);
            // Reset last so a close from the previous selection does not cancel the new load.
            WasClosed = false;
        }

        /// <summary>
        /// Shows the given error message in place of the name
        /// </summary>
        /// <param name="error"></param>
        public void ShowError(string error)
        {
            _nameText.text = error;
        }

        /// <summary>
        /// Given Item data package is provided by the web request on selection and interrogates
        /// data state and filtered data state to have the correct data visually represented
        /// </summary>
        public void DisplayData(ItemData data)
        {
            //all rows from possible prior viewing are deactivated
            //so that they can be re-used when data is displayed
            DisableAllInstantiatedRows();

            // display name of this model given with no data answers
            _nameText.text = string.IsNullOrEmpty(data.name) ? _name : data.name;

            //no data available category
            if (data.categories == null || data.categories.Count == 0)
            {
                // Both null and empty categories count as no data, and the filter button is
                // hidden. Filtered data keeps every category, so filtering everything off shows
                // hidden-rows messages here, not this one.
                _metaDataFilteringButton.gameObject.SetActive(false);
                _noMetaDataMessage.gameObject.SetActive(true);
                _noMetaDataMessage.text = "No Data Available for\n" + _nameText.text;
                return;
            }

            _metaDataFilteringButton.gameObject.SetActive(true);
            _noMetaDataMessage.gameObject.SetActive(false);
            // itemDataCount indexes the shared item pool across all categories, while itemRowCount
            // restarts per category for striping.
            var categoryRowCount = 0;
            var itemDataCount = 0;
            
            //go through data displaying each category, and icnreasing displayed rows to accomodate if required
            foreach (var category in data.categories)
            {
                //calling to add a new category row
                if (_categoryPanels.Count <= categoryRowCount)
                {
                    _categoryPanels.Add(Instantiate(_categoryPrefab, _rowParent).GetComponent<CategoryPanelViewModel>());
                }

                //initializing the current category row
                var currentRow = _categoryPanels[categoryRowCount];
                // Moving each row to the end in loop order keeps category headings directly above
                // their own items.
                currentRow.transform.SetAsLastSibling();
                currentRow.gameObject.SetActive(true);
                currentRow.SetCategoryName(category.name);
                categoryRowCount++;

                //messaging the category that nothing inside is able to be viewed
                currentRow.EnableAllRowsHiddenMessage(category.items == null);

                // A null items list is what GetFilteredItemData leaves when no item in the
                // category passes the filter.
                if (category.items != null)
                {
                    var itemRowCount = 0;

                    //cycle through each item in the current category
                    foreach (var itemData in category.items)
                    {
                        //calling to add a new item/data row
                        if (_itemPanels.Count <= itemDataCount)
                        {
                            _itemPanels.Add(Instantiate(_itemPrefab, _rowParent).GetComponent<ItemPanelViewModel>());
                        }

                        var currentItemRow = _itemPanels[itemDataCount];
                        currentItemRow.transform.SetAsLastSibling();
                        currentItemRow.gameObject.SetActive(true);
                        currentItemRow.SetData(itemData.name, itemData.item);
                        currentItemRow.SetRowColourState(itemRowCount % 2 == 0);

                        itemRowCount++;
                        itemDataCount++;
                    }
                }
            }
        }

        /// <summary>
        /// Called when something is no longer seleceted, clearing all data state and any currently displayed data
        /// </summary>
        public void ClearMetaData()
        {
            // Filter settings are dropped on deselection, so the next part starts with every entry
            // visible in the dictionary.
            _metaDataFilteringPanel.ClearFilteringDictionary();
            _metaDataFilteringPanel.gameObject.SetActive(false);
            DisableAllInstantiatedRows();
            _nameText.text = "No Part Selected";
            _noMetaDataMessage.gameObject.SetActive(true);
            _noMetaDataMessage.text = "Select a Part using the 'Info' mode to view associated MetaData";
            _metaDataFilteringButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// Is called via the inspector when the filtering button is pressed so we can send the function
        /// to the metadata filtering panel to handle what happens when it's closed
        /// </summary>
        public void OnFilteringButtonPressed()
        {
            // The lambda reads _metaDataManager when the panel closes, so it uses the manager from
            // the latest ShowPanel.
            FilteringPanel.DisplayPanel(() => _metaDataManager.RefilterAndDisplayCurrentData());
        }

        /// <summary>
        /// Is called via the inspector when the close button is pressed to hide this panel
        /// </summary>
        public void ClosePressed()
        {
            MinimisePanel();
        }

        /// <summary>
        /// Sets the static flag that controls whether we are viewing the metadata on selection
        /// or not globally in the application manager
        /// </summary>
        /// <param name="state"></param>
        public void SetMetaDataEnabled(bool state)
        {
            ApplicationManager.Instance.SetShowMetaDataMode(state);
            // `enabled` here is the component's flag. The pointer is switched off only when
            // metadata mode is turned on for a non-presenter, since ToggleMetaDataOnPointer turns
            // metadata off when the pointer turns on.
            if (enabled && BaseNetworkClientMain.Instance != null && !BaseNetworkClientMain.Instance.IsPresenter && state)
            {
                MenuRowMiscellaneous.Instance.SetPointerState(!state);
            }
        }

        /// <summary>
        /// Called in control button manager feature toggle so when in single user guide mode, the metadata button acts as
        /// another mode in the radio button state group. The created toggle group here catches the state in the toggle button
        /// from the interaction mode toggle group.
        /// </summary>
        public void EstablishActionGroupLinking(string activeActionKey)
        {
            _activeActionKey = activeActionKey;
            _interactionMenuToggle.SetInteractionToggleGroupKey(_activeActionKey);
            InteractionMenuManager.Instance.AddToInteractionToggleGroup(_activeActionKey, _interactionMenuToggle);
        }

        /// <summary>
        /// Called in control button manager when a feature is toggled off for the metadata button, removing the association
        /// with the feature mode control toggle group
        /// </summary>
        public void DisbandActionGroupLinking(string activeActionKey)
        {
            InteractionMenuManager.Instance.RemoveFromInteractionToggleGroup(activeActionKey, _interactionMenuToggle);
        }

        /// <summary>
        /// Called in BasePanelBehaviour on public methods to make sure things have been initalised in case
        /// of call order, but we use it here to save it's value so we can access it from the settings panel
        /// </summary>
        public void Initialise()
        {
            Instance = this;

            base.InitialisePanel();
            InteractionMenuManager.Instance.MenuModeChanged += OnMenuModeChanged;
            // Called once now so availability matches the current mode without waiting for the
            // first change event.
            OnMenuModeChanged(InteractionMenuManager.Instance.InteractionMenuMode);
        }

        public override void SetPanelIsShowing(bool enabled)
        {
            base.SetPanelIsShowing(enabled);

            //if its us showing, then we want the pointer back to its last known state, but only on the lecturer
            if (enabled && BaseNetworkClientMain.Instance != null && !BaseNetworkClientMain.Instance.IsPresenter)
            {
                // The `enabled` parameter hides the component's own enabled property in this
                // method.
                MenuRowMiscellaneous.Instance.SetPointerState(false);
            }
        }

        /// <summary>
        /// Prepares all child rows to be re-used by the next incoming data in 'DisplayData()'
        /// </summary>
        private void DisableAllInstantiatedRows()
        {
            for (var i = 0; i < _categoryPanels.Count; i++)
            {
                _categoryPanels[i].gameObject.SetActive(false);
            }

            for (var i = 0; i < _itemPanels.Count; i++)
            {
                _itemPanels[i].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Register for the InteractionMenuMode so we can alter our visibility state when entering/leaving into/out of panorama
        /// </summary>
        /// <param name="newMenuMode"></param>
        private void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            var isAvailable = true;
            // The panel is unavailable only in these two modes; every other mode makes it
            // available.
            if (newMenuMode == InteractionMenuMode.SingleUserGuides || newMenuMode == InteractionMenuMode.PanoramicImages)
            {
                isAvailable = false;
            }

            SetPanelIsAvailable(isAvailable);
        }

        private void ToggleMetaDataOnPointer(bool isPointerOn)
        {
            if (isPointerOn)
            {
                // SetIsOnWithoutNotify keeps the toggle's onValueChanged listeners from running.
                // Metadata mode is switched off directly on the next line instead.
                _metaDataSearchToggle.SetIsOnWithoutNotify(false);
                ApplicationManager.Instance.SetShowMetaDataMode(false);
            }
        }
        private void OnEnable()
        {
            // Setting isOn here does notify the toggle's listeners, unlike the pointer handler
            // above.
            _metaDataSearchToggle.isOn = true;

            MenuRowMiscellaneous.Instance.PointerValueChanged += ToggleMetaDataOnPointer;
        }

        private void OnDisable()
        {
            _metaDataSearchToggle.isOn = false;
            MenuRowMiscellaneous.Instance.PointerValueChanged -= ToggleMetaDataOnPointer;
        }

        public override void DestroyPanel()
        {
            // Removes the MenuModeChanged subscription added in Initialise before the base
            // teardown.
            InteractionMenuManager.Instance.MenuModeChanged -= OnMenuModeChanged;
            base.DestroyPanel();
        }
    }
}
