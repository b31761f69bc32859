/*
 * Shows on the spectate button whether a comment is being spectated; SetIsSpectating stores the
 * flag and updates the label and icon.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Comments
{
    public class SpectateCommentButton : MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI spectateCommentButtonText = null;

        [SerializeField]
        private Image spectateCommentButtonImage = null;

        [SerializeField]
        private Sprite startSpectateIcon = null;

        [SerializeField]
        private Sprite stopSpectateIcon = null;

        [Header("Serialized for debug")]
        [SerializeField]
        private bool _isSpectatingComment = false;

        public void SetIsSpectating(bool isSpectating)
        {
            _isSpectatingComment = isSpectating;
            UpdateSpectatingCommentButton();
        }

        private void UpdateSpectatingCommentButton()
        {
            // When spectating, the button shows "Stop" with the stop icon; otherwise it shows
            // "View" with the start icon.
            spectateCommentButtonText.text = _isSpectatingComment ? "Stop" : "View";
            spectateCommentButtonImage.sprite = _isSpectatingComment ? stopSpectateIcon : startSpectateIcon;
        }
    }
}
