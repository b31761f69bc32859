/*
 * Places a colored marker along a horizontal track at a given fraction of the path's duration.
 */
using UnityEngine;
using UnityEngine.UI;

public class PathAnalysisPlaybackDurationIndicator : MonoBehaviour
{
    [SerializeField]
    private Image _durationIndicatorImage = null;

    public void PositionIndicator(Rect durationIndicatorsContainerRect, double pathDurationRatio)
    {
        // x = xMin + ratio × width. For example, xMin -100, xMax 100 and ratio 0.25 give -50. The
        // y and z positions are kept.
        double lineLength = durationIndicatorsContainerRect.xMax - durationIndicatorsContainerRect.xMin;
        double xOffset = durationIndicatorsContainerRect.xMin;
        transform.localPosition = new Vector3((float)((pathDurationRatio * lineLength) + xOffset), transform.localPosition.y, transform.localPosition.z);
    }

    public void SetIndicatorColor(Color color)
    {
        _durationIndicatorImage.color = color;
    }
}
