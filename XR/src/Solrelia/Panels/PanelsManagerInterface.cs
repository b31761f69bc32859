/*
 * Builds the on-screen list of available panels. Initialise clears placeholder rows and links
 * itself to PanelsManager.Instance, whose LinkInterface immediately calls back into
 * UpdateInterface to fill the list; the list is then hidden. Rows are pooled and relinked on every
 * update rather than recreated.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Solrelia.Panels
{
    public class PanelsManagerInterface : MonoBehaviour
    {
        [SerializeField] private Transform _panelsParent = null;
        [SerializeField] private PanelInterfaceListRow _panelRowPrefab = null;
        [SerializeField] private Transform _rowParent = null;

        [Header("Sprites")]
        [SerializeField] private Sprite _panelShowingIcon = null;
        [SerializeField] private Sprite _panelHiddenIcon = null;

        private List<PanelInterfaceListRow> _instantiatedRows = new List<PanelInterfaceListRow>();
        private PanelsManager _panelsManager;
        private bool _hasInitialised;

        public Transform PanelsParent => _panelsParent;
        public Sprite PanelShowingIcon => _panelShowingIcon;
        public Sprite PanelHiddenIcon => _panelHiddenIcon;

        public void Initialise()
        {
            if (!_hasInitialised)
            {
                //Destroy placeholders
                foreach (Transform child in _rowParent)
                {
                    // Destroy is deferred to the end of the frame, so removing children while
                    // iterating the transform does not disturb the loop.
                    Destroy(child.gameObject);
                }

                // PanelsManager must have run its Awake before this, otherwise Instance is null.
                _panelsManager = PanelsManager.Instance;
                _panelsManager.LinkInterface(this);
                SetActiveState(false);
                _hasInitialised = true;
            }
        }

        public void UpdateInterface()
        {
            if (_instantiatedRows == null)
            {
                _instantiatedRows = new List<PanelInterfaceListRow>();
            }
            
            //Unlink all panels
            foreach (PanelInterfaceListRow row in _instantiatedRows)
            {
                // Unlinking first deactivates every row, so when there are fewer panels than
                // before, the extra rows stay hidden.
                row.UnlinkPanel();
            }
            
            //Instantiate new panel rows as needed
            int panelIndex = 0;
            foreach (BasePanelBehaviour panel in _panelsManager.GetAvailablePanelsSorted())
            {
                //Create new row
                if (panelIndex >= _instantiatedRows.Count)
                {
                    PanelInterfaceListRow newRow = Instantiate(_panelRowPrefab, _rowParent);
                    newRow.LinkPanelsManagerInterface(this);
                    _instantiatedRows.Add(newRow);
                }
                
                _instantiatedRows[panelIndex].SetLinkedPanel(panel);
                panelIndex++;
            }
        }

        public void SetActiveState(bool active)
        {
            this.gameObject.SetActive(active);
        }
    }
}
