// Stand-in for the Unity engine: cameras with real projection maths (world <-> viewport/screen, rays); rendering draws nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public enum MonoOrStereoscopicEye { Left = 0, Right = 1, Mono = 2 }

        static readonly List<Camera> s_cameras = new List<Camera>();
        float? _aspect;

        public Camera() { s_cameras.Add(this); }

        /// <summary>The first enabled camera tagged "MainCamera" on an active object.</summary>
        public static Camera main
        {
            get
            {
                s_cameras.RemoveAll(c => c == null);
                foreach (Camera c in s_cameras)
                    if (c.enabled && c.gameObject.activeInHierarchy && c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        [field: SerializeField] public float fieldOfView { get; set; } = 60f;
        [field: SerializeField] public float nearClipPlane { get; set; } = 0.3f;
        [field: SerializeField] public bool orthographic { get; set; }
        [field: SerializeField] public float orthographicSize { get; set; } = 5f;
        [field: SerializeField] public float depth { get; set; }
        [field: SerializeField] public int cullingMask { get; set; } = -1;
        [field: SerializeField] public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        [field: SerializeField] public RenderTexture targetTexture { get; set; }
        [field: SerializeField] public Rect rect { get; set; } = new Rect(0, 0, 1, 1);

        public int pixelWidth => targetTexture != null ? targetTexture.width : (int)(Screen.width * rect.width);
        public int pixelHeight => targetTexture != null ? targetTexture.height : (int)(Screen.height * rect.height);

        public float aspect
        {
            get => _aspect ?? (pixelHeight > 0 ? pixelWidth / (float)pixelHeight : 1f);
            set => _aspect = value;
        }


        // Camera space here is the camera's own axes (looking down +z), without its scale.
        Vector3 ToCamera(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        Vector3 FromCamera(Vector3 local) => transform.position + transform.rotation * local;

        float HalfHeightAt(float z) => orthographic ? orthographicSize : z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = ToCamera(position);
            float halfH = orthographic ? orthographicSize : Mathf.Abs(p.z) * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (halfH == 0f) return new Vector3(0.5f, 0.5f, p.z);
            // Behind the camera the engine's projection mirrors the point, as this does with the signed depth.
            float sign = orthographic || p.z >= 0 ? 1f : -1f;
            return new Vector3(0.5f + sign * p.x / (2f * halfH * aspect), 0.5f + sign * p.y / (2f * halfH), p.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float halfH = HalfHeightAt(position.z);
            var local = new Vector3((position.x - 0.5f) * 2f * halfH * aspect, (position.y - 0.5f) * 2f * halfH, position.z);
            return FromCamera(local);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));
        public Vector3 ScreenToViewportPoint(Vector3 position) => new Vector3(position.x / Mathf.Max(pixelWidth, 1), position.y / Mathf.Max(pixelHeight, 1), position.z);

        /// <summary>A ray from the near plane through the viewport point.</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 near = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            Vector3 far = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane + 1f));
            return new Ray(near, (far - near).normalized);
        }

        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));

        /// <summary>
        /// Draws nothing here and only creates the target texture; Unity renders the camera's view
        /// into its target or onto the screen.
        /// </summary>
        public void Render() { if (targetTexture != null) targetTexture.Create(); }
        /// <summary>
        /// The face mask and eye are ignored and the result is always true here; Unity renders the
        /// chosen cube faces and returns false when rendering fails.
        /// </summary>
        public bool RenderToCubemap(RenderTexture cubemap, int faceMask = 63, MonoOrStereoscopicEye stereoEye = MonoOrStereoscopicEye.Mono) { cubemap?.Create(); return true; }
    }
}
