/*
 * Turns this object every frame, after other updates, to face directly away from the main camera,
 * keeping world up.
 */
using UnityEngine;
using Unity.Profiling;

public class CameraFacingBillboard : MonoBehaviour
{
    private Camera _camera;

    void Start()
    {
        _camera = Camera.main;
    }

    private void LateUpdate()
    {
        Vector3 v = _camera.transform.position - transform.position;
        transform.LookAt(transform.position - v, Vector3.up);
    }
}
