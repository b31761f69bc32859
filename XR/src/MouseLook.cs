using UnityEngine;

/// <summary>
/// First-person mouse look for the desktop player: the mouse's horizontal movement turns the body
/// (yaw) and its vertical movement tilts the camera (pitch, kept within straight up and down). The
/// cursor is locked to the window while the look is locked.
/// </summary>
[System.Serializable]
public class MouseLook
{
    [SerializeField] private float _horizontalSensitivity = 2f;
    [SerializeField] private float _verticalSensitivity = 2f;
    [SerializeField] private float _minimumPitch = -90f;
    [SerializeField] private float _maximumPitch = 90f;

    private float _yaw;
    private float _pitch;
    private bool _cursorIsLocked = true;

    public void Init(Transform character, Transform camera)
    {
        ForceUpdateCharacterRotation(character);
        ForceUpdateCameraRotation(camera);
    }

    public void LookRotation(Transform character, Transform camera)
    {
        _yaw += Input.GetAxis("Mouse X") * _horizontalSensitivity;
        _pitch = Mathf.Clamp(_pitch - Input.GetAxis("Mouse Y") * _verticalSensitivity, _minimumPitch, _maximumPitch);

        character.localRotation = Quaternion.Euler(0f, _yaw, 0f);
        camera.localRotation = Quaternion.Euler(_pitch, 0f, 0f);
    }

    /// <summary>
    /// Takes the body's current yaw, after it was turned elsewhere.
    /// </summary>
    public void ForceUpdateCharacterRotation(Transform character)
    {
        _yaw = character.localEulerAngles.y;
    }

    /// <summary>
    /// Takes the camera's current pitch, after it was tilted elsewhere.
    /// </summary>
    public void ForceUpdateCameraRotation(Transform camera)
    {
        float pitch = camera.localEulerAngles.x;
        _pitch = pitch > 180f ? pitch - 360f : pitch;
    }

    public void SetCursorLock(bool locked)
    {
        _cursorIsLocked = locked;
        UpdateCursorLock();
    }

    public void UpdateCursorLock()
    {
        Cursor.lockState = _cursorIsLocked ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !_cursorIsLocked;
    }
}
