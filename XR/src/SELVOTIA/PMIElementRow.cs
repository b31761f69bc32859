/*
 * Rows are reused from a pool. A tree walk links each row to an element and adds it to its parent
 * row's children, and the expand state is then refreshed from the root down. Each linked row
 * listens to its element's state event to update its icon. Pressing a row's toggle changes the
 * element, and the element raises the state changes that redraw every affected row. Unlinking
 * stops the listening and hides the row for reuse.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SELVOTIA
{
    /// <summary>
    /// One pooled row of the PMI tree lists: shows its linked element's name, indented by depth,
    /// and visibility state, toggles the element, and expands or collapses its child rows. The root
    /// row starts expanded, the others collapsed.
    /// </summary>
    public class PMIElementRow : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _nameText = null;
        [SerializeField] private RectTransform _indentedContent = null;
        [SerializeField] private float _indentPerDepth = 20.0f;
        [SerializeField] private GameObject _expandButton = null;
        [SerializeField] private GameObject _expandedGraphic = null;

        [Header("PMI State Visuals")]
        [SerializeField] private Image _toggleOnImage = null;
        [SerializeField] private Sprite _allOnSprite = null;
        [SerializeField] private Sprite _mixedSprite = null;

        private readonly List<PMIElementRow> _childElementRows = new List<PMIElementRow>();
        private PMIElement _linkedElement;
        private bool _isExpanded;

        public void LinkElementRow(PMIElement element, bool isRoot = false)
        {
            _linkedElement = element;
            _isExpanded = isRoot;
            // A reused row drops its old children here, so its new children must be added after
            // this call, as SetPMIElementRowRecursive does.
            _childElementRows.Clear();
            gameObject.SetActive(true);

            if (_nameText != null)
                _nameText.text = element.ElementName;
            if (_indentedContent != null)
                _indentedContent.anchoredPosition = new Vector2(element.ElementDepth * _indentPerDepth, _indentedContent.anchoredPosition.y);

            _linkedElement.ElementVisibilityStateChanged += OnElementVisibilityStateChanged;
            // The element raises its event only on a change, so the icon is set once here to match
            // the current state.
            OnElementVisibilityStateChanged(_linkedElement.ElementVisibilityState);
        }

        public void UnlinkElementRow()
        {
            if (_linkedElement != null)
            {
                // Unsubscribing stops a pooled row from updating its icon for an element it no
                // longer shows.
                _linkedElement.ElementVisibilityStateChanged -= OnElementVisibilityStateChanged;
                _linkedElement = null;
            }
            _childElementRows.Clear();
            _isExpanded = false;
            gameObject.SetActive(false);
        }

        public void AddChildElementRow(PMIElementRow childElementRow)
        {
            _childElementRows.Add(childElementRow);
        }

        /// <summary>
        /// Shows the child rows of an expanded, shown row and hides the others, down the tree.
        /// </summary>
        public void RefreshPMIExpandState()
        {
            if (_expandButton != null)
                _expandButton.SetActive(_childElementRows.Count > 0);
            if (_expandedGraphic != null)
                _expandedGraphic.SetActive(_isExpanded);

            for (int i = 0; i < _childElementRows.Count; ++i)
            {
                // Because activeSelf is checked, collapsing a row hides its whole subtree, even
                // rows further down that are still expanded.
                _childElementRows[i].gameObject.SetActive(_isExpanded && gameObject.activeSelf);
                _childElementRows[i].RefreshPMIExpandState();
            }
        }

        public void OnExpandButtonPressed()
        {
            _isExpanded = !_isExpanded;
            RefreshPMIExpandState();
        }

        public void OnVisibilityTogglePressed()
        {
            if (_linkedElement != null)
                _linkedElement.PMIElementVisibilityChanged(!_linkedElement.PMIElementEnabled);
        }

        private void OnElementVisibilityStateChanged(PMIElement.PMIElementVisibilityState newVisibilityState)
        {
            if (_toggleOnImage == null)
                return;
            _toggleOnImage.gameObject.SetActive(newVisibilityState != PMIElement.PMIElementVisibilityState.Off);
            _toggleOnImage.sprite = newVisibilityState == PMIElement.PMIElementVisibilityState.Mixed ? _mixedSprite : _allOnSprite;
        }
    }
}
