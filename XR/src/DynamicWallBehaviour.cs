/*
 * Controls one wall segment drawn by the user. StartDrawing records the start point and runs
 * DrawWall, which reads the gaze hit every frame. DrawWall snaps the end to a floor hit or to
 * another wall's nearer end, locks the wall to the dominant X or Z axis, scales and places the
 * visuals, and shows the length in centimetres. Drawing continues while DynamicWallManager is
 * drawing and this is its current wall. After that, the manual length and height inputs (ignored
 * during drawing) stage values that the edit-end methods apply. Trigger callbacks track
 * intersecting colliders, and VisibilityStateChanged picks the material, colour and layer from the
 * manager's state and the collision flag.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.General;

public class DynamicWallBehaviour : MonoBehaviour
{
    [Header("Wall Colors")]
    [SerializeField]
    private Color _fullNoCollisionColor = Color.white;
    [SerializeField]
    private Color _fullWithCollisionColor = Color.red;
    [SerializeField]
    private Color _ghostWithCollisionColor = Color.red;
    [SerializeField]
    private Color _ghostNoCollisionColor = Color.cyan;

    [Header("Wall Components")]
    [Tooltip("Container for wall visual objects (Box and Line Renderer)")]
    [SerializeField]
    private Transform _wallObjects = null;
    [SerializeField]
    private MeshRenderer _wallRenderer = null;
    [SerializeField]
    private MeshRenderer _lineRenderer = null;

    [Header("UI Components")]
    [SerializeField]
    private Transform _wallLengthDisplay = null;
    [SerializeField]
    private Transform _manualWallLengthDisplay = null;
    [SerializeField]
    private Transform _wallHeightDisplay = null;
    [SerializeField]
    private TMP_Text _wallLengthText = null;

    [SerializeField]
    private GameObject _manualWallLengthInput = null;

    [SerializeField]
    private TMP_InputField _manualWallLengthInputField = null;
    [SerializeField]
    private TMP_InputField _manualWallHeightInputField = null;

    [SerializeField]
    private ContentSizeFitter _heightLabelCanvasSizeFitter = null;
    [SerializeField]
    private ContentSizeFitter _lengthLabelCanvasSizeFitter = null;

    [Header("Wall Layer Masks")]
    [SerializeField]
    private LayerMask _dynamicWallPlacementLayerMask = 0;
    [SerializeField]
    private LayerMask _dynamicWallLayerMask = 0;
    [SerializeField]
    private LayerMask _transparentFXLayerMask = 0;

    [Header("Collision Layer Mask")]
    [SerializeField]
    private LayerMask _collisionLayerMask = 0;

    /// <summary>
    /// Assigned in StartDrawing and null before then.
    /// </summary>
    private GazeManagerDesktop _gazeManagerDesktop;

    /// <summary>
    /// This is the start point passed to StartDrawing. The wall extends from here along X or Z.
    /// </summary>
    private Vector3 _origin = Vector3.zero;
    private Vector3 _wallScale = Vector3.zero;
    private Vector3 _wallPosition = Vector3.zero;
    private Vector3 _wallEnd = Vector3.zero;

    /// <summary>
    /// Starting at None makes the first call assign a material for any of the three named states.
    /// </summary>
    private DynamicWallManager.WallVisibilityState _currentVisibilityState = DynamicWallManager.WallVisibilityState.None;

    /// <summary>
    /// A signed length in metres along the chosen axis; a negative value means the wall runs toward
    /// minus X or minus Z.
    /// </summary>
    private float _wallLength;

    /// <summary>
    /// The height in metres; the labels multiply by 100, so 3.0 shows as 300.
    /// </summary>
    private float _wallHeight = 3.0f;
    /// <summary>
    /// Holds the height typed in ManualWallHeightChanged until OnManualWallHeightEditEnd applies
    /// it.
    /// </summary>
    private float _targetWallHeight;

    private bool _wallAlongX;

    private bool _isColliding;
    private bool _isDrawing;
    /// <summary>
    /// Set when drawing ends so that a typed length keeps the drawn direction. For example, a wall
    /// drawn to -1.5 that receives "200" becomes -2.0.
    /// </summary>
    private bool _isPositive;

    private Material _wallOpaqueMaterialInstance;
    private Material _wallTransparentMaterialInstance;
    private GameObject _originalCollider;

    private Transform _wallObjectTransform;

    /// <summary>
    /// Holds each intersecting object once; _isColliding stays true while this list is non-empty.
    /// </summary>
    private List<GameObject> _intersectingColliders = new List<GameObject>();
    private const string WAYPOINT_TAG = "Waypoint";
    /// <summary>
    /// Flips in Update so that the pruning of destroyed colliders runs every second frame while
    /// colliding.
    /// </summary>
    private bool _checkColliders = false;

    /// <summary>
    /// These are layer indices computed from single-layer masks in StartDrawing. For example, a
    /// mask value of 256 gives layer 8.
    /// </summary>
    private int _dynamicWallLayerMaskValue;
    private int _transparentFXLayerMaskValue;

    #region Public Methods
    public Material WallOpaqueMaterialInstance { set => _wallOpaqueMaterialInstance = value; }
    public Material WallTransparentMaterialInstance { set => _wallTransparentMaterialInstance = value; }
    public Vector3 WallEnd => _wallEnd;
    public float WallHeight { get => _wallHeight; set => _wallHeight = value; }

    /// <summary>
    /// Returns whichever endpoint is nearer to the hit point, with ties going to _origin. DrawWall
    /// on another wall calls this to snap onto this wall's end.
    /// </summary>
    public Vector3 ClosestWallEnd(Vector3 hitPoint)
    {
        float dist1 = Vector3.Distance(hitPoint, _wallEnd);
        float dist2 = Vector3.Distance(hitPoint, _origin);

        return (dist1 < dist2) ? _wallEnd : _origin;
    }

    public void VisibilityStateChanged()
    {
        DynamicWallManager.WallVisibilityState wallVisibilityState = DynamicWallManager.Instance.CurrentState;
        // The material is swapped only on a state change. The state None has no case, so it leaves
        // the material as it is.
        if (_currentVisibilityState != wallVisibilityState)
        {
            //Set Material
            switch (wallVisibilityState)
            {
                case DynamicWallManager.WallVisibilityState.Full:
                    _wallRenderer.material = _wallOpaqueMaterialInstance;
                    break;
                case DynamicWallManager.WallVisibilityState.Ghost:
                    _wallRenderer.material = _wallTransparentMaterialInstance;
                    break;
                case DynamicWallManager.WallVisibilityState.Line:
                    _wallRenderer.material = _wallTransparentMaterialInstance;
                    break;
            }

            _currentVisibilityState = wallVisibilityState;
        }

        //No change, setup mesh renderers
        _wallRenderer.enabled = true;
        _lineRenderer.enabled = false;

        _wallRenderer.gameObject.layer = _dynamicWallLayerMaskValue;

        switch (wallVisibilityState)
        {
            case DynamicWallManager.WallVisibilityState.Full:
                _wallRenderer.material.color = _isColliding ? _fullWithCollisionColor : _fullNoCollisionColor;
                break;
            case DynamicWallManager.WallVisibilityState.Ghost:
                _wallRenderer.material.color = _isColliding ? _ghostWithCollisionColor : _ghostNoCollisionColor;
                break;
            case DynamicWallManager.WallVisibilityState.Line:
                // In the Line state the box is shown only while colliding, tinted with the ghost
                // colours, next to the coloured line.
                _wallRenderer.enabled = _isColliding;
                _lineRenderer.enabled = true;
                _lineRenderer.material.color = _isColliding ? _fullWithCollisionColor : _fullNoCollisionColor;
                _wallRenderer.material.color = _isColliding ? _ghostWithCollisionColor : _ghostNoCollisionColor;

                _wallRenderer.gameObject.layer = _transparentFXLayerMaskValue;

                break;
        }
    }

    /// <summary>
    /// The material properties must be set before this call, because the line renderer takes the
    /// opaque instance here.
    /// </summary>
    public void StartDrawing(Vector3 origin)
    {
        //Assign Dependency references
        _gazeManagerDesktop = BaseGazeManager.Instance;

        // The Log base 2 of the mask value converts a one-bit mask into the layer index that
        // GameObject.layer expects.
        _dynamicWallLayerMaskValue = (int)Mathf.Log(_dynamicWallLayerMask.value, 2);
        _transparentFXLayerMaskValue = (int)Mathf.Log(_transparentFXLayerMask.value, 2);

        _lineRenderer.material = _wallOpaqueMaterialInstance;

        _wallLengthDisplay.gameObject.SetActive(true);

        _isDrawing = true;
        _origin = origin;
        StartCoroutine(DrawWall());
    }

    /// <summary>
    /// Converts typed centimetres to metres and applies the recorded direction. For example, "250"
    /// gives 2.5, or -2.5 for a wall drawn negative. Text that fails to parse yields 0. The
    /// geometry changes only in OnManualWallLengthEditEnd.
    /// </summary>
    public void PreciseWallLengthInput(string stringWallLength)
    {
        if (_isDrawing) return;

        float.TryParse(stringWallLength, out float wallLength);
        wallLength /= 100;

        _wallLength = (_isPositive) ? wallLength : -wallLength;

        FixLabelCanvas(_lengthLabelCanvasSizeFitter);
    }

    public void ManualWallHeightChanged(string stringWallHeight)
    {
        if (_isDrawing) return;

        // Text that fails to parse leaves 0. For example, "240" stages a height of 2.4.
        float.TryParse(stringWallHeight, out float wallHeight);
        wallHeight /= 100;
        _targetWallHeight = wallHeight;

        FixLabelCanvas(_heightLabelCanvasSizeFitter);
    }

    /// <summary>
    /// Rebuilds the wall along the axis chosen while drawing, with its centre at half the length.
    /// For example, an origin of (1,0,2) with length -2 along X gives a centre of (0,0,2) and an
    /// end of (-1,0,2).
    /// </summary>
    public void OnManualWallLengthEditEnd()
    {
        if (_wallAlongX)
        {
            _wallObjects.localScale = new Vector3(_wallLength, _wallObjects.localScale.y, _wallObjects.localScale.z);
            transform.localPosition = _origin + new Vector3(_wallLength / 2.0f, 0.0f, 0.0f);
            _wallEnd = _origin + new Vector3(_wallLength, 0.0f, 0.0f);
        }
        else
        {
            _wallObjects.localScale = new Vector3(_wallObjects.localScale.x, _wallObjects.localScale.y, _wallLength);
            transform.localPosition = _origin + new Vector3(0.0f, 0.0f, _wallLength / 2.0f);
            _wallEnd = _origin + new Vector3(0.0f, 0.0f, _wallLength);
        }

        _wallHeightDisplay.position = _wallEnd + new Vector3(0, _wallHeight / 2, 0);
    }

    /// <summary>
    /// Applies the staged height. The box is scaled to the height and raised by half of it so that
    /// its base stays at the wall's local y of 0. For example, 2.4 gives a scale of 2.4 and a local
    /// y of 1.2.
    /// </summary>
    public void OnManualWallHeightEditEnd()
    {
        _wallHeight = _targetWallHeight;

        _wallObjectTransform = _wallRenderer.transform;
        _wallObjectTransform.localScale = new Vector3(1, _wallHeight, 1);
        _wallObjectTransform.localPosition = new Vector3(0, _wallHeight / 2, 0);

        _wallHeightDisplay.position = _wallEnd + new Vector3(0, _wallHeight / 2, 0);
        // Keeps the length input at the wall's mid-height.
        _manualWallLengthDisplay.localPosition = new Vector3(0, _wallHeight / 2, 0);
    }

    public void ShowInputLabels()
    {
        _wallHeightDisplay.gameObject.SetActive(true);
        _manualWallLengthInput.SetActive(true);
    }

    public void HideManualLengthLabel()
    {
        //Nothing
    }
    #endregion Public Methods

    /// <summary>
    /// Forces a canvas layout pass, then toggles the fitter off and on so that it resizes to the
    /// label's new text.
    /// </summary>
    private void FixLabelCanvas(ContentSizeFitter contentSizeFitter)
    {
        Canvas.ForceUpdateCanvases();
        contentSizeFitter.enabled = false;
        contentSizeFitter.enabled = true;
    }

    private IEnumerator DrawWall()
    {
        // Defaults to the origin, so a drawing with no valid hit has zero length.
        Vector3 mostRecentFloorHit = _origin;

        // Applies the material and colour before the first drawn frame.
        VisibilityStateChanged();

        // Syncs the staged height so that an edit end without typing keeps the current height.
        _targetWallHeight = _wallHeight;

        //Draw Wall
        _wallObjectTransform = _wallRenderer.transform;
        _wallObjectTransform.localScale = new Vector3(1, _wallHeight, 1);
        _wallObjectTransform.localPosition = new Vector3(0, _wallHeight / 2, 0);

        do
        {
            // The wall stays on the transparent FX layer on every frame of drawing and returns to
            // the dynamic wall layer once the loop ends.
            _wallRenderer.gameObject.layer = _transparentFXLayerMaskValue;

            // ORing the hit layer's bit into the mask leaves the mask unchanged only if that layer
            // is already in it. For example, layer 8 passes the mask 256.
            if (_gazeManagerDesktop.IsHit && (_dynamicWallPlacementLayerMask == (_dynamicWallPlacementLayerMask | (1 << _gazeManagerDesktop.Hit.collider.gameObject.layer))))
            {
                mostRecentFloorHit = _gazeManagerDesktop.Hit.point;
            }
            else if (_gazeManagerDesktop.IsHit && (_dynamicWallLayerMask == (_dynamicWallLayerMask | (1 << _gazeManagerDesktop.Hit.collider.gameObject.layer))))
            {
                // On a hit against another wall, the end snaps to that wall's nearer endpoint; the
                // hit object or one of its parents must carry this component.
                DynamicWallBehaviour wallTest = _gazeManagerDesktop.Hit.collider.gameObject.GetComponentInParent<DynamicWallBehaviour>();
                mostRecentFloorHit = wallTest.ClosestWallEnd(_gazeManagerDesktop.Hit.point);
            }

            Vector3 hitDirection = mostRecentFloorHit - _origin;

            //Draw wall as lines
            _wallScale.y = 1;

            // X wins when its magnitude is larger or when the signed x and z are equal, including
            // when both are 0. For example, (1,0,-1) goes to Z, while (1.5,0,0.4) goes to X.
            if (Mathf.Abs(hitDirection.x) > Mathf.Abs(hitDirection.z) || hitDirection.x == hitDirection.z)
            {
                //X is bigger than Z or equal to Z
                _wallScale.x = (float)System.Math.Round(hitDirection.x, 2);
                _wallLength = hitDirection.x;
                _wallScale.z = 0.01f;

                // Replacing 0 changes only the position and the end. _wallLength stays 0, so the
                // self-destruct check after the loop still fires.
                if (hitDirection.x == 0.0f)
                {
                    hitDirection.x = 0.01f;
                }
                _wallPosition = _origin + new Vector3(hitDirection.x / 2.0f, 0.0f, 0.0f);
                _wallEnd = _origin + new Vector3(hitDirection.x, 0.0f, 0.0f);

                float wallLengthCm = Mathf.Abs(_wallScale.x * 100);
                _wallLengthText.text = string.Format("{0}cm", wallLengthCm);
                _manualWallLengthInputField.text = wallLengthCm.ToString();

                _wallAlongX = true;
            }
            else
            {
                //Z is bigger than X
                _wallScale.z = (float)System.Math.Round(hitDirection.z, 2);
                _wallLength = hitDirection.z;
                _wallScale.x = 0.01f;
                _wallPosition = _origin + new Vector3(0.0f, 0.0f, hitDirection.z / 2.0f);
                _wallEnd = _origin + new Vector3(0.0f, 0.0f, hitDirection.z);

                float wallLengthCm = Mathf.Abs(_wallScale.z * 100);
                _wallLengthText.text = string.Format("{0}cm", wallLengthCm);
                _manualWallLengthInputField.text = wallLengthCm.ToString();

                _wallAlongX = false;
            }

            // Half the height is used to place the labels at mid-height above the wall's end.
            Vector3 offsetVector = new Vector3(0, _wallHeight / 2, 0);

            _wallLengthDisplay.position = _wallEnd + offsetVector;
            _wallHeightDisplay.position = _wallEnd + offsetVector;

            _manualWallLengthDisplay.localPosition = offsetVector;

            float wallHeightCm = Mathf.Abs(_wallHeight * 100);
            _manualWallHeightInputField.text = wallHeightCm.ToString();

            _wallObjects.localScale = _wallScale;
            transform.localPosition = _wallPosition;

            // Waits one frame. The do-while loop builds the geometry at least once, and it stops
            // when the manager stops drawing or another wall becomes current.
            yield return null;
        } while (DynamicWallManager.Instance.IsDrawing && DynamicWallManager.Instance.CurrentWall == this);

        _wallRenderer.gameObject.layer = _dynamicWallLayerMaskValue;

        _wallLengthDisplay.gameObject.SetActive(false);

        ShowInputLabels();

        _isDrawing = false;

        // An exactly zero length counts as neither direction; that wall is removed just below.
        _isPositive = _wallLength > 0;

        //Clicked without drawing
        if (_wallLength == 0)
        {
            DynamicWallManager.Instance.WallSelfDestruct(this);
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        // Colliders on layers outside the collision mask are ignored, as are waypoint-tagged
        // objects.
        if ((_collisionLayerMask != (_collisionLayerMask | (1 << other.gameObject.layer))))
        {
            return;
        }

        if(other.tag == WAYPOINT_TAG)
        {
            return;
        }

        // The check keeps duplicate enter events from adding the same object twice.
        if (!_intersectingColliders.Contains(other.gameObject))
        {
            _intersectingColliders.Add(other.gameObject);
        }

        _isColliding = true;
        VisibilityStateChanged();
    }

    private void OnTriggerExit(Collider other)
    {
        if ((_collisionLayerMask != (_collisionLayerMask | (1 << other.gameObject.layer))))
        {
            return;
        }

        if(_intersectingColliders.Contains(other.gameObject))
        {
            _intersectingColliders.Remove(other.gameObject);
        }

        // The collision flag is cleared only when no tracked object remains. Waypoints and
        // filtered layers were never added, so their exits change nothing.
        if(_intersectingColliders.Count > 0)
        {
            return;
        }

        _isColliding = false;
        VisibilityStateChanged();
    }

    /// <summary>
    /// Objects that are destroyed while intersecting send no exit event. Every second frame while
    /// colliding, entries that now compare equal to null are dropped, and the collision flag is
    /// cleared if none remain.
    /// </summary>
    private void Update()
    {
        if(_checkColliders && _isColliding)
        {
            if(_intersectingColliders.Count > 0)
            {
                // The loop runs backward so that RemoveAt does not shift indices that have not yet
                // been visited.
                for(int x = _intersectingColliders.Count - 1; x >= 0; x--)
                {
                    if(_intersectingColliders[x] == null)
                    {
                        _intersectingColliders.RemoveAt(x);
                    }
                }

                if(_intersectingColliders.Count == 0)
                {
                    _isColliding = false;
                    VisibilityStateChanged();
                }
            }
            _checkColliders = false;
        }
        else
        {
            _checkColliders = true;
        }
    }
}
