using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace DalriRa
{
    /// <summary>
    /// Handles the UI actions for a property row in the properties panel.
    /// Sets the tag detail text and sets the text scrolling when hovering.
    /// </summary>
    public class CaldedorTagPropertyRow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField]
        private HorizontalTextScroller _textScroller;
        [SerializeField]
        private TextMeshProUGUI _text;


        /// <summary>
        /// Builds text such as "Status : Open". A null type or value is treated as empty by
        /// string.Concat.
        /// </summary>
        public void SetTagDetails(string type, string value)
        {
            _text.text = string.Concat(type, " : ", value);
        }


        public void OnPointerEnter(PointerEventData eventData)
        {
            OnHoverStateChanged(true);
        }


        public void OnPointerExit(PointerEventData eventData)
        {
            OnHoverStateChanged(false);
        }


        /// <summary>
        /// Text scrolls only while the pointer is over the row, so long values can be read in full.
        /// </summary>
        private void OnHoverStateChanged(bool isHovering)
        {
            _textScroller.SetTextScrollingActive(isHovering);
        }
    }
}
