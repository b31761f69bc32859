/*
 * Placed-comment display levels, from hidden through on hover to always shown.
 */
namespace Comments
{
    public enum PlacedCommentsVisibility
    {
        NotVisible,
        VisibleOnHover,
        FullyVisible
    }
}
