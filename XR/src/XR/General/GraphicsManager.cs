using UnityEngine;

namespace XR.General
{
    /// <summary>
    /// How models are loaded: one at a time, or several side by side.
    /// </summary>
    public enum ModelLoadStyle
    {
        MultiModel,
        SingleModel
    }

    /// <summary>
    /// Scene-wide graphics settings, on the scene object named "GraphicsManager".
    /// </summary>
    public class GraphicsManager : MonoBehaviour
    {
        [SerializeField] private ModelLoadStyle _modelLoadStyle = ModelLoadStyle.MultiModel;

        public ModelLoadStyle ModelLoadStyle => _modelLoadStyle;
    }
}
