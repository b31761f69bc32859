using UnityEngine;

namespace XR.ModelSelect
{
    /// <summary>
    /// A screen of the scan warp tools; shown when scan data is loaded on its own.
    /// </summary>
    public class WarpToolscreen : MonoBehaviour
    {
        public void Show()
        {
            gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Switches a warp tool screen's scene; Panel is the model tile it belongs to.
    /// </summary>
    public class WarpSceneSwitcher : MonoBehaviour
    {
        [SerializeField] private GameObject _panel = null;

        public GameObject Panel => _panel;
    }
}
