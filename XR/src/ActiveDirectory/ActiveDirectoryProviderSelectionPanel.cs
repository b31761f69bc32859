/*
 * Shows a paged list of provider names whose buttons report the chosen item as an int through the
 * given callback; the back button hides the panel again.
 */
using XR.External;
using TMPro;
using UnityEngine;

namespace ActiveDirectory
{
    public class ActiveDirectoryProviderSelectionPanel : MonoBehaviour
    {
        [SerializeField]
        private PagedSelectionBehaviour _adProvidersPagedBehaviour;

        public void DisplaySelection(string[] providerNames, System.Action<int> buttonCallback)
        {

            _adProvidersPagedBehaviour.SetItems(providerNames, buttonCallback);
            SetActive(true);
        }

        public void OnADSelectionPanelBackButtonPressed()
        {
            SetActive(false);
        }

        public void SetActive(bool active)
        {
            this.gameObject.SetActive(active);
        }
    }
}
