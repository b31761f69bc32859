/*
 * Shows one group's name and thumbnail in the listing; when pressed, it passes its group to the
 * nearest parent GroupsPanel, which opens that group's edit page.
 */
using Tallafen.Guides.AssemblyGroups;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides.UI
{
    public class GroupsPanelGroupButton : MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI _groupNameText;

        [SerializeField]
        private Image _thumbnailImage;

        private AssemblyNodeGroup _group;

        public void Initialise(AssemblyNodeGroup group)
        {
            _group = group;

            _groupNameText.text = group.Name;
            _thumbnailImage.sprite = group.Thumbnail;
        }

        public void OnButtonPressed()
        {
            GetComponentInParent<GroupsPanel>().OnGroupButtonPressed(_group);
        }
    }
}
