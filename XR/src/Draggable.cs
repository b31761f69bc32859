using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

/// <summary>
/// Draggable behaviour that stops dragging once it approaches the edge of a bounded area
/// </summary>
public class Draggable : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    [SerializeField]
    private RectTransform _targetRT;

    [SerializeField]
    private UnityEvent _dragStarted;
    [SerializeField]
    private UnityEvent _dragEnded;

    /// <summary>
    /// Positions for the drag and the clamp are both measured in this rect's local space.
    /// </summary>
    private RectTransform _safeArea;
    
    private bool _mouseHeldDown = false;
    private Vector2 _startMousePosition;
    private Vector2 _startPosition;

    /// <summary>
    /// Initialises this behaviour
    /// </summary>
    private void Start()
    {
        // InteractionMenuManager.Instance must exist before Start runs.
        _safeArea = InteractionMenuManager.Instance.CoreUIPadding;

        // If no target rect transform was set in the inspector, use this object
        if (_targetRT == null)
        {
            _targetRT = GetComponent<RectTransform>();
        }

        // Something was amiss with the override rect transform being null and no rect transform being on this object
        if (_targetRT == null)
        {
            Debug.LogError($"For Draggable component on {name}, no target rect transform was obtained");
            // Disabling stops Update, but the pointer handlers can still be called on a disabled
            // component.
            enabled = false;
        }
    }

    /// <summary>
    /// Called when the pointer is pressed down
    /// </summary>
    public void OnPointerDown(PointerEventData PED)
    {
        _mouseHeldDown = true;
        // The drag is applied as an offset from these start values, so the grab point stays under
        // the pointer.
        _startPosition = _targetRT.localPosition;
        _startMousePosition = LocalPointInRectangle(Input.mousePosition);

        _dragStarted?.Invoke();
    }

    /// <summary>
    /// Called when the pointer is released
    /// </summary>
    public void OnPointerUp(PointerEventData PED)
    {
        _mouseHeldDown = false;

        // The final position is clamped again on release, after the last Update.
        EnsureTargetIsWithinSafeArea();

        _dragEnded?.Invoke();
    }

    /// <summary>
    /// Updates the position of the target RT based on the user dragging this object around
    /// </summary>
    private void Update()
    {
        // Move the target RT if dragging this object around
        if (_mouseHeldDown == true)
        {
            Vector2 delta = LocalPointInRectangle(Input.mousePosition) - _startMousePosition;

            // The position is set first and then pushed back inside, so the panel stops at the
            // edge instead of rejecting the move.
            _targetRT.localPosition = _startPosition + delta;

            EnsureTargetIsWithinSafeArea();
        }
    }

    /// <summary>
    /// Moves the target RT so that is inside the safe area
    /// </summary>
    private void EnsureTargetIsWithinSafeArea()
    {
        // The target's pivot is taken into the safe area's space so both rects are compared in one
        // space.
        Vector2 targetPosition = _safeArea.InverseTransformPoint(_targetRT.position);

        Vector2 currentBoundsMin = targetPosition + _targetRT.rect.min;
        Vector2 currentBoundsMax = targetPosition + _targetRT.rect.max;
        Vector2 offsetToApply = Vector2.zero;

        if (currentBoundsMin.x < _safeArea.rect.min.x)
        {
            // When the target is wider than the safe area the min side wins, so it stays
            // left-aligned; likewise bottom-aligned for height.
            offsetToApply.x = _safeArea.rect.min.x - currentBoundsMin.x;
        }
        else if (currentBoundsMax.x > _safeArea.rect.max.x)
        {
            offsetToApply.x = _safeArea.rect.max.x - currentBoundsMax.x;
        }

        if (currentBoundsMin.y < _safeArea.rect.min.y)
        {
            offsetToApply.y = _safeArea.rect.min.y - currentBoundsMin.y;
        }
        else if (currentBoundsMax.y > _safeArea.rect.max.y)
        {
            offsetToApply.y = _safeArea.rect.max.y - currentBoundsMax.y;
        }

        // Applied in the target's local space, which equals safe-area space only when the two
        // share scale and orientation.
        _targetRT.localPosition += new Vector3(offsetToApply.x, offsetToApply.y, 0);
    }

    /// <summary>
    /// Transforms a position in to local panel space
    /// </summary>
    private Vector2 LocalPointInRectangle(Vector2 position)
    {
        Vector2 returnValue = Vector2.zero;

        // The camera must be the one rendering this canvas, or the converted points are offset.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(_safeArea, position, ApplicationManager.Instance.CurrentViewCamera, out returnValue);

        return returnValue;
    }
}
