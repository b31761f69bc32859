// Stands in for the curved-line asset's renderer, the missing half of CurvedLinePoint.cs (beside it
// in this assembly, as its points are the project's own): written from its callers.
using UnityEngine;

/// <summary>
/// Draws the line through its CurvedLinePoint children, in their order, on its LineRenderer.
/// </summary>
public class CurvedLineRenderer : MonoBehaviour
{
    public void Update()
    {
        LineRenderer lineRenderer = GetComponent<LineRenderer>();
        if (lineRenderer == null)
            return;

        CurvedLinePoint[] points = GetComponentsInChildren<CurvedLinePoint>();
        lineRenderer.positionCount = points.Length;
        for (int i = 0; i < points.Length; i++)
        {
            lineRenderer.SetPosition(i, points[i].transform.position);
        }
    }
}
