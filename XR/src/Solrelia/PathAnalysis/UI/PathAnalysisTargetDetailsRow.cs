/*
 * Shows one analysis target as a row: its icon, name, whether it sits at its end pose, and a
 * toggle for whether its orientation must match. SetLinkedContent must be called first, because
 * the CMA state handler and the reset handler act on the stored target. The rotation choice is
 * kept in the row and is pushed to the target only when the CMA state changes to ReadyToMoveToEnd.
 * The selected-state graphics are visible only in the SetStartPosition state.
 */
using Tallafen.ProductionLayout.ComponentManipulationAnalysis;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;

namespace Solrelia.PathAnalysis.UI
{
    /// <summary>
    /// This is used to display the status of an Analysis Target in the <see cref="PathAnalysisPanel"/>
    /// </summary>
    public class PathAnalysisTargetDetailsRow : MonoBehaviour
    {
        [SerializeField]
        private Image _iconImage;
        [SerializeField]
        private Sprite _defaultIconComponent;

        [SerializeField]
        private TextMeshProUGUI _nameText;

        [Header("Selected State Graphics")]
        [SerializeField]
        private GameObject _selectedStateUI;

        [SerializeField]
        private Image _movedStatusIndicator;
        [SerializeField]
        private ButtonBehaviour _resetAnalysisTargetButton;

        [Header("Move Status Tooltip")]
        [SerializeField]
        private TooltipBehaviour _moveStatusTooltip;
        [SerializeField]
        private string _notMovedTooltipText;
        [SerializeField]
        private string _movedTooltipText;

        [Header("Rotation is Required Button")]
        [SerializeField]
        private UnityEngine.UI.Button _rotationIsRequiredButton;
        [SerializeField]
        private Image _rotationIsRequiredButtonImage;
        [SerializeField]
        private Sprite _rotationIsRequiredSprite;
        [SerializeField]
        private Sprite _rotationIsNotRequiredSprite;
        [SerializeField]
        private TooltipBehaviour _rotationIsRequiredTooltip;

        private AnalysisTargetComponent _analysisTarget;

        /// <summary>
        /// Starts at SelectComponent, so a first SetCMAState call with that same state changes
        /// nothing.
        /// </summary>
        private CMAState _currentState = CMAState.SelectComponent;
        private Color _notMovedColour = Color.red;
        private Color _movedColour = Color.green;
        /// <summary>
        /// Row-local choice that reaches the target only on entering ReadyToMoveToEnd; toggling in
        /// any other state waits until then.
        /// </summary>
        private bool _rotationIsRequired;

        private string _rotationIsRequiredTooltipText = "Component's Orientation must match";
        private string _rotationIsNotRequiredTooltipText = "Component's Orientation doesn't need to match";

        /// <summary>
        /// Set up the row to display the status of the provided analysis target
        /// </summary>
        public void SetLinkedContent(AnalysisTargetComponent analysisTarget)
        {
            if (analysisTarget != null)
            {
                _analysisTarget = analysisTarget;

                //set the icon image
                CADFile cadFile = _analysisTarget.LinkedComponent.CADFile;
                // Falls back to the default sprite when there is no CAD file or the file has no
                // image.
                if (cadFile != null && cadFile.HasImage)
                    _iconImage.sprite = cadFile.ImageSprite;
                else
                    _iconImage.sprite = _defaultIconComponent;   

                //set the display name
                _nameText.text = _analysisTarget.Name;

                //update the moved visual
                UpdateMovedStatus(_analysisTarget.IsAtEndPositionAndRotation);

                //update the rotation is required tooltip
                UpdateRotationIsRequiredButtonTooltip();
            }
            else
                Debug.LogError($"SetLinkedContent called on {name}, but no analysis target provided");
        }

        public void UpdateMovedStatus(bool isAtEndPositionAndRotation)
        {
            // At the end pose the indicator uses the not-moved colour (red) and the reset button
            // is disabled. Away from the end pose the moved colour (green) shows and reset is
            // enabled.
            _movedStatusIndicator.color = isAtEndPositionAndRotation ? _notMovedColour : _movedColour;
            _resetAnalysisTargetButton.interactable = !isAtEndPositionAndRotation;
            _moveStatusTooltip.Description = isAtEndPositionAndRotation ? _notMovedTooltipText : _movedTooltipText;
        }

        public void SetCMAState(CMAState state)
        {
            // Repeated calls with the same state return early, so the rotation setting is not
            // copied again.
            if (_currentState == state)
                return;

            _currentState = state;

            if (_currentState == CMAState.ReadyToMoveToEnd)
                _analysisTarget.RotationIsRequired = _rotationIsRequired;

            _selectedStateUI.SetActive(_currentState == CMAState.SetStartPosition);
        }

        #region UI Button Handlers
        public void OnResetAnalysisTargetButtonPressed()
        {
            if (_analysisTarget != null)
                _analysisTarget.SetToEnd();
        }
        public void OnRotationIsRequiredButtonPressed()
        {
            // Flips the choice, then updates the icon and tooltip to match; the target itself is
            // left unchanged here.
            _rotationIsRequired = !_rotationIsRequired;

            _rotationIsRequiredButtonImage.sprite = _rotationIsRequired ? _rotationIsRequiredSprite : _rotationIsNotRequiredSprite;
            UpdateRotationIsRequiredButtonTooltip();
        }
        #endregion

        private void UpdateRotationIsRequiredButtonTooltip()
        {
            if (_rotationIsRequired)
                _rotationIsRequiredTooltip.Description = _rotationIsRequiredTooltipText;
            else
                _rotationIsRequiredTooltip.Description = _rotationIsNotRequiredTooltipText;

            // Turning the tooltip's GameObject off and on runs OnDisable and OnEnable on its
            // components after the new description has been set.
            _rotationIsRequiredTooltip.gameObject.SetActive(false);
            _rotationIsRequiredTooltip.gameObject.SetActive(true);
        }
    }
}
