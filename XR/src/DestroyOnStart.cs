/*
 * Removes its own GameObject as soon as Start runs.
 */
using UnityEngine;

public class DestroyOnStart : MonoBehaviour
{
    private void Start()
    {
        Destroy(this.gameObject);
    }
}
