/*
 * Shows a pointer toward the target when gaze is off holograms and the target is over angle
 * degrees from the camera's forward; otherwise hides it.
 */
using XR.General;
using UnityEngine;

public class DirectionViewModel : MonoBehaviour
{
    [SerializeField]
    private float angle = 45f;
    [SerializeField]
    private GameObject indicator;
    [SerializeField]
    private Transform target;
    private Transform _camera;

    private void Start()
    {
        _camera = Camera.main.transform;
    }

    private void Update()
    {
        if (!BaseGazeManager.Instance.IsOnHologram && Vector3.Angle(_camera.forward, target.position - _camera.position) > angle)
        {
            if (!indicator.activeInHierarchy)
            {
                indicator.SetActive(true);
            }
            // Keeps forward along the camera view and turns up toward the target, so this object
            // spins in the view plane to point at it.
            transform.rotation = Quaternion.LookRotation(_camera.forward, target.position - transform.position);
        }
        else
        {
            if (indicator.activeInHierarchy)
            {
                indicator.SetActive(false);
            }
        }
    }
}
