/*
 * Comment rights levels: none, write or edit, numbered 0 to 2.
 */
namespace XRServer
{
    public enum CommentsPermissions
    {
        None = 0,
        Write = 1,
        Edit = 2,
    }
}
