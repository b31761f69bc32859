/*
 * Marks a point on a curved line in the editor: it draws a coloured sphere gizmo at its position,
 * and while it is selected it calls Update on the CurvedLineRenderer of its parent.
 */
using UnityEngine;

public class CurvedLinePoint : MonoBehaviour
{
    [HideInInspector] public bool showGizmo = true;    
    [HideInInspector] public float gizmoSize = 0.1f;
    [HideInInspector] public Color gizmoColor = new Color(1.0f, 0.0f, 0.0f, 0.5f);
    
    void OnDrawGizmos()
    {
        if (showGizmo)
        {
            Gizmos.color = gizmoColor;
            Gizmos.DrawSphere(transform.position, gizmoSize);        
        }    
    }

    void OnDrawGizmosSelected()
    {
        // The renderer is looked up on the direct parent only, so this point must be parented to
        // the object that holds CurvedLineRenderer, or the call is skipped.
        CurvedLineRenderer clr = transform.parent.GetComponent<CurvedLineRenderer>();
        if (clr != null)
        {
            clr.Update();            
        }
    }
}
