/// <summary>
/// Names one translation or rotation axis along X, Y or Z.
/// </summary>
public enum AxisType
{
    TranslateX,
    TranslateY,
    TranslateZ,
    RotateX,
    RotateY,
    RotateZ,
}
