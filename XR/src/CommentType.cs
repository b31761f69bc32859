/// <summary>
/// Kinds of comment media with explicit values; None is zero and default.
/// </summary>
public enum CommentType
{
    None = 0,
    Picture = 1,
    Video = 2,
    Audio = 3,
    Text = 4
}
