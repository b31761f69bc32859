/*
 * One row in the groups panel's node lists, showing a node's name and an optional delete button.
 * Initialise chooses a delete route from the button type. Standard edit-list rows remove the node
 * from the group through the parent GroupsPanel, while the two multi-select types ask the active
 * multi-select handler to drop the node. Hovering changes the node's outline colour, but only for
 * standard rows.
 */
using Tallafen.Guides.AssemblyGroups;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Tallafen.Guides.UI
{
    public class GroupsPanelNodeButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField]
        private TextMeshProUGUI _nodeNameText;

        [SerializeField]
        private GameObject _deleteButton;

        private CADNode _node;

        private GuideAssemblyNode _guideNode;

        private GroupsPanel _groupsPanelVM;

        private DeleteDel DeleteHandler;

        private GroupsPanel.NodeButtonType _buttonType;

        public CADNode CADNode => _node;

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (_buttonType == GroupsPanel.NodeButtonType.ExistingGroupStandard)
            {
                // Red marks the node under the pointer; leaving the row sets the outline back to
                // magenta.
                ActiveOutlineEffects.UpdateColor(_node, Color.red);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (_buttonType == GroupsPanel.NodeButtonType.ExistingGroupStandard)
            {
                ActiveOutlineEffects.UpdateColor(_node, Color.magenta);
            }
        }

        /// <summary>
        /// Must be called after the row is parented under the panel's scroll content, because the
        /// owning GroupsPanel is found by searching the parents. A type outside the three known
        /// values leaves DeleteHandler unset.
        /// </summary>
        public void Initialise(GroupsPanel.NodeButtonType nodeButtonType, CADNode cadNode, bool isCoreNode, GuideAssemblyNode guideNode = null)
        {
            _groupsPanelVM = GetComponentInParent<GroupsPanel>();
            _buttonType = nodeButtonType;
            switch (nodeButtonType)
            {
                case GroupsPanel.NodeButtonType.NewGroupMultiSelect:
                    DeleteHandler = RemoveFromMultiSelectCreate;
                    break;
                case GroupsPanel.NodeButtonType.ExistingGroupMultiSelect:
                    DeleteHandler = RemoveFromExistingGroupMultiSelect;
                    break;
                case GroupsPanel.NodeButtonType.ExistingGroupStandard:
                    DeleteHandler = RemoveNodeFromEditGroupStandard;
                    break;
                default:
                    break;
            }

            _node = cadNode;
            _guideNode = guideNode;

            // A guide node's name is preferred when one is given; otherwise the CAD node's name is
            // shown.
            _nodeNameText.text = guideNode ? guideNode.Name : cadNode.CADName;
            // The core node gets no delete button, so the row cannot remove it.
            _deleteButton.SetActive(!isCoreNode);
        }

        public void OnDeleteButtonPressed()
        {
            DeleteHandler(_node, _guideNode);
        }

        /// <summary>
        /// Only this route uses the guide node; multi-select routes work from the CAD node alone.
        /// </summary>
        private void RemoveNodeFromEditGroupStandard(CADNode node, GuideAssemblyNode guideNode)
        {
            _groupsPanelVM.RemoveNodeFromActiveGroup(guideNode);
        }

        private void RemoveFromExistingGroupMultiSelect(CADNode node, GuideAssemblyNode guideNode)
        {
            NodeGroupManager.Instance.ActiveMultiSelectHandler.RemoveNodeFromEditGroupPanel(node);
        }

        private void RemoveFromMultiSelectCreate(CADNode node, GuideAssemblyNode guideNode)
        {
            NodeGroupManager.Instance.ActiveMultiSelectHandler.RemoveNodeFromGroupCreationPanel(node);
        }

        private delegate void DeleteDel(CADNode node, GuideAssemblyNode guideNode);
    }
}
