using UnityEngine;

/// <summary>
/// This class is responsible for changing the
/// visual appearance of a panel by setting the
/// transform and scale of its backing plates to
/// match the desired appearance.
/// </summary>
public class PanelBackingPlateBehaviour : MonoBehaviour
{
    /// <summary>
    /// Gap in the rect's local units between the rect plane and the near face of each plate.
    /// </summary>
    private const float PLATE_RECT_SEPERATION = 0.5f;
    
    [SerializeField] private GameObject _panelBackingPlatePrefab;

    [Header("Full Panel")]
    [SerializeField] private RectTransform _fullPanelRect;
    [SerializeField] private float _fullPanelPlateDepth = 10f;
    private Vector2 _fullPanelRectSizeDelta;

    [Header("Title Bar")]
    [SerializeField] private RectTransform _titlePanelRect;
    [SerializeField] private float _titlePanelPlateDepth = 5f;
    private Vector2 _titlePanelRectSizeDelta;

    private GameObject _fullPanelBackingPlate;
    public GameObject FullPanelBacking => _fullPanelBackingPlate;

    private GameObject _titlePanelBackingPlate;
    public GameObject TitlePanelBacking => _titlePanelBackingPlate;

    private void Awake()
    {
        InitialiseBackingPlates();
        // Both plates are sized at once so they match before the first Update.
        UpdateFullPanelBackingPlate();
        UpdateTitlePanelBackingPlate();
    }
    
    private void OnEnable()
    {
        // Re-sync on enable, because Update does not poll while disabled and the rect may have
        // been resized meanwhile.
        UpdateFullPanelBackingPlate();
    }

    private void Update()
    {
        // Add to polling a check if the rect has been changed, as
        // rect transform is not exposed and can't be notified
        // of changes to size
        if (_fullPanelRectSizeDelta != _fullPanelRect.sizeDelta)
        {
            UpdateFullPanelBackingPlate();
        }

        // The title bar is optional. With no title rect, only the full plate is kept in sync.
        if (_titlePanelRect != null && _titlePanelRectSizeDelta != _titlePanelRect.sizeDelta)
        {
            UpdateTitlePanelBackingPlate();
        }
    }

    private void InitialiseBackingPlates()
    {
        // Plates are children of the rects, so their local scale and position are in each rect's
        // own units.
        _fullPanelBackingPlate = Instantiate(_panelBackingPlatePrefab, _fullPanelRect);
        _fullPanelBackingPlate.name = "Full Panel Backing"; // to avoid "Game Object(Clone)"

        if (_titlePanelRect != null)
        {
            _titlePanelBackingPlate = Instantiate(_panelBackingPlatePrefab, _titlePanelRect);
            _titlePanelBackingPlate.name = "Title Bar Backing"; // to avoid "Game Object(Clone)"
        }
    }

    private void UpdateFullPanelBackingPlate()
    {
        // Cached first so Update sees no change until the rect is resized again. With depth 10,
        // the plate is centred at z 5.5 and spans z 0.5 to 10.5.
        _fullPanelRectSizeDelta = _fullPanelRect.sizeDelta;

        // change the scale
        _fullPanelBackingPlate.transform.localScale = new Vector3(
            _fullPanelRectSizeDelta.x,
            _fullPanelRectSizeDelta.y,
            _fullPanelPlateDepth);

        // change the transoform (note we are using local transoform)
        // this is neeeded since each rect transorm may have different scaling
        _fullPanelBackingPlate.transform.localPosition = new Vector3(
            0,
            0,
            _fullPanelPlateDepth/2 + PLATE_RECT_SEPERATION);
    }

    private void UpdateTitlePanelBackingPlate()
    {
        // The title plate only exists when a title rect was assigned.
        if (_titlePanelRect == null)
        {
            return;
        }

        // With depth 5, the plate is centred at z 3 and spans z 0.5 to 5.5, and the title rect
        // itself moves to z -5 in its parent.
        _titlePanelRectSizeDelta = _titlePanelRect.sizeDelta;

        // change the scale
        _titlePanelBackingPlate.transform.localScale = new Vector3(
            _titlePanelRectSizeDelta.x,
            _titlePanelRectSizeDelta.y,
            _titlePanelPlateDepth);

        // change the transoform (note we are using local transoform)
        // this is neeeded since each rect transorm may have different scaling
        _titlePanelBackingPlate.transform.localPosition = new Vector3(
            0,
            0,
            _titlePanelPlateDepth / 2 + PLATE_RECT_SEPERATION);

        // this big is needed as full rect transform itself is also acting as the plate.
        // without this, the full rect transform plate will block the title backing plate.
        _titlePanelRect.localPosition = new Vector3(
            0,
            0,
            -_titlePanelPlateDepth);
    }
}
