/// <summary>
/// Product structure command kinds: outline state, outline colour, instance removal, or none.
/// </summary>
public enum ProductStructureCommandType
{
    None,
    OutlineStateChange,
    OutlineColour,
    RemoveInstance
}
