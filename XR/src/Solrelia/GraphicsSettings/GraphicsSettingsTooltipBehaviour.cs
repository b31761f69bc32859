using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Solrelia.GraphicsSettings
    {
    /// <summary>
    /// Stores a graphics settings tooltip and accepts events from the main tooltip behaviour
    /// to force hide them if mouse hover state changes.
    /// Provides a way to hook into a button's inbuilt IPointerEnterHandler
    /// so that graphics settings tooltips should play nicely with other button behaviours
    /// (such as reset button tooltips).
    /// </summary>
    public class GraphicsSettingsTooltip
        {
        public string TooltipName { get; private set; }
		public string TooltipDescription { get; private set; }

		public GraphicsSettingsTooltip(string tooltipName, string tooltipDescription)
            {
            TooltipName = tooltipName;
			TooltipDescription = tooltipDescription;
			}
        }

    public class GraphicsSettingsTooltipBehaviour : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
		{
		/// <summary>
		/// If present, will forcibly set it's active state
		/// governed by the tooltip behaviour enabled state.
		/// </summary>
		[SerializeField]
		private GameObject
			_tooltipGameObject = null;

		/// <summary>
		/// Bound to a delegate that toggles users in and out of the tooltip hander's tooltip.
		/// </summary>
		public Action<bool> OnTooltipRequestStateChanged;

		/// <summary>
		/// Turning the behaviour off also turns off its tooltip object, if one is set, so both stay
		/// in step.
		/// </summary>
		public void SetEnabledState(bool enabledState)
			{
			if (_tooltipGameObject != null)
				{
				// If present, set the active state of the tooltip owner game object
				_tooltipGameObject.SetActive(enabledState);
				}

			// Enable / disable this behaviour
			enabled = enabledState;
			}

		/// <summary>
		/// Unity still delivers pointer events to a disabled component, so turning it off does not
		/// silence these calls.
		/// </summary>
		public void OnPointerEnter(PointerEventData eventData)
			{
			OnTooltipRequestStateChanged?.Invoke(true);
			}

		public void OnPointerExit(PointerEventData eventData)
			{
			OnTooltipRequestStateChanged?.Invoke(false);
			}
		}
	}
