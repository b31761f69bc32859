using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Comments
{
    /// <summary>
    /// Class handles interactivity and updating for the interface presented whilst a comment is recording
    /// </summary>
    public class CommentsRecordingInterface : MonoBehaviour
    {
        [SerializeField] Image _recordingBar = null;
        [SerializeField] Image _commentTypeIndicatorImage = null;
        [SerializeField] TextMeshProUGUI _recordingHintText = null;

        CommentsPanel _commentsPanel = null;

        bool _hasInitialised = false;

        /// <summary>
        /// Sets up the instance of the CommentsRecordingInterface class and ties its initialised references to the parent panel
        /// </summary>
        /// <param name="commentsPanel"></param>
        public void Initialise(CommentsPanel commentsPanel)
        {
            if (!_hasInitialised)
            {
                _commentsPanel = commentsPanel;
                _hasInitialised = true;
            }
        }

        /// <summary>
        /// Trigger the interface to present the current state of the comment recording, including its type and progress
        /// </summary>
        /// <param name="commentType"></param>
        public void DisplayProgress(CommentType commentType)
        {
            // Requires Initialise first, since the icon comes from the parent panel's view model.
            _commentTypeIndicatorImage.sprite = _commentsPanel.CommentsVM.GetIconForCommentType(commentType);
            _recordingHintText.text = $"Recording {commentType}...";
            // Each recording starts with an empty bar until SetProgress reports otherwise.
            _recordingBar.fillAmount = 0;
        }

        public void OnStopRecordingButtonPressed()
        {
            _commentsPanel.StopRecordingRequested();
        }

        /// <summary>
        /// Sets the fill amount of the progress bar
        /// </summary>
        /// <param name="progress"></param>
        public void SetProgress(float progress)
        {
            // Image.fillAmount clamps to 0–1, so values outside that range show an empty or full
            // bar.
            _recordingBar.fillAmount = progress;
        }
    }
}
