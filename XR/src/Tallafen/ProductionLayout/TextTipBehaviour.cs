/*
 * Shows the text of this object's TextMeshProUGUI in the shared pointer tooltip while the pointer
 * is over it, and hides the tooltip when the pointer leaves. The tooltip is fetched again if the
 * reference captured in Awake is null.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Tallafen.ProductionLayout
{
    public class TextTipBehaviour : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private TooltipViewModel _tooltipVM;
        private TextMeshProUGUI _text;

        public void ShowTip()
        {
            if (_tooltipVM == null)
            {
                _tooltipVM = ApplicationManager.Instance.PointerTooltip;
            }
            
            _tooltipVM.ShowTooltip(_text.text);
        }

        public void HideTip()
        {
            if (_tooltipVM == null)
            {
                _tooltipVM = ApplicationManager.Instance.PointerTooltip;
            }
            
            _tooltipVM.HideTooltip();
        }

        private void Awake()
        {
            _text = GetComponent<TextMeshProUGUI>();
            _tooltipVM = ApplicationManager.Instance.PointerTooltip;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            ShowTip();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            HideTip();
        }
    }
}
