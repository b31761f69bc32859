    /*
     * Reports navigation bounds from the BoxCollider that RequireComponent makes Unity add;
     * Collider.bounds is in world space.
     */
    using UnityEngine;

namespace SceneAssets
{
    [RequireComponent(typeof(BoxCollider))]
    public class NavigationSettings : AbstractBounds
    {
        public override Bounds GetBounds()
        {
            return GetComponent<BoxCollider>().bounds;
        }

    }

}
