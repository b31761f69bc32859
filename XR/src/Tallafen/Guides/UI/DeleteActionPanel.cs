/*
 * Runs a two-stage delete flow for a guides object. ShowPanel hides the optional buttons, then
 * chooses by type. Nodes open the action panel with a re-attach button and groups with a
 * delete-group button. Assemblies and simple objects go straight to confirmation.
 * ShowConfirmationPanel picks the warning text and stores the action to run.
 * OnConfirmDeletePressed runs it, closes the confirmation and clears the info panel. Each stage
 * rebuilds both panels' layouts and then the enclosing info panel's.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides.UI
{

    public class DeleteActionPanel : MonoBehaviour
    {
        [SerializeField] private GameObject _deleteActionPanel;
        [SerializeField] private GameObject _confirmationPanel;
        [SerializeField] private TextMeshProUGUI _confirmationPanelText;
        [SerializeField] private Button _deleteGroupButton;
        [SerializeField] private Button _reattachNodeButton;

        private const string DELETE_OBJECT_TEXT = "Delete this object. \nAre you sure?";
        private const string DELETE_ASSEMBLY_TEXT = "Delete the entire assembly. Are you SURE? \nAll node positional data will be lost.";
        private const string REATTACH_NODE_TEXT = "Re-attach the node to the assembly. Are you sure? \nAll associated positional data will be lost.";
        private const string DELETE_GROUP_TEXT = "Delete this node group. Are you sure?";

        private AuthorMenuInfoPanel _infoPanel;
        private GuidesObject _objectToDelete;

        private delegate void DeleteMethod();
        /// <summary>
        /// Set by ShowConfirmationPanel through SetConfirmDeleteMethod and invoked by
        /// OnConfirmDeletePressed.
        /// </summary>
        private DeleteMethod OnDeletePressed;

        public void ShowPanel(GuidesObject objectToDelete)
        {
            _reattachNodeButton.gameObject.SetActive(false);
            _deleteGroupButton.gameObject.SetActive(false);

            // Switch the text based on the type of GuidesObject it is (ie. if it's a cube, or assembly, etc.)
            _objectToDelete = objectToDelete;
            // A type not listed here, such as Ghost, opens neither panel but still triggers the
            // layout rebuilds.
            switch (objectToDelete.ObjectType)
            {
                case GuideObjectType.AssemblyNode:
                    _reattachNodeButton.gameObject.SetActive(true);
                    _deleteActionPanel.SetActive(true);
                    break;
                case GuideObjectType.AssemblyNodeGroup:
                    _deleteGroupButton.gameObject.SetActive(true);
                    _deleteActionPanel.SetActive(true);
                    break;
                case GuideObjectType.Assembly:
                    // If the object is an Assembly, show the confirmation panel right away
                    ShowConfirmationPanel(true);
                    break;
                case GuideObjectType.Component:
                case GuideObjectType.Shape:
                case GuideObjectType.ToolActivator:
                case GuideObjectType.MediaItem:
                case GuideObjectType.AnimatedModel:
                case GuideObjectType.PointCloud:
                    ShowConfirmationPanel(false);
                    break;
            }

            LayoutRebuilder.ForceRebuildLayoutImmediate(_deleteActionPanel.GetComponent<RectTransform>());
            LayoutRebuilder.ForceRebuildLayoutImmediate(_confirmationPanel.GetComponent<RectTransform>());
            GetComponentInParent<AuthorMenuInfoPanel>().RebuildLayout();
        }

        public void HidePanel()
        {
            _deleteActionPanel.SetActive(false);
            _confirmationPanel.SetActive(false);
        }

        /// <summary>
        /// With deleteAssembly set, a node or group is replaced by its parent assembly, and
        /// confirming deletes that whole assembly. For example, a node chosen this way shows the
        /// assembly's name. Without it, groups are deleted through AssemblyMethods, nodes are
        /// re-attached rather than deleted, and anything else deletes itself.
        /// </summary>
        public void ShowConfirmationPanel(bool deleteAssembly)
        {
            // Switch the text of the displayed object's name
            if (deleteAssembly)
            {
                if (!_objectToDelete.IsAssembly)
                {
                    if (_objectToDelete.IsAssemblyNode)
                    {
                        _objectToDelete = _objectToDelete.AsAssemblyNode.ParentAssembly;
                    }
                    else if (_objectToDelete.IsGroup)
                    {
                        _objectToDelete = _objectToDelete.AsGroup.ParentAssembly;
                    }
                }

                _confirmationPanelText.SetText(string.Format("'{0}'\n{1}", _objectToDelete.Name, DELETE_ASSEMBLY_TEXT));
                SetConfirmDeleteMethod(_objectToDelete.Delete);
            }
            else if (_objectToDelete.IsGroup)
            {
                _confirmationPanelText.SetText(string.Format("'{0}'\n{1}", _objectToDelete.Name, DELETE_GROUP_TEXT));
                SetConfirmDeleteMethod(DeleteGroup);
            }
            else if (_objectToDelete.IsAssemblyNode)
            {
                _confirmationPanelText.SetText(string.Format("'{0}'\n{1}", _objectToDelete.Name, REATTACH_NODE_TEXT));
                SetConfirmDeleteMethod(_objectToDelete.AsAssemblyNode.Reattach);
            }
            else
            {
                _confirmationPanelText.SetText(string.Format("'{0}' \n {1}", _objectToDelete.Name, DELETE_OBJECT_TEXT));
                SetConfirmDeleteMethod(_objectToDelete.Delete);
            }

            _deleteActionPanel.SetActive(false);
            _confirmationPanel.SetActive(true);

            LayoutRebuilder.ForceRebuildLayoutImmediate(_deleteActionPanel.GetComponent<RectTransform>());
            LayoutRebuilder.ForceRebuildLayoutImmediate(_confirmationPanel.GetComponent<RectTransform>());
            GetComponentInParent<AuthorMenuInfoPanel>().RebuildLayout();
        }

        public void OnCancelPressed()
        {
            _confirmationPanel.SetActive(false);
            _deleteActionPanel.SetActive(false);
        }

        /// <summary>
        /// Refresh(true) afterwards drops the info panel's displayed object, so it falls back to
        /// the empty panel.
        /// </summary>
        public void OnConfirmDeletePressed()
        {
            OnDeletePressed.Invoke();
            _confirmationPanel.SetActive(false);
            _infoPanel.Refresh(true);
        }

        /// <summary>
        /// Also redraws the info panel's current object right after the action is chosen.
        /// </summary>
        void SetConfirmDeleteMethod(DeleteMethod deleteMethod)
        {
            OnDeletePressed = deleteMethod;
            _infoPanel.Refresh();
        }

        private void DeleteGroup()
        {
            AssemblyMethods.DeleteGroup(_objectToDelete.AsGroup);
        }

        private void Start()
        {
            // The info panel is looked up on this same GameObject; HidePanel starts the flow with
            // both panels closed.
            _infoPanel = GetComponent<AuthorMenuInfoPanel>();
            HidePanel();
        }
    }
}
