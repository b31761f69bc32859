using System;
using Tallafen.Guides.Comments;
using Tallafen.Guides.XML;
using XR.External;

namespace Tallafen.Guides.GuideData
{
    public partial class Data
    {
        /// <summary>
        /// Data structure for storing comment info
        /// </summary>
        public class Comment
        {
            #region Public Properties

            /// <summary>
            /// Returns the comment ID
            /// </summary>
            public Guid CommentId
            {
                get { return _commentId; }
            }

            /// <summary>
            /// Returns the step ID
            /// </summary>
            public Guid StepId
            {
                get { return _stepId; }
            }

            /// <summary>
            /// Returns the author of the comment
            /// </summary>
            public string Author
            {
                get { return _author; }
            }

            /// <summary>
            /// Returns the type of comment
            /// </summary>
            public GuideCommentType Type
            {
                get { return _type; }
            }

            /// <summary>
            /// Returns the date the comment was created
            /// </summary>
            public DateTime Date
            {
                get { return _date; }
            }
 
            /// <summary>
            /// Returns the comment text
            /// </summary>
            public string CommentText
            {
                get { return _commentText; }
            }

            /// <summary>
            /// Returns the comment picture
            /// </summary>
            public byte[] CommentPicture
            {
                get { return _picture; }
            }

            /// <summary>
            /// Returns the UI entry paired with this comment
            /// </summary>
            public GuidesCommentEntry PairedButton
            {
                get { return _pairedButton; }
            }

            #endregion

            #region Private Variables

            private Guid _commentId;
            private Guid _stepId;
            private string _author;
            private GuideCommentType _type;
            private DateTime _date;
            private byte[] _picture;
            private string _commentText;
            private GuidesCommentEntry _pairedButton;

            #endregion

            #region Constructors

            /// <summary> XML Constructor. </summary>
            /// <param name="xmlComment"> The xml comment data. </param>
            public Comment(GuideXML.Comment xmlComment)
            {
                // As with Step, the new ID is written back onto the XML object so it stays the
                // same for the rest of this session.
                if (xmlComment.CommentId == Guid.Empty)
                {
                    xmlComment.CommentId = Guid.NewGuid();
                }
                _commentId = xmlComment.CommentId;
                _stepId = xmlComment.StepId;
                _author = xmlComment.Author;
                // If the type can't be parsed, _type keeps the enum default and no error is
                // logged.
                if (GuideCommentType.TryParse(xmlComment.Type, out GuideCommentType t))
                {
                    _type = t;
                }
                _date = xmlComment.Date;
                _commentText = xmlComment.CommentText;
                _picture = xmlComment.CommentPicture;
            }

            /// <summary> New Comment Constructor. </summary>
            /// <param name="stepId">Step Id that the comment is created on.</param>
            /// <param name="type">Type of comment being created.</param>
            /// <param name="text">The comment text</param>
            /// <param name="picture">The comment picture</param>
            public Comment(Guid stepId, GuideCommentType type,  string text,  byte[] picture = null)
            {
                _commentId = Guid.NewGuid();
                _stepId = stepId;
                // The author name is decided when the comment is created. Comments made while
                // signed out are saved as "Unknown" for good.
                _author = WebClientManager.Instance.IsSignedIn ? WebClientManager.Instance.UserName : "Unknown";
                _type = type;
                _commentText = text;
                // Uses local time, not UTC.
                _date = DateTime.Now;
                // A null picture leaves _picture null, so readers have to handle a missing
                // picture.
                if (picture != null)
                {
                    _picture = picture;
                }
            }

            #endregion


            /// <summary> Sets the paired UI button.</summary>
            /// <param name="button"> The button. </param>
            public void SetPairedUIButton(GuidesCommentEntry button)
            {
                _pairedButton = button;
            }
        }
    }
}
