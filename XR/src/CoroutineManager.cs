/*
 * Publishes the most recently awakened instance through the static Instance property.
 */
using UnityEngine;

public class CoroutineManager : MonoBehaviour
{
    public static CoroutineManager Instance { get; private set; }

    void Awake()
    {
        Instance = this;
    }
}
