/*
 * Per-element target of the scroll view culler: it exposes the rect whose size feeds the overlap
 * test and shows or hides a separate GameObject. SetActiveState is virtual for subclasses.
 */
using UnityEngine;

namespace Solrelia.UI
{
	public class ScrollViewElementActiveStateHandler : MonoBehaviour
	{
		[Header("Element Active State UI")]
		[SerializeField] private GameObject _activeStateVisibilityElement;
		[SerializeField] private RectTransform _activeStateVisibilityElementRectTransform;

		public RectTransform VisibilityElementRectTransform { get { return _activeStateVisibilityElementRectTransform; } }

		public virtual void SetActiveState(bool visibility)
		{
			_activeStateVisibilityElement.SetActive(visibility);
		}
	}
}
