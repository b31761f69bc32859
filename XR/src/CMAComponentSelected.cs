using UnityEngine;

/// <summary>
/// Holds no state or behaviour of its own.
/// </summary>
public class CMAComponentSelected : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }
}
