/*
 * Drives a plane or sphere clipping section through global shader properties. The chosen Type
 * enables CLIP_PLANE or CLIP_SPHERE while the component is enabled. SetSection publishes the
 * section point, then either the plane's two direction vectors or the sphere radius. It uses the
 * plane transform when one is assigned and this object's own transform otherwise. Update
 * republishes only when that transform's position or rotation changes.
 */
using UnityEngine;

public class SectionUpdater : MonoBehaviour
{
    [SerializeField] private Transform plane;

    /// <summary>
    /// Last published pose. The default Quaternion is not equal to any valid rotation, so the first
    /// Update always publishes.
    /// </summary>
    private Vector3 tempPos;
    [SerializeField] private Type SectionerType = Type.None;
    private Quaternion tempRot;

    /// <summary>
    /// Sent to shaders as _Radius only inside SetSection. Increase and Decrease therefore take
    /// effect at the next pose change or re-enable.
    /// </summary>
    private float SphereRadius = 0.5f;

    private void Start()
    {
        switch (SectionerType)
        {
            case Type.Plane:
                Shader.EnableKeyword("CLIP_PLANE");
                break;
            case Type.Sphere:
                Shader.EnableKeyword("CLIP_SPHERE");
                break;
        }
    }

    private void Update()
    {
        if (plane != null)
        {
            if (tempPos != plane.position || tempRot != plane.rotation)
            {
                tempPos = plane.position;
                tempRot = plane.rotation;

                SetSection();
            }
        }
        else
        {
            if (tempPos != transform.position || tempRot != transform.rotation)
            {
                tempPos = transform.position;
                tempRot = transform.rotation;

                SetSection();
            }
        }
    }

    private void OnEnable()
    {
        switch (SectionerType)
        {
            case Type.Plane:
                Shader.EnableKeyword("CLIP_PLANE");
                break;
            case Type.Sphere:
                Shader.EnableKeyword("CLIP_SPHERE");
                break;
        }

        // Publishes at once so the section is correct before any pose change is seen.
        SetSection();
    }

    private void OnDisable()
    {
        switch (SectionerType)
        {
            case Type.Plane:
                Shader.DisableKeyword("CLIP_PLANE");
                break;
            case Type.Sphere:
                Shader.DisableKeyword("CLIP_SPHERE");
                break;
        }
    }

    private void OnApplicationQuit()
    {
        switch (SectionerType)
        {
            case Type.Plane:
                Shader.DisableKeyword("CLIP_PLANE");
                break;
            case Type.Sphere:
                Shader.DisableKeyword("CLIP_SPHERE");
                break;
        }
    }

    private void OnDestroy()
    {
    }

    private void SetSection()
    {
        if (plane != null)
        {
            // The same transform that Update watches supplies the point.
            Shader.SetGlobalVector("_SectionPoint", plane.position);
        }
        else
        {
            Shader.SetGlobalVector("_SectionPoint", transform.position);
        }

        switch (SectionerType)
        {
            case Type.Plane:
                if (plane != null)
                {
                    // The plane normal sent is the transform's negated forward axis, and its
                    // negated right axis goes to _SectionPlane2.
                    Shader.SetGlobalVector("_SectionPlane", -(plane.forward));
                    Shader.SetGlobalVector("_SectionPlane2", -(plane.right));
                }
                else
                {
                    Shader.SetGlobalVector("_SectionPlane", -(transform.forward));
                    Shader.SetGlobalVector("_SectionPlane2", -(transform.right));
                }

                break;
            case Type.Sphere:
                Shader.SetGlobalFloat("_Radius", SphereRadius);
                break;
        }
    }

    public void IncreaseSphereSize()
    {
        SphereRadius += 0.01f;
    }

    public void DecreaseSphereSize()
    {
        // Moves in steps of 0.01 with a floor of 0. From 0.005, one step gives -0.005, which is
        // clamped to 0.
        SphereRadius -= 0.01f;

        if (SphereRadius < 0)
        {
            SphereRadius = 0;
        }
    }

    private enum Type
    {
        Plane,
        Sphere,
        /// <summary>
        /// None enables no keyword, and SetSection then publishes only the point.
        /// </summary>
        None
    }
}
