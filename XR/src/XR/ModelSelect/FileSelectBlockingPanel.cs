/*
 * Shows or hides a panel; the message text is replaced even when hiding, and it defaults to empty.
 */
using TMPro;
using UnityEngine;

namespace XR.ModelSelect
{
    public class FileSelectBlockingPanel : MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI _messageText;

        public void SetPanelActiveState(bool active, string message = "")
        {
            _messageText.text = message;
            gameObject.SetActive(active);
        }
    }
}
