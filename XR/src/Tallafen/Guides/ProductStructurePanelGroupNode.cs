/*
 * One row in the product structure list, standing for a single AssemblyNodeGroup. The panel calls
 * Show to bind a group and place the row at a sibling index, or Hide when no group exists for that
 * row. Selecting a row highlights it and passes it to the panel. UnselectNode restores a striped
 * background colour chosen by the row's position.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Tallafen.Guides.AssemblyGroups;

namespace Tallafen.Guides
{
    public class ProductStructurePanelGroupNode : MonoBehaviour
    {
        [Header("Node Name")]
        [SerializeField] private TextMeshProUGUI _groupNameText;

        [Header("Background Image")]
        [SerializeField] private Image _backgroundImage;
        [SerializeField] private Color _defaultColor;
        [SerializeField] private Color _alternateColor;
        [SerializeField] private Color _selectedColor;

        public AssemblyNodeGroup PairedGroup { get => _pairedGroup; }

        private ProductStructurePanel _panel;
        private AssemblyNodeGroup _pairedGroup;

        /// <summary>
        /// Called when a group exists at the instantiated node's index
        /// </summary>
        public void Show(ProductStructurePanel panel, AssemblyNodeGroup group, int siblingIndex)
        {
            _panel = panel;
            _pairedGroup = group;
            _groupNameText.text = group.Name;
            // The sibling index sets the row's order under its parent, and so also which stripe
            // colour UnselectNode picks.
            transform.SetSiblingIndex(siblingIndex);

            gameObject.SetActive(true);
        }

        /// <summary>
        /// Used when a group doesn't exist at this instantiated node's index
        /// </summary>
        public void Hide()
        {
            _pairedGroup = null;
            _groupNameText.text = "NO GROUP SET - this shouldn't be visible";
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Needs Show to have run first, since _panel is only set there.
        /// </summary>
        public void OnNodeSelected()
        {
            SetSelectedVisuals();
            _panel.SelectGroup(this);
        }

        public void SetSelectedVisuals()
        {
            _backgroundImage.color = _selectedColor;
        }

        public void UnselectNode()
        {
            // Even sibling indices get the default colour and odd ones the alternate; for example,
            // index 3 gets the alternate colour.
            _backgroundImage.color = _backgroundImage.color = transform.GetSiblingIndex() % 2 == 0 ? _defaultColor : _alternateColor;
        }
    }
}
