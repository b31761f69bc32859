using UnityEngine;
using XRServer;

/// <summary>
/// A controller class for a user representation view model.
/// </summary>
public class AvatarDisplayViewModel : MonoBehaviour
{
    [SerializeField] private Transform neckJoint;
    [SerializeField] private Transform pivotPoint;

    [SerializeField] private GameObject headHair;
    [SerializeField] private GameObject headNoHair;
    [SerializeField] private GameObject torso;
    [SerializeField] private GameObject capNoHair;
    [SerializeField] private GameObject capHair;
    [SerializeField] private GameObject glasses;
    [SerializeField] private GameObject headset;
    
    #region Local Vars

    private Quaternion _targetBodyRotaion;
    private Quaternion _targetNeckRotaion;
    private Vector3 _angles;
    private Transform _root;
    private Transform _avatarRoot;
    #endregion

    #region BASE VIEW MODEL

    /// <summary>
    /// Configure the avatar view model to match the provided user data.
    /// </summary>
    /// <param name="data">The avatar data for this user.</param>
    public void ConfigureAvatar(AvatarData data)
    {
        // if the avatar should have a head
        if (data.body.HasFlag(AvatarBody.Head))
        {
            // if there's hair
            if (data.headwear == AvatarHeadwear.Hair || data.headwear == AvatarHeadwear.CapWithHair)
            {
                headHair.SetActive(true);
            }
            else
            {
                headNoHair.SetActive(true);
            }
        }

        // if the avatar should have headwear (that's not hair)
        if (data.headwear == AvatarHeadwear.Cap)
        {
            capNoHair.SetActive(true);
        }
        // If the cap has hair.
        else if (data.headwear == AvatarHeadwear.CapWithHair)
        {
            capHair.SetActive(true);
        }

        // If the avatar should have screenwear
        if (data.eyewear == AvatarEyewear.Glasses)
        {
            glasses.SetActive(true);
        }
        else if (data.eyewear == AvatarEyewear.HMD)
        {
            headset.SetActive(true);
        }

        // If the avatar should have a torso.
        if (data.body.HasFlag(AvatarBody.Torso))
        {
            torso.SetActive(true);
            var torsoRenderer = torso.GetComponentInChildren<Renderer>();
            if (torsoRenderer != null)
            {
                // The material is copied so that this user's colour does not tint every other
                // avatar that shares the same torso material.
                var newMat = new Material(torsoRenderer.material);
                newMat.color = data.colour;
                torsoRenderer.material = newMat;
            }
        }
    }
    #endregion

    /// <summary>
    /// Every part starts hidden so that ConfigureAvatar only has to switch on the pieces a user's
    /// data asks for; it never switches any off.
    /// </summary>
    private void Awake()
    {
        // Make sure there's nothing turned on.
        headHair.SetActive(false);
        headNoHair.SetActive(false);
        torso.SetActive(false);
        capNoHair.SetActive(false);
        capHair.SetActive(false);
        glasses.SetActive(false);
        headset.SetActive(false);
    }

    // Start is called before the first frame update
    private void Start()
    {
        // This assumes the avatar sits two levels below the avatar root, which sits directly under
        // the tracked root; changing the prefab hierarchy breaks both lookups.
        _avatarRoot = transform.parent.parent;
        _root = _avatarRoot.parent;
    }

    /// <summary>
    /// Update the local transforms relative to the device.
    /// </summary>
    private void LateUpdate()
    {
        // Euler angles come back in 0 to 360, so the pitch is folded into -180 to 180 before it is
        // compared; for example, 300 becomes -60.
        _angles = _root.rotation.eulerAngles;

        float angle = _angles.x;
        while (angle < 0)
        {
            angle += 360;
        }

        angle %= 360;
        if (angle > 180)
        {
            angle -= 360;
        }

        // Pitch up to 55 degrees bends only the neck, and anything beyond that tilts the whole
        // body. For a pitch of 70, the body takes 15 and the neck is held at 55.
        if (Mathf.Abs(angle) > 55)
        {
            float angleToApply = angle - (Mathf.Sign(angle) * 55);
            _avatarRoot.rotation = Quaternion.Euler(angleToApply, _angles.y, 0);
            _angles.x = Mathf.Sign(angle) * 55;
        }
        else
        {
            // Within the neck's range the body only follows yaw and stays upright.
            _avatarRoot.rotation = Quaternion.Euler(0, _angles.y,0);
        }
        
        neckJoint.localRotation = Quaternion.Euler(_angles.x, 0, _angles.z);

        // Shifting the avatar root keeps the pivot point on the tracked root, so the head stays on
        // the device position whatever the body tilt.
        _avatarRoot.Translate(-_root.InverseTransformPoint(pivotPoint.position));
    }

}
