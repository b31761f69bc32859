/*
 * Exposes the input module's currently focused GameObject publicly.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class StandaloneInputModuleWrapper : StandaloneInputModule
{
    public GameObject GetFocusedObject()
    {
        return base.GetCurrentFocusedGameObject();     
    }
}
