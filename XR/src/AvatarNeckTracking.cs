/*
 * Keeps an avatar's head on a tracked transform every frame. The neck bone copies that transform's
 * rotation and then gets a fixed Euler offset. The whole object is shifted so its eye bone sits at
 * that transform's position. The eyewear model fields are only exposed here through read-only
 * properties.
 */
using UnityEngine;
using UnityEngine.XR;

public class AvatarNeckTracking : MonoBehaviour
{
    [SerializeField] Transform _neckBone;

    /// <summary>
    /// Write-only, so code outside the Inspector can retarget the tracking.
    /// </summary>
    public Transform AvatarParent
    {
        set
        {
            _avatarParentTransform = value;
        }
    }

    [SerializeField] Transform _avatarParentTransform;
    /// <summary>
    /// Degrees added to the neck's local Euler angles, after the neck has taken the parent's
    /// rotation.
    /// </summary>
    [SerializeField] int _xOffset;
    [SerializeField] int _yOffset;
    [SerializeField] int _zOffset;

    [SerializeField] Transform _eyeBone;
    Vector3 _direction = Vector3.zero;

    [Header("Eyewear Objects")]
    [SerializeField] GameObject _viveModel;
    public GameObject ViveModel { get { return _viveModel; } }
    [SerializeField] GameObject _oculusModel;
    public GameObject OculusModel { get { return _oculusModel; } }
    [SerializeField] GameObject _hololensModel;
    public GameObject HololensModel { get { return _hololensModel; } }
    [SerializeField] GameObject _indexModel;
    public GameObject IndexModel { get { return _indexModel; } }
    [SerializeField] GameObject _glassesModel;
    public GameObject GlassesModel { get { return _glassesModel; } }

    void Update()
    {
        if (_avatarParentTransform != null && _neckBone != null)
        {
            _direction = _avatarParentTransform.position - _neckBone.position;
            _neckBone.rotation = _avatarParentTransform.rotation;
            // The offset must follow the rotation copy, because the copy overwrites any earlier
            // offset. For example, a _yOffset of 90 turns the neck a further 90 degrees about its
            // local y axis.
            _neckBone.localEulerAngles += new Vector3(_xOffset, _yOffset, _zOffset);
        }

        if (_eyeBone.position != _avatarParentTransform.position)
        {
            // This object is briefly made a child of the eye bone. Moving the eye bone then
            // carries the whole avatar by the same distance. Both parents are restored afterwards,
            // keeping world positions.
            Transform cacheParent = transform.parent;
            Transform cacheCamParent = _eyeBone.parent;
            _eyeBone.SetParent(transform.parent, true);
            transform.SetParent(_eyeBone, true);
            _eyeBone.position = _avatarParentTransform.position;
            transform.SetParent(cacheParent, true);
            _eyeBone.SetParent(cacheCamParent);
            // Reparenting with world positions kept can change local scale, so both scales are set
            // back to one.
            transform.localScale = Vector3.one;
            _eyeBone.localScale = Vector3.one;
        }
    }
}
