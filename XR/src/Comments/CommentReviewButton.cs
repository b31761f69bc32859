using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;

namespace Comments
{
    /// <summary>
    /// Allows the user to select the specifed comment to view for viewing
    /// </summary>
    public class CommentReviewButton : MonoBehaviour
    {
        [Header("Comment Review Button fields")]
        [SerializeField]
        private Image typeImage;
        [SerializeField]
        private TextMeshProUGUI componentName;
        [SerializeField]
        private TextMeshProUGUI authorText;
        [SerializeField]
        private TextMeshProUGUI dateText;

        private BaseCommentsViewModel _commentsVM;

        /// <summary>
        /// The comment attached to the button
        /// </summary>
        protected SessionComment _comment;

        /// <summary>
        /// Delegate for triggering the selected comment review state
        /// </summary>
        protected Action<SessionComment> OnSelected;

        public Guid Id
        {
            get
            {
                // Guid is a value type, so the id check never fails; only a missing comment gives
                // Guid.Empty.
                if(_comment != null && _comment.Id != null)
                {
                    return _comment.Id;
                }

                return Guid.Empty;
            }
        }

        /// <summary>
        /// Sets a reference to the comments manager
        /// </summary>
        public void Initialise(BaseCommentsViewModel commentsVM, Action<SessionComment> onSelectedAction)
        {
            _commentsVM = commentsVM;
            OnSelected = onSelectedAction;
        }

        /// <summary>
        /// Setup the button visuals and store the given comment
        /// </summary>
        public void Show(SessionComment comment, string instanceName)
        {
            // Update the comment ref
            _comment = comment;


            // Update the linked component name
            if (!string.IsNullOrEmpty(comment.PlacementType))
            {
                // A placement type not listed here leaves the previous component text in place.
                switch (comment.PlacementType)
                {
                    case "NotLinked":
                        {
                            componentName.text = "No Linked Component";
                            break;
                        }
                    case "SelectedPart":
                        {
                            if (!string.IsNullOrEmpty(instanceName))
                            {
                                componentName.text = "Selected component: " + instanceName;
                            }
                            else
                            {
                                componentName.text = "Selected component deleted";
                            }
                            break;
                        }
                    case "AttachedToPart":
                    case "StickyNote":
                        {
                            if (!string.IsNullOrEmpty(instanceName))
                            {
                                componentName.text = "Attached component: " + instanceName;
                            }
                            else
                            {
                                componentName.text = "Attached component deleted";
                            }
                            break;
                        }
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(instanceName))
                {
                    componentName.text = "Selected component: " + instanceName;
                }
                else
                {
                    componentName.text = "No linked component";
                }
            }

            // Update the author
            authorText.text = comment.Author;

            // Update the date displayed
            dateText.text = comment.CreatedDate.ToString("dd MMM yyyy HH:mm:ss");

            // Update the type icon
            if (_commentsVM == null)
            {
                typeImage.sprite = CommentsPanel.Instance.CommentsVM.GetIconForCommentType(comment);
            }
            else
            {
                typeImage.sprite = _commentsVM.GetIconForCommentType(comment);
            }

            // Placed comment buttons control their own visibility, so Show does not activate them.
            if (!(this is PlacedCommentReviewButton))
            {
                gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Update the stored comment details
        /// </summary>
        public void UpdateCommentDetails(SessionComment comment) 
        {
            _comment = comment;
        }

        /// <summary>
        /// Disables the visiblity of the button
        /// </summary>
        public virtual void Hide()
        {
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Sends a call to review the passed comment
        /// </summary>
        public virtual void Select()
        {
            // Throws if Initialise was not called, as no selection handler is set.
            OnSelected(_comment);
        }
    }
}
