/*
 * Carries one pending change as a property name with its old and new value strings, and displays
 * such an entry. SetUI writes the three texts, activates the entry and rebuilds the change area's
 * layout at once. HideUI deactivates the entry so the prompt panel can keep it for reuse.
 */
using TMPro;
using UnityEngine;

namespace Solrelia.GraphicsSettings
{
    public class PendingChangeEntry
    {
        public string PropertyName { get; private set; }
        public string FromValue { get; private set; }
        public string ToValue { get; private set; }

        public PendingChangeEntry(string propertyName, string fromValue, string toValue)
        {
            PropertyName = propertyName;
            FromValue = fromValue;
            ToValue = toValue;
        }
    }

    public class PendingChangeEntryUI : MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI _propertyNameText;

        [Header("Property Change Values")]
        [SerializeField]
        private RectTransform _propertyChangeArea;
        [SerializeField]
        private TextMeshProUGUI _fromText;
        [SerializeField]
        private TextMeshProUGUI _toText;

        public void SetUI(PendingChangeEntry pendingChangeEntry)
        {
            _propertyNameText.text = pendingChangeEntry.PropertyName;
            _fromText.text = pendingChangeEntry.FromValue;
            _toText.text = pendingChangeEntry.ToValue;
            gameObject.SetActive(true);

            // Rebuilds the change area's layout immediately so the new text sizes take effect
            // without waiting for the next layout pass.
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(_propertyChangeArea);
        }

        public void HideUI()
        {
            gameObject.SetActive(false);
        }
    }
}
