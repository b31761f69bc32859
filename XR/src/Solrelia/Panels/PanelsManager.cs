/*
 * Central registry of panels. LinkPanel reparents a panel under a shared parent and adds it to the
 * list, and each change to the list asks the linked PanelsManagerInterface to rebuild its rows.
 * The class also brings panels to the front, sets every panel's temporary block state, and
 * minimises showing panels so they can later be restored with ShowSelectedPanels. Instance is set
 * in Awake.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Solrelia.Panels
{
    public class PanelsManager : MonoBehaviour
    {
        [SerializeField] private Transform _panelsParent = null;
        [SerializeField] private PanelsManagerInterface _interface = null;
        [SerializeField] private List<BasePanelBehaviour> _allPanels = new List<BasePanelBehaviour>();

        public static PanelsManager Instance { get; private set; }
        public List<BasePanelBehaviour> AllPanels => _allPanels;
        /// <summary>
        /// A new filtered list is built on every access, so callers get a snapshot that later
        /// registrations do not change.
        /// </summary>
        public List<BasePanelBehaviour> AllAvailablePanels => _allPanels.Where(panel => panel.IsAvailable).ToList();

        private bool _hasInitialised;
        

        private void Awake()
        {
            Initialise();
        }

        private void Initialise()
        {
            if (!_hasInitialised)
            {
                Instance = this;

                _hasInitialised = true;
            }
        }
        
        public void LinkInterface(PanelsManagerInterface managerInterface)
        {
            _interface = managerInterface;
            // The panels parent comes from the interface, so a panel linked before any interface
            // (and without a parent set in the Inspector) triggers the error below.
            _panelsParent = _interface.PanelsParent;
            UpdateInterface();
        }
        
        public void UpdateInterface()
        {
            if(_interface != null)
                _interface.UpdateInterface();
        }

        public void SetPanelsDisplayActiveState(bool active)
        {
            if(_interface != null)
                _interface.SetActiveState(active);
        }

        public void LinkPanel(BasePanelBehaviour panel)
        {
            if (!_allPanels.Contains(panel))
            {
                if (_panelsParent == null)
                    Debug.LogError("Panels Spawn Parent is null when setting parent for Panel: " + panel.DisplayName);
                
                // With worldPositionStays false the panel keeps its local position, rotation and
                // scale relative to the new parent; as the last sibling it is drawn above earlier
                // panels under the same canvas.
                panel.transform.SetParent(_panelsParent , false);
                panel.transform.SetAsLastSibling();
                _allPanels.Add(panel);
                UpdateInterface();
            }
        }

        public void UnlinkPanel(BasePanelBehaviour panel)
        {
            if (_allPanels.Contains(panel))
            {
                _allPanels.Remove(panel);
                UpdateInterface();
            }
        }

        public void BringPanelToFront(BasePanelBehaviour panel)
        {
            panel.transform.SetAsLastSibling();
        }

        public void SetAllPanelsTemporaryBlockStatus(bool blockStatus)
        {
            foreach (BasePanelBehaviour panel in _allPanels)
            {
                panel.SetPanelTemporaryBlockStatus(blockStatus);
            }
        }

        public List<BasePanelBehaviour> GetAvailablePanelsSorted()
        {
            //Sort by name, placing blocked panels at the bottom of the list.
            BasePanelBehaviour[] panels =  AllAvailablePanels.ToArray();
            
            if (panels != null)
                System.Array.Sort(panels, new PanelSorter(PanelSortType.NameAsc, true));

            return panels.ToList();
        }
        
        /// <summary>
        /// Returns a list of all panels that were minimised
        /// </summary>
        public List<BasePanelBehaviour> MinimiseAvailablePanels(List<BasePanelBehaviour> panelsToKeepMaximised = null)
        {
            // Only available panels that are showing and not in panelsToKeepMaximised are
            // minimised and returned. For example, with A and C showing, B hidden and [C] kept,
            // only A is minimised and the result is [A], which ShowSelectedPanels can later
            // restore.
            List<BasePanelBehaviour> minimisedPanels = new List<BasePanelBehaviour>();
            
            foreach (BasePanelBehaviour panel in AllAvailablePanels)
            {
                if (panelsToKeepMaximised == null || !panelsToKeepMaximised.Contains(panel))
                {
                    if (panel.IsShowing)
                    {
                        minimisedPanels.Add(panel);
                        panel.MinimisePanel();
                    }
                }
            }
            
            return minimisedPanels;
        }

        public void ShowSelectedPanels(List<BasePanelBehaviour> panelsToShow)
        {
            foreach (BasePanelBehaviour panel in panelsToShow)
            {
                panel.ShowPanel();
            }
        }
    }
}
