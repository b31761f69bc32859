/// <summary>
/// Top-level mode: configuration, single-user or collaborative operation.
/// </summary>
public enum OperationMode
{
    Configuration,
    SingleUser,
    Collaborative
}
