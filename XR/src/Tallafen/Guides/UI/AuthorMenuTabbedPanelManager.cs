/*
 * Decides which author-menu tabs are shown and usable for the highlighted guide object, and keeps
 * a usable tab selected. On each highlight, the ghosts, groups and transform-constraints tabs are
 * first hidden and disabled, and then the ones that fit the object's type are turned back on. If
 * the active tab is no longer both visible and enabled, or none of the four panel objects is
 * active, the main tab is selected. Both highlighting and tab selection end by rebuilding the info
 * panel's layout, so the changes show at once.
 */
using UnityEngine;


namespace Tallafen.Guides.UI
{
    public class AuthorMenuTabbedPanelManager : TabbedPanelManager
    {
        [SerializeField] AuthorMenuInfoPanel _authorMenu;

        [SerializeField] MainSideBarPanel _mainTab;
        [SerializeField] GuidesTransformConstraintsPanel _transformConstraintsTab;
        [SerializeField] GhostArea _ghostsTab;
        [SerializeField] GroupsPanel _groupsTab;

        /// <summary>
        /// Both flags must hold: a tab that is visible but disabled, or enabled but hidden, counts
        /// as not allowed and triggers the fall back to the main tab.
        /// </summary>
        private bool ActiveTabAllowed => (_activeTab.IsVisible && _activeTab.IsEnabled);

        #region CALLBACK METHODS

        public void OnNewObjectHighlighted(GuidesObject guidesObject)
        {
            // Resetting every optional tab first means the switch only has to turn tabs on. The
            // main tab is never touched here, so it always stays available as the fallback.
            SetTabVisible(_ghostsTab, false);
            SetTabVisible(_groupsTab, false);
            SetTabVisible(_transformConstraintsTab, false);
            SetTabEnabled(_ghostsTab, false);
            SetTabEnabled(_transformConstraintsTab, false);
            SetTabEnabled(_groupsTab, false);
            // For example, an AssemblyNode gets all three optional tabs, an Assembly gets only
            // groups, and any type without a case leaves all three hidden. An active optional tab
            // then fails ActiveTabAllowed.
            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.Component:
                    SetTabVisible(_ghostsTab, true);
                    SetTabVisible(_transformConstraintsTab, true);
                    SetTabEnabled(_ghostsTab, true);
                    SetTabEnabled(_transformConstraintsTab, true);
                    break;
                case GuideObjectType.AssemblyNode:
                    SetTabVisible(_ghostsTab, true);
                    SetTabVisible(_transformConstraintsTab, true);
                    SetTabVisible(_groupsTab, true);
                    SetTabEnabled(_ghostsTab, true);
                    SetTabEnabled(_transformConstraintsTab, true);
                    SetTabEnabled(_groupsTab, true);
                    break;
                case GuideObjectType.AssemblyNodeGroup: 
                    SetTabVisible(_ghostsTab, true);
                    SetTabVisible(_groupsTab, true);
                    SetTabEnabled(_ghostsTab, true);
                    SetTabEnabled(_groupsTab, true);
                    break;
                case GuideObjectType.Assembly:
                    SetTabVisible(_groupsTab, true);
                    SetTabEnabled(_groupsTab, true);
                    break;
                default:
                    break;
            }

            // If the current panel is no longer accessible, give the player the main menu panel
            if (!ActiveTabAllowed)
            {
                ShowMainPanel();
            }

            // May be that the active panel is disabled, falling back to main menu
            EnsurePanelIsActive();

            // Runs after all visibility changes, so the rebuilt layout accounts for tabs that were
            // just hidden or shown.
            _authorMenu.RebuildLayout();
        }

        public override void TabSelected(PanelTab selectedTab, ITabbedPanel panelToSwitchOn)
        {
            // Any running manipulation is ended before the base class switches panels, so it does
            // not continue under the newly selected tab.
            GuidesManipulationHandler.EndManipulation();
            base.TabSelected(selectedTab, panelToSwitchOn);
            _authorMenu.RebuildLayout();
        }

        #endregion

        #region TAB SWITCHING OPTIONS

        public void SetTabEnabled(ITabbedPanel tabbedPanel, bool enabled)
        {
            tabbedPanel.RespectiveTab.SetTabEnabled(enabled);
        }


        public void SetTabVisible(ITabbedPanel tabbedPanel, bool visible)
        {
            tabbedPanel.RespectiveTab.SetTabVisible(visible);
        }

        public void ShowMainPanel()
        {
            _mainTab.RespectiveTab.SelectTab();
        }

        public void ShowGhostsPanel()
        {
            _ghostsTab.RespectiveTab.SelectTab();
        }

        void EnsurePanelIsActive()
        {
            // Looks only at the activeSelf flags of these four panel objects. If every one is
            // inactive, the main tab is selected so that some panel is on screen.
            if(!(_mainTab.gameObject.activeSelf || _groupsTab.gameObject.activeSelf || _transformConstraintsTab.gameObject.activeSelf || _ghostsTab.gameObject.activeSelf))
            {
                ShowMainPanel();
            }
        }

        #endregion
    }
}
