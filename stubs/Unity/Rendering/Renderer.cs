// Stand-in for the Unity engine: renderers and mesh filters hold materials, meshes and positions; bounds are real, nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] Material[] _shared = new Material[0];
        readonly List<Material> _instances = new List<Material>();
        MaterialPropertyBlock _block;

        [field: SerializeField] public bool enabled { get; set; } = true;
        /// <summary>
        /// True whenever the renderer is enabled and its object is active. In Unity it is true only
        /// while some camera, the scene view included, sees the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        [field: SerializeField] public int sortingOrder { get; set; }
        [field: SerializeField] public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        [field: SerializeField] public bool receiveShadows { get; set; } = true;
        [field: SerializeField] public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        [field: SerializeField] public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get => _shared.Length > 0 ? _shared[0] : null;
            set { if (_shared.Length == 0) sharedMaterials = new[] { value }; else _shared[0] = value; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_shared.Clone();
            set => _shared = value == null ? new Material[0] : (Material[])value.Clone();
        }

        /// <summary>The renderer's own copy of its first material, made on first use as the engine does.</summary>
        public Material material
        {
            get { Instance(0); return sharedMaterial; }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get { for (int i = 0; i < _shared.Length; i++) Instance(i); return sharedMaterials; }
            set => sharedMaterials = value;
        }

        void Instance(int index)
        {
            if (index >= _shared.Length || _shared[index] == null || _instances.Contains(_shared[index])) return;
            Material copy = new Material(_shared[index]);
            copy.name = _shared[index].name + " (Instance)";
            _shared[index] = copy;
            _instances.Add(copy);
        }

        public void SetSharedMaterials(List<Material> materials) => sharedMaterials = materials?.ToArray();

        public void SetPropertyBlock(MaterialPropertyBlock properties) => _block = properties;

        /// <summary>The local bounds of what is drawn; empty at the origin for a renderer with nothing to draw.</summary>
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);
        internal virtual bool BoundsInWorldSpace => false;

        /// <summary>The world-space box around the local bounds' eight corners.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                if (BoundsInWorldSpace) return local;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 c = local.center, e = local.extents;
                Bounds world = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    world.Encapsulate(m.MultiplyPoint3x4(corner));
                }
                return world;
            }
        }

        /// <summary>
        /// Does nothing here, since nothing is lit. In Unity it updates the renderer's global
        /// illumination data from its materials.
        /// </summary>
        public void UpdateGIMaterials() { }
    }

    public class MeshFilter : Component
    {
        [SerializeField] Mesh _mesh;
        bool _owned;

        public Mesh sharedMesh { get => _mesh; set { _mesh = value; _owned = false; } }

        /// <summary>The filter's own copy of its mesh, made on first use as the engine does.</summary>
        public Mesh mesh
        {
            get
            {
                if (!_owned)
                {
                    _mesh = _mesh == null ? new Mesh() : _mesh.Copy();
                    _owned = true;
                }
                return _mesh;
            }
            set { _mesh = value; _owned = value != null; }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds
        {
            get
            {
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
                return m != null ? m.bounds : base.LocalBounds;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        readonly Dictionary<int, float> _weights = new Dictionary<int, float>();

        [field: SerializeField] public Mesh sharedMesh { get; set; }

        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;

        public void SetBlendShapeWeight(int index, float value) => _weights[index] = value;
    }

    public class LineRenderer : Renderer
    {
        // A new line renderer has the engine's default line of two points, (0,0,0) to (0,0,1).
        [SerializeField] Vector3[] _positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };

        [field: SerializeField] public bool useWorldSpace { get; set; } = true;
        [field: SerializeField] public bool loop { get; set; }
        [field: SerializeField] public float startWidth { get; set; } = 1f;
        [field: SerializeField] public float endWidth { get; set; } = 1f;

        public int positionCount
        {
            get => _positions.Length;
            set { var p = new Vector3[System.Math.Max(value, 0)]; System.Array.Copy(_positions, p, System.Math.Min(p.Length, _positions.Length)); _positions = p; }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= _positions.Length) throw new System.IndexOutOfRangeException("LineRenderer.SetPosition index out of bounds!");
            _positions[index] = position;
        }

        public Vector3 GetPosition(int index) => _positions[index];

        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length && i < _positions.Length; i++) _positions[i] = positions[i];
        }

        internal override bool BoundsInWorldSpace => useWorldSpace;

        internal override Bounds LocalBounds
        {
            get
            {
                if (_positions.Length == 0) return new Bounds(useWorldSpace ? transform.position : Vector3.zero, Vector3.zero);
                Bounds b = new Bounds(_positions[0], Vector3.zero);
                foreach (Vector3 p in _positions) b.Encapsulate(p);
                return b;
            }
        }
    }

    public class TrailRenderer : Renderer
    {
        [field: SerializeField] public float time { get; set; } = 5f;
        [field: SerializeField] public float minVertexDistance { get; set; } = 0.1f;
        [field: SerializeField] public float startWidth { get; set; } = 1f;
        [field: SerializeField] public float endWidth { get; set; } = 1f;
        /// <summary>
        /// No trail points are kept, so the empty body is the whole effect. In Unity it removes
        /// every point of the trail.
        /// </summary>
        public void Clear() { }
    }
}
