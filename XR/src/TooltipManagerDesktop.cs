/*
 * Shows one shared tooltip that follows the mouse on a canvas. A SetNewTooltip overload fills the
 * text, rebuilds the layout, arms the show and hide timers and enables the component. HideTooltip
 * clears that state and disables the component, so Update runs only while a tooltip is pending or
 * shown. Each Update converts the mouse into canvas space with a bottom-left origin, picks a pivot
 * corner and offset that keep the box on screen, and positions the rect.
 */
using TMPro;
using Solrelia.GraphicsSettings;
using Solrelia.InteractionMenu;
using UnityEngine;
using UnityEngine.UI;
using XR.General;

/// <summary>
/// This script manages the tooltip system by providing methods to set and display new tooltips when requested.
/// </summary>
public class TooltipManagerDesktop : MonoBehaviour
{
    /// <summary>
    /// The tooltip corner placed at the cursor; SetAnchorCorner maps each value to a pivot and an
    /// offset of _distFromMouse away from the cursor.
    /// </summary>
    private enum AnchorCorner
    {
        TopLeft,
        TopRight,
        BottomRight,
        BottomLeft
    }

    /// <summary>
    /// When true, Update keeps the top-left pivot and slides the box inward by its overflow instead
    /// of flipping the pivot corner.
    /// </summary>
    [SerializeField] private bool _useJustFit = false;
    [SerializeField] private float _distFromMouse = 10f;
    [SerializeField] private float _screenEdgePadding = 50f;
    [SerializeField] private float _showTooltipDelay = 0.1f;
    [SerializeField] private float _showTooltipTime = 2f;

    [SerializeField] private GameObject _tooltipGameObject;
    [SerializeField] private TextMeshProUGUI _tooltipNameText;
    [SerializeField] private TextMeshProUGUI _tooltipDescriptionText;

    [SerializeField] private Canvas _canvas;
    [SerializeField] private Vector2 _actualSize;
    [SerializeField] private Vector2 _mousePos;

    private RectTransform _tooltipRect;
    private CanvasGroup _tooltipCanvasGroup;

    private bool _hasInitialised = false;
    private bool _hasTooltip = false;
    private AnchorCorner _anchorCorner = AnchorCorner.TopLeft;
    private Vector2 _mouseOffset;
    /// <summary>
    /// Absolute Time.time deadlines; 0 means no show or hide is pending.
    /// </summary>
    private float _timeToShowTooltip = 0f;
    private float _timeToHideTooltip = 0f;
    private CanvasScaler _canvasScaler;
    private RectTransform _canvasRT;
    private Camera _uiCamera;
    private bool _canvasIsScreenSpaceCamera = false;
    private TooltipBehaviour _currentTooltipBehaviour = null;

    public static TooltipManagerDesktop Instance { get; private set; }

    public TooltipBehaviour CurrentTooltipBehaviour
    {
        get
        {
            return _currentTooltipBehaviour;
        }
    }

    private void Awake()
    {
        Initialise();
    }

    /// <summary>
    /// Guarded so that only the first call runs; it ends by hiding the tooltip, so the tooltip
    /// starts invisible and disabled.
    /// </summary>
    public void Initialise()
    {
        if (!_hasInitialised)
        {
            Instance = this;

            _tooltipRect = _tooltipGameObject.GetComponent<RectTransform>();
            _tooltipCanvasGroup = _tooltipGameObject.GetComponent<CanvasGroup>();

            _canvasScaler = _canvas.GetComponent<CanvasScaler>();
            _canvasRT = _canvas.GetComponent<RectTransform>();

            _uiCamera = BaseGazeManager.Instance.UICamera;

            HideTooltip();

            _hasInitialised = true;
        }
    }

    private void Update()
    {
        // With the default values, a tooltip set at t = 5 appears after t = 5.1 and is hidden
        // after t = 7.1.
        if(_timeToShowTooltip > 0f && Time.time > _timeToShowTooltip)
        {
            ShowTooltip();
        }

        if(_timeToHideTooltip > 0f && Time.time > _timeToHideTooltip)
        {
            HideTooltip();
        }

        // IMPORTANT for tooltip to work, note atm this has to be called BEFORE the screenPointToLocalPointInRectangle methods below.
        _actualSize = _canvasRT.sizeDelta;

        // With a centred canvas pivot, adding half the size moves the origin to the bottom-left,
        // so x runs from 0 to the width and y from 0 to the height.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvasRT, Input.mousePosition, (_canvasIsScreenSpaceCamera)? _uiCamera : null, out _mousePos);
        _mousePos += _canvasRT.sizeDelta / 2;

        if(!_canvasIsScreenSpaceCamera)
        {
            _actualSize *= _canvasRT.localScale.x;
        }

        SetAnchorCorner(AnchorCorner.TopLeft);

        if (_useJustFit)
        {
            // Measures overflow past the right edge plus padding. For example, canvas width 1920,
            // mouse x 1800, distance 10, tooltip width 300 and padding 50 give extraWidth 240 and
            // an x offset of 10 - 240 = -230.
            float extraWidth = _mousePos.x + _distFromMouse + _tooltipRect.sizeDelta.x - _canvasRT.sizeDelta.x + _screenEdgePadding;
            float extraHeight = _mousePos.y - _distFromMouse - _tooltipRect.sizeDelta.y - _screenEdgePadding;

            extraWidth = Mathf.Max(0, extraWidth);
            // extraHeight keeps only negative values, meaning overflow below the bottom;
            // subtracting it pushes the box up.
            extraHeight = Mathf.Min(0, extraHeight);

            _mouseOffset = new Vector2(_distFromMouse, -_distFromMouse) + new Vector2(-extraWidth, -extraHeight);
        }
        else
        {
            // rightScreenEdge is true when the box extending right of the cursor would pass the
            // canvas width, and topScreenEdge is true when the box hanging down from the cursor
            // would go below y = 0. Each flips the pivot to the opposite side.
            bool rightScreenEdge = _mousePos.x + _distFromMouse + _tooltipRect.sizeDelta.x > _canvasRT.sizeDelta.x;
            bool topScreenEdge = _mousePos.y - _distFromMouse - _tooltipRect.sizeDelta.y < 0;

            if (rightScreenEdge)
            {
                _anchorCorner = (topScreenEdge) ? AnchorCorner.BottomRight : AnchorCorner.TopRight;
            }
            else
            {
                _anchorCorner = (topScreenEdge) ? AnchorCorner.BottomLeft : AnchorCorner.TopLeft;
            }

            SetAnchorCorner(_anchorCorner);
        }

        SetTooltipPosition();
    }

    /// <summary>
    /// Requests the specified text is set as the tooltip.
    /// </summary>
    /// <param name="name">The new name for this tooltip.</param>
    /// <param name="description">The new description for this tooltip.</param>
    public void SetNewTooltip(string name, string description = "")
    {
        _currentTooltipBehaviour = null;
        SetTooltip(name, description);
    }

    public void SetNewTooltip(InteractionMenuSelectable selectable)
    {
        _currentTooltipBehaviour = null;
        SetTooltip(selectable.TooltipName, selectable.TooltipDescription);
    }

    /// <summary>
    /// Only this overload records its caller, so TooltipBehaviour.OnDisable hides the tooltip only
    /// while that behaviour still owns it.
    /// </summary>
    public void SetNewTooltip(TooltipBehaviour tooltip)
    {
        _currentTooltipBehaviour = tooltip;
        SetTooltip(tooltip.Name, tooltip.Description);
    }

    public void SetNewTooltip(GraphicsSettingsTooltip tooltip)
    {
        _currentTooltipBehaviour = null;
        SetTooltip(tooltip.TooltipName, tooltip.TooltipDescription);
    }

    private void SetTooltip(string name, string description = "")
    {
        _hasTooltip = true;

        _tooltipNameText.text = name;
        _tooltipDescriptionText.text = description;
        // An empty or null name or description hides its text object.
        _tooltipNameText.gameObject.SetActive(!string.IsNullOrEmpty(name));
        _tooltipDescriptionText.gameObject.SetActive(!string.IsNullOrEmpty(description));

        // Rebuilding the layout now makes _tooltipRect.sizeDelta match the new text before the
        // next Update measures it against the screen edges.
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(_tooltipRect);

        _timeToShowTooltip = Time.time + _showTooltipDelay;
        _timeToHideTooltip = Time.time + _showTooltipDelay + _showTooltipTime;

        // The render mode is re-read on every request; Update uses it to choose the camera for the
        // screen-to-canvas conversion.
        _canvasIsScreenSpaceCamera = _canvas.renderMode == RenderMode.ScreenSpaceCamera;

        _canvas.sortingOrder = 100; // Bringing to front of all UI + other UI elements above all other UI - ordering should go: DiegeticUI (0) < BaseUI (10) < HoverButtons (20) < Tooltip (100) < ExcludedUI (900 or higher)

        enabled = true;
    }

    private void ShowTooltip()
    {
        _timeToShowTooltip = 0f;
        _tooltipCanvasGroup.alpha = 1f;
    }

    public void HideTooltip()
    {
        _hasTooltip = false;
        _currentTooltipBehaviour = null;

        if (_tooltipCanvasGroup != null)
        {
            _tooltipCanvasGroup.alpha = 0;
        }

        _timeToShowTooltip = 0f;
        _timeToHideTooltip = 0f;

        // Unity's overloaded null check is true for a destroyed component, which guards hide
        // requests that arrive during teardown.
        if (this != null)
        {
            // don't update anymore until new text requested
            enabled = false;
        }
    }

    private void SetTooltipPosition()
    {
        // Subtracting half the canvas size converts the bottom-left-origin mouse point back to
        // local coordinates; the pivot corner then sits at the mouse position plus _mouseOffset.
        _tooltipRect.localPosition = _mousePos + _mouseOffset - _canvasRT.sizeDelta / 2;
    }

    private void SetAnchorCorner(AnchorCorner newAnchorCorner)
    {
        switch (newAnchorCorner)
        {
            case AnchorCorner.TopLeft:
                _tooltipRect.pivot = new Vector2(0, 1);
                _mouseOffset = new Vector2(_distFromMouse, -_distFromMouse);
                break;

            case AnchorCorner.TopRight:
                _tooltipRect.pivot = new Vector2(1, 1);
                _mouseOffset = new Vector2(-_distFromMouse, -_distFromMouse);
                break;

            case AnchorCorner.BottomRight:
                _tooltipRect.pivot = new Vector2(1, 0);
                _mouseOffset = new Vector2(-_distFromMouse, _distFromMouse);
                break;

            case AnchorCorner.BottomLeft:
                _tooltipRect.pivot = new Vector2(0, 0);
                _mouseOffset = new Vector2(_distFromMouse, _distFromMouse);
                break;

            // The four enum values never reach this case; it would leave the pivot unchanged and
            // zero the offset.
            default:
                _mouseOffset = Vector2.zero;
                break;
        }

        _anchorCorner = newAnchorCorner;
    }
}
