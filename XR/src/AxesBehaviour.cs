/*
 * Enlarges a manipulation-gizmo axis while the pointer hovers over it and restores it afterwards,
 * and forwards a press on an axis to the AxesController on the same object. Awake caches one base
 * scale taken from the X translate handle and one from the X rotate handle. All translate handles
 * are scaled against the first and all rotate handles against the second, so they are expected to
 * share those starting scales. AxisGrabbed follows the most recent press or release.
 */
using UnityEngine;
using XR.Utils;

[RequireComponent(typeof(AxesController))]
public class AxesBehaviour : MonoBehaviour
{
    [SerializeField]
    private GameObject _translateXAxis;
    [SerializeField]
    private GameObject _translateYAxis;
    [SerializeField]
    private GameObject _translateZAxis;
    [SerializeField]
    private GameObject _rotateXAxis;
    [SerializeField]
    private GameObject _rotateYAxis;
    [SerializeField]
    private GameObject _rotateZAxis;

    private AxesController _controller;
    /// <summary>
    /// Read from the X translate handle in Awake and used as the rest scale for all three translate
    /// handles.
    /// </summary>
    private Vector3 _startingTranslateScale;
    private Vector3 _startingRotateScale;

    /// <summary>
    /// Set on both press and release, so it is true only between an axis press and the next
    /// release.
    /// </summary>
    public bool AxisGrabbed { get; private set; }


    public void OnAxisHover(AxisType axis, bool isHovering)
    {
        // Determine axis to scale
        GameObject axisObj;
        switch (axis)
        {
            case AxisType.TranslateX:
                axisObj = _translateXAxis;
                break;
            case AxisType.TranslateY:
                axisObj = _translateYAxis;
                break;
            case AxisType.TranslateZ:
                axisObj = _translateZAxis;
                break;
            case AxisType.RotateX:
                axisObj = _rotateXAxis;
                break;
            case AxisType.RotateY:
                axisObj = _rotateYAxis;
                break;
            case AxisType.RotateZ:
                axisObj = _rotateZAxis;
                break;
            // Any unlisted axis value falls back to the X translate handle.
            default:
                axisObj = _translateXAxis;
                break;
        }


        // Update the scale
        switch (axis)
        {
            case AxisType.TranslateX:
            case AxisType.TranslateY:
            case AxisType.TranslateZ:
                // Hovering doubles x and z but keeps y, e.g. a base scale of (1, 3, 1) becomes (2,
                // 3, 2).
                axisObj.transform.localScale = isHovering ? new Vector3(_startingTranslateScale.x * 2, _startingTranslateScale.y, _startingTranslateScale.z * 2) : _startingTranslateScale;
                break;
            default:
                // Rotate handles grow only along z, e.g. (1, 1, 0.5) becomes (1, 1, 1).
                axisObj.transform.localScale = isHovering ? new Vector3(_startingRotateScale.x, _startingRotateScale.y, _startingRotateScale.z * 2) : _startingRotateScale;
                break;
        }
    }

    public void OnAxisClick(AxisType axis, bool isDown)
    {
        // Releases only clear the flag; manipulation is started on press alone.
        AxisGrabbed = isDown;
        if (isDown)
        {
            _controller.Manipulate(axis);
        }
    }

    

    #region Unity Functions
    private void Awake()
    {
        _controller = GetComponent<AxesController>();
        // Both base scales must be captured before any hover call, or an unhover would reset the
        // handles to a zero scale.
        _startingTranslateScale = _translateXAxis.transform.localScale;
        _startingRotateScale = _rotateXAxis.transform.localScale;
    }

    #endregion
    
}
