using UnityEngine;

namespace Solrelia.GraphicsSettings
    {
    /// <summary>
    /// Provides a way to hide and show graphs settings tooltips
    /// when hovering over associated ProUI sliders, toggles and the like.
    /// </summary>
    public class GraphicsSettingsTooltipHandler : MonoBehaviour
		{
		[SerializeField]
		private GraphicsSettingsTooltipBehaviour[]
			_tooltipBehaviours = null;

		private TooltipManagerDesktop
			_tooltipManager;

		private GraphicsSettingsTooltip
			_tooltip;

		private bool
			_showingTooltip;

		public void SetTooltipHandler(string tooltipName, string tooltipDescription)
			{
			_tooltip = new GraphicsSettingsTooltip(tooltipName, tooltipDescription);

			foreach (var tooltipBehaviour in _tooltipBehaviours)
				{
				// Just hijack the OnTooltipRequest sent by the tooltip behaviour
				tooltipBehaviour.OnTooltipRequestStateChanged = OnTooltipRequestStateChanged;
				tooltipBehaviour.SetEnabledState(true);
				}
			}

		public void DisableTooltipHandler()
			{
			foreach (var tooltipBehaviour in _tooltipBehaviours)
				{
				tooltipBehaviour.SetEnabledState(false);
				}
			}

		private void OnTooltipRequestStateChanged(bool state)
			{
			// Do nothing if the current state is the same as the incoming state
			if (state == _showingTooltip)
				{
				return;
				}

			// Initialise the tooltip manager if required
			if (_tooltipManager == null)
				{
				_tooltipManager = TooltipManagerDesktop.Instance;
				}

			// If there is no manager, the state is not updated, so a later request will try again.
			if (_tooltipManager == null)
				{
				return;
				}

			_showingTooltip = state;

			if (_showingTooltip)
				{
				_tooltipManager.SetNewTooltip(_tooltip);
				}
			else
				{
				_tooltipManager.HideTooltip();
				}
			}

		/// <summary>
		/// Hides the tooltip if the handler is disabled while it is showing, so it is not left on
		/// screen. The flag is cleared even when there is no manager.
		/// </summary>
		private void OnDisable()
			{
			if (_showingTooltip)
				{
				_showingTooltip = false;

				if (_tooltipManager == null)
					{
					return;
					}

				_tooltipManager.HideTooltip();
				}
			}
		}
	}
