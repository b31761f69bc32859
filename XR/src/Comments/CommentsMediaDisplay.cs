using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;

namespace Comments
{
    /// <summary>
    /// This class controls the display on the Playback Panel to allow XR users to view a specific SessionComment
    /// The Playback Panel has Image, Audio Player and Video player which all can be presented
    /// </summary>
    public class CommentsMediaDisplay : MonoBehaviour
    {
        [Header("Comment Display elements")]
        [SerializeField] GameObject _commentImageContainer = null;
        [SerializeField] Image _commentImage = null;
        [SerializeField] AudioPlaybackViewModel _audioPlaybackVM = null;
        [SerializeField] VideoPlaybackViewModel _videoPlaybackVM = null;

        [Header("Comment Text Input")]
        [SerializeField] GameObject _commentTextInputContainer = null;
        [SerializeField] GameObject _noCommentTextLabel = null;
        [SerializeField] TMP_InputField _commentTextInputField = null;

        public string CommentInputFieldText => _commentTextInputField.text;

        public TMP_InputField CommentTextInputField => _commentTextInputField;

        public GameObject CommentTextInputContainer => _commentTextInputContainer;

        /// <summary>
        /// Removes a video file from local storage, if it has not been attached to a comment
        /// </summary>
        public void ClearVideoFile()
        {
            // Only acts when the player has a url; a null url or missing player leaves local
            // storage untouched.
            if (_videoPlaybackVM.VideoPlayer != null && _videoPlaybackVM.VideoPlayer.url != null)
            {
                // The file name (without extension) is expected to be the comment Guid, so a
                // placed comment's video can be recognised from its path.
                if (System.Guid.TryParse(Path.GetFileNameWithoutExtension(_videoPlaybackVM.VideoPlayer.url), out System.Guid commentGuid))
                {
                    // A Guid already in PlacedComments belongs to a submitted comment, so its file
                    // is kept for later playback.
                    if (!BaseCommentsManager.Instance.PlacedComments.ContainsKey(commentGuid))
                    {
                        _videoPlaybackVM.RemoveFile();
                    }
                }
                else //just remove incase its an outdated comment
                {
                    // A name that does not parse as a Guid cannot match any placed comment, so the
                    // file is removed unconditionally.
                    _videoPlaybackVM.RemoveFile();
                }
            }
        }

        /// <summary>
        /// Resets the comment playback display
        /// </summary>
        public void ClearMediaDisplay()
        {
            // Hiding the container before clearing the sprite avoids showing an empty Image for a
            // frame.
            _commentImageContainer.gameObject.SetActive(false);
            _commentImage.sprite = null;

            // Both players are closed on every reset, whichever media type was last shown.
            _audioPlaybackVM.Close();
            _videoPlaybackVM.Close();
        }
        /// <summary>
        /// Sets the comment image on the comment display
        /// </summary>
        /// <param name="sprite"></param>
        public void ActivateCommentImage(Sprite sprite)
        {
            _commentImage.sprite = sprite;
            _commentImageContainer.gameObject.SetActive(true);
        }
        /// <summary>
        /// Trigger the comment view display's audio player view model to show the audio clip passed in
        /// </summary>
        /// <param name="audioClip"></param>
        public void ShowAudioPlayback(AudioClip audioClip)
        {
            _audioPlaybackVM.Show(audioClip);
        }
        /// <summary>
        /// Trigger the comment view display's video player view model to show the clip at the file name passed in
        /// </summary>
        /// <param name="fileName"></param>
        public void ShowVideoPlayback(string fileName)
        {
            _videoPlaybackVM.Show(fileName);
        }

        /// <summary>
        /// Sets up the display based on the type of comment passed in
        /// </summary>
        /// <param name="comment"></param>
        public void SetUpComment(SessionComment comment)
        {
            // Only image comments need setup here; every other Type string falls through and
            // leaves the display unchanged.
            if (comment.Type == "ImageFile")
            {
                Texture2D imageTexture = BaseCommentsManager.Instance.DownloadToTexture(comment.Id);
                // Pivot (0.5, 0.5) centres the sprite and 100 pixels per unit is used, e.g. a
                // 1920x1080 texture gives a 19.2 x 10.8 unit sprite.
                Sprite commentSprite = Sprite.Create(imageTexture, new Rect(0, 0, imageTexture.width, imageTexture.height), new Vector2(0.5f, 0.5f), 100);

                ActivateCommentImage(commentSprite);
            }

        }

        /// <summary>
        /// Sets up the display to the specified type (based on Comment Type) and to be either displayed as a previously created comment
        /// or a comment under review before submission
        /// </summary>
        /// <param name="commentType"></param>
        /// <param name="commentText"></param>
        /// <param name="reviewingBeforeCreation"></param>
        public void ViewComment(CommentType commentType, string commentText, bool reviewingBeforeCreation)
        {
            // Null and empty text are treated alike as "no text".
            bool noCommentText = string.IsNullOrEmpty(commentText);

            // Always show for text comments under review, otherwise only show if there is text
            if (reviewingBeforeCreation)
            {
                // During review before creation the text box is always shown so the user can type
                // into it, even when it starts empty.
                _commentTextInputContainer.gameObject.SetActive(true);
            }
            else if (!noCommentText)
            {
                _commentTextInputContainer.gameObject.SetActive(true);
            }
            else
            {
                _commentTextInputContainer.gameObject.SetActive(false);
            }

            _commentTextInputField.text = commentText;
            // Text is editable only while reviewing before creation; existing comments are
            // read-only.
            _commentTextInputField.interactable = reviewingBeforeCreation;
            // The "no text" label follows the text alone, so it can show inside the visible
            // container while reviewing an empty draft.
            _noCommentTextLabel.SetActive(noCommentText);

            // Exactly one media view matches the type; Text comments leave all three hidden.
            _videoPlaybackVM.gameObject.SetActive(commentType == CommentType.Video);
            _audioPlaybackVM.gameObject.SetActive(commentType == CommentType.Audio);
            _commentImageContainer.SetActive(commentType == CommentType.Picture);
        }
    }
}
