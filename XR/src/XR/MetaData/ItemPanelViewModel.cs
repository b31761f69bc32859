using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XR.MetaData
{
    /// <summary>
    /// Manages the visuals for a single item row in the meta data display
    /// </summary>
    public class ItemPanelViewModel : MonoBehaviour
    {
        [SerializeField] private TMP_Text _nameText;
        [SerializeField] private TMP_Text _valueText;
        [SerializeField] private Graphic _rowColorImage;
        [SerializeField] private Color _rowColorEven = Color.clear;
        [SerializeField] private Color _rowColorOdd = Color.gray;

        /// <summary>
        /// Called to set this row to display the selected data. Sets the name text and the value text
        /// </summary>
        public void SetData(string name, string value)
        {
            _nameText.text = name;
            _valueText.text = value;
        }

        /// <summary>
        /// Simply sets the row colour to represent whether this is an odd or even numbered row
        /// </summary>
        /// <param name="isEvenColouredRow"></param>
        public void SetRowColourState(bool isEvenColouredRow)
        {
            // Callers pass index % 2 == 0, so the first row of each category takes the even
            // colour, which defaults to clear, and the second row takes grey.
            _rowColorImage.color = isEvenColouredRow ? _rowColorEven : _rowColorOdd;
        }
    }
}
