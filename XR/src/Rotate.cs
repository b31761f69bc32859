using UnityEngine;

public class Rotate : MonoBehaviour
{
    // Update is called once per frame
    void Update ()
    {
        // 10 degrees per second about the Y axis, independent of frame rate.
        transform.Rotate(new Vector3(0, 10, 0) * Time.deltaTime);
    }
}
