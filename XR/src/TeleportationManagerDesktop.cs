using UnityEngine;
using SolreliaDesktop.InteractionSystem;

/// <summary>
/// This class manages the behaviour of teleporting around the scene when teleportation is enabled.
/// </summary>
public class TeleportationManagerDesktop : MonoBehaviour
{
    [SerializeField] private NavigationBehaviourDesktop _navigationBehaviour;
    [SerializeField] private GameObject _teleportMarker;

    [Header("Height Indicator")]
    [SerializeField] private Transform _headEndPositionIndicator;
    [SerializeField] private LineRenderer _headEndPositionLineRenderer;

    Vector3 _teleportEndLocation = Vector3.zero;

    Transform _player;

    float _currentHeight = 1.7f;
    float _currentTargetHeight = 1.7f;
    float _headIndicatorSize;
    bool _showingHeadIndicatorPosition = false;
    float _minY = 0;
    float _maxY = 2;

    bool _teleportBegun = false;
    bool _validTeleport = false;

    /// <summary>
    /// Restores target and current height to the application player height, hiding any height
    /// offset.
    /// </summary>
    public void ResetTeleport()
    {
        _currentHeight = ApplicationManager.Instance.PlayerHeight;
        _currentTargetHeight = _currentHeight;

        UpdateHeadIndicator();
    }

    /// <summary>
    /// Repeated calls while a teleport is active do nothing, so the marker is only reset once.
    /// </summary>
    public void BeginTeleport()
    {
        if (!_teleportBegun)
        {
            _validTeleport = false;
            _teleportMarker.SetActive(false);
            _teleportBegun = true;
        }
    }

    public void EndTeleport()
    {
        if (_teleportBegun)
        {
            _teleportMarker.SetActive(false);
            _teleportBegun = false;
            _headEndPositionIndicator.gameObject.SetActive(false);
            _showingHeadIndicatorPosition = false;
        }
    }

    /// <summary>
    /// Updates the teleportation target from the relevant raycast. This is called every frame of the mouse has moved. All validation happens here.
    /// </summary>
    /// <param name="raycastHit">Where the mouse collided with the scene. This is used to determine the end point of the teleport.</param>
    /// <param name="scrollValue">The latest scroll value, used for determining the desired height at the location.</param>
    public void UpdateTeleport(RaycastHit raycastHit, float scrollValue)
    {
        BeginTeleport();

        // Validity is rechecked every update; an invalid hit hides the marker but keeps the last
        // location, which PerformTeleport will not use.
        _validTeleport = CheckValidTeleportLocation(raycastHit);

        if (_validTeleport)
        {
            _teleportEndLocation = raycastHit.point;
            _teleportMarker.transform.position = _teleportEndLocation;

            UpdateHeight(scrollValue);
        }

        _teleportMarker.SetActive(_validTeleport);
    }

    /// <summary>
    /// Called on mouse down, this performs the teleportation.
    /// </summary>
    public void PerformTeleport()
    {
        if (_validTeleport)
        {
            // Shifts the landing point by the scroll-adjusted difference, e.g. target 2.0 and
            // current 1.7 lands 0.3 above the hit point.
            _navigationBehaviour.SetPlayerPosition(_teleportEndLocation + new Vector3(0, _currentTargetHeight - _currentHeight, 0f));
        }
    }

    /// <summary>
    /// Updates the height at the end of the teleport destination based on the scroll value from the mousewheel.
    /// </summary>
    /// <param name="scrollValue">The mouse scroll value this frame.</param>
    private void UpdateHeight(float scrollValue)
    {
        // Scaled by frame time so height change follows scroll rate, not frame rate.
        float changeInHeight = scrollValue * Time.deltaTime;
        _currentTargetHeight += changeInHeight;

        UpdateHeadIndicator();
    }

    /// <summary>
    /// Updates the visible head end position indicator.
    /// </summary>
    private void UpdateHeadIndicator()
    {
        // Once shown, the indicator stays until EndTeleport resets the flag.
        if (!_showingHeadIndicatorPosition)
        {
            // now scrolling? Teleport target height differs at target by at least 2cm? Then show indicator
            if (Mathf.Abs(_currentTargetHeight - _currentHeight) >= 0.02f)
            {
                if (!_headEndPositionIndicator.gameObject.activeInHierarchy)
                {
                    _headEndPositionIndicator.gameObject.SetActive(true);
                }

                _showingHeadIndicatorPosition = true;
            }
        }

        // keep-in-boundary
        _currentTargetHeight = LimitHeight(_currentTargetHeight + _teleportMarker.transform.position.y);
        _currentTargetHeight -= _teleportMarker.transform.position.y;

        _headEndPositionIndicator.localPosition = new Vector3(0, _currentTargetHeight, 0);

        // set line renderer
        _headEndPositionLineRenderer.SetPosition(0, _teleportMarker.transform.position);

        Vector3 lineTargetPosition;

        // When the head indicator is within its own half-height of the marker the line collapses
        // to zero length.
        if (Mathf.Abs(_currentTargetHeight) <= _headIndicatorSize)
        {
            lineTargetPosition = _teleportMarker.transform.position;
        }
        else
        {
            if (_currentTargetHeight < 0)
            {
                // The line ends at the indicator's near edge so it does not run through it.
                lineTargetPosition = _headEndPositionIndicator.position + new Vector3(0, _headIndicatorSize, 0);
            }
            else
            {
                lineTargetPosition = _headEndPositionIndicator.position - new Vector3(0, _headIndicatorSize, 0);
            }
        }

        _headEndPositionLineRenderer.SetPosition(1, lineTargetPosition);
    }

    /// <summary>
    /// Checks if a raycast is pointing at a valid teleport location - that a raycast has hit something and the normal is facing upwards.
    /// </summary>
    /// <param name="hit">The raycast to verify.</param>
    /// <returns>True if a valid teleport location has been targetted. False if the raycast has hit nothing or is not facing upwards.</returns>
    private bool CheckValidTeleportLocation(RaycastHit hit)
    {
        Transform hitTransform = hit.transform;

        if (hitTransform == null)
            return false;

        hitTransform.CompareTag("Caldedor");

        // Only near-horizontal upward faces qualify; a dot above 0.9 means within roughly 26
        // degrees of straight up.
        return Vector3.Dot(hit.normal, Vector3.up) > 0.9f;
    }

    private void OnNavigationBoundsChanged(Bounds navigationBounds)
    {
        _minY = navigationBounds.min.y;
        _maxY = navigationBounds.max.y;
    }

    private float LimitHeight(float targetHeight)
    {
        return Mathf.Clamp(targetHeight, _minY, _maxY);
    }

    private void Awake()
    {
        if (_navigationBehaviour != null)
        {
            _navigationBehaviour.NavigationBoundsChanged += OnNavigationBoundsChanged;
            // Applies the current bounds at once; without a navigation behaviour the default 0 to
            // 2 range is kept.
            OnNavigationBoundsChanged(_navigationBehaviour.MovementBounds);
        }

        _player = Player.Instance.transform;
        // Half the indicator's local y scale, used as its half-height for the line end.
        _headIndicatorSize = _headEndPositionIndicator.localScale.y / 2;
    }
}
