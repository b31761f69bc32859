using System;

namespace XR.MetaData
{
    /// <summary>
    /// Contains a single keyed object to a connected Category
    /// </summary>
    public class FilteringInfoData
    {
        //Visible state
        public bool Visible { get; private set; }

        //Data key
        private string _itemKey;

        //Category to link to
        private FilteringInfoCategory _linkedCategory;

        //Key property
        public string ItemKey
        {
            get { return _itemKey; }
        }

        public FilteringInfoData(ItemDataPair dataPair, FilteringInfoCategory linkedCategory)
        {
            Visible = true;
            _itemKey = dataPair.name;
            _linkedCategory = linkedCategory;
        }

        public Action<bool> VisibleStateChanged;

        /// <summary>
        /// Set visible mode of data and optionally notifies that the connected category should also be updated
        /// </summary>
        /// <param name="isVisible">Visible state of data</param>
        /// <param name="updateParentCategory">If linked category should be updated</param>
        public void SetVisibleState(bool isVisible, bool updateParentCategory)
        {
            var initial = Visible;
            Visible = isVisible;
            // The change event fires only on a real change, so setting the same value repeatedly
            // is silent.
            if (Visible != initial)
            {
                VisibleStateChanged?.Invoke(Visible);
                if (updateParentCategory)
                    _linkedCategory.LinkedDataVisibilityChanged(this);
            }
        }
    }
}
