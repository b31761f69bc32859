/// <summary>
/// Identifies an exclusive menu row: none, explode or alignment.
/// </summary>
public enum ExclusiveMenuRowType
{
    None,
    Explode,
    Alignment
}
