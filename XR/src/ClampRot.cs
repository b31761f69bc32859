using UnityEngine;

public class ClampRot : MonoBehaviour {
    
    [SerializeField]
    private Transform _object;
    [SerializeField]
    private float _minXClamp; 
    [SerializeField]
    private float _maxXClamp;
    [SerializeField]
    private float _minYClamp;
    [SerializeField]
    private float _maxYClamp;
    [SerializeField]
    private float _minZClamp;
    [SerializeField]
    private float _maxZClamp;

    private Quaternion _startingRotation;

    /// <summary>
    /// Clamp the rotation of whatever called the function between the set values 
    /// </summary>
    /// <returns></returns>
    public static Quaternion ClampRotation(Quaternion q, float minX = 0, float maxX = 360, float minY = 0f, float maxY = 360f, float minZ = 0f, float maxZ = 360f)
    {
        // A 180 degree rotation gives w of 0; the smallest w instead keeps a zero component at 0
        // and turns the others to infinity, which atan below reads as 180 degrees.
        if (q.w == 0f)
            q.w = float.Epsilon;
        q.x /= q.w;
        q.y /= q.w;
        q.z /= q.w;
        q.w = 1.0f;

        // Clamp in the x axis 
        float angleX = 2.0f * Mathf.Rad2Deg * Mathf.Atan(q.x);
        angleX = GetClampedValue(angleX, minX, maxX); 
        q.x = Mathf.Tan(0.5f * Mathf.Deg2Rad * angleX);

        // Clamp in the y axis 
        float angleY = 2.0f * Mathf.Rad2Deg * Mathf.Atan(q.y);
        angleY = GetClampedValue(angleY, minY, maxY);
        q.y = Mathf.Tan(0.5f * Mathf.Deg2Rad * angleY);
        
        // Clamp in the z axis 
        float angleZ = 2.0f * Mathf.Rad2Deg * Mathf.Atan(q.z);
        angleZ = GetClampedValue(angleZ, minZ, maxZ);
        q.z = Mathf.Tan(0.5f * Mathf.Deg2Rad * angleZ);

        // Implement the proper rotation 
        return q;
    }
    
    public static float GetClampedValue(float value, float min, float max)
    {
        // Angles come from atan, so they fall between -180 and 180; negatives are mapped into 0 to
        // 360 to compare with limits.
        if (value < 0)
            value += 360;

        // Make sure that if the user sets the same values for both don't do anything weird. 
        if (min == max)
            return min;

        if(min < max)
        {
            if(value < min)
            {
                // With max at 360 the range touches 0, so a value below min snaps to whichever of
                // min or 0/360 is nearer. Example: min 90, value 30 goes to max.
                if(max == 360)
                {
                    float dist360 = Mathf.Abs(value);
                    float distMin = Mathf.Abs(value - min);

                    if (distMin < dist360)
                        return min;
                    else
                        return max; 
                }
                else
                    return Mathf.Clamp(value, min, max);
            }
            else if(value > max)
            {
                if(min == 0)
                {
                    float dist360 = Mathf.Abs(value - 360);
                    float distMax = Mathf.Abs(value - max);

                    if (distMax < dist360)
                        return max;
                    else
                        return min; 
                }
                else
                    return Mathf.Clamp(value, min, max);
            }
            else
            {
                return value; 
            }
        }
        // Need to be careful as its a full circle as min is just less than max. So the min values can be outside of the true value but closer to the actual value
        // when going all the way around
        else if(min > max)
        {
            // Range wraps through 0, so the value is clamped to each piece and the nearer result
            // wins; ties go to the min side.
            float clampMin = Mathf.Clamp(value, min, 360); // Clamp to the top of the 360 range 
            float clampMax = Mathf.Clamp(value, 0, max); // Clamp to the bottom of the 360 range 

            float distMin = Mathf.Abs(value - clampMin);
            float distMax = Mathf.Abs(value - clampMax);

            if (distMin <= distMax)
                return clampMin;
            else
                return clampMax; 

        }

        return value; 
    }

    private void Awake()
    {
        // Stored but never read by the shown code.
        _startingRotation = _object.rotation;
    }

    private void Update()
    {
        // Applied each frame to the world rotation, so limits are in world space, not local.
        _object.rotation = ClampRotation(_object.rotation, _minXClamp, _maxXClamp, _minYClamp, _maxYClamp, _minZClamp, _maxZClamp);
    }
}
