// Stand-in for the Unity engine's physics: colliders and bodies keep their settings; no simulation runs; a ray hits the
// nearest enabled collider whose world box it enters (not one it starts inside), and a box overlap finds the enabled
// colliders whose world box meets the box.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Physics queries here are answered from each collider's axis-aligned world box, found by
    /// scanning the colliders that FindObjectsOfType returns, so a sphere or mesh collider is hit
    /// anywhere in its box, unlike Unity, which tests the collider's real shape.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public int triangleIndex { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>The nearest enabled collider on the mask's layers whose world box the ray enters within the distance.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            // queryTriggerInteraction is not read, so trigger colliders are hit even with Ignore,
            // unlike Unity, which skips triggers then; of the colliders on the mask's layers, the
            // hit with the smallest distance is kept.
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
                if ((layerMask & (1 << collider.gameObject.layer)) != 0 && collider.Raycast(new Ray(origin, direction), out RaycastHit hit, maxDistance) && (hitInfo.collider == null || hit.distance < hitInfo.distance))
                    hitInfo = hit;
            return hitInfo.collider != null;
        }

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>The enabled colliders on the mask's layers whose world box meets the turned box's world box.</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Matrix4x4 m = Matrix4x4.TRS(center, orientation.Equals(default(Quaternion)) ? Quaternion.identity : orientation, Vector3.one);
            Bounds box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                box.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x, (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z)));
            var hits = new List<Collider>();
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (!collider.enabled || (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                Bounds b = collider.bounds;
                // Only the two world boxes are compared, with touching faces counting as overlap,
                // and queryTriggerInteraction is ignored, unlike Unity, which tests each
                // collider's real shape against the turned box.
                if (b.min.x <= box.max.x && b.max.x >= box.min.x && b.min.y <= box.max.y && b.max.y >= box.min.y && b.min.z <= box.max.z && b.max.z >= box.min.z)
                    hits.Add(collider);
            }
            return hits.ToArray();
        }

    }

    public class Collider : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public bool isTrigger { get; set; }

        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>The world-space box around the collider's local shape (empty at the object when disabled, as in the engine).</summary>
        public Bounds bounds
        {
            get
            {
                if (!enabled || !gameObject.activeInHierarchy) return new Bounds(Vector3.zero, Vector3.zero);
                Bounds local = LocalBounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 c = local.center, e = local.extents;
                Bounds world = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return world;
            }
        }

        /// <summary>A ray against this collider's world box alone: the point where it enters the box within the distance, with
        /// the face's normal; a ray that starts inside the box does not hit it, as in the engine.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || !gameObject.activeInHierarchy) return false;
            Bounds b = bounds;
            float enter = 0f, exit = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float o = ray.origin[i], d = ray.direction[i];
                if (d == 0f) { if (o < b.min[i] || o > b.max[i]) return false; continue; }
                float near = (b.min[i] - o) / d, far = (b.max[i] - o) / d;
                if (near > far) (near, far) = (far, near);
                if (near > enter) { enter = near; axis = i; }
                if (far < exit) exit = far;
            }
            if (axis < 0 || enter > exit || enter > maxDistance) return false;
            Vector3 normal = Vector3.zero;
            normal[axis] = -Mathf.Sign(ray.direction[axis]);
            hitInfo = new RaycastHit { point = ray.GetPoint(enter), normal = normal, distance = enter, collider = this };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * (radius * 2f));
    }

    public class MeshCollider : Collider
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;
    }

    public sealed class Rigidbody : Component
    {
        [field: SerializeField] public bool isKinematic { get; set; }
        [field: SerializeField] public bool useGravity { get; set; } = true;
    }
}
