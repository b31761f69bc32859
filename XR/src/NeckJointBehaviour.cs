using UnityEngine;

public class NeckJointBehaviour : MonoBehaviour
{
    [SerializeField] private bool _rotateY = true;

    private Vector3    _angles;
    private float      _speed = 5f;
    private Quaternion _targetRotaion;

    /// <summary>
    ///     Fun little bit of code for robots that makes their heads to look up even if their body rotates
    /// </summary>
    private void LateUpdate()
    {
        // This is the rotation that carries the current local up onto world up, applied on top of
        // the current rotation, so the head tilts back to upright whatever the body's pitch and
        // roll.
        _targetRotaion = Quaternion.FromToRotation(transform.up, Vector3.up) * transform.rotation;
        _angles        = _targetRotaion.eulerAngles;
        if (_rotateY)
            _angles.y = transform.parent.eulerAngles.y - 90;
        _targetRotaion.eulerAngles = _angles;
        // The blend factor is deltaTime times 5. At 60 fps that is about 0.083 per frame, so the
        // head eases toward upright instead of snapping.
        transform.rotation = Quaternion.Slerp(transform.rotation, _targetRotaion, Time.deltaTime * _speed);
    }
}
