using UnityEngine;

namespace XR.General
{
    /// <summary>
    /// Allows custom layers to show up in the editor with more ease.
    /// </summary>
    public class LayerAttribute : PropertyAttribute { }
}
