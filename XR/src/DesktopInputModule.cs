/*
 * Applies mouse look to this body transform and the main camera each frame while MouseLookEnabled
 * is set, and updates the cursor lock on the physics tick. The setters write rotations directly,
 * then pass the changed transforms to MouseLook.
 */
using UnityEngine;

public class DesktopInputModule : MonoBehaviour
{
    [SerializeField] private MouseLook _mouseLook;
    private bool _mouseLookEnabled;
    private Camera _camera;

    public MouseLook MouseLook => _mouseLook;

    public bool MouseLookEnabled { get => _mouseLookEnabled; set => _mouseLookEnabled = value; }

    void Awake()
    {
        _camera = Camera.main;
        _mouseLook.Init(transform, _camera.transform);
    }

    // Update is called once per frame
    void Update()
    {
        if(_mouseLookEnabled)
        {
            RotateView();
        }
    }

    private void FixedUpdate()
    {
        _mouseLook.UpdateCursorLock();
    }

    private void RotateView()
    {
        _mouseLook.LookRotation(transform, _camera.transform);
    }

    public void ResetViewAngle()
    {
        // Unity's overloaded null check makes this false once the component is destroyed, so a
        // late call does nothing.
        if (this != null)
        {
            transform.rotation = Quaternion.Euler(Vector3.zero);
            _camera.transform.rotation = Quaternion.Euler(Vector3.zero);
        }
    }
    
    public void SetViewAngle(float viewRotation)
    {
        transform.eulerAngles = new Vector3(0.0f, viewRotation, 0.0f);
        _mouseLook.ForceUpdateCharacterRotation(transform);
    }
    
    public void SetViewRotation(Vector3 viewRotation)
    {
        transform.eulerAngles = new Vector3(0.0f, viewRotation.y, 0.0f);
        // Pitch goes only to the camera; the body takes yaw alone, and roll is forced to zero on
        // both.
        _camera.transform.eulerAngles = new Vector3(viewRotation.x, viewRotation.y, 0.0f);
        _mouseLook.ForceUpdateCharacterRotation(transform);
        _mouseLook.ForceUpdateCameraRotation(_camera.transform);
    }
}
