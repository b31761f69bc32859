/*
 * Shows the assigned text tip when the pointer enters this UI element and hides it when the
 * pointer leaves, through the EventSystem pointer interfaces.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Tallafen.ProductionLayout
{
	public class InvokeTipBehaviour : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
	{
		[SerializeField]
		private TextTipBehaviour textTip;

		public void OnPointerEnter(PointerEventData eventData)
		{
			textTip.ShowTip();
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			textTip.HideTip();
		}
	}
}
