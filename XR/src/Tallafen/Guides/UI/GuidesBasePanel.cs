using Solrelia.Panels;
using UnityEngine;

namespace Tallafen.Guides.UI
{
    public class GuidesBasePanel : BasePanelBehaviour
    {
        public virtual void Initialise()
        {
            // Must run before InitialisePanel, which subscribes the close handlers.
            _canBeClosed = true;
            // this needs to be called to activate and subscribe event handelers
            // basic event handler for closing panel
            InitialisePanel();
            // set it not showing and not active and remove when close has been click
            SetPanelIsShowing(false);
        }
        
        /// <summary>
        /// Close a panel and remove from the active list
        /// it will show on panel selected button in menu underneath right
        /// once it is showing again
        /// </summary>
        public override void ClosePanel()
        {
            SetPanelIsShowing(false);
            SetPanelIsAvailable(false);
        }

        /// <summary>
        /// Is the panel setting the panel active.
        /// if not available it wont appear in the menu bar underneath
        /// </summary>
        /// <param name="available"></param>
        public override void SetPanelIsAvailable(bool available)
        {
            // Unavailable panels are always hidden; making a panel available does not show it.
            _isAvailable = available;

            if (!_isAvailable)
            {
                SetPanelIsShowing(false);
            }
        }
    }
}
