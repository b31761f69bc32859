/*
 * Drives the groups page of the author menu for one assembly, showing exactly one of four
 * sub-pages: the group listing, add-to-group, create-new-group and edit-group. SetActivePanel
 * hides every page and then shows the chosen one; each page's setter rebuilds its scroll-rect
 * contents from _activeAssembly or _activeGroup every time it is shown. Highlight changes arrive
 * through RefreshGroupPanel and NewObjectHighlighted, which close the panel, switch it to another
 * assembly or fall back to the listing. The create and multi-add flows go through
 * NodeGroupManager: a page begins a multi-select, the Add/Remove...MultiSelectPanel callbacks keep
 * the button list in step, and the confirm handlers await the manager and then end the
 * multi-select. The panel registers with StepTracker in Start and unregisters in OnDestroy, and
 * outside author mode any step load closes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Tallafen.Guides.AssemblyGroups;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.General;
using XR.Utility;

namespace Tallafen.Guides.UI
{
    public class GroupsPanel : MonoBehaviour, IStepMonitor, ITabbedPanel, IAuthorPanelElement
    {
        /// <summary>
        /// Used only by the two-argument SetPanelActiveState, which returns the menu to its main
        /// panel instead of hiding this object directly.
        /// </summary>
        [Header("Tabbed Panel")]
        [SerializeField]
        private AuthorMenuTabbedPanelManager _sideBarManager;

        [SerializeField]
        private AuthorMenuInfoPanel _infoPanel;

        [Header("Group Listing Page")]
        [SerializeField]
        private GameObject _groupsListingPanel;

        [SerializeField]
        private ScrollRect _groupListingScrollRect;

        [SerializeField]
        private GameObject _noGroupsExistText;

        [SerializeField]
        private ButtonBehaviour _groupListingCreateNewGroupButton;

        [SerializeField]
        private ButtonBehaviour _addToExistingGroupButton;

        [Header("Add To Group Panel")]
        [SerializeField]
        private GameObject _addToGroupPanel;

        [SerializeField]
        private ScrollRect _addToGroupPanelScrollRect;

        [SerializeField]
        private TextMeshProUGUI _addToGroupTextField;

        [SerializeField]
        private ButtonBehaviour _addToGroupButton;

        [Header("Create New Group Page")]
        [SerializeField]
        private GameObject _createNewGroupPanel;

        [SerializeField]
        private TMP_InputField _createNewGroupNameInputField;

        [SerializeField]
        private ButtonBehaviour _createGroupFromMultiSelectButton;

        [SerializeField]
        private ScrollRect _newGroupNodeListScrollRect;

        [Header("Edit Group Page")]
        [SerializeField]
        private GameObject _editGroupPanel;

        [SerializeField]
        private ScrollRect _editGroupNodeListScrollRect;

        [SerializeField]
        private GameObject _multiAddInstructions;

        [SerializeField]
        private Button _multiAddButton;

        [SerializeField]
        private Button _endMultiAddButton;

        [Header("Prefabs")]
        [SerializeField]
        private GroupsPanelGroupButton _groupButtonPrefab;

        [SerializeField]
        private GroupsPanelNodeButton _nodeButtonPrefab;

        [SerializeField]
        private AddToGroupPanelGroupButton _addToGroupPanelButtonPrefab;

        [Header("Error Panel")]
        [SerializeField]
        private ErrorPanelViewModel _errorPanel;

        /// <summary>
        /// The assembly whose groups are shown. The listing, add-to-group and create pages all
        /// dereference it, so it must be set before SetActivePanel shows any of them.
        /// </summary>
        private GuideAssembly _activeAssembly;

        /// <summary>
        /// The group shown on the edit page and the target of rename, multi-add and delete; it must
        /// be set before SetActivePanel(PanelType.EditGroup).
        /// </summary>
        private AssemblyNodeGroup _activeGroup;

        /// <summary>
        /// Set only when a group toggle on the add-to-group page is switched on, and cleared again
        /// after a successful add.
        /// </summary>
        private AssemblyNodeGroup _selectedGroupToAddToGroup;

        /// <summary>
        /// The last page passed to SetActivePanel; RefreshGroupPanel and NameUpdated read it to
        /// decide what to redisplay.
        /// </summary>
        private PanelType _activePanel;

        /// <summary>
        /// True while the add-to-group page has switched grab mode off. The next SetActivePanel
        /// turns grab mode back on, so leaving that page by any route restores it.
        /// </summary>
        private bool _disabledGrabMode;
        /// <summary>
        /// Guards the one-off layout fix on first activation. It is cleared only once the coroutine
        /// has actually started, so an activation while a parent is inactive does not use it up.
        /// </summary>
        private bool _firstTimeActive = true;

        public PanelTab RespectiveTab { get; private set; }

        public string PanelName => "Groups";

        public void SetRespectiveTab(PanelTab tab)
        {
            RespectiveTab = tab;
        }

        /// <summary>
        /// Activation takes the assembly from the info panel. If no assembly is displayed, nothing
        /// changes and the panel keeps its current state. Deactivation ends any multi-select and
        /// hides only this object, unlike the two-argument overload, which shows the main panel.
        /// </summary>
        public void SetPanelActiveState(bool active)
        {
            if (active)
            {
                GuideAssembly assembly = AuthorMenuInfoPanel.Instance.CurrentlyDisplayedAssembly;
                if (assembly)
                {
                    _activeAssembly = assembly;

                    SetActivePanel(PanelType.GroupsListing);

                    gameObject.SetActive(true);
                    // StartCoroutine cannot run on an object that is inactive in the hierarchy,
                    // and a parent may still be inactive after SetActive(true).
                    if (gameObject.activeInHierarchy)
                    {
                        if (_firstTimeActive)
                        {
                            _firstTimeActive = false;
                            StartCoroutine(FixLayout());
                        }
                    }
                }
            }
            else
            {
                NodeGroupManager.Instance.EndMultiSelect();

                gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Opens the panel on an explicitly given assembly. It is used when the highlight moves to
        /// another assembly and by the cancel, delete and add handlers to return to the listing.
        /// Deactivation clears the group node selection and hands control back to the side bar's
        /// main panel.
        /// </summary>
        public void SetPanelActiveState(bool active, GuideAssembly assembly)
        {
            if (active)
            {
                _activeAssembly = assembly;

                SetActivePanel(PanelType.GroupsListing);

                gameObject.SetActive(true);

                if (gameObject.activeInHierarchy)
                {
                    if (_firstTimeActive)
                    {
                        _firstTimeActive = false;
                        StartCoroutine(FixLayout());
                    }
                }
            }
            else
            {
                // If they clicked "delete" while in this panel, then clear the assembly node selection
                GuidesGrabBehaviour.Instance.SetGroupNodeSelectionModeActive(false, null);

                _sideBarManager.ShowMainPanel();
            }
        }

        /// <summary>
        /// While the panel is visible, highlighting anything that is not a group drops back to the
        /// listing, which also rebuilds it.
        /// </summary>
        public void NewObjectHighlighted(GuidesObject guidesObject, CADNode cadNode)
        {
            if (gameObject.activeSelf)
            {
                if (!guidesObject.IsGroup)
                {
                    SetActivePanel(PanelType.GroupsListing);
                }
            }
        }

        public void LateNewObjectHighlighted(GuidesObject guidesObject, CADNode cadNode)
        {
        }

        /// <summary>
        /// Outside author mode the groups panel does not stay open across step loads.
        /// </summary>
        public void LoadAStep(Guid stepId)
        {
            if (!GuidesManager.Instance.IsAuthorMode)
            {
                SetPanelActiveState(false);
            }
        }

        public void UnloadAStep(Guid stepId)
        {
        }

        public void ShowGroupsPanel()
        {
            // Used by the back button; only show the panel when there is an assembly to show,
            // otherwise the groups and node panels can end up switching back and forth.
            if (_activeAssembly)
            {
                SetPanelActiveState(true);
            }
        }

        /// <summary>
        /// ShowGroupsPanel first opens the listing and then switches to add-to-group. When the info
        /// panel has an assembly displayed, SetPanelActiveState(true) replaces _activeAssembly with
        /// that assembly. The assignment here mainly makes the non-null check in ShowGroupsPanel
        /// pass.
        /// </summary>
        public void ShowAddNodeToGroupPanel(CADNode node)
        {
            _activeAssembly = node.Assembly.GuideAssembly;
            ShowGroupsPanel();
            SetActivePanel(PanelType.AddToGroup);
        }

        /// <summary>
        /// Works like ShowAddNodeToGroupPanel. _activeGroup is set before ShowGroupsPanel because
        /// the final SetActivePanel(EditGroup) builds its list from it.
        /// </summary>
        public void ShowEditGroupPanel(AssemblyNodeGroup group)
        {
            _activeAssembly = group.ParentAssembly;
            _activeGroup = group;
            ShowGroupsPanel();
            SetActivePanel(PanelType.EditGroup);
        }

        public void SetActiveAssembly(GuideAssembly assembly)
        {
            _activeAssembly = assembly;
        }

        /// <summary>
        /// Maps the highlighted object to its assembly: a node or group gives its parent assembly,
        /// an assembly gives itself, and anything else gives null. No assembly closes the panel,
        /// and a different assembly reopens the listing on it. For the same assembly the current
        /// page is kept or reset as follows. On edit-group with group A, highlighting group B
        /// returns to the listing, but highlighting A again keeps the edit page. On add-to-group,
        /// highlighting an ungrouped node keeps the page so a group can still be picked. The create
        /// page is never interrupted, so highlights during a multi-select do not end it.
        /// </summary>
        public void RefreshGroupPanel(GuidesObject highlightedObject, CADNode highlightedNode = null)
        {
            if (!gameObject.activeSelf)
            {
                return;
            }

            GuideAssembly highlightedAssembly;

            if (highlightedObject.IsAssemblyNode)
            {
                highlightedAssembly = highlightedObject.AsAssemblyNode.ParentAssembly;
            }
            else if (highlightedObject.IsGroup)
            {
                highlightedAssembly = highlightedObject.AsGroup.ParentAssembly;
            }
            else if (highlightedObject.IsAssembly)
            {
                highlightedAssembly = highlightedObject.AsAssembly;
            }
            else
            {
                highlightedAssembly = null;
            }

            if (highlightedAssembly == null)
            {
                // Cleared before closing so the back button's ShowGroupsPanel will not reopen the
                // panel on a stale assembly.
                _activeAssembly = null;
                SetPanelActiveState(false);
            }
            else
            {
                if (highlightedAssembly != _activeAssembly)
                {
                    SetPanelActiveState(true, highlightedAssembly);
                }
                else
                {
                    switch (_activePanel)
                    {
                        case PanelType.GroupsListing:
                            // Re-selecting the listing rebuilds it, so groups created or renamed
                            // elsewhere appear.
                            SetActivePanel(PanelType.GroupsListing);
                            break;
                        case PanelType.AddToGroup:
                            if (highlightedObject.IsAssemblyNode && highlightedObject.AsAssemblyNode.IsInGroup)
                            {
                                SetActivePanel(PanelType.GroupsListing);
                            }
                            else if (highlightedObject.IsAssembly)
                            {
                                SetActivePanel(PanelType.GroupsListing);
                            }
                            break;
                        case PanelType.EditGroup:
                            if (highlightedObject.IsGroup)
                            {
                                if (highlightedObject.AsGroup != _activeGroup)
                                {
                                    SetActivePanel(PanelType.GroupsListing);
                                }
                            }
                            else
                            {
                                SetActivePanel(PanelType.GroupsListing);
                            }
                            break;
                        case PanelType.CreateNewGroup:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Reruns the current page's setter so the new names are shown. On the create page this
        /// also clears the node list and name field and begins a fresh multi-select.
        /// </summary>
        public void NameUpdated()
        {
            SetActivePanel(_activePanel);
        }

        public void OnCreateNewGroupButtonPressed()
        {
            // Any manipulation in progress is ended before the create page begins its
            // multi-select.
            GuidesManipulationHandler.EndManipulation();
            SetActivePanel(PanelType.CreateNewGroup);
        }

        /// <summary>
        /// Ends the multi-select first, then rebuilds the listing for the same assembly.
        /// </summary>
        public void OnCancelGroupCreationButtonPressed()
        {
            NodeGroupManager.Instance.EndMultiSelect();
            SetPanelActiveState(true, _activeAssembly);
            TooltipHandler.HideTooltip();
        }

        public void OnCancelEditGroupButtonPressed()
        {
            NodeGroupManager.Instance.EndMultiSelect();
            SetPanelActiveState(true, _activeAssembly);
            TooltipHandler.HideTooltip();
        }

        /// <summary>
        /// Reinitialises every existing row of the edit list as a multi-select row, so its delete
        /// button goes through the active multi-select handler. Because isCoreNode is passed as
        /// false, every row, core node included, shows a delete button. The Multi Add button is
        /// then swapped for the End button and a multi-select begins on the active group.
        /// </summary>
        public void OnMultiAddButtonPressed()
        {
            TooltipHandler.HideTooltip();

            // Setup each of the buttons
            foreach (Transform child in _editGroupNodeListScrollRect.content)
            {
                GroupsPanelNodeButton nodeButton = child.GetComponent<GroupsPanelNodeButton>();
                CADNode node = nodeButton.CADNode;
                nodeButton.Initialise(NodeButtonType.ExistingGroupMultiSelect, node, false, node.GuidesNodeComponent);
            }

            // Setup the panel to the right states.
            _multiAddButton.gameObject.SetActive(false);
            _endMultiAddButton.gameObject.SetActive(true);
            _multiAddInstructions.SetActive(true);
            StartCoroutine(FixLayout());
            NodeGroupManager.Instance.BeginMultiSelect(_activeGroup);
        }

        /// <summary>
        /// A duplicate name shows an error and clears the field, but the multi-select stays active
        /// so the user can try again. Otherwise the name is given to the active handler, creation
        /// is awaited, and the multi-select is ended. The new group then becomes active and is
        /// shown in the info panel over the listing.
        /// </summary>
        public async void OnCreateGroupButtonPressed()
        {
            string name = _createNewGroupNameInputField.text.RemoveWhitespace();

            // The stripped name is what is checked for duplicates and stored, so names that differ
            // only in whitespace count as the same.
            if (_activeAssembly.GroupExists(name))
            {
                _errorPanel.ShowError("Error", $"Group name '{name}' already exists - try a different name.");
                _createNewGroupNameInputField.text = "";
            }
            else
            {
                GroupMultiSelectHandler multiSelectHandler = NodeGroupManager.Instance.ActiveMultiSelectHandler;

                multiSelectHandler.SetName(name);
                AssemblyNodeGroup group = await NodeGroupManager.Instance.CreateGroupFromMultiSelection(multiSelectHandler);
                NodeGroupManager.Instance.EndMultiSelect();

                _activeGroup = group;
                ShowGroupsPanel();
                AuthorMenuInfoPanel.Instance.ShowInfoForGuidesObject(_activeGroup, true);
            }
        }

        /// <summary>
        /// Awaits adding the selected nodes to the group, ends the multi-select, and restores the
        /// edit page's button states. The edit page is then rebuilt from the group's updated node
        /// list, and the info panel is refreshed to show the group. FixLayout runs afterwards so
        /// the scroll rect resizes to the new rows.
        /// </summary>
        public async void OnEndMultiAddToGroupPressed()
        {
            GroupMultiSelectHandler multiSelectHandler = NodeGroupManager.Instance.ActiveMultiSelectHandler;

            AssemblyNodeGroup group = await NodeGroupManager.Instance.AddNodesToExistingGroupFromMultiSelection(multiSelectHandler);
            NodeGroupManager.Instance.EndMultiSelect();

            _activeGroup = group;

            // Go back to the editing panel
            _multiAddButton.gameObject.SetActive(true);
            _endMultiAddButton.gameObject.SetActive(false);
            _multiAddInstructions.gameObject.SetActive(false);

            SetActivePanel(PanelType.EditGroup);

            AuthorMenuInfoPanel.Instance.Refresh(false);
            AuthorMenuInfoPanel.Instance.ShowInfoForGuidesObject(group, false);
            StartCoroutine(FixLayout());
        }

        public void OnGroupButtonPressed(AssemblyNodeGroup group)
        {
            // Ends any manipulation before the edit page takes over the info panel.
            GuidesManipulationHandler.EndManipulation();
            _activeGroup = group;
            SetActivePanel(PanelType.EditGroup);
        }

        /// <summary>
        /// The new name is checked against the active assembly's groups without stripping
        /// whitespace, unlike creation. On success the edit page is rebuilt so the new name shows.
        /// </summary>
        public void RenameGroup(AssemblyNodeGroup group, string newName)
        {
            if (_activeAssembly.GroupExists(newName))
            {
                _errorPanel.ShowError("Error", $"Group name '{newName}' already exists - try a different name.");
            }
            else
            {
                NodeGroupManager.Instance.RenameGroup(group, newName);
                SetActivePanel(PanelType.EditGroup);
            }
        }

        public async void OnDeleteGroupConfirmed()
        {
            // The nodes are copied into a separate list so NodesInGroup is not being enumerated
            // while the removals run.
            List<GuideAssemblyNode> toDelete = new List<GuideAssemblyNode>();
            foreach (GuideAssemblyNode node in _activeGroup.NodesInGroup)
            {
                toDelete.Add(node);
            }

            // Each removal is awaited in turn before the panel returns to the listing and the info
            // panel is cleared.
            foreach (GuideAssemblyNode node in toDelete)
            {
                await _activeGroup.ParentAssembly.RemoveNodeFromGroup(node, _activeGroup.Name);
            }

            SetPanelActiveState(true, _activeAssembly);
            AuthorMenuInfoPanel.Instance.SetNoObjectHighlightedPanelActive();
        }

        public void OnAddToExistingGroupPressed()
        {
            SetActivePanel(PanelType.AddToGroup);
        }

        /// <summary>
        /// A highlighted assembly node is added to the group directly. A highlighted assembly with
        /// a CAD node displayed first has that node detached into a guide assembly node, which is
        /// then added. For any other object nothing is added, but the panel still returns to the
        /// listing and shows the group. The selection is then cleared, so the next add needs a new
        /// toggle.
        /// </summary>
        public async void OnAddNodeToGroupPressed()
        {
            if (_selectedGroupToAddToGroup != null)
            {
                GuidesObject highlightedObject = AuthorMenuInfoPanel.Instance.CurrentlyDisplayedObject;

                if (highlightedObject.IsAssemblyNode)
                {
                    // Send the highlighted assembly NODE to the group then revert to the groups listing.
                    GuideAssemblyNode node = highlightedObject.AsAssemblyNode;
                    await node.ParentAssembly.AddNodeToGroup(node, _selectedGroupToAddToGroup.Name);
                }
                else if (highlightedObject.IsAssembly)
                {
                    // Detach the node, then add to group.
                    GuideAssemblyNode node = await AssemblyMethods.DetachNode(AuthorMenuInfoPanel.Instance.CurrentlyDisplayedNode);
                    await node.ParentAssembly.AddNodeToGroup(node, _selectedGroupToAddToGroup.Name);
                }

                SetPanelActiveState(true, _activeAssembly);
                AuthorMenuInfoPanel.Instance.ShowInfoForGuidesObject(_selectedGroupToAddToGroup, true);

                _selectedGroupToAddToGroup = null;
            }
            else
            {
                Debug.LogError("No selected group!");
            }
        }

        public void OnCreateGroupPanelGroupNameInputFieldChanged(string text)
        {
            // The create button needs both more than one selected node and a non-empty name. For
            // example, two selected nodes and the name "Bolts" enable it, while a single node or
            // an empty name disables it.
            bool nodesSelected = NodeGroupManager.Instance.ActiveMultiSelectHandler.SelectedNodes.Count > 1;
            _createGroupFromMultiSelectButton.interactable = nodesSelected && text != string.Empty;
        }

        /// <summary>
        /// Removing the last node goes to DeleteGroup instead of RemoveNodeFromGroup. Otherwise the
        /// removal is awaited and the edit page is rebuilt from the remaining nodes.
        /// </summary>
        public async void RemoveNodeFromActiveGroup(GuideAssemblyNode node)
        {
            if (node.Group.NodesInGroup.Count == 1)
            {
                DeleteGroup();
            }
            else
            {
                await node.ParentAssembly.RemoveNodeFromGroup(node, node.Group.Name);
                SetActivePanel(PanelType.EditGroup);
            }
        }

        /// <summary>
        /// Destroying the row does not change the selection count, which comes from the
        /// multi-select handler. The create button is re-evaluated against that count.
        /// </summary>
        public void RemoveNodeFromMultiSelectPanel(GroupsPanelNodeButton nodeButton)
        {
            Destroy(nodeButton.gameObject);

            // Future proofing - if this gets called with the core node for some reason... Cancel the multi select.
            Debug.LogError("Prevent removal of core node here.");
            OnCreateGroupPanelGroupNameInputFieldChanged(_createNewGroupNameInputField.text);
        }

        /// <summary>
        /// The break stops the loop after the first match, so if a node had two rows, one would
        /// remain.
        /// </summary>
        public void RemoveNodeFromMultiSelectPanel(CADNode node)
        {
            // Future proofing - if this gets called with the core node for some reason... Cancel the multi select.
            Debug.LogError("Prevent removal of corenode here");

            // Only the first button for the node is destroyed.
            foreach (Transform child in _newGroupNodeListScrollRect.content)
            {
                GroupsPanelNodeButton nodeButton = child.GetComponent<GroupsPanelNodeButton>();

                // Destroy the node in the scroll rect that has the CAD node that was deleted
                if (nodeButton != null && nodeButton.CADNode == node)
                {
                    Destroy(nodeButton.gameObject);
                    break;
                }
            }

            OnCreateGroupPanelGroupNameInputFieldChanged(_createNewGroupNameInputField.text);
        }

        /// <summary>
        /// Removes the first row on the edit list whose CAD node matches; unlike the create-page
        /// version it does not touch any button state.
        /// </summary>
        public void RemoveNodeFromEditGroupMultiSelect(CADNode node)
        {
            foreach (Transform child in _editGroupNodeListScrollRect.content)
            {
                GroupsPanelNodeButton nodeButton = child.GetComponent<GroupsPanelNodeButton>();

                // Destroy the node in the scroll rect that has the CAD node that was deleted
                if (nodeButton != null && nodeButton.CADNode == node)
                {
                    Destroy(nodeButton.gameObject);
                    break;
                }
            }
        }

        /// <summary>
        /// The core node's row is created without a delete button. The create button is
        /// re-evaluated because the selected count may have changed.
        /// </summary>
        public void AddNodeToMultiSelectPanel(CADNode node, bool isCoreNode)
        {
            GroupsPanelNodeButton nodeBtn = Instantiate(_nodeButtonPrefab, _newGroupNodeListScrollRect.content);
            nodeBtn.Initialise(NodeButtonType.NewGroupMultiSelect, node, isCoreNode, node.GuidesNodeComponent);

            OnCreateGroupPanelGroupNameInputFieldChanged(_createNewGroupNameInputField.text);
        }

        /// <summary>
        /// Standard rows outline their node on hover and remove the node from the group on delete.
        /// </summary>
        public void AddNodeToEditGroupPanel(CADNode node)
        {
            GroupsPanelNodeButton nodeBtn = Instantiate(_nodeButtonPrefab, _editGroupNodeListScrollRect.content);
            nodeBtn.Initialise(NodeButtonType.ExistingGroupStandard, node, false, node.GuidesNodeComponent);
        }

        /// <summary>
        /// Rows added during a multi-add; their delete goes through the active multi-select
        /// handler.
        /// </summary>
        public void AddNodeToEditGroupMultiSelectPanel(CADNode node)
        {
            GroupsPanelNodeButton nodeBtn = Instantiate(_nodeButtonPrefab, _editGroupNodeListScrollRect.content);
            nodeBtn.Initialise(NodeButtonType.ExistingGroupMultiSelect, node, false, node.GuidesNodeComponent);
        }

        /// <summary>
        /// Only switching a toggle on is handled. Switching one off neither clears the selected
        /// group nor disables the add button.
        /// </summary>
        public void OnAddToGroupPanelGroupButtonToggled(bool isOn, AssemblyNodeGroup group)
        {
            if (isOn)
            {
                _selectedGroupToAddToGroup = group;
                _addToGroupButton.interactable = true;
            }
        }

        /// <summary>
        /// Every page is hidden before one is shown, so exactly one page is ever visible. Grab mode
        /// is restored before the new page is shown. Switching from add-to-group back to
        /// add-to-group therefore re-enables grab mode and then disables it again.
        /// </summary>
        private void SetActivePanel(PanelType panel)
        {
            SetGroupsListingPanelActive(false);
            SetEditGroupPanelActive(false);
            SetAddToGroupPanelActive(false);
            SetCreateNewGroupPanelActive(false);

            _activePanel = panel;

            if (_disabledGrabMode)
            {
                _disabledGrabMode = false;
                GuidesGrabBehaviour.Instance.SetGrabModeActive(true);
            }

            switch (panel)
            {
                case PanelType.GroupsListing:
                    SetGroupsListingPanelActive(true);
                    break;
                case PanelType.AddToGroup:
                    SetAddToGroupPanelActive(true);
                    break;
                case PanelType.CreateNewGroup:
                    SetCreateNewGroupPanelActive(true);
                    break;
                case PanelType.EditGroup:
                    SetEditGroupPanelActive(true);
                    break;
                default:
                    break;
            }
        }

        private void DeleteGroup()
        {
            Debug.LogError("Handle group deletion here");
        }

        private void SetGroupsListingPanelActive(bool active)
        {
            // The listing needs a non-null _activeAssembly and a displayed object in the info
            // panel; both are dereferenced here.
            if (active)
            {
                PopulateGroupsScrollRect(_activeAssembly);

                GuidesObject displayed = AuthorMenuInfoPanel.Instance.CurrentlyDisplayedObject;
                // Add-to-existing is enabled only when the assembly has at least one group and the
                // displayed object is an assembly node, or an assembly with a CAD node displayed.
                // These are the same two cases OnAddNodeToGroupPressed handles.
                _addToExistingGroupButton.interactable = _activeAssembly.Groups.Count > 0 && (displayed.IsAssemblyNode || (displayed.IsAssembly && AuthorMenuInfoPanel.Instance.CurrentlyDisplayedNode != null));

                // A group cannot be made from an already highlighted group, so creation is
                // disabled while a group is displayed.
                _groupListingCreateNewGroupButton.interactable = (_infoPanel.CurrentlyDisplayedObject.ObjectType != GuideObjectType.AssemblyNodeGroup);
            }

            _groupsListingPanel.SetActive(active);
        }

        private void SetCreateNewGroupPanelActive(bool active)
        {
            if (active)
            {
                // Outlines are cleared before the multi-select starts, so only the nodes it
                // selects are marked.
                AuthorMenuInfoPanel.Instance.ClearOutlineEffects();

                // Clear the scroll rect
                foreach (Transform child in _newGroupNodeListScrollRect.content)
                {
                    Destroy(child.gameObject);
                }

                // Clears the name without firing the input field's change event.
                _createNewGroupNameInputField.SetTextWithoutNotify("");

                // The multi-select is seeded with the node currently displayed in the info panel,
                // if there is one.
                NodeGroupManager.Instance.BeginMultiSelect(_activeAssembly, _infoPanel.CurrentlyDisplayedNode);
            }

            _createNewGroupPanel.SetActive(active);
        }

        private void SetEditGroupPanelActive(bool active)
        {
            if (active)
            {
                // Clear the scroll rect
                foreach (Transform child in _editGroupNodeListScrollRect.content)
                {
                    Destroy(child.gameObject);
                }

                // Populate
                foreach (GuideAssemblyNode node in _activeGroup.NodesInGroup)
                {
                    GroupsPanelNodeButton nodeButton = Instantiate(_nodeButtonPrefab, _editGroupNodeListScrollRect.content);
                    // The group's core node gets no delete button, so it cannot be removed from
                    // this list.
                    nodeButton.Initialise(NodeButtonType.ExistingGroupStandard, node.CADNode, node.Group.CoreNode == node, node);
                }

                _multiAddButton.gameObject.SetActive(true);
                _endMultiAddButton.gameObject.SetActive(false);
                _multiAddInstructions.gameObject.SetActive(false);

                // The edit page always shows the active group in the info panel.
                AuthorMenuInfoPanel.Instance.ShowInfoForGuidesObject(_activeGroup, true);
            }

            _editGroupPanel.SetActive(active);

            if (gameObject.activeSelf)
            {
                // Without this the vertical layout group doesn't populate the scroll rect yet.
                StartCoroutine(FixLayout());
            }
        }

        /// <summary>
        /// The label uses the guides object's name for an assembly node; otherwise it uses the
        /// displayed CAD node's name, which must then be non-null. One toggle is listed for each
        /// group of the active assembly. The add button stays disabled until a toggle is switched
        /// on.
        /// </summary>
        private void SetAddToGroupPanelActive(bool active)
        {
            if (active)
            {
                GuidesObject highlightedObject = AuthorMenuInfoPanel.Instance.CurrentlyDisplayedObject;

                string nodeName = highlightedObject.IsAssemblyNode
                    ? highlightedObject.Name
                    : AuthorMenuInfoPanel.Instance.CurrentlyDisplayedNode.CADName;

                _addToGroupTextField.text = $"{nodeName}" + " \n\nSelect a group to add this node to.";

                // Clear the scroll rect
                foreach (Transform child in _addToGroupPanelScrollRect.content)
                {
                    Destroy(child.gameObject);
                }

                foreach (AssemblyNodeGroup group in _activeAssembly.Groups)
                {
                    AddToGroupPanelGroupButton addBtn = Instantiate(_addToGroupPanelButtonPrefab, _addToGroupPanelScrollRect.content);
                    addBtn.Initialise(group);
                }

                _addToGroupButton.interactable = false;

                // STOP GRAB NODE MODE - too flaky
                _disabledGrabMode = true;
                GuidesGrabBehaviour.Instance.SetGrabModeActive(false);
            }

            _addToGroupPanel.SetActive(active);
        }

        private void PopulateGroupsScrollRect(GuideAssembly assembly)
        {
            // Clear the scroll rect
            foreach (Transform child in _groupListingScrollRect.content)
            {
                // The "no groups" text sits in the same content object, so it is skipped while the
                // list is cleared.
                if (child != _noGroupsExistText.transform)
                {
                    Destroy(child.gameObject);
                }
            }

            if (assembly.Groups.Count > 0)
            {
                foreach (AssemblyNodeGroup group in assembly.Groups)
                {
                    GroupsPanelGroupButton groupBtn = Instantiate(_groupButtonPrefab, _groupListingScrollRect.content);
                    groupBtn.Initialise(group);
                }

                _noGroupsExistText.SetActive(false);
            }
            else
            {
                _noGroupsExistText.SetActive(true);
            }
        }

        /// <summary>
        /// Waits until the end of the frame so rows created or destroyed this frame are settled. It
        /// then forces the vertical layout and this panel's rect to recalculate, and asks the info
        /// panel to rebuild its own layout around the new size.
        /// </summary>
        private IEnumerator FixLayout()
        {
            yield return new WaitForEndOfFrame();
            gameObject.GetComponent<VerticalLayoutGroup>().CalculateLayoutInputVertical();
            gameObject.GetComponent<VerticalLayoutGroup>().SetLayoutVertical();
            LayoutRebuilder.ForceRebuildLayoutImmediate(gameObject.GetComponent<RectTransform>());
            _infoPanel.RebuildLayout();
        }

        /// <summary>
        /// Registration lets StepTracker call LoadAStep and UnloadAStep; OnDestroy removes it
        /// again.
        /// </summary>
        private void Start()
        {
            StepTracker.Instance.StartMonitoring(this);
        }

        private void OnDestroy()
        {
            StepTracker.Instance.StopMonitoring(this);
        }

        /// <summary>
        /// Selects which delete route and hover behaviour a GroupsPanelNodeButton uses.
        /// </summary>
        public enum NodeButtonType
        {
            NewGroupMultiSelect,
            ExistingGroupMultiSelect,
            ExistingGroupStandard
        }

        private enum PanelType
        {
            GroupsListing,
            AddToGroup,
            CreateNewGroup,
            EditGroup,
        }
    }
}
