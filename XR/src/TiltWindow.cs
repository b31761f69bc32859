/*
 * Tilts this object toward the mouse. The pointer's offset from screen centre is scaled to -1..1
 * per axis, smoothed, and turned into up to range.x degrees of yaw and range.y degrees of pitch
 * around the starting rotation.
 */
using UnityEngine;

public class TiltWindow : MonoBehaviour
{
    public Vector2 range = new Vector2(5f, 3f);

    private Vector2 mRot = Vector2.zero;
    private Transform mTrans;
    private Quaternion mStart;

    private void Start()
    {
        mTrans = transform;
        mStart = mTrans.localRotation;
    }

    private void Update()
    {
        Vector3 mp = Input.mousePosition;
        var px = Screen.width * 0.5f;
        var py = Screen.height * 0.5f;
        // At the right edge x is 1, giving 5 degrees of yaw with the default range.
        float x = Mathf.Clamp((mp.x - px) / px, -1f, 1f);
        float y = Mathf.Clamp((mp.y - py) / py, -1f, 1f);
        // Eases toward the target by a fraction of deltaTime*5 each frame.
        mRot = Vector2.Lerp(mRot, new Vector2(x, y), Time.deltaTime * 5f);

        mTrans.localRotation = mStart * Quaternion.Euler(-mRot.y * range.y, mRot.x * range.x, 0f);
    }
}
