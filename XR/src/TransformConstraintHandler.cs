using UnityEngine;

/// <summary>
/// Awake fetches the visualiser from this same GameObject, so the attribute guarantees it exists
/// before any limit can be visualised.
/// </summary>
[RequireComponent(typeof(RotationalLimitVisualiser))]
public class TransformConstraintHandler : MonoBehaviour
{
    /// <summary>
    /// Order matters: TransformConstraints indexes its per-axis arrays by this order, X=0, Y=1,
    /// Z=2.
    /// </summary>
    public enum Axis
    {
        X,
        Y,
        Z
    }
    public enum PivotType
    {
        Pivot,
        Centre
    }

    private RotationalLimitVisualiser _visualiser;

    // Sets the X Axis Manipulation Constraint
    public void ConstrainMX(IConstrainable obj, bool isOn)
    {
        obj.Constraints.ConstrainXAxisManipulation(isOn);
        // Inform the ConstrainedManipulationHandles of the change
        Solrelia.ModelManipulation.ManipulationManager.Instance.ManipulationHandler.OnConstraintChange(obj.Constraints);

        EnsureObjectIsWithinConstraints(obj);
    }

    // Sets the Y Axis Manipulation Constraint
    public void ConstrainMY(IConstrainable obj, bool isOn)
    {
        obj.Constraints.ConstrainYAxisManipulation(isOn);
        // Inform the ConstrainedManipulationHandles of the change
        Solrelia.ModelManipulation.ManipulationManager.Instance.ManipulationHandler.OnConstraintChange(obj.Constraints);

        EnsureObjectIsWithinConstraints(obj);
    }
    
    // Sets the Z Axis Manipulation Constraint
    public void ConstrainMZ(IConstrainable obj, bool isOn)
    {
        obj.Constraints.ConstrainZAxisManipulation(isOn);
        // Inform the ConstrainedManipulationHandles of the change
        Solrelia.ModelManipulation.ManipulationManager.Instance.ManipulationHandler.OnConstraintChange(obj.Constraints);

        EnsureObjectIsWithinConstraints(obj);
    }

    // Sets the X Axis Rotation Constraint
    public void ConstrainRX(IConstrainable obj, bool isOn)
    {
        obj.Constraints.ConstrainXAxisRotation(isOn);
        // Inform the ConstrainedManipulationHandles of the change
        Solrelia.ModelManipulation.ManipulationManager.Instance.ManipulationHandler.OnConstraintChange(obj.Constraints);

        EnsureObjectIsWithinConstraints(obj);
    }

    // Sets the Y Axis Rotation Constraint
    public void ConstrainRY(IConstrainable obj, bool isOn)
    {
        obj.Constraints.ConstrainYAxisRotation(isOn);
        // Inform the ConstrainedManipulationHandles of the change
        Solrelia.ModelManipulation.ManipulationManager.Instance.ManipulationHandler.OnConstraintChange(obj.Constraints);
        
        EnsureObjectIsWithinConstraints(obj);
    }

    // Sets the Z Axis Rotation Constraint
    public void ConstrainRZ(IConstrainable obj, bool isOn)
    {
        obj.Constraints.ConstrainZAxisRotation(isOn);
        // Inform the ConstrainedManipulationHandles of the change
        Solrelia.ModelManipulation.ManipulationManager.Instance.ManipulationHandler.OnConstraintChange(obj.Constraints);

        EnsureObjectIsWithinConstraints(obj);
    }

    // Sets the Rotation X axis Min Limit 
    public void SetRxMin(IConstrainable obj, float minValue, bool visualise)
    {
        obj.Constraints.SetXAxisMinLimit(minValue);
        // Inform the ConstrainedManipulationHandles of the change
        Solrelia.ModelManipulation.ManipulationManager.Instance.ManipulationHandler.OnConstraintChange(obj.Constraints);

        EnsureObjectIsWithinConstraints(obj);

        if (visualise)
        {
            _visualiser.VisualiseLimits(obj.Transform.gameObject, obj.Constraints, Axis.X);
        }
    }

    // Sets the Rotation X axis Max Limit 
    public void SetRxMax(IConstrainable obj, float maxValue, bool visualise)
    {
        obj.Constraints.SetXAxisMaxLimit(maxValue);
        // Inform the ConstrainedManipulationHandles of the change
        Solrelia.ModelManipulation.ManipulationManager.Instance.ManipulationHandler.OnConstraintChange(obj.Constraints);

        EnsureObjectIsWithinConstraints(obj);

        if (visualise)
        {
            _visualiser.VisualiseLimits(obj.Transform.gameObject, obj.Constraints, Axis.X);
        }
    }

    // Sets the Rotation Y axis Min Limit 
    public void SetRyMin(IConstrainable obj, float minValue, bool visualise)
    {
        obj.Constraints.SetYAxisMinLimit(minValue);
        // Inform the ConstrainedManipulationHandles of the change
        Solrelia.ModelManipulation.ManipulationManager.Instance.ManipulationHandler.OnConstraintChange(obj.Constraints);

        EnsureObjectIsWithinConstraints(obj);

        if (visualise)
        {
            _visualiser.VisualiseLimits(obj.Transform.gameObject, obj.Constraints, Axis.Y);
        }
    }

    // Sets the Rotation Y axis Max Limit 
    public void SetRyMax(IConstrainable obj, float maxValue, bool visualise)
    {
        obj.Constraints.SetYAxisMaxLimit(maxValue);
        // Inform the ConstrainedManipulationHandles of the change
        Solrelia.ModelManipulation.ManipulationManager.Instance.ManipulationHandler.OnConstraintChange(obj.Constraints);

        EnsureObjectIsWithinConstraints(obj);

        if (visualise)
        {
            _visualiser.VisualiseLimits(obj.Transform.gameObject, obj.Constraints, Axis.Y);
        }
    }

    // Sets the Rotation Z axis Min Limit 
    public void SetRzMin(IConstrainable obj, float minValue, bool visualise)
    {
        obj.Constraints.SetZAxisMinLimit(minValue);
        // Inform the ConstrainedManipulationHandles of the change
        Solrelia.ModelManipulation.ManipulationManager.Instance.ManipulationHandler.OnConstraintChange(obj.Constraints);

        EnsureObjectIsWithinConstraints(obj);

        if (visualise)
        {
            _visualiser.VisualiseLimits(obj.Transform.gameObject, obj.Constraints, Axis.Z);
        }
    }

    // Sets the Rotation Z axis Max Limit 
    public void SetRzMax(IConstrainable obj, float maxValue, bool visualise)
    {
        obj.Constraints.SetZAxisMaxLimit(maxValue);
        // Inform the ConstrainedManipulationHandles of the change
        Solrelia.ModelManipulation.ManipulationManager.Instance.ManipulationHandler.OnConstraintChange(obj.Constraints);

        EnsureObjectIsWithinConstraints(obj);

        if (visualise)
        {
            _visualiser.VisualiseLimits(obj.Transform.gameObject, obj.Constraints, Axis.Z);
        }
    }

    // Sets the Rotation Pivot
    public void SetRotationPivot(IConstrainable obj, PivotType pivotType)
    {
        obj.Constraints.SetPivotType(pivotType);
        // Inform the ConstrainedManipulationHandles of the change
        Solrelia.ModelManipulation.ManipulationManager.Instance.ManipulationHandler.OnConstraintChange(obj.Constraints);
    }

    // Swaps the Rotation Pivot between the Pivot and Centre Type and returns the new value
    public string SwapPivot(IConstrainable obj)
    {
        if (obj.Constraints.PivotType == PivotType.Centre)
        {
            obj.Constraints.SetPivotType(PivotType.Pivot);
        }
        else
        {
            obj.Constraints.SetPivotType(PivotType.Centre);
        }
        // Inform the ConstrainedManipulationHandles of the change
        Solrelia.ModelManipulation.ManipulationManager.Instance.ManipulationHandler.OnConstraintChange(obj.Constraints);

        return obj.Constraints.PivotType.ToString();
    }

    // View the X Axis Limits with a gizmo, and other axis'
    public void VisualiseXLimits(IConstrainable obj)
    {
        _visualiser.VisualiseLimits(obj.Transform.gameObject, obj.Constraints, Axis.X);
    }

    // View the Y Axis Limits with a gizmo, and other axis'
    public void VisualiseYLimits(IConstrainable obj)
    {
        _visualiser.VisualiseLimits(obj.Transform.gameObject, obj.Constraints, Axis.Y);
    }

    // View the Z Axis Limits with a gizmo, and other axis'
    public void VisualiseZLimits(IConstrainable obj)
    {
        _visualiser.VisualiseLimits(obj.Transform.gameObject, obj.Constraints, Axis.Z);
    }

    // Stop visualising the rotational limits
    public void ClearVisuals()
    {
        _visualiser.ClearVisuals();
    }

    // Will place object rotations within bounds of allowed values
    public static Quaternion ClampRotation(Quaternion q, TransformConstraints constraints)
    {
        // Lock wins over limit: a locked axis gets min and max both equal to its original angle,
        // which GetClampedValue then returns directly. An axis with neither falls back to the full
        // 0..360 range.
        float limitX = constraints.LockRotationInX ? constraints.OriginalRotation.eulerAngles.x : constraints.LimitRotationInX ? FoldLimit(constraints.GlobalMinXRotation) : 0;
        float nXLimitX = constraints.LockRotationInX ? constraints.OriginalRotation.eulerAngles.x : constraints.LimitRotationInX ? FoldLimit(constraints.GlobalMaxXRotation) : 360;
        float limitY = constraints.LockRotationInY ? constraints.OriginalRotation.eulerAngles.y : constraints.LimitRotationInY ? FoldLimit(constraints.GlobalMinYRotation) : 0;
        float nYLimitY = constraints.LockRotationInY ? constraints.OriginalRotation.eulerAngles.y : constraints.LimitRotationInY ? FoldLimit(constraints.GlobalMaxYRotation) : 360;
        float limitZ = constraints.LockRotationInZ ? constraints.OriginalRotation.eulerAngles.z : constraints.LimitRotationInZ ? FoldLimit(constraints.GlobalMinZRotation) : 0;
        float nZLimitZ = constraints.LockRotationInZ ? constraints.OriginalRotation.eulerAngles.z : constraints.LimitRotationInZ ? FoldLimit(constraints.GlobalMaxZRotation) : 360;


        // Limits are global angles (original euler plus stored offset), so they can exceed 360,
        // e.g. original 350 with max 30 gives 380; FoldLimit brings them back into 0..360.
        return ClampRotation(q, limitX, nXLimitX, limitY, nYLimitY, limitZ, nZLimitZ);
    }

    // Folds a global limit lying outside 0..360 back into that range
    private static float FoldLimit(float angle)
    {
        return (angle < 0f || angle > 360f) ? Mathf.Repeat(angle, 360f) : angle;
    }
    // Will place object rotations within bounds of allowed values
    public static Quaternion ClampRotation(Quaternion q, float minX = 0.0f, float maxX = 360.0f, float minY = 0.0f, float maxY = 360.0f, float minZ = 0.0f, float maxZ = 360.0f)
    {
        // Dividing by w turns each component into tan(angle/2) for that axis alone, so each axis
        // can be clamped independently. A 180 degree rotation gives w of 0; the smallest w instead
        // keeps a zero component at 0 and turns the others to infinity, which atan reads as 180.
        if (q.w == 0f)
            q.w = float.Epsilon;
        q.x /= q.w;
        q.y /= q.w;
        q.z /= q.w;
        q.w = 1.0f;

        // Inverse of the step above: with q.x = tan(a/2), a = 2*atan(q.x). Result lies in (-180,
        // 180), e.g. q.x = 1 gives 90.
        float angleX = 2.0f * Mathf.Rad2Deg * Mathf.Atan(q.x);
        angleX = GetClampedValue(angleX, minX, maxX);
        // The returned quaternion keeps w = 1 and is not normalised; callers relying on unit
        // length must normalise it.
        q.x = Mathf.Tan(0.5f * Mathf.Deg2Rad * angleX);

        float angleY = 2.0f * Mathf.Rad2Deg * Mathf.Atan(q.y);
        angleY = GetClampedValue(angleY, minY, maxY);
        q.y = Mathf.Tan(0.5f * Mathf.Deg2Rad * angleY);

        float angleZ = 2.0f * Mathf.Rad2Deg * Mathf.Atan(q.z);
        angleZ = GetClampedValue(angleZ, minZ, maxZ);
        q.z = Mathf.Tan(0.5f * Mathf.Deg2Rad * angleZ);

        return q;
    }
    // Will find if value is closest to min boundary or max boundary and return the min/max if it is outside of the boundaries.
    public static float GetClampedValue(float value, float min, float max)
    {
        // Atan gives negative angles, but limits are in 0..360, so map -30 to 330 before
        // comparing.
        if (value < 0.0f)
        {
            value += 360;
        }

        // A locked axis arrives with min == max and is pinned to that angle.
        if (min == max) // Points to the same place
        {
            return min;
        }
        else if (min < max) // Going upwards in direction between 0 and 360 degrees
        {
            if (value < min)
            {
                // Range ends at 360, i.e. touches 0 from above; a value below min is compared
                // against both ends. Example: min 300, max 360, value 10: distance to max taken as
                // 10, to min 290, so 360 is returned.
                if (max == 360) // If going round through 0 do clamping
                {
                    float differenceMin = Mathf.Abs(value);
                    float differenceMax = Mathf.Abs(value - min);
                    return differenceMax < differenceMin ? min : max;
                }
                else // else normal clamp
                {
                    return Mathf.Clamp(value, min, max);
                }
            }
            else if (value > max)
            {
                // Mirror case for a range starting at 0: distance to min is measured across 360.
                // Example: min 0, max 60, value 350: 10 to min versus 290 to max, so 0 is
                // returned.
                if (min == 0) // If going round through 0 do clamping
                {
                    float differenceMin = Mathf.Abs(value - 360);
                    float differenceMax = Mathf.Abs(value - max);
                    return differenceMax < differenceMin ? max : min;
                }
                else // else normal clamp
                {
                    return Mathf.Clamp(value, min, max);
                }
            }
            else
            { // if it's in the border then just return it
                return value;
            }
        }
        else if (min > max) // Going downwards in direction between 360 and 0 degrees
        {
            // min > max means the range wraps through 0, e.g. min 300, max 60. Clamp into each
            // half and take whichever moved the value less; ties go to the min side.
            float minClamp = Mathf.Clamp(value, min, 360);
            float maxClamp = Mathf.Clamp(value, 0, max);
            float differenceMin = Mathf.Abs(value - minClamp);
            float differenceMax = Mathf.Abs(value - maxClamp);
            return differenceMin <= differenceMax ? minClamp : maxClamp;
        }
        else
        {
            // Only reached when a comparison fails, i.e. NaN input, which is passed through
            // unchanged.
            return value;
        }
    }

    // Will move objects back to transforms within constraints if they are manipulated to break constraint rules.
    private static void EnsureObjectIsWithinConstraints(IConstrainable obj)
    {
        // Each axis is checked and snapped separately so an unlocked axis keeps its current
        // position.
        if (obj.Constraints.HasMConstraint)
        {
            if (!ObjectObeysManipXConstraint(obj))
            {
                // Local mode re-reads the original local position through the current parent, so a
                // moved parent moves the target too.
                float x = obj.Constraints.UseLocalOriginalPositions ?
                    obj.Constraints.LocalOriginalPosInGlobal.x : obj.Constraints.OriginalPosition.x;
                obj.Transform.position = new Vector3(x, obj.Transform.position.y, obj.Transform.position.z);
            }
            if (!ObjectObeysManipYConstraint(obj))
            {
                float y = obj.Constraints.UseLocalOriginalPositions ?
                    obj.Constraints.LocalOriginalPosInGlobal.y : obj.Constraints.OriginalPosition.y;
                obj.Transform.position = new Vector3( obj.Transform.position.x, y, obj.Transform.position.z);
            }
            if (!ObjectObeysManipZConstraint(obj))
            {
                float z = obj.Constraints.UseLocalOriginalPositions ?
                    obj.Constraints.LocalOriginalPosInGlobal.z : obj.Constraints.OriginalPosition.z;
                obj.Transform.position = new Vector3(obj.Transform.position.x, obj.Transform.position.y, z);
            }
        }
        if (obj.Constraints.HasRConstraint)
        {
            // Only locks are enforced here; angle limits are not checked, and limits alone never
            // trigger a reset.
            if (!ObjectObeysRotateXConstraint(obj))
            {
                float x = obj.Constraints.UseLocalOriginalPositions ?
                    obj.Constraints.LocalOriginalRotInGlobal.eulerAngles.x : obj.Constraints.OriginalRotationEuler.x;
                // Each snap rebuilds the rotation from current euler angles, so later axes read
                // angles already changed by earlier snaps.
                obj.Transform.rotation = Quaternion.Euler(x, obj.Transform.eulerAngles.y, obj.Transform.eulerAngles.z);
            }
            if (!ObjectObeysRotateYConstraint(obj))
            {
                float y = obj.Constraints.UseLocalOriginalPositions ?
                    obj.Constraints.LocalOriginalRotInGlobal.eulerAngles.y : obj.Constraints.OriginalRotationEuler.y;
                obj.Transform.rotation = Quaternion.Euler(obj.Transform.eulerAngles.x, y, obj.Transform.eulerAngles.z);
            }
            if (!ObjectObeysRotateZConstraint(obj))
            {
                float z = obj.Constraints.UseLocalOriginalPositions ?
                    obj.Constraints.LocalOriginalRotInGlobal.eulerAngles.z : obj.Constraints.OriginalRotationEuler.z;
                obj.Transform.rotation = Quaternion.Euler(obj.Transform.eulerAngles.x, obj.Transform.eulerAngles.y, z);
            }
        }
    }

    public static bool ObjectObeysManipXConstraint(IConstrainable obj)
    {
        // Position locks apply only in Pivot mode; in Centre mode a locked axis always counts as
        // obeyed.
        if (obj.Constraints.LockManipulationInX && obj.Constraints.PivotType == TransformConstraintHandler.PivotType.Pivot)
        {
            if (obj.Constraints.UseLocalOriginalPositions)
                return obj.Transform.position.x == obj.Constraints.LocalOriginalPosInGlobal.x;
            else
                return obj.Transform.position.x == obj.Constraints.OriginalPosition.x;
        }
        return true;
    }

    public static bool ObjectObeysManipYConstraint(IConstrainable obj)
    {
        if (obj.Constraints.LockManipulationInY && obj.Constraints.PivotType == TransformConstraintHandler.PivotType.Pivot)
        {
            if (obj.Constraints.UseLocalOriginalPositions)
                return obj.Transform.position.y == obj.Constraints.LocalOriginalPosInGlobal.y;
            else
                return obj.Transform.position.y == obj.Constraints.OriginalPosition.y;
        }
        return true;
    }

    public static bool ObjectObeysManipZConstraint(IConstrainable obj)
    {
        if (obj.Constraints.LockManipulationInZ && obj.Constraints.PivotType == TransformConstraintHandler.PivotType.Pivot)
        {
            if (obj.Constraints.UseLocalOriginalPositions)
                return obj.Transform.position.z == obj.Constraints.LocalOriginalPosInGlobal.z;
            else
                return obj.Transform.position.z == obj.Constraints.OriginalPosition.z;
        }
        return true;
    }

    public static bool ObjectObeysRotateXConstraint(IConstrainable obj)
    {
        if (obj.Constraints.LockRotationInX)
        {
            // Compares raw quaternion components rather than angles, so q and -q (the same
            // rotation) count as different.
            return obj.Transform.rotation.x == obj.Constraints.OriginalRotation.x;
        }
        return true;
    }

    public static bool ObjectObeysRotateYConstraint(IConstrainable obj)
    {
        if (obj.Constraints.LockRotationInY)
        {
            return obj.Transform.rotation.y == obj.Constraints.OriginalRotation.y;
        }
        return true;
    }

    public static bool ObjectObeysRotateZConstraint(IConstrainable obj)
    {
        if (obj.Constraints.LockRotationInZ)
        {
            return obj.Transform.rotation.z == obj.Constraints.OriginalRotation.z;
        }
        return true;
    }

    private void Awake()
    {
        _visualiser = GetComponent<RotationalLimitVisualiser>();
    }
}
