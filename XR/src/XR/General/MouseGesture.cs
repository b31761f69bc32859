using UnityEngine;

/// <summary>
/// The mouse side of the desktop gestures: holds the camera that mouse-driven manipulation is
/// measured from.
/// </summary>
public class MouseGesture : MonoBehaviour
{
    [SerializeField] private Camera _camera;

    public static MouseGesture Instance { get; private set; }

    /// <summary>
    /// The camera the mouse gestures are made through: the assigned one, else the main camera.
    /// </summary>
    public Camera CurrentCamera => _camera != null ? _camera : Camera.main;

    private void Awake()
    {
        Instance = this;
    }
}
