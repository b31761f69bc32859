/*
 * Accepts a CommentsPermissions level through a single setter.
 */
namespace XRServer
{
    public interface ICommentsPermissions
    {
        void SetCommentsPermissions(CommentsPermissions permissions);
    }
}
