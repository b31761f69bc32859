/// <summary>
/// Whether the world scene runs single-user or collaboratively.
/// </summary>
public enum WorldSceneMode
{
    SingleUser,
    Collaboration,
}
