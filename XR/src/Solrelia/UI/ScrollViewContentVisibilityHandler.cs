/*
 * Culls scroll view elements by activating only those near the visible area. Each LateUpdate
 * compares the vertical scrollbar value with the last checked one and, when it changed or a
 * recalculation is forced, sets every element's active state from a vertical overlap test.
 * SetViewArea and SetViewContent supply the inputs, and new content forces a full pass one frame
 * later.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.UI
{
	public class ScrollViewContentVisibilityHandler : MonoBehaviour
	{
		private RectTransform _viewArea = null;
		private Scrollbar _viewVerticalScrollbar = null;

		private List<ScrollViewElementActiveStateHandler> _scrollViewContent = new List<ScrollViewElementActiveStateHandler>();
		private float _lastCheckValue = 0;
		private bool _recalculateNextFrame = false;
		private bool _recalculateRequired = false;

		public void SetViewArea(RectTransform viewArea, Scrollbar viewVerticalScrollbar)
		{
			_viewArea = viewArea;
			_viewVerticalScrollbar = viewVerticalScrollbar;
		}

		public void SetViewContent(List<ScrollViewElementActiveStateHandler> scrollViewContent)
		{
			_scrollViewContent = scrollViewContent;
			_recalculateNextFrame = true;
		}

		public void UpdateView(bool forceUpdate = false)
		{
			if (_viewArea == null || _viewVerticalScrollbar == null || _scrollViewContent == null) { return; }

			float verticalScrollValue = _viewVerticalScrollbar.value;

			if (_lastCheckValue == verticalScrollValue && !forceUpdate) { return; }

			Rect viewAreaBounds = _viewArea.rect;
			// Setting size keeps the min corner, so the enlarged area reaches past the top only.
			// Example: a rect at y -100 with height 200 becomes height 300, spanning -100 to 200.
			viewAreaBounds.size *= 1.5f;
			foreach (var scrollViewElement in _scrollViewContent)
			{
				// Builds the element rect with its pivot position, in view-area local space, as
				// the min corner and its visibility rect's size.
				scrollViewElement.SetActiveState(Intersect(new Rect(_viewArea.transform.InverseTransformPoint(scrollViewElement.transform.position), scrollViewElement.VisibilityElementRectTransform.rect.size), viewAreaBounds));
			}

			_lastCheckValue = verticalScrollValue;

			if (_recalculateRequired)
			{
				_recalculateRequired = false;
			}
		}

		private bool Intersect(Rect box0, Rect box1)
		{
			// Only vertical extents are compared; horizontal position never affects visibility.
			if (box0.yMax < box1.yMin || box0.yMin > box1.yMax)
			{
				return false;
			}

			return true;
		}

		private void LateUpdate()
		{
			UpdateView(_recalculateRequired);

			// Content set in frame N flags _recalculateRequired at the end of N, so frame N+1 runs
			// a forced update that then clears the flag.
			if (_recalculateNextFrame)
			{
				_recalculateRequired = true;
				_recalculateNextFrame = false;
			}
		}
	}
}
