// Stand-in for the Unity engine: UnityEngine.UIElements. The project names the namespace in one file and uses none of
// its controls; the namespace holds only the base element.
namespace UnityEngine.UIElements
{
    public class VisualElement
    {
    }
}
