using System;
using System.Collections.Generic;
using UnityEngine;

namespace XR.MetaData
{
    /// <summary>
    /// Data container that holds a dictionary of FilteringInfoData and connects data to a category
    /// </summary>
    public class FilteringInfoCategory
    {
        //Name of category
        public string CategoryName { get; private set; }

        //Collection of grouped linked data
        private Dictionary<string, FilteringInfoData> _itemDataDict;

        public Dictionary<string, FilteringInfoData> ItemDataDictionary
        {
            get { return _itemDataDict; }
        }

        public FilteringInfoCategory(ItemCategory category)
        {
            CategoryName = category.name;
            // Null items throw here.
            AddDataToDictionary(category.items); 
        }

        /// <summary>
        /// Provision grouping of data
        /// </summary>
        /// <param name="itemDataPairs">Items to group</param>
        public void AddDataToDictionary(List<ItemDataPair> itemDataPairs)
        {
            if (_itemDataDict == null)
                _itemDataDict = new Dictionary<string, FilteringInfoData>();

            foreach (var itemDataPair in itemDataPairs)
            {
                // Duplicate keys keep only the first entry, so later duplicates are silently
                // dropped.
                if (!_itemDataDict.ContainsKey(itemDataPair.name))
                    _itemDataDict.Add(itemDataPair.name, new FilteringInfoData(itemDataPair, this));
            }
        }

        /// <summary>
        /// This starts at the enum's default value, so the first change event may be missed if the
        /// real initial state equals that default.
        /// </summary>
        CategoryVisibilityState _compoundVisibilityState;

        public Action<CategoryVisibilityState> CompoundVisibilityStateChanged;

        /// <summary>
        /// Determines if item data inside the dictionary are on or off
        /// </summary>
        /// <param name="linkedData">Other dictionary items to check on/off</param>
        public void LinkedDataVisibilityChanged(FilteringInfoData linkedData)
        {
            var newState = GetCompoundVisibilityState();
            // Listeners are notified only when the compound state actually changes.
            if (newState != _compoundVisibilityState)
            {
                _compoundVisibilityState = newState;
                CompoundVisibilityStateChanged?.Invoke(_compoundVisibilityState);
            }
        }

        /// <summary>
        /// Get visiblity of data in the dictionary based on key
        /// </summary>
        /// <param name="itemKey">Key of dictionary item to get visiblity off</param>
        /// <returns>Visiblity of requested data item</returns>
        public bool GetItemVisibility(string itemKey)
        {
            var visible = true;

            // Unknown keys count as visible.
            if (_itemDataDict.ContainsKey(itemKey))
            {
                visible = _itemDataDict[itemKey].Visible;
            }

            return visible;
        }

        /// <summary>
        /// Set all dictionary items to the same desired state
        /// </summary>
        /// <param name="allVisible">Visiblity state to set all data items to</param>
        public void SetAllStates(bool allVisible)
        {
            Debug.LogWarningFormat("For Category: {0}, setting all item data visibility to {1}", CategoryName, allVisible);
            foreach (var itemData in _itemDataDict.Values)
            {
                // Parent updates are suppressed per item, and the category is recomputed once
                // after the loop.
                itemData.SetVisibleState(allVisible, false);
            }
            LinkedDataVisibilityChanged(null);
        }

        /// <summary>
        /// Invert the visible state of all items in this grouping
        /// </summary>
        public void InvertAllStates()
        {
            Debug.LogWarningFormat("For Category: {0}, inverting all item data visibility", CategoryName);

            foreach (var itemData in _itemDataDict.Values)
            {
                itemData.SetVisibleState(!itemData.Visible, false);
            }
            LinkedDataVisibilityChanged(null);
        }

        /// <summary>
        /// Determines the visibility state of all grouped data if the they are all on, all off or mixed
        /// </summary>
        /// <returns>Desired state category state</returns>
        public CategoryVisibilityState GetCompoundVisibilityState()
        {
            int visibleItemCount = 0;
            int invisibleItemCount = 0;

            foreach (var item in _itemDataDict)
            {
                if (item.Value.Visible)
                {
                    visibleItemCount++;
                }
                else
                {
                    invisibleItemCount++;
                }
            }

            // An empty category has both counts equal to zero, so it reports AllOn.
            if (visibleItemCount == _itemDataDict.Count)
            {
                return CategoryVisibilityState.AllOn;
            }
            else if (invisibleItemCount == _itemDataDict.Count)
            {
                return CategoryVisibilityState.AllOff;
            }
            return CategoryVisibilityState.Mixed;
        }
    }
}
