using System;
using TMPro;
using UnityEngine;

/// <summary>
/// Moves the desktop player: keeps the bounds the player may move in, places the player on
/// request, and tells listeners when the bounds change or a teleport is made.
/// </summary>
public class NavigationBehaviourDesktop : MonoBehaviour
{
    [SerializeField] private Transform _player;
    [SerializeField] private Vector3 _startPosition = Vector3.zero;

    public static NavigationBehaviourDesktop Instance { get; private set; }

    /// <summary>
    /// True while a teleport target is being chosen; the gaze then focuses no object.
    /// </summary>
    public bool IsPerformingTeleportSelection { get; set; }

    /// <summary>
    /// The bounds the player may move in.
    /// </summary>
    public Bounds MovementBounds { get; private set; }

    /// <summary>
    /// True while turbo mesh mode is on (streamed scans are shown near the player only).
    /// </summary>
    public bool IsTurboMeshActive { get; private set; }

    public event Action<Bounds> NavigationBoundsChanged;
    public event Action OnTeleportPerformed;

    private TextMeshProUGUI _navigationModeHintText;

    private Transform Player => _player != null ? _player : transform;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Sets the movement bounds and tells the listeners.
    /// </summary>
    public void SetNavigationBounds(Bounds bounds)
    {
        MovementBounds = bounds;
        NavigationBoundsChanged?.Invoke(bounds);
    }

    /// <summary>
    /// Places the player at a world position and raises OnTeleportPerformed.
    /// </summary>
    public void SetPlayerPosition(Vector3 position)
    {
        Player.position = position;
        OnTeleportPerformed?.Invoke();
    }

    /// <summary>
    /// Places the player back at its start position.
    /// </summary>
    public void ResetPlayerPosition()
    {
        SetPlayerPosition(_startPosition);
    }

    /// <summary>
    /// Keeps the text that shows the current navigation mode.
    /// </summary>
    public void SetNavigationModeHintText(TextMeshProUGUI hintText)
    {
        _navigationModeHintText = hintText;
    }

    public void OnTurboMeshStateChanged(bool state)
    {
        IsTurboMeshActive = state;
    }
}
