/*
 * Fills one button with a group's name and thumbnail, and passes toggle changes, together with
 * that group, to the GroupsPanel found among its parents. Initialise must run before OnToggled,
 * because it stores the group and the panel reference. It also joins the toggle to the nearest
 * parent ToggleGroup.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Tallafen.Guides.AssemblyGroups;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// Simple implementation of name and thumbnail.
    /// Class referenced by InAssemblyAddToGroupPanel
    /// </summary>
    public class AddToGroupPanelGroupButton : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _groupNameText;
        [SerializeField] private Image _thumbnailImage;
        [SerializeField] private Toggle _toggle;

        private AssemblyNodeGroup _group;

        private GroupsPanel _groupsPanelVM;

        public void Initialise(AssemblyNodeGroup group)
        {
            _group = group;
            _groupsPanelVM = GetComponentInParent<GroupsPanel>();
            _groupNameText.text = group.Name;
            _thumbnailImage.sprite = group.Thumbnail;
            _toggle.group = GetComponentInParent<ToggleGroup>();
        }
        public void OnToggled(bool isOn)
        {
            _groupsPanelVM.OnAddToGroupPanelGroupButtonToggled(isOn, _group);
        }
    }
}
