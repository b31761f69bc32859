using UnityEngine;

/// <summary>
/// File type declared as a public enum
/// </summary>
public enum FileType
{
    /// <summary>
    /// Letters give the per-point field order in a point file, such as XYZ position followed by RGB
    /// colour.
    /// </summary>
    XYZRGBA,
    XYZ,
    XYZRGB,
    XYZIRGB
}
