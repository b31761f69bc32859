/*
 * Fades the listed canvas groups as the player comes closer to this object. They are fully opaque
 * at the sphere's radius and fully transparent inside the enable threshold, and the listed objects
 * are turned off while alpha is zero. Trigger enter and exit decide which player collider is
 * tracked, and Update measures the distance to it each frame and sets the alpha. Start also begins
 * tracking a player who is already within the radius.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Manages the associated <see cref="CanvasGroup">CanvasGroup</see> and <see cref="GameObject"/>s' activity state
/// depending on whether a player is within the attached collider.</summary>
/// <remarks>Lerps between the player entering the trigger and entering 'enableThreshold' above the collider center.</remarks>
[RequireComponent(typeof(SphereCollider))]
public class ProximityFadeEffect : MonoBehaviour
{
    [SerializeField] private List<CanvasGroup> _canvasGroupsToManage;
    [SerializeField] private List<GameObject> _gameObjectsToManage;
    private SphereCollider _sphereCollider;
    [SerializeField] private float _enableThreshold = 0.25f;
    /// <summary>
    /// MaxValue stands for no tracked player, which maps to full alpha.
    /// </summary>
    private float _distanceToUser = float.MaxValue;
    private bool _playerInTrackedRange = false;
    private PlayerCollider _playerCollider = null;

    public System.Action<bool> OnColliderActiveStateChanged;
    
    private void Start()
    {
        if (_sphereCollider == null)
            _sphereCollider = GetComponentInChildren<SphereCollider>();

        // Dereferences PlayerCollider.Instance, so that instance must exist by the time Start
        // runs.
        if (Vector3.Distance(PlayerCollider.Instance.transform.position, this.transform.position) < _sphereCollider.radius)
        {
            _playerCollider = PlayerCollider.Instance;
            _playerInTrackedRange = true;
        }
    }

    private void Update()
    {
        if (_playerInTrackedRange && _playerCollider != null)
            _distanceToUser = Vector3.Distance(_playerCollider.transform.position, this.transform.position);
        else
            _distanceToUser = float.MaxValue;

        this.SetObjectAlpha(this.GetAlphaFromUserDistance());
    }

    public void OnTriggerEnter(Collider other)
    {
        PlayerCollider player = other.transform.gameObject.GetComponent<PlayerCollider>();
        if (player != null)
        {
            _playerCollider = player;
            _playerInTrackedRange = true;
        }
    }

    public void OnTriggerExit(Collider other)
    {
        if (_playerCollider != null && other.gameObject == _playerCollider.gameObject)
        {
            _playerCollider = null;
            _playerInTrackedRange = false;
            // Restores full alpha straight away, not waiting for the next Update.
            this.SetObjectAlpha(1);
        }
    }

    private void SetObjectAlpha(float alpha)
    {
        foreach (var cg in _canvasGroupsToManage)
        {
            cg.alpha = alpha;
        }
        foreach (var go in _gameObjectsToManage)
        {
            go.SetActive(alpha > 0);
        }
    }

    private float GetAlphaFromUserDistance()
    {
        if (_sphereCollider == null)
            _sphereCollider = this.GetComponent<SphereCollider>();

        // Example: threshold 0.25, radius 1.25 and distance 0.75 give (0.75 - 0.25) / 1.0 = 0.5. A
        // distance under 0.25 gives 0, and one over 1.25 gives 1.
        if (_distanceToUser < _enableThreshold)
            return 0;
        else if (_distanceToUser > _sphereCollider.radius)
            return 1;
        else
            return (_distanceToUser - _enableThreshold) / (_sphereCollider.radius - _enableThreshold);
    }
}
