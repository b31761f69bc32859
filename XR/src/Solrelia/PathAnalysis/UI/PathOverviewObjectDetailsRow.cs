/*
 * Fills one row of the path overview from a Path: name, a type icon, start and end times, trimmed
 * distance and colour. It also ties the row to the path's display object. SetLinkedContent must
 * run first, because the overrides act on the stored display. It makes the path visuals visible,
 * so the tooltip starts with its "hide" wording. The show/hide and colour overrides run the base
 * behaviour, then copy the result onto the path display.
 */
using Tallafen.ProductionLayout.ComponentManipulationAnalysis;
using TMPro;
using UnityEngine;
using XR.General;
using XR.UI;
using XR.Utility;

namespace Solrelia.PathAnalysis.UI
{
    /// <summary>
    /// This is used to display information for a specific Path in the <see cref="PathAnalysisPanel"/>
    /// </summary>
    public class PathOverviewObjectDetailsRow : PathAnalysisDetailsRow
    {
        private string _showDisplayTooltip = "Show the Path Line and Node Visuals";
        private string _hideDisplayTooltip = "Hide the Path Line and Node Visuals";

        [SerializeField]
        private TextMeshProUGUI _nameText;
        [SerializeField]
        private TextMeshProUGUI _startTimeText;
        [SerializeField]
        private TextMeshProUGUI _endTimeText;
        [SerializeField]
        private TextMeshProUGUI _distanceText;

        [Header("Icon")]
        [SerializeField]
        private UnityEngine.UI.Image _iconImage;
        [SerializeField]
        private Sprite _typeIconUser;
        [SerializeField]
        private Sprite _typeIconComponent;
        [SerializeField]
        private Sprite _typeIconRightHand;
        [SerializeField]
        private Sprite _typeIconLeftHand;

        [Header("Show/Hide Path Display Button")]
        [SerializeField]
        private TooltipBehaviour _showHidePathDisplayButtonTooltip;

        private PathDisplay _linkedPathDisplay;
        public PathDisplay LinkedPathDisplay => _linkedPathDisplay;
        
        public void SetLinkedContent(Path path)
        {
            _linkedPathDisplay = path.CurrentPathDisplay;

            //set name text
            _nameText.text = path.DisplayName;

            //set the icon
            switch (path.TrackedObjectType)
            {
                case TrackedObjectType.User:
                    _iconImage.sprite = _typeIconUser;
                    break;
                case TrackedObjectType.Component:
                    // Component paths use the CAD file's image when both the instance and its CAD
                    // file exist; otherwise they get the generic component icon.
                    if (path.LinkedComponentInstance != null && path.LinkedComponentInstance.CADFile != null)
                        _iconImage.sprite = path.LinkedComponentInstance.CADFile.ImageSprite;
                    else
                        _iconImage.sprite = _typeIconComponent;
                    break;
                case TrackedObjectType.RightHand:
                    _iconImage.sprite = _typeIconRightHand;
                    break;
                case TrackedObjectType.LeftHand:
                    _iconImage.sprite = _typeIconLeftHand;
                    break;
            }

            //set the time texts
            _startTimeText.text = UnityHelpers.GetTimeDisplayString(path.StartTime);
            _endTimeText.text = UnityHelpers.GetTimeDisplayString(path.EndTime);

            //distance text
            string distanceString = string.Format(new System.Globalization.NumberFormatInfo() { NumberDecimalDigits = 6 }, "{0:F}", path.TotalDistance);
            // The value was formatted with six decimals; trailing zeros and then the dot are
            // trimmed. So 1.250000 becomes 1.25, 3.000000 becomes 3, and 10.000000 stays 10,
            // because trimming the zeros stops at the dot.
            distanceString = distanceString.TrimEnd('0');
            distanceString = distanceString.TrimEnd('.');
            _distanceText.text = distanceString + "m";

            //pathDisplay start up settings
            _linkedPathDisplay.SetPathVisualsVisibility(true);

            //update path display and UI for the current path colour
            Color currentColour;
            // A path with no stored colour gets the default colour. That colour is written back to
            // the path as an RGBA string with alpha forced to 1, while the display uses the
            // default colour with its own alpha.
            if (string.IsNullOrEmpty(path.Color))
            {
                currentColour = PathAnalysisManager.DEFAULT_PATH_COLOR;
                path.Color = currentColour.ModifyAlpha(1).ToRGBAString();
            }
            else
                currentColour = path.Color.ToColor();

            UpdatePathDisplayColor(currentColour);

            ResetUIState();

            //update the tooltip
            UpdateShowHidePathDisplayButtonTooltip(true);
        }

        public override void OnShowHidePathDisplayButtonPressed()
        {
            // The base call comes first; visibility and the tooltip then read
            // LinkedContentCurrentlyVisible as it stands after that call.
            base.OnShowHidePathDisplayButtonPressed();

            _linkedPathDisplay.SetPathVisualsVisibility(LinkedContentCurrentlyVisible);

            UpdateShowHidePathDisplayButtonTooltip(LinkedContentCurrentlyVisible);
        }

        private void UpdateShowHidePathDisplayButtonTooltip(bool pathDisplayCurrentlyShown)
        {
            if (pathDisplayCurrentlyShown)
                _showHidePathDisplayButtonTooltip.SetTooltip(_hideDisplayTooltip);
            else
                _showHidePathDisplayButtonTooltip.SetTooltip(_showDisplayTooltip);

            // Turning the GameObject off and on runs its OnDisable and OnEnable after the tooltip
            // text has been set.
            _showHidePathDisplayButtonTooltip.gameObject.SetActive(false);
            _showHidePathDisplayButtonTooltip.gameObject.SetActive(true);
        }

        public override void UpdatePathDisplayColor(Color color)
        {
            // Base handling comes first, then the same colour is passed to the path's line and
            // node visuals.
            base.UpdatePathDisplayColor(color);

            _linkedPathDisplay.SetPathVisualsColor(color);
        }
    }
}
