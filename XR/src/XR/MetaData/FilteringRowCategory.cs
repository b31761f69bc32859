using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XR.MetaData
{
    /// <summary>
    /// This class controls the display elements of a single filtering category, and controls it's
    /// character as a button
    /// </summary>
    public class FilteringRowCategory : MonoBehaviour
    {
        [SerializeField] private Image _toggleOnImage;
        [SerializeField] private Sprite _allOnSprite;
        [SerializeField] private Sprite _allOffSprite;
        [SerializeField] private Sprite _mixedSprite;
        [SerializeField] private TMP_Text _dataText;
        [SerializeField] private CategoryVisibilityState _visibilityState;

        private FilteringInfoCategory _linkedFilteringCategory;
        private MetaDataFilteringPanel _metaDataFilteringPanel;

        /// <summary>
        /// Called to prepare - and re-prepare - this filtering category row. It is passed a reference to
        /// the 'FilteringInfoCategory' this represents, and assigns itself as the event callback for
        /// this category's compound visibility state
        /// </summary>
        public void Initialise(FilteringInfoCategory linkedCategory, MetaDataFilteringPanel filteringPanel)
        {
            _linkedFilteringCategory = linkedCategory;
            _dataText.text = linkedCategory.CategoryName;
            _metaDataFilteringPanel = filteringPanel;
            // Subscribes on every call and only Deactivate unsubscribes, so each Initialise must
            // be paired with a Deactivate or this row reacts twice to one category change.
            _linkedFilteringCategory.CompoundVisibilityStateChanged += OnLinkedCategoryCompoundVisibilityChanged;
        }

        /// <summary>
        /// Called after the filtering panel is closed to allow us to remove associations and reset the filtering category row
        /// </summary>
        public void Deactivate()
        {
            gameObject.SetActive(false);
            _dataText.text = "";

            // Expects Initialise to have run first, since the linked category is used here without
            // a null check.
            _linkedFilteringCategory.CompoundVisibilityStateChanged -= OnLinkedCategoryCompoundVisibilityChanged;
            _linkedFilteringCategory = null;
        }

        /// <summary>
        /// When the button 'square' is clicked, we call the 'FilteringInfoCategory' to set
        /// its compound state to the opposite of it's current state is, so it all data
        /// conforms to an 'Only On' view, or an 'All Off'
        /// </summary>
        public void OnRowButtonPressed()
        {
            // Decides from the cached state, so this only gives the right toggle while the cached
            // state matches the linked category.
            switch (_visibilityState)
            {
                // Only an all-off category is turned fully on by one press.
                case CategoryVisibilityState.AllOff:
                    SetAllDataVisibilityStates(true);
                    break;
                case CategoryVisibilityState.AllOn:
                // Mixed is handled like AllOn: a partly visible category goes all off first, so
                // reaching all on from Mixed takes two presses.
                case CategoryVisibilityState.Mixed:
                    SetAllDataVisibilityStates(false);
                    break;
            }
        }

        /// <summary>
        /// This is the callback assigned to the visibility state changed event,
        /// so when the 'FilteringInfoCategory' it is reflecting changes visibility
        /// states, this is called and the change can be represented visually on the panel
        /// </summary>
        public void SetVisibilityState(CategoryVisibilityState visibilityState)
        {
            _visibilityState = visibilityState;
            UpdateRowVisuals();
        }

        /// <summary>
        /// Called via the designer, when a category row button is pressed.
        /// Passes a request to all child filtering data rows for all their visibility states to
        /// change to the 'visible' passed in
        /// </summary>
        public void SetAllDataVisibilityStates(bool visible)
        {
            _linkedFilteringCategory.SetAllStates(visible);
        }

        /// <summary>
        /// Updates the visuals of the button to reflect the visibility state of the
        /// filtering data rows
        /// </summary>
        public void UpdateRowVisuals()
        {
            // The image stays shown in every state and the sprite alone carries the state. Data
            // rows hide their image instead.
            _toggleOnImage.gameObject.SetActive(true);
            switch (_visibilityState)
            {
                case CategoryVisibilityState.AllOn:
                    _toggleOnImage.sprite = _allOnSprite;
                    break;

                case CategoryVisibilityState.AllOff:
                    _toggleOnImage.sprite = _allOffSprite;
                    break;

                case CategoryVisibilityState.Mixed:
                    _toggleOnImage.sprite = _mixedSprite;
                    break;
            }
        }

        /// <summary>
        /// Sets the Visibility state of this, which updates the button visuals.
        /// SetVisibilityState is registered to event in 'Initialise()'
        /// </summary>
        private void OnLinkedCategoryCompoundVisibilityChanged(CategoryVisibilityState visibilityState)
        {
            SetVisibilityState(visibilityState);
        }
    }
}
