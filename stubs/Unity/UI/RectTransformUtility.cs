// Stand-in for the Unity engine: RectTransformUtility (UnityEngine). Screen points are mapped onto a rect's plane:
// with no camera (screen-space overlay) the screen point is the world point; with a camera through its ray.
namespace UnityEngine
{
    public sealed class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            Ray ray;
            if (cam != null)
                ray = cam.ScreenPointToRay(screenPoint);
            else
                ray = new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward);
            var plane = new Plane(rect.rotation * Vector3.back, rect.position);
            float dist;
            if (!plane.Raycast(ray, out dist))
                return false;
            localPoint = rect.InverseTransformPoint(ray.GetPoint(dist));
            return true;
        }
    }
}
