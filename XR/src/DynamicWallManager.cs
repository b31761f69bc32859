using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Tallafen.ProductionLayout;
using XR.CADModel;
using XR.General;

/// <summary>
/// Keeps every drawn wall as a child, so visibility changes and deletion can reach all of them
/// through one list.
/// </summary>
public class DynamicWallManager : MonoBehaviour
{
    // Singleton Reference
    public static DynamicWallManager Instance;
    #region SERIALIZED FIELDS
    [Header("Prefab Elements")]
    [SerializeField] private GameObject _dynamicWallPrefab;

    [Header("UI elements")]
    [SerializeField] private Image _toggleVisibilityIcon;
    [SerializeField] private Sprite _fullWallSprite;
    [SerializeField] private Sprite _ghostWallSprite;
    [SerializeField] private Sprite _lineWallSprite;
    [SerializeField] private TMP_Text _visibilityText;

    [Header("Misc")]
    [SerializeField] private Material _wallOpaqueMaterial;
    [SerializeField] private Material _wallTransparentMaterial;
    [Header("Layer Masks")]
    // Layers for Line- and Pointtool placement
    [SerializeField] private LayerMask _dynamicWallPlacementLayerMask;
    #endregion
    /// <summary>
    /// Cycles Full, Ghost, Line and back to Full; None sits at 99 so stepping by one never reaches
    /// it.
    /// </summary>
    public WallVisibilityState CurrentState;

    // Initialize private variables
    private GazeManagerDesktop _gazeManagerDesktop;
    private GestureManagerDesktop _gestureManagerDesktop;
    private bool _isDrawing;

    // Management variables
    private List<DynamicWallBehaviour> _walls = new List<DynamicWallBehaviour>();
    private bool _actionsSubscribed;
    /// <summary>
    /// Height given to newly drawn walls; a wall started on an existing wall takes that wall's
    /// height instead.
    /// </summary>
    private float _wallHeight = 3f;
    private int _dynamicWallLayer;
    public bool IsDrawing { get => _isDrawing;}

    //Stores the wall the currently selected corner attached to or that currently being drawn
    public DynamicWallBehaviour CurrentWall { get; private set; }
    public float WallHeight
    {
        get => _wallHeight;
        set
        {
            _wallHeight = value;
        }
    }

    public enum WallVisibilityState
    {
        Full,
        Ghost,
        Line,
        None = 99
    }

    /// <summary>
    /// Subscribes or unsubscribes the drawing input and turns Undo off while drawing; calling it
    /// twice with true adds each handler twice.
    /// </summary>
    public void IsInDrawingMode(bool drawing)
    {
        if (drawing)
        {
            _gestureManagerDesktop.PointerTriggerPressed += StartDrawing;
            _gestureManagerDesktop.PointerTriggerReleased += StopDrawing;
            _gestureManagerDesktop.HideButtonPressed += DestroyWall;
            // Deactivate Undo for this part
            UndoManager.Instance.SetState(false);

            _actionsSubscribed = true;
        }
        else
        {
            _gestureManagerDesktop.PointerTriggerPressed -= StartDrawing;
            _gestureManagerDesktop.PointerTriggerReleased -= StopDrawing;
            _gestureManagerDesktop.HideButtonPressed -= DestroyWall;
            // Reactivate Undo
            UndoManager.Instance.SetState(true);

            _actionsSubscribed = false;
        }
    }

    public void ChangeWallVisibility()
    {
        // Line is the last state in the cycle, so it wraps to Full; every other state steps to the
        // next enum value.
        if (CurrentState == WallVisibilityState.Line) CurrentState = WallVisibilityState.Full;
        else CurrentState += 1;
        switch (CurrentState)
        {
            case WallVisibilityState.Full:
                _toggleVisibilityIcon.sprite = _fullWallSprite;
                _visibilityText.text = "Full Wall";
                break;
            case WallVisibilityState.Ghost:
                _toggleVisibilityIcon.sprite = _ghostWallSprite;
                _visibilityText.text = "Ghost Wall";
                break;
            case WallVisibilityState.Line:
                _toggleVisibilityIcon.sprite = _lineWallSprite;
                _visibilityText.text = "Line";
                break;
        }
        // run through each wall, whether its enabled or not
        foreach (DynamicWallBehaviour wall in _walls)
        {
            // Each wall reads CurrentState itself, so the state must be set before this loop runs.
            wall.VisibilityStateChanged();
        }
    }

    //clean up walls
    public void WallSelfDestruct(DynamicWallBehaviour wallToDestroy)
    {
        if (wallToDestroy != null)
        {
            _walls.Remove(wallToDestroy);
            Destroy(wallToDestroy.gameObject);
        }
        else return;
    }

    /// <summary>
    /// A second press while drawing only clears the flag, so a press toggles drawing as well as
    /// starting it.
    /// </summary>
    private void StartDrawing()
    {
        if (_gazeManagerDesktop.IsHit && !_gazeManagerDesktop.IsOnUI)
        {
            // Check if we hit an object in either the wall layer or model layer (as defined in the dynamicwallplacementlayermask)
            if (_dynamicWallPlacementLayerMask == (_dynamicWallPlacementLayerMask | (1 << _gazeManagerDesktop.Hit.collider.gameObject.layer)))
            {
                //user not currently drawing
                if (!_isDrawing)
                {
                    // Set flag
                    _isDrawing = true;
                    // Spawn new wall and parent it to the WallManager
                    GameObject wallObject = Instantiate(_dynamicWallPrefab);
                    wallObject.transform.parent = transform;
                    // Y is zeroed so every wall stands on the floor, whatever height the gaze ray
                    // hit.
                    Vector3 wallPos = new Vector3(_gazeManagerDesktop.Hit.point.x,0f, _gazeManagerDesktop.Hit.point.z);
                    wallObject.transform.position = wallPos;

                    DynamicWallBehaviour newWall = wallObject.GetComponent<DynamicWallBehaviour>();
                    // Each wall gets its own material copies, so restyling one wall leaves the
                    // others unchanged.
                    newWall.WallOpaqueMaterialInstance = new Material(_wallOpaqueMaterial);
                    newWall.WallTransparentMaterialInstance = new Material(_wallTransparentMaterial);
                    // Applies the current visibility state before the wall is first shown.
                    newWall.VisibilityStateChanged();
                    newWall.WallHeight = _wallHeight;
                    //update current wall
                    CurrentWall = newWall;
                    _walls.Add(newWall);
                    // If we hit on an existing wall to begin, start its coroutine at its connected side
                    if (_gazeManagerDesktop.Hit.collider.gameObject.layer == _dynamicWallLayer)
                    {
                        DynamicWallBehaviour existingWall = _gazeManagerDesktop.Hit.collider.gameObject.GetComponentInParent<DynamicWallBehaviour>();
                        //update wall height to existing wall
                        newWall.WallHeight = existingWall.WallHeight;
                        // Starting on an existing wall snaps the new wall to that wall's nearest
                        // end, so the two join.
                        newWall.StartDrawing(existingWall.ClosestWallEnd(wallPos));
                    }
                    // Start the coroutine at the very start of our line
                    else
                    {
                        newWall.StartDrawing(wallPos);
                    }
                }
                else
                {
                    _isDrawing = false;//turn off drawing if we were drawing at the point we clicked
                }
            }
        }
    }

    private void StopDrawing()
    {
        _isDrawing = false;
    }

    private void DestroyWall()
    {
        // Same as in StartDrawing, we check if we have hit anything first
        if (_gazeManagerDesktop.IsHit)
        {
            // Check if we hit an object in the dynamic wall layer
            if (_gazeManagerDesktop.Hit.collider.gameObject.layer == _dynamicWallLayer)
            {
                // If we're hitting the wall while holding the delete button, delete the parent gameobject
                DynamicWallBehaviour wall = _gazeManagerDesktop.Hit.collider.transform.parent.GetComponentInParent<DynamicWallBehaviour>();
                _walls.Remove(wall);
                Destroy(wall.gameObject);
            }
        }
    }

    private void Awake()
    {
        Instance = this;
        // Set up references
        _gazeManagerDesktop = GazeManagerDesktop.Instance;
        _gestureManagerDesktop = GestureManagerDesktop.Instance;
        // Layer index used to tell existing walls apart from other placement hits.
        _dynamicWallLayer = LayerMask.NameToLayer("DynamicWalls");
    }

    private void OnDestroy()
    {
        //only unsubscribe if subscribed events
        if (_actionsSubscribed)
        {
            _gestureManagerDesktop.PointerTriggerPressed -= StartDrawing;
            _gestureManagerDesktop.PointerTriggerReleased -= StopDrawing;
            _gestureManagerDesktop.HideButtonPressed -= DestroyWall;
            // In case this persists into another activity, we need to reactivate Undo
            UndoManager.Instance.SetState(true);
        }
    }
}
