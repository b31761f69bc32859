/*
 * Turns this object to one of four fixed local yaw rotations so that it faces the main camera. The
 * angle is rechecked every half second, measured relative to the parent's yaw.
 */
using UnityEngine;

public class BoxLookBehaviour : MonoBehaviour
{
    /// <summary>
    /// These are local rotations chosen by the camera's angle around the parent.
    /// </summary>
    private static Quaternion _back = Quaternion.identity;
    private static Quaternion _front = Quaternion.Euler(0, 180f, 0);
    private static Quaternion _left = Quaternion.Euler(0, 90f, 0);
    private static Quaternion _right = Quaternion.Euler(0, 270f, 0);
    private float _angleXY;
    private Transform _camera;
    private float _checkTime;
    private Vector3 _relative;
    /// <summary>
    /// This caches the current choice so that the rotation is only written when the quadrant
    /// changes. It starts at -1, which forces a write on the first check.
    /// </summary>
    private int facing = -1;

    private void Start()
    {
        _camera = Camera.main.transform;
        _checkTime = 0;
    }

    private void Update()
    {
        // _checkTime starts at 0, so the first Update always checks.
        if (Time.time >= _checkTime)
        {
            _checkTime = Time.time + 0.5f;

            _relative = _camera.position - transform.position;

            // This is the horizontal bearing from this object to the camera, in the range -180 to
            // 180. For example, a camera straight along +x gives 90.
            _angleXY = Mathf.Atan2(_relative.x, _relative.z) * Mathf.Rad2Deg;

            // The parent's yaw (0 to 360) is subtracted, which leaves a value above -540. A single
            // wrap below brings it back into -180 to 180. For example, -170 minus 90 gives -260,
            // which wraps to 100 and selects _left.
            _angleXY -= transform.parent.eulerAngles.y;

            if (_angleXY > 180)
            {
                _angleXY -= 360;
            }
            else if (_angleXY < -180)
            {
                _angleXY += 360;
            }

            // A bearing beyond ±135 selects _front. Anything strictly inside ±45 selects _back.
            // The remaining positive range, 45 to 135, selects _left, and the negative range
            // selects _right.
            if (_angleXY > 135 || _angleXY < -135)
            {
                if (facing != 0)
                {
                    facing = 0;
                    transform.localRotation = _front;
                }
            }
            else if (_angleXY > -45 && _angleXY < 45)
            {
                if (facing != 1)
                {
                    facing = 1;
                    transform.localRotation = _back;
                }
            }
            else if (_angleXY > 4)
            {
                if (facing != 2)
                {
                    facing = 2;
                    transform.localRotation = _left;
                }
            }
            else
            {
                if (facing != 3)
                {
                    facing = 3;
                    transform.localRotation = _right;
                }
            }
        }
    }
}
