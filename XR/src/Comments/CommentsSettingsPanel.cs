/*
 * Keeps the comment display settings held by BaseCommentsManager in step with this panel's
 * controls and reapplies them to every placed comment. Initialise copies the manager's scale, show
 * flags and visibility mode into the slider and toggles once, on Awake or the first
 * SetPanelIsShowing, whichever comes first. Each handler writes its control's value back to the
 * manager and then refreshes the placed comments. Choosing NotVisible greys out and disables the
 * show toggles and the size slider.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Comments
{
    public class CommentsSettingsPanel : MonoBehaviour
    {
        [Header("Visibility Mode Toggles")]
        [SerializeField]
        private Toggle _visibilityToggleNotVisible;

        [SerializeField]
        private Toggle _visibilityToggleVisibleOnHover;

        [SerializeField]
        private Toggle _visibilityToggleFullyVisible;

        [Header("Show Toggles")]
        [SerializeField]
        private CanvasGroup _showTogglesCanvasGroup;

        [SerializeField]
        private Toggle _showAttachedCommentsToggle;

        [SerializeField]
        private Toggle _showStickyNoteCommentsToggle;

        [Header("Size Slider")]
        [SerializeField]
        private CanvasGroup _sliderCanvasGroup;

        [SerializeField]
        private Slider _placedCommentsSizeSlider;

        private bool _hasInitialised = false;

        private BaseCommentsManager _baseCommentsManager;

        public void SetPanelIsShowing(bool enabled)
        {
            // Loading settings before activation means they are in place on the first show, and
            // the Awake call that follows returns at once.
            Initialise();

            gameObject.SetActive(enabled);
        }

        public void OnPlacedCommentsScaleSliderValueChanged(float value)
        {
            foreach (var comment in _baseCommentsManager.GetAllCommentsInWorld())
            {
                comment.SetCanvasScale(value);
            }

            // The stored scale is clamped to 0.0005 through 0.005, so a value of 0.01 is stored as
            // 0.005.
            _baseCommentsManager.PlacedCommentsScale = Mathf.Clamp(value, 0.0005f, 0.005f);
        }

        public void OnPlacedCommentsVisibilityToggleValueChanged(bool isOn)
        {
            // Only the toggle turning on writes the setting, which is read back from whichever
            // toggle is on; control availability is refreshed either way.
            if (isOn)
            {
                _baseCommentsManager.PlacedCommentsVisibilitySetting = GetPlacedCommentsVisibilityStateFromCurrentToggle();
                UpdatePlacedCommentsVisibility();
            }
            
            UpdateUIAvailability();
        }

        public void OnShowAttachedCommentsToggleValueChanged(bool isOn)
        {
            _baseCommentsManager.ShowAttachedCommentsSetting = isOn;
            UpdatePlacedCommentsVisibility();
        }

        public void OnShowStickyNoteCommentsToggleValueChanged(bool isOn)
        {
            _baseCommentsManager.ShowStickyNoteCommentsSetting = isOn;
            UpdatePlacedCommentsVisibility();
        }

        public void OnBackButtonPressed()
        {
            SetPanelIsShowing(false);
        }

        private PlacedCommentsVisibility GetPlacedCommentsVisibilityStateFromCurrentToggle()
        {
            // Checked in order NotVisible, then VisibleOnHover; FullyVisible is returned
            // otherwise, including when no toggle is on.
            if (_visibilityToggleNotVisible.isOn)
            {
                return PlacedCommentsVisibility.NotVisible;
            }
            else if (_visibilityToggleVisibleOnHover.isOn)
            {
                return PlacedCommentsVisibility.VisibleOnHover;
            }
            
            return PlacedCommentsVisibility.FullyVisible;
        }

        private void EnsureCorrectVisibilityToggleFromState(PlacedCommentsVisibility placedCommentsVisibility)
        {
            // Each toggle is on exactly when the state matches it, so one of the three ends up on.
            _visibilityToggleNotVisible.isOn = placedCommentsVisibility == PlacedCommentsVisibility.NotVisible;
            _visibilityToggleVisibleOnHover.isOn = placedCommentsVisibility == PlacedCommentsVisibility.VisibleOnHover;
            _visibilityToggleFullyVisible.isOn = placedCommentsVisibility == PlacedCommentsVisibility.FullyVisible;
        }

        private void UpdatePlacedCommentsVisibility()
        {
            var placedComments = _baseCommentsManager.GetAllCommentsInWorld();
            var placedCommentsVisibility = _baseCommentsManager.PlacedCommentsVisibilitySetting;
            var showAttachedComments = _baseCommentsManager.ShowAttachedCommentsSetting;
            var showStickyNoteComments = _baseCommentsManager.ShowStickyNoteCommentsSetting;

            foreach (var placedComment in placedComments)
            {
                // Every comment gets the same visibility mode; attachments follow the
                // attached-comments flag and all others the sticky-note flag.
                if (placedComment is CommentAttachment)
                {
                    placedComment.SetCommentVisibility(placedCommentsVisibility, showAttachedComments);
                }
                else
                {
                    placedComment.SetCommentVisibility(placedCommentsVisibility, showStickyNoteComments);
                }
            }
        }

        private void UpdateUIAvailability()
        {
            // True unless the mode is NotVisible; when false, both groups stop taking input and
            // fade to 30 percent opacity.
            var fadeLevel = _baseCommentsManager.PlacedCommentsVisibilitySetting != PlacedCommentsVisibility.NotVisible;
            _showTogglesCanvasGroup.interactable = fadeLevel;
            _showTogglesCanvasGroup.alpha = fadeLevel ? 1 : .3f;
            _sliderCanvasGroup.interactable = fadeLevel;
            _sliderCanvasGroup.alpha = fadeLevel ? 1 : .3f;
        }

        private void Initialise()
        {
            if (_hasInitialised) return;

            // Caches the manager, then loads its current values into the controls and applies them
            // to the world once.
            _baseCommentsManager = BaseCommentsManager.Instance;

            _placedCommentsSizeSlider.value = _baseCommentsManager.PlacedCommentsScale;
            _showAttachedCommentsToggle.isOn = _baseCommentsManager.ShowAttachedCommentsSetting;
            _showStickyNoteCommentsToggle.isOn = _baseCommentsManager.ShowStickyNoteCommentsSetting;
            EnsureCorrectVisibilityToggleFromState(_baseCommentsManager.PlacedCommentsVisibilitySetting);
            UpdatePlacedCommentsVisibility();
            UpdateUIAvailability();

            _hasInitialised = true;
        }

        private void Awake()
        {
            Initialise();
        }
    }
}
