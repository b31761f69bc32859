/// <summary>
/// Enum for section operating mode
/// </summary>
public enum SectionMode
{
    None,
    HandHeldPlane,
    HandHeldSphere
}
