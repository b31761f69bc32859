/*
 * Shows a frame-rate and triangle-count readout. Update counts frames and elapsed time until more
 * than updateInterval seconds have passed. It then writes the average fps with the running maximum
 * and minimum, and resets the counters. Triangle text is rewritten only when
 * TriangleCountManager's total has changed since the last write. Show clears every counter and
 * statistic before activating, so each showing starts its statistics afresh.
 */
using TMPro;
using UnityEngine;
using XR.External;

public class FPSViewModel : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI triangleValues = default;

    [SerializeField]
    private TextMeshProUGUI fpsValues = default;

    [SerializeField]
    private float updateInterval = 0.5f;

    int _frames;
    float _time;

    /// <summary>
    /// _min starts high so that any real first reading below 1000 replaces it, while _max starts at
    /// zero so the first reading raises it.
    /// </summary>
    float _fps, _min = 1000f, _max;
    int _triangles;
        
    public bool Show()
    {
        if (gameObject.activeInHierarchy)
            return false;
        
        _frames = 0;
        _time = 0f;
        
        _fps = 0f;
        _min = 1000f;
        _max = 0f;
        // -1 can never match a real triangle total, so the first interval after Show always writes
        // the triangle text.
        _triangles = -1;

        triangleValues.text = string.Empty;
        fpsValues.text = string.Empty;

        gameObject.SetActive(true);

        // An inactive parent would keep this object hidden even after it is activated, so the
        // parent is switched on as well.
        if (!transform.parent.gameObject.activeInHierarchy)
            transform.parent.gameObject.SetActive(true);

        return true;
    }

    public bool Hide()
    {
        if (!gameObject.activeInHierarchy)
            return false;
        
        gameObject.SetActive(false);
        return true;
    }

    /// <summary>
    /// Keeps short numbers exact and abbreviates large ones with one decimal: 9999 gives "9999",
    /// 25300 gives "25.3k" and 2500000 gives "2.5M".
    /// </summary>
    private string NumberText(int value)
    {
        if (value < 10000)
            return value.ToString();
        
        if (value < 1000000)
            return string.Format("{0:f1}k", value / 1000f);
        
        return string.Format("{0:f1}M", value / 1000000f);
    }

    public void RefreshVisiblity()
    {
        gameObject.SetActive(PreferenceManager.Instance.IsFrameRateEnabled);
    }

    void Update()
    {
        _frames++;
        _time += Time.deltaTime;

        if (_time > updateInterval)
        {
            // Average over the interval, not the last frame: 31 frames in 0.52 seconds gives 59.6.
            _fps = _frames / _time;

            if (_fps > _max)
                _max = _fps;
            
            if (_fps < _min)
                _min = _fps;

            fpsValues.text = string.Format("{0:f1}\n{1:f1}\n{2:f1}", _fps, _max, _min);

            _frames = 0;
            _time = 0f;
            
            if (TriangleCountManager.Instance.TrianglesTotal != _triangles)
            {
                _triangles = TriangleCountManager.Instance.TrianglesTotal;
                triangleValues.text = string.Format("{0}\n{1}", NumberText(_triangles), NumberText(TriangleCountManager.Instance.TrianglesInstanced));
            }
        }
    }
}
