/*
 * One slot in the paged list of custom materials. CustomMaterialsBehaviour links itself in through
 * LinkCustomMaterialsManager, puts a material on MeshRenderer and turns the slot's visuals on or
 * off. The options button sends the shown material back to open the options panel.
 */
using UnityEngine;

namespace Solrelia.SwapMaterial
{
    public class CustomMaterialEntryButton : MonoBehaviour
    {
        public MeshRenderer MeshRenderer;
        public GameObject AdditionalOptions;

        [SerializeField]
        private Transform _menuSpawnPosition;

        [SerializeField]
        private GameObject _selectMaterialButton;

        private CustomMaterialsBehaviour _customMaterialsBehaviour;

        public void LinkCustomMaterialsManager(CustomMaterialsBehaviour customMat)
        {
            _customMaterialsBehaviour = customMat;
        }

        public void OnOptionsButtonPressed()
        {
            // LinkCustomMaterialsManager must have run first, or the linked behaviour is still
            // null.
            _customMaterialsBehaviour.OpenCustomOptionsPanel(MeshRenderer.sharedMaterial, _menuSpawnPosition);
        }

        public void SetVisualsActive(bool active)
        {
            _selectMaterialButton.SetActive(active);
            MeshRenderer.gameObject.SetActive(active);
            AdditionalOptions.SetActive(active);
        }
    }
}
