using UnityEngine;

public static class RendererExtensions
{
    /// <summary>
    /// Checks the number of corners of the UI being in the camera view.
    /// </summary>
    /// <param name="rectTransform"></param>
    /// <param name="camera"></param>
    /// <returns></returns>
    private static int CountCornersVisibleFrom(this RectTransform rectTransform, Camera camera)
    {
        Rect screenBounds = new Rect(0f, 0f, Screen.width, Screen.height); // Screen space bounds (assumes camera renders across the entire screen)
        Vector3[] objectCorners = new Vector3[4];
        // GetWorldCorners fills the corners in order: bottom-left, top-left, top-right,
        // bottom-right.
        rectTransform.GetWorldCorners(objectCorners);

        int visibleCorners = 0;

        foreach (Vector3 corner in objectCorners)
        {
            // Transform world space position of corner to screen space
            Vector3 tempScreenSpaceCorner = camera.WorldToScreenPoint(corner);

            // If point is in front of the camera and inside the screen, count 
            if (tempScreenSpaceCorner.z > 0f && screenBounds.Contains(tempScreenSpaceCorner))
            {
                visibleCorners++;
            }
        }
        return visibleCorners;
    }
    /// <summary>
    /// Is the UI visible from camera's perspective.
    /// </summary>
    /// <param name="rectTransform"></param>
    /// <param name="camera"></param>
    /// <returns></returns>
    public static bool IsFullyVisibleFrom(this RectTransform rectTransform, Camera camera)
    {
        // A rect partly off screen has one to three corners inside. That makes IsVisibleFrom true
        // and this false.
        return CountCornersVisibleFrom(rectTransform, camera) == 4; // True if all 4 corners are visible
    }

    /// <summary>
    /// Determines whether the UI element's bounds are in the camera's view
    /// </summary>
    /// <param name="rectTransform"></param>
    /// <param name="camera"></param>
    /// <returns></returns>
    public static bool IsVisibleFrom(this RectTransform rectTransform, Camera camera)
    {

        return CountCornersVisibleFrom(rectTransform, camera) > 0; // If 1 or more corners are visible, the image is at least partially visible

    }
}
