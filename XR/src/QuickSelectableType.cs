/// <summary>
/// Kind of quick-selectable control: button, toggle, exclusive toggle, or none.
/// </summary>
public enum QuickSelectableType
{
    None,
    Button,
    Toggle,
    ExclusiveToggle
}
