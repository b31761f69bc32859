/*
 * Publishes the most recently woken instance and the Collider on its own GameObject for static
 * access.
 */
using UnityEngine;

public class PlayerCollider : MonoBehaviour
{
    public Collider Collider { get; private set; }
    public static PlayerCollider Instance { get; private set; }
    private void Awake()
    {
        Instance = this;
        Collider = GetComponent<Collider>();
    }
}
