/*
 * Tabbed panel titled "Actions" that shows or hides its own GameObject and remembers the PanelTab
 * assigned to it.
 */
using UnityEngine;

namespace Tallafen.Guides
{
    public class MainSideBarPanel : MonoBehaviour, ITabbedPanel
    {
        public PanelTab RespectiveTab { get; private set; }

        public string PanelName { get => "Actions"; }

        public void SetPanelActiveState(bool active)
        {
            gameObject.SetActive(active);
        }

        public void SetRespectiveTab(PanelTab tab)
        {
            RespectiveTab = tab;
        }
    }
}
