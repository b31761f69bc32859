/*
 * Author-panel area for editing the shape shown in the author info panel. It covers adding or
 * removing a label through an input field or keyboard, the colour of area shapes through a picker,
 * scaling mode, and the button text for animation, curvature and hand type. The current object
 * always comes from the info panel, which is cached at Start, and most methods assume that object
 * is a shape. After each highlight, the area refreshes its label buttons, colour swatch and button
 * text.
 */
using System.Linq;

using TMPro;

using XR;
using XR.Keyboard;

using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides.UI
{
    // Used to display detailed componenent information and allow editing of and actions relating to that component.
    public class ShapeArea : AuthorPanelArea
    {
        [Header("Label Input Panel")]
        [SerializeField] GameObject _shapeLabelInputPanel;
        [SerializeField] TMP_InputField _shapeLabelInputField;

        // Author Menu Shapes Setup
        [Header("Button Text Values")]
        [SerializeField] TextMeshProUGUI _animationButtonText;
        [SerializeField] TextMeshProUGUI _arrowCurvatureText;
        [SerializeField] TextMeshProUGUI _handTypeText;

        [Header("Color Picker")]
        [SerializeField] GameObject _colorPickerObject;
        [SerializeField] ColorPicker _colorPicker;
        [SerializeField] Image _colorButton;

        [Header("Scaling")]
        [SerializeField] TransformScaler _scaler;
        [SerializeField] GameObject _scaleAxesArea;
        [SerializeField] GameObject _scaleSliderArea;

        [Header("Buttons")]
        [SerializeField] GameObject _addLabelButton;
        [SerializeField] GameObject _removeLabelButton;

        private KeyboardViewModel _keyboard;
        private AuthorMenuInfoPanel _infoPanel;

        #region AUTHOR PANEL AREA METHODS

        public override void LateNewObjectHighlighted(GuidesObject guidesObject, CADNode cadNode)
        {
            base.LateNewObjectHighlighted(guidesObject, cadNode);

            // The refresh is skipped while the area is hidden or the displayed object is not a
            // shape.
            if (IsVisible && _infoPanel.CurrentlyDisplayedObject.IsShape)
            {
                // Exactly one of the add and remove label buttons is shown, based on whether the
                // shape already has a label.
                _addLabelButton.SetActive(!_infoPanel.CurrentlyDisplayedObject.AsShape.HasLabel);
                _removeLabelButton.SetActive(!_addLabelButton.activeSelf);
                // The swatch colour is read from the guidesObject passed in, while the label state
                // is read from the panel's displayed object.
                if(guidesObject.IsShape && guidesObject.AsShape.Type == ShapeType.Area)
                {
                    _colorButton.color = guidesObject.AsShape.AreaShapeColor;
                }
                UpdateButtonText();
            }
        }

        #endregion

        #region CALLBACK METHODS

        public void SetShapeLabelInputPanelActive(bool active)
        {
            // The field is cleared on both opening and closing, so earlier input never carries
            // over.
            _shapeLabelInputField.SetTextWithoutNotify("");
            _shapeLabelInputPanel.SetActive(active);
        }

        public void SetColorPickerAreaActive(bool active)
        {
            _colorPickerObject.SetActive(active);
        }

        public void SetScalingModeActive(bool active, TransformScaler.ScalingMode mode)
        {
            if (active)
            {
                // The scaler acts on the displayed object's ActiveTransform in the requested mode.
                _scaler.SetScalingModeOn(mode, _infoPanel.CurrentlyDisplayedObject.ActiveTransform);
            }
            else
            {
                _scaler.SetScalingModeOff();
            }
            // Scale and position sliders aren't yet supported in VR
            if (!PlatformHandler.IsVR)
            {
                // Outside VR, the axes and slider areas follow the scaling mode; in VR they are
                // left unchanged.
                _scaleAxesArea.SetActive(active);
                _scaleSliderArea.SetActive(active);
            }
        }

        public void UpdateLabelButton()
        {
            _addLabelButton.SetActive(!_infoPanel.CurrentlyDisplayedObject.AsShape.HasLabel);
            _removeLabelButton.SetActive(!_addLabelButton.activeSelf);
        }

        #endregion

        #region UI ELEMENT EVENTS

        public void OnLabelTextClicked()
        {
           
        }

        public void OnColorPickerValueChanged()
        {
            // Only area shapes take a colour; for any other displayed object the picker change is
            // ignored.
            if (_infoPanel.CurrentlyDisplayedObject as AreaShape != null)
            {
                (_infoPanel.CurrentlyDisplayedObject as AreaShape).SetColor(_colorPicker.CurrentColor);
                _colorButton.color = _colorPicker.CurrentColor;
            }
        }
        /// <summary>
        /// The label is set from the text handed in, the input panel is closed, and the info panel
        /// is redrawn with true to force an immediate refresh.
        /// </summary>
        public void OnShapeLabelKeyboardClosed(string text)
        {
            _infoPanel.CurrentlyDisplayedObject.AsShape.SetLabelActiveState(true, text);
            SetShapeLabelInputPanelActive(false);
            // Refresh info panel UI immediately
            _infoPanel.ShowInfoForGuidesObject(_infoPanel.CurrentlyDisplayedObject, true);
            UpdateLabelButton();
        }

        /// <summary>
        /// Unsubscribes itself first, so each keyboard close applies the label only once. The label
        /// text is read from the input field.
        /// </summary>
        public void OnShapeLabelKeyboardClosed(KeyboardViewModel keyboardVM)
        {
            keyboardVM.KeyboardClosed -= OnShapeLabelKeyboardClosed;
            (_infoPanel.CurrentlyDisplayedObject as GuideShape).SetLabelActiveState(true, _shapeLabelInputField.text);
            _shapeLabelInputPanel.SetActive(false);
            UpdateLabelButton();
        }

        public void UpdateButtonText()
        {
            string animName, curveText, handTypeText;
            ShapeAnimationType animType = _infoPanel.CurrentlyDisplayedObject.AsShape.CurrentAnimation;
            animName = animType.ToString();
            ArrowCurvature curve = _infoPanel.CurrentlyDisplayedObject.AsShape.CurrentCurvature;
            curveText = curve.ToString();
            HandType handType = _infoPanel.CurrentlyDisplayedObject.AsShape.HandType;
            handTypeText = handType.ToString();
            // A space is inserted before every uppercase letter, and then the leading space is
            // trimmed. For example, FadeInOut becomes " Fade In Out" and then "Fade In Out".
            animName = string.Concat(animName.Select(x => char.IsUpper(x) ? " " + x : x.ToString())).TrimStart(' ');
            curveText = string.Concat(curveText.Select(x => char.IsUpper(x) ? " " + x : x.ToString())).TrimStart(' ');
            handTypeText = string.Concat(handTypeText.Select(x => char.IsUpper(x) ? " " + x : x.ToString())).TrimStart(' ');
            _animationButtonText.text = animName;
            _arrowCurvatureText.text = curveText;
            _handTypeText.text = handTypeText;
        }

        #endregion

        #region UNITY METHODS

        protected override void Start()
        {
            base.Start();

            // The info panel is cached here, so every method that reads the displayed object
            // depends on Start having run.
            _infoPanel = AuthorMenuInfoPanel.Instance;
        }

        #endregion
    }
}
