/*
 * Keeps a pool of GhostRowUI rows inside a container and shows one row for each ghost of the
 * highlighted object. Start moves rows already in the container into the inactive list, and
 * GetPooledRow either reuses an inactive row or instantiates a new one. ShowRow moves a row from
 * the inactive list to the active list, and HideRow moves it back, showing the no-ghosts text once
 * no active rows remain. NewObjectHighlighted hides every row, shows a row for each of the
 * object's ghosts this step, and sets the link toggle from the top node's LinkAutomovers value.
 * TargetGhost records which ghost the automover buttons act on.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// Handles enabling and disabling of ghost rows
    /// when a new object is highlighted, and refresh on
    /// information change.
    /// </summary>
    public class GhostArea : MonoBehaviour, ITabbedPanel
    {
        [SerializeField] private Transform _ghostRowContainer;
        [SerializeField] private GhostRowUI _ghostRowPrefab;
        [SerializeField] private GameObject _autoMoverButtons;
        [SerializeField] private GameObject _noGhostsText;
        [SerializeField] private Toggle _linkAutomoversToggle;
        /// <summary>
        /// These are the rows currently shown. HideRow moves them into _inactiveGhostRows so they
        /// can be reused.
        /// </summary>
        private List<GhostRowUI> _activeGhostRows = new List<GhostRowUI>();
        /// <summary>
        /// These are hidden rows ready for reuse. GetPooledRow hands out the entry at index 0, and
        /// ShowRow removes it from this list.
        /// </summary>
        private List<GhostRowUI> _inactiveGhostRows = new List<GhostRowUI>();
        /// <summary>
        /// Set by SetAutoMoverButtonsActive when a row's automover toggle is switched on. It is
        /// cleared to null when the buttons are hidden again.
        /// </summary>
        public GuidesGhost TargetGhost { get; private set; }

        #region ITabbedPanel

        public PanelTab RespectiveTab { get; private set; }
        public string PanelName { get => "Ghosts"; }
        public void SetPanelActiveState(bool active)
        {
            gameObject.SetActive(active);
        }

        public void SetRespectiveTab(PanelTab tab)
        {
            RespectiveTab = tab;
        }
        #endregion

        public void ShowGhostRow(GuidesGhost ghost)
        {
            // Skips ghosts whose parent differs from the displayed ghost parent. When the
            // displayed object is not a ghost parent, every ghost passes this check.
            if (AuthorMenuInfoPanel.Instance.CurrentlyDisplayedObject.IsGhostParent && AuthorMenuInfoPanel.Instance.CurrentlyDisplayedObject.AsGhostParent != ghost.Parent)
            {
                return;
            }

            // Stops a second row being made for a ghost that already has an active row.
            bool rowListed = false;
            foreach (GhostRowUI ghostRow in _activeGhostRows)
            {
                if (ghostRow.Ghost == ghost)
                {
                    rowListed = true;
                    break;
                }
            }
            
            if (!rowListed)
            {
                ShowRow(ghost, GetPooledRow());
            }
        }

        public void HideGhostRow(GuidesGhost ghost)
        {
            // Searches the container's active child rows rather than _activeGhostRows. Every row
            // bound to the ghost is hidden, not just the first match.
            foreach (GhostRowUI ghostRow in _ghostRowContainer.GetComponentsInChildren<GhostRowUI>())
            {
                if (ghostRow.Ghost == ghost)
                {
                    HideRow(ghostRow);
                }
            }
        }

        public void SetAutoMoverButtonsActive(GuidesGhost ghost, bool active)
        {
            TargetGhost = ghost;
            _autoMoverButtons.SetActive(active);
        }

        public void NewObjectHighlighted(GuidesObject guidesObject)
        {
            // ToArray copies the list first, because HideRow removes entries from _activeGhostRows
            // during the loop.
            foreach (GhostRowUI ghostRow in _activeGhostRows.ToArray())
            {
                HideRow(ghostRow);
            }

            // Objects that are not ghost parents get no rows, and the link toggle keeps its
            // previous state.
            if (guidesObject.IsGhostParent)
            {
                foreach (var ghost in guidesObject.AsGhostParent.GhostsThisStep)
                {
                    ShowGhostRow(ghost);
                }

                if (guidesObject.IsAssemblyNode)
                {
                    // SetIsOnWithoutNotify shows the stored value without firing the toggle's
                    // change callback, so the value is not written back.
                    _linkAutomoversToggle.SetIsOnWithoutNotify(guidesObject.AsAssemblyNode.ParentAssembly.TopNode.LinkAutomovers);
                }
                else if (guidesObject.IsGroup)
                {
                    _linkAutomoversToggle.SetIsOnWithoutNotify(guidesObject.AsGroup.ParentAssembly.TopNode.LinkAutomovers);
                }
            }
        }

        private void ShowRow(GuidesGhost ghost, GhostRowUI ghostRow)
        {
            // The row is removed from the pool before Show runs. If Show rejects the ghost, the
            // row ends up in neither list.
            _inactiveGhostRows.Remove(ghostRow);
            ghostRow.Show(ghost);
            // Show destroys the row, at the end of the frame, for a ghost without an active
            // transform; such a row is neither pooled nor shown.
            if (ghost == null || ghost.ActiveTransform == null)
            {
                return;
            }
            // Sibling order follows GhostIndex, so rows are listed in ghost order.
            ghostRow.transform.SetSiblingIndex(ghost.GhostIndex);
            ghostRow.gameObject.SetActive(true);
            _activeGhostRows.Add(ghostRow);
            SetNoGhostsTextActive(false);
        }
        private void HideRow(GhostRowUI ghostRow)
        {
            _activeGhostRows.Remove(ghostRow);
            ghostRow.gameObject.SetActive(false);
            _inactiveGhostRows.Add(ghostRow);
            // The no-ghosts text is only switched on here, when the last active row is hidden.
            if (_activeGhostRows.Count < 1)
            {
                SetNoGhostsTextActive(true);
            }
        }

        private void SetNoGhostsTextActive(bool active)
        {
            _noGhostsText.SetActive(active);
        }

        private GhostRowUI GetPooledRow()
        {
            if (_inactiveGhostRows.Count > 0)
            {
                // Always reuses the first inactive row, which stays in the list until ShowRow
                // removes it.
                return _inactiveGhostRows[0];
            }
            // When the pool is empty, a new hidden row is added to it. The recursive call then
            // returns that row, since the pool now holds one entry.
            GhostRowUI newGhostRowUI = Instantiate(_ghostRowPrefab, _ghostRowContainer);
            _inactiveGhostRows.Add(newGhostRowUI);
            newGhostRowUI.gameObject.SetActive(false);

            return GetPooledRow();
        }

        #region Monobehaviour functions
        protected void Start()
        {
            // Passing true includes inactive children, so rows placed in the container beforehand
            // are pooled as hidden rows.
            foreach (GhostRowUI ghostRow in _ghostRowContainer.GetComponentsInChildren<GhostRowUI>(true))
            {
                ghostRow.gameObject.SetActive(false);
                _inactiveGhostRows.Add(ghostRow);
            }
        }
        #endregion
    }
}
