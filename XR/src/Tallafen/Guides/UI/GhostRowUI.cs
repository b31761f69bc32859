/*
 * Shows one ghost's settings in a row and turns button and toggle presses into calls on that ghost
 * or on shared handlers. Show binds the ghost, writes its one-based number and toggle states, and
 * enables copying only for the last ghost. A null ghost, or one without an active transform,
 * destroys the row instead. The row follows the static manipulation event from Awake to OnDestroy
 * to recolour its manipulate toggle. Switching automover on asks the parent GhostArea to show the
 * type buttons, and switching it off sets the ghost back to Normal.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// Handles display of each Ghost row in the GhostArea panel,
    /// and handles communication with the Ghost subsequent to user
    /// input.
    /// </summary>
    public class GhostRowUI : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _number;
        [SerializeField] private Toggle _automoverToggle;
        [SerializeField] private Toggle _requiredToggle;
        [SerializeField] private Toggle _manipulateToggle;
        [SerializeField] private Button _copyButton;

        private GhostArea _ghostArea;

        public GuidesGhost Ghost { get; private set; }

        /// <summary>
        /// Looks up the parent GhostArea on first access and caches it for later calls.
        /// </summary>
        protected GhostArea GhostArea
        {
            get
            {
                if (_ghostArea == null)
                {
                    _ghostArea = GetComponentInParent<GhostArea>();
                }
                return _ghostArea;
            }
        }

        public void Show(GuidesGhost ghost)
        {
            if (ghost == null || ghost.ActiveTransform == null)
            {
                Debug.LogError("Show was called on GhostRowUI for a null ghost - investigate");
                Destroy(gameObject);
                return;
            }
            Ghost = ghost;
            // GhostIndex is zero-based, so the ghost at index 0 is shown as "1".
            _number.text = (ghost.GhostIndex + 1).ToString();
            // Setting these without notify keeps OnAutoMovementToggled and OnRequirementToggled
            // from running while the row is filled.
            _automoverToggle.SetIsOnWithoutNotify(ghost.GhostType != GhostType.Normal);
            _requiredToggle.SetIsOnWithoutNotify(ghost.IsRequired);
            _copyButton.GetComponent<ButtonBehaviour>().interactable = ghost.IsLastGhost;
            transform.SetSiblingIndex(ghost.GhostIndex);
        }

        public void OnCopyGhostPositionButtonPressed()
        {
            Ghost.Parent.CopyGhostPosition();
        }

        public void OnDeleteGhostButtonPressed()
        {
            // Ends manipulation first if this ghost is the one being manipulated, then deletes the
            // ghost and refreshes the info panel.
            GuidesManipulationHandler.EndManipulationIfManipulatedObject(Ghost);
            Ghost.Delete();
            TooltipHandler.HideTooltip();
            AuthorMenuInfoPanel.Instance.Refresh(false);
        }

        public void OnManipulateGhostToggled(bool isOn)
        {
            if (isOn)
            {
                GuidesManipulationHandler.ManipulateObject(Ghost);
            }
            else
            {
                GuidesManipulationHandler.EndManipulation();
            }
        }

        public void OnAutoMovementToggled(bool isOn)
        {
            if (isOn)
            {
                // The ghost's type is not changed yet. The GhostArea buttons apply the chosen type
                // to TargetGhost later.
                GetComponentInParent<GhostArea>().SetAutoMoverButtonsActive(Ghost, true);
            }
            else
            {
                Ghost.SetType(GhostType.Normal, true);
            }
        }

        public void OnRequirementToggled(bool isOn)
        {
            Ghost.SetRequired(isOn);
        }

        /// <summary>
        /// Clears the automover toggle without calling OnAutoMovementToggled, so the ghost's type
        /// is not reset to Normal.
        /// </summary>
        public void AutoMoverDeleted()
        {
            _automoverToggle.SetIsOnWithoutNotify(false);
        }

        public void OnSnapCommentButtonPressed()
        {
            GuideSnapCommentManager.Instance.Show(Ghost.SnapCommentText);
            GuideSnapCommentManager.Instance.CurrentGhost = Ghost;
        }

        /// <summary>
        /// Recieves manipulation state change event to toggle button icon color/off
        /// </summary>
        /// <param name="guidesObject"></param>
        /// <param name="isOn"></param>
        private void OnManipulationStateChange(GuidesObject guidesObject, bool isOn)
        {
            // Handles events for this ghost, and any switch-off event whatever its object. An off
            // event for another object also turns this row's toggle white and off.
            if (guidesObject == Ghost || !isOn)
            {
                if (isOn)
                {
                    _manipulateToggle.image.color = AuthorMenuInfoPanel.Instance.ManipulationVisualsColor;
                }
                else
                {
                    _manipulateToggle.image.color = Color.white;
                    _manipulateToggle.SetIsOnWithoutNotify(false);
                }
            }
        }

        #region Monobehaviour functions
        private void Awake()
        {
            // The event is static, so OnDestroy removes this handler to stop destroyed rows from
            // receiving calls.
            GuidesManipulationHandler.ManipulationStateChange += OnManipulationStateChange;
        }

        private void OnDestroy()
        {
            GuidesManipulationHandler.ManipulationStateChange -= OnManipulationStateChange;
        }
        #endregion
    }
}
