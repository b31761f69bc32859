/*
 * Logs the GameObject's name each time this component is enabled or disabled.
 */
using UnityEngine;

public class DebugState : MonoBehaviour
{

    void OnEnable()
    {
        Debug.LogFormat("{0} enabled", name);
    }

    void OnDisable()
    {
        Debug.LogFormat("{0} disabled", name);
    }
}
