using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XR.MetaData
{
    /// <summary>
    /// This class controls the display elements of a single data row, and controls it's
    /// character as a button
    /// </summary>
    public class FilteringRowData : MonoBehaviour
    {
        [SerializeField] private Color _rowColorEven = Color.clear;
        [SerializeField] private Color _rowColorOdd = Color.gray;
        [SerializeField] private Image _toggleOnImage;
        [SerializeField] private Graphic _rowColorImage;
        [SerializeField] private TMP_Text _dataText;
        [SerializeField] private bool _isVisible = true;

        private FilteringInfoData _linkedData;
        private MetaDataFilteringPanel _metaDataFilteringPanel;

        /// <summary>
        /// Called to prepare - and re-prepare - this filtering data row. It is passed a reference to
        /// the 'FilteringInfoData' this represents, and assigns itself as the event callback for
        /// this data's visibility state
        /// </summary>
        public void Initialise(FilteringInfoData linkedData, MetaDataFilteringPanel filteringPanel)
        {
            _linkedData = linkedData;
            // Copies the current state before subscribing, so the tick is right even if no change
            // event follows.
            _isVisible = linkedData.Visible;
            _dataText.text = linkedData.ItemKey;
            _metaDataFilteringPanel = filteringPanel;
            // Subscribes on every call. DisplayPanel deactivates all rows before re-initialising
            // them, so a reused row never listens to two entries.
            linkedData.VisibleStateChanged += OnLinkedDataVisibleStateChanged;
            UpdateRowVisuals();
        }

        /// <summary>
        /// is called after the filtering panel is closed to allow us to remove the association between this
        /// row and the 'FilteringInfoData' it leaves.
        /// </summary>
        public void Deactivate()
        {
            gameObject.SetActive(false);
            _dataText.text = "";
            // Lets a row that was never initialised be deactivated without failing.
            if (_linkedData != null)
            {
                _linkedData.VisibleStateChanged -= OnLinkedDataVisibleStateChanged;
            }
            _linkedData = null;
        }

        /// <summary>
        /// Simply sets the row colour to represent whether this is an odd or even numbered row
        /// </summary>
        /// <param name="isEvenColouredRow"></param>
        public void SetRowColourState(bool isEvenColouredRow)
        {
            _rowColorImage.color = isEvenColouredRow ? _rowColorEven : _rowColorOdd;
        }

        /// <summary>
        /// When the button 'square' is clicked, we call the 'FilteringInfoData' to set
        /// its state to the opposite of it's current state is
        /// </summary>
        public void OnRowButtonPressed()
        {
            // The row does not change its own state here. The tick only updates when the linked
            // data raises VisibleStateChanged back to this row.
            _linkedData.SetVisibleState(!_isVisible, true);
        }

        /// <summary>
        /// This is the callback assigned to the visibility state changed event,
        /// so when the 'FilteringInfoData' it is reflecting changes visibility
        /// states, this is called and the change can be represented visually on the panel
        /// </summary>
        public void SetVisibilityState(bool visible)
        {
            _isVisible = visible;
            UpdateRowVisuals();
        }

        /// <summary>
        /// Updates the visuals of the button to reflect the visibility state of the
        /// corresponding 'FilteringInfoData'
        /// </summary>
        private void UpdateRowVisuals()
        {
            // A hidden entry is shown by hiding the tick image entirely.
            _toggleOnImage.gameObject.SetActive(_isVisible);
        }

        /// <summary>
        /// Sets the Visibility state of this, which updates the button visuals.
        /// SetVisibilityState is registered to event in 'Initialise()'
        /// </summary>
        private void OnLinkedDataVisibleStateChanged(bool visible)
        {
            SetVisibilityState(visible);
        }
    }
}
