/*
 * Binds one settings row to an option type. SetUI takes the row's details and the shared preset
 * helper, shows either the override name or the helper's default label, and sets up or disables
 * the tooltip; SetAvailability later dims and locks the row. Derived controls report their kind
 * through ControlType and can extend both methods.
 */
using Solrelia.GraphicsSettings;
using TMPro;
using UnityEngine;

namespace Solrelia.GraphicsSettings
{
    [RequireComponent(typeof(CanvasGroup))]
    [RequireComponent(typeof(GraphicsSettingsTooltipHandler))]
    public class GraphicsSettingsControl : MonoBehaviour
    {
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private TextMeshProUGUI _controlNameText;
        
        [Header("Tooltips")]
        [SerializeField] private GraphicsSettingsTooltipHandler _tooltipHandler;

        /// <summary>
        /// Base rows report Unknown; each concrete control kind overrides this.
        /// </summary>
        public virtual GraphicsSettingsInterfaceControlTypeEnum ControlType { get { return GraphicsSettingsInterfaceControlTypeEnum.Unknown; } }
        public GraphicsSettingsInterfaceOptionTypeEnum ControlOptionType { get { return _controlOptionEnum; } }

        protected bool _controlAvailable = true;
        protected GraphicsSettingsInterfaceOptionTypeEnum _controlOptionEnum;

        public virtual void SetUI(GraphicsSettingsInterfaceControl controlDetails, GraphicsSettingsPresetHelper graphicsSettingsPresetHelper)
        {
            _controlOptionEnum = controlDetails.ControlOptionEnum;
            string controlNameText = string.Empty;
            string controlTooltipText = controlDetails.ControlTooltip;

            if(string.IsNullOrEmpty(controlDetails.ControlNameOverride))
            {
                controlNameText = graphicsSettingsPresetHelper.OptionTypeNameFromOptionType(_controlOptionEnum);
            }
            else
            {
                controlNameText = controlDetails.ControlNameOverride;
                // Registering the override with the shared helper makes later label lookups
                // through OptionTypeNameFromOptionType, such as pending-change entries, show the
                // same name; if the option already has an override, the first one stays.
                graphicsSettingsPresetHelper.AddDisplayedSettingsOptionTypeNameOverride(_controlOptionEnum, controlNameText);
            }
            _controlNameText.text = controlNameText;

            if (string.IsNullOrEmpty(controlTooltipText) == false)
            {
                _tooltipHandler.SetTooltipHandler(controlNameText, controlTooltipText);
            }
            else
            {
                _tooltipHandler.DisableTooltipHandler();
            }
        }

        public virtual void SetAvailability(bool controlAvailable)
        {
            _controlAvailable = controlAvailable;

            // Unavailable rows drop to 30% opacity and stop taking input; available rows return to
            // full opacity.
            _canvasGroup.alpha = _controlAvailable ? 1f : 0.3f;
            _canvasGroup.interactable = _controlAvailable;
        }
    }
}
