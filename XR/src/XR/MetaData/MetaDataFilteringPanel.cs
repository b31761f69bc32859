using System;
using System.Collections.Generic;
using UnityEngine;

namespace XR.MetaData
{
    /// <summary>
    /// This class manages the filtering categories and the metadata of each within itself,
    /// and acts as the go-between for the meta data viewing/filtering panel and the nested
    /// filtering categories and data
    /// </summary>
    public class MetaDataFilteringPanel : MonoBehaviour
    {
        /// <summary>
        /// Stays null until the first AddNewItemDataToFilteringDictionary. DisplayPanel,
        /// GetFilteredItemData and the set-all and invert buttons need that call to have happened
        /// first.
        /// </summary>
        private Dictionary<string, FilteringInfoCategory> _itemFilteringCategoryDicts; //managed by this class, with removal and addition of new categories and/or data each time the panel is shown
        private readonly List<FilteringRowCategory> _categoryRows = new List<FilteringRowCategory>();
        private readonly List<FilteringRowData> _dataRows = new List<FilteringRowData>(); //these lists will only add new rows when required, but always re-use existing ones before initiating a new one, to save deleting and instantiating
        [SerializeField] private Transform _rowParent;
        [SerializeField] private FilteringRowCategory _rowCategoryPrefab; //these prefabs will be instatiated when there are not enough current rows to accomodate incoming data
        [SerializeField] private FilteringRowData _rowDataPrefab;
        private Action FilteringPanelClosedCallback;

        /// <summary>
        /// Is called by the meta data manager when new metadata is recieved, so that category visibility
        /// and data visibility settings can be filtered for this model
        /// </summary>
        /// <param name="newItemData"></param>
        public void AddNewItemDataToFilteringDictionary(ItemData newItemData)
        {
            //will only be called if there is new metaData to add to the filtering dictionaries
            if (_itemFilteringCategoryDicts == null)
            {
                // Created lazily on the first data and reused after that. ClearFilteringDictionary
                // empties it but keeps the instance.
                _itemFilteringCategoryDicts = new Dictionary<string, FilteringInfoCategory>();
            }

            //goes through each category and adds data to the dictionaries, or creates a new dictionary
            //within the filtering info category if this is the first information passed for that category
            foreach (var category in newItemData.categories)
            {
                // Keyed by category name, so a category seen on a later item merges its entries
                // into the existing one and keeps the user's settings until
                // ClearFilteringDictionary.
                if (!_itemFilteringCategoryDicts.ContainsKey(category.name))
                {
                    _itemFilteringCategoryDicts.Add(category.name, new FilteringInfoCategory(category));
                }
                else
                {
                    _itemFilteringCategoryDicts[category.name].AddDataToDictionary(category.items);
                }
            }
        }

        /// <summary>
        /// Clears the filtering data dictionary, called when no more metadata is available
        /// e.g. on deselection
        /// </summary>
        public void ClearFilteringDictionary()
        {
            if (_itemFilteringCategoryDicts != null)
            {
                _itemFilteringCategoryDicts.Clear();
            }
        }

        /// <summary>
        /// Displayes the panel with the filtering rows in view and the button to close it
        /// </summary>
        /// <param name="onFilteringPanelClosedCallback"></param>
        public void DisplayPanel(Action onFilteringPanelClosedCallback)
        {
            // Replaced on every open, so Done always runs the callback of the most recent
            // DisplayPanel.
            FilteringPanelClosedCallback = onFilteringPanelClosedCallback;

            //deactivating previous rows to allow for re-use
            foreach (var row in _categoryRows)
            {
                // All rows are deactivated first so each drops its old event subscription before
                // it is re-initialised below.
                row.Deactivate();
            }

            foreach (var row in _dataRows)
            {
                row.Deactivate();
            }

            gameObject.SetActive(true);

            //count variables used to track how many rows are displayed so far
            var categoryRowCount = 0; 
            var itemDataCount = 0;

            //go through categories and data and update the rows to correspond to
            //the incoming information, add a new row if more are required
            foreach (var category in _itemFilteringCategoryDicts.Values)
            {
                //calling to add a new category row
                if (_categoryRows.Count <= categoryRowCount)
                {
                    // Pools only grow. Rows past the ones used stay inactive from the loop above.
                    _categoryRows.Add(Instantiate(_rowCategoryPrefab, _rowParent).GetComponent<FilteringRowCategory>());
                }

                //preparing the current category row
                var currentRow = _categoryRows[categoryRowCount];
                // Category and data rows share one parent, so moving each to the end in loop order
                // interleaves them, e.g. category A, A1, A2, category B, B1.
                currentRow.transform.SetAsLastSibling();
                currentRow.gameObject.SetActive(true);
                currentRow.Initialise(category, this);

                categoryRowCount++;

                //going through category items
                var itemRowCount = 0;
                // itemDataCount indexes the data row pool across all categories, while
                // itemRowCount restarts per category so striping begins fresh under each heading.
                foreach (var itemData in category.ItemDataDictionary.Values)
                {
                    //calling to add a new item/data row
                    if (_dataRows.Count <= itemDataCount)
                    {
                        _dataRows.Add(Instantiate(_rowDataPrefab, _rowParent).GetComponent<FilteringRowData>());
                    }

                    var currentItemRow = _dataRows[itemDataCount];
                    currentItemRow.transform.SetAsLastSibling();
                    currentItemRow.gameObject.SetActive(true);
                    currentItemRow.Initialise(itemData, this);
                    currentItemRow.SetRowColourState(itemRowCount % 2 == 0);

                    itemRowCount++;
                    itemDataCount++;
                }
            }
        }

        /// <summary>
        /// Is called by the meta data manager, and creates a new filtered set of item data based
        /// on current filtering options to reflect onto the visual display
        /// </summary>
        /// <param name="unfilteredData"></param>
        /// <returns></returns>
        public ItemData GetFilteredItemData(ItemData unfilteredData)
        {
            //create a new data packet to hold our filtered information
            ItemData filteredData = new ItemData();
            filteredData.name = unfilteredData.name;
            filteredData.categories = new List<ItemCategory>();

            //go through the unfiltered data categories
            foreach (var category in unfilteredData.categories)
            {
                //create a filtered category
                var filteredCategory = new ItemCategory();
                // Every unfiltered category is kept, even when none of its items pass, so the
                // display shows its heading with a hidden-rows message.
                filteredCategory.name = category.name;
                //add the category to our data packageg
                filteredData.categories.Add(filteredCategory);

                //go through unfiltered category items
                if (_itemFilteringCategoryDicts.ContainsKey(category.name))
                {
                    // A category missing from the dictionary passes no items and keeps a null
                    // items list.
                    foreach (var item in category.items)
                    {
                        if(_itemFilteringCategoryDicts[category.name].GetItemVisibility(item.name))
                        {
                            // items stays null, not empty, when nothing passes. DisplayData reads
                            // null as "all rows hidden".
                            if (filteredCategory.items == null)
                            {
                                filteredCategory.items = new List<ItemDataPair>();
                            }

                            filteredCategory.items.Add(item);
                        }                        
                    }
                }
            }

            //Will return a newly created set of data where data is added to the returning full list if that data
            //should be displayed, or not if that key has a visibility of false
            return filteredData;
        }

        /// <summary>
        /// Called by designer on the done button within the panel
        /// </summary>
        public void OnDoneButtonPressed()
        {
            // The callback runs before the panel hides. Done needs DisplayPanel to have set the
            // callback first.
            FilteringPanelClosedCallback.Invoke();
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Called by the designer for a button to set all filtering items to a binary state
        /// </summary>
        public void OnSetAllVisibilityButtonPressed(bool visible)
        {
            foreach (FilteringInfoCategory filteringCategory in _itemFilteringCategoryDicts.Values)
            {
                filteringCategory.SetAllStates(visible);
            }
        }

        /// <summary>
        /// Called by the designer for a button to toggle all filtering items to the opposite of their
        /// current state
        /// </summary>
        public void OnInvertVisibilityButtonPressed()
        {
            foreach (FilteringInfoCategory filteringCategory in _itemFilteringCategoryDicts.Values)
            {
                filteringCategory.InvertAllStates();
            }
        }

    }
}
