/*
 * Guide comment kinds, numbered differently from global CommentType, so casts between them
 * mismatch.
 */
namespace Tallafen.Guides.Comments
{
    public enum GuideCommentType
    {
        None,
        Text,
        Picture,
        Video
    }
}
