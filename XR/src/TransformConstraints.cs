/*
 * Holds the constraint state for one manipulable object: its starting pose in world space and
 * relative to a parent, per-axis locks on movement and rotation, per-axis rotation limits, a pivot
 * mode, and scale and section permissions. Callers change it through the setters and read it
 * through derived properties that combine the raw arrays into flags, such as whether any lock or
 * limit is active. Rotation limits are stored as degree offsets from the original rotation, with 0
 * and 360 as the unlimited pair. Only one axis keeps non-default limits at a time, because
 * limiting one axis resets the other two.
 */
using UnityEngine;

public class TransformConstraints
{
    public Transform Parent { get; private set; }
    public Vector3 OriginalPosition { get; }
    public Quaternion OriginalRotation { get; }
    /// <summary>
    /// Normalizes before reading the Euler angles, so a quaternion that has drifted from unit
    /// length still converts cleanly.
    /// </summary>
    public Vector3 OriginalRotationEuler { get { return OriginalRotation.normalized.eulerAngles; } }
    public Vector3 LocalOriginalPosition { get; }
    public Quaternion LocalOriginalRotation { get; }
    /// <summary>
    /// The world pose is rebuilt from the stored local pose through the current parent on every
    /// read, so it follows the parent when it moves or when SetParent swaps it; both properties
    /// need Parent to be set.
    /// </summary>
    public Vector3 LocalOriginalPosInGlobal { get { return Parent.TransformPoint(LocalOriginalPosition); } }
    public Quaternion LocalOriginalRotInGlobal { get { return Parent.rotation * LocalOriginalRotation; } }
    public bool HasConstraint { get { return HasMConstraint || HasRConstraint || HasRotationalLimits;} }
    public bool HasMConstraint { get { return LockManipulationInX || LockManipulationInY || LockManipulationInZ; } }
    /// <summary>
    /// Pivot mode counts as a rotation constraint, so when no lock or limit is set only the default
    /// Centre leaves this false.
    /// </summary>
    public bool HasRConstraint { get { return HasRotationalLimits || HasRotationalLock || PivotType != TransformConstraintHandler.PivotType.Centre; } }
    public bool HasRotationalLock { get { return LockRotationInX || LockRotationInY || LockRotationInZ; } }
    public bool HasRotationalLimits { get { return LimitRotationInX || LimitRotationInY || LimitRotationInZ; } }
    /// <summary>
    /// Chooses whether callers compare against the parent-relative start (LocalOriginalPosInGlobal
    /// and LocalOriginalRotInGlobal) or the fixed world start.
    /// </summary>
    public bool UseLocalOriginalPositions;
    public TransformConstraintHandler.PivotType PivotType { get; private set; }
    public bool LockRotationInX { get { return _rotationLocks[0]; } }
    public bool LockRotationInY { get { return _rotationLocks[1]; } }
    public bool LockRotationInZ { get { return _rotationLocks[2]; } }
    /// <summary>
    /// An axis counts as limited as soon as either bound leaves its default, so 0..180 and 10..360
    /// both count; only 0..360 means free rotation.
    /// </summary>
    public bool LimitRotationInX { get { return _rotationLimits[0, 0] != 0 || _rotationLimits[0, 1] != 360; } }
    public bool LimitRotationInY { get { return _rotationLimits[1, 0] != 0 || _rotationLimits[1, 1] != 360; } }
    public bool LimitRotationInZ { get { return _rotationLimits[2, 0] != 0 || _rotationLimits[2, 1] != 360; } }
    public bool LockManipulationInX { get { return _manipulationLocks[0]; } }
    public bool LockManipulationInY { get { return _manipulationLocks[1]; } }
    public bool LockManipulationInZ { get { return _manipulationLocks[2]; } }
    public bool CanScale { get { return _canScale; } }
    public bool CanSection { get { return _canSection; } }
    /// <summary>
    /// Adds the offset to the original Euler angle without wrapping: original 350 with a max offset
    /// of 30 gives 380, and original 10 with a min offset of -20 gives -10. Readers must fold these
    /// values back into 0..360.
    /// </summary>
    public float GlobalMinXRotation { get { return OriginalRotation.eulerAngles.x + _rotationLimits[0, 0]; } }
    public float GlobalMaxXRotation { get { return OriginalRotation.eulerAngles.x + _rotationLimits[0, 1]; } }
    public float GlobalMinYRotation { get { return OriginalRotation.eulerAngles.y + _rotationLimits[1, 0]; } }
    public float GlobalMaxYRotation { get { return OriginalRotation.eulerAngles.y + _rotationLimits[1, 1]; } }
    public float GlobalMinZRotation { get { return OriginalRotation.eulerAngles.z + _rotationLimits[2, 0]; } }
    public float GlobalMaxZRotation { get { return OriginalRotation.eulerAngles.z + _rotationLimits[2, 1]; } }
    public float LocalMinXRotation { get { return _rotationLimits[0, 0]; } }
    public float LocalMaxXRotation { get { return _rotationLimits[0, 1]; } }
    public float LocalMinYRotation { get { return _rotationLimits[1, 0]; } }
    public float LocalMaxYRotation { get { return _rotationLimits[1, 1]; } }
    public float LocalMinZRotation { get { return _rotationLimits[2, 0]; } }
    public float LocalMaxZRotation { get { return _rotationLimits[2, 1]; } }

    /// <summary>
    /// In all three arrays, indices 0, 1 and 2 are the X, Y and Z axes; each limit row holds the
    /// min offset and then the max offset, in degrees.
    /// </summary>
    private bool[] _manipulationLocks = new bool[3];
    private bool[] _rotationLocks = new bool[3];
    private float[,] _rotationLimits = new float[3, 2] { { 0, 360 }, { 0, 360 }, { 0, 360 } };
    private bool _canScale = true;
    private bool _canSection = true;

    public TransformConstraints(Vector3 globalStartingPos, Quaternion globalStartingRot, Transform parent, Vector3 localStartingPos, Quaternion localStartingRot)
    {
        Parent = parent;
        OriginalPosition = globalStartingPos;
        OriginalRotation = globalStartingRot;
        LocalOriginalPosition = localStartingPos;
        LocalOriginalRotation = localStartingRot;
        // New constraints start with no locks, no limits and the Centre pivot, so HasConstraint
        // begins false.
        PivotType = TransformConstraintHandler.PivotType.Centre;
    }

    /// <summary>
    /// Each min is set before its max, so a min of 0 written while the old max is still non-default
    /// can reset the other axes. The later calls set those axes to defaults anyway, so every axis
    /// ends at 0..360.
    /// </summary>
    public void ResetConstraints()
    {
        SetPivotType(TransformConstraintHandler.PivotType.Centre);
        LockManipulation(false, false, false);
        LockRotation(false, false, false);
        SetXAxisMinLimit(0);
        SetXAxisMaxLimit(360);
        SetYAxisMinLimit(0);
        SetYAxisMaxLimit(360);
        SetZAxisMinLimit(0);
        SetZAxisMaxLimit(360);
    }

    public void SetParent(Transform parent)
    {
        Parent = parent;
    }

    /// <summary>
    /// Replaces the whole array, so all three axes are set together.
    /// </summary>
    public void LockManipulation(bool xAxis, bool yAxis, bool zAxis)
    {
        _manipulationLocks = new bool[3] { xAxis, yAxis, zAxis };
    }

    public void ConstrainXAxisManipulation(bool isLocked)
    {
        _manipulationLocks[0] = isLocked;
    }

    public void ConstrainYAxisManipulation(bool isLocked)
    {
        _manipulationLocks[1] = isLocked;
    }

    public void ConstrainZAxisManipulation(bool isLocked)
    {
        _manipulationLocks[2] = isLocked;
    }

    public void LockRotation(bool xAxis, bool yAxis, bool zAxis)
    {
        _rotationLocks = new bool[3] { xAxis, yAxis, zAxis };
    }

    /// <summary>
    /// Toggling the lock either way also returns this axis's limits to 0..360.
    /// </summary>
    public void ConstrainXAxisRotation(bool isLocked)
    {
        _rotationLocks[0] = isLocked;
        // Set limits back to default
        SetXAxisMinLimit(0);
        SetXAxisMaxLimit(360);
    }

    public void ConstrainYAxisRotation(bool isLocked)
    {
        _rotationLocks[1] = isLocked;
        // Set limits back to default
        SetYAxisMinLimit(0);
        SetYAxisMaxLimit(360);
    }

    public void ConstrainZAxisRotation(bool isLocked)
    {
        _rotationLocks[2] = isLocked;
        // Set limits back to default
        SetZAxisMinLimit(0);
        SetZAxisMaxLimit(360);
    }

    /// <summary>
    /// If the new value leaves X limited, the Y and Z limits return to 0..360; writing X back to
    /// its defaults leaves the other axes untouched.
    /// </summary>
    public void SetXAxisMinLimit(float min)
    {
        _rotationLimits[0, 0] = min;
        if (LimitRotationInX)
        {
            // Remove the other axis' constraints
            DisallowOtherAxisLimits(TransformConstraintHandler.Axis.X);
        }
    }
    public void SetXAxisMaxLimit(float max)
    {
        _rotationLimits[0, 1] = max;
        if (LimitRotationInX)
        {
            // Remove the other axis' constraints
            DisallowOtherAxisLimits(TransformConstraintHandler.Axis.X);
        }
    }
    public void SetYAxisMinLimit(float min)
    {
        _rotationLimits[1, 0] = min;
        if (LimitRotationInY)
        {
            // Remove the other axis' constraints
            DisallowOtherAxisLimits(TransformConstraintHandler.Axis.Y);
        }
    }
    public void SetYAxisMaxLimit(float max)
    {
        _rotationLimits[1, 1] = max;
        if (LimitRotationInY)
        {
            // Remove the other axis' constraints
            DisallowOtherAxisLimits(TransformConstraintHandler.Axis.Y);
        }
    }
    public void SetZAxisMinLimit(float min)
    {
        _rotationLimits[2, 0] = min;
        if (LimitRotationInZ)
        {
            // Remove the other axis' constraints
            DisallowOtherAxisLimits(TransformConstraintHandler.Axis.Z);
        }
    }
    public void SetZAxisMaxLimit(float max)
    {
        _rotationLimits[2, 1] = max;
        if (LimitRotationInZ)
        {
            // Remove the other axis' constraints
            DisallowOtherAxisLimits(TransformConstraintHandler.Axis.Z);
        }
    }

    public void SetScalingAllowed(bool isAllowed)
    {
        _canScale = isAllowed;
    }

    public void SetSectioningAllowed(bool isAllowed)
    {
        _canSection = isAllowed;
    }

    public void SetPivotType(TransformConstraintHandler.PivotType type)
    {
        PivotType = type;
    }

    /// <summary>
    /// Writes the array directly instead of going through the setters, so the reset cannot call
    /// back into this method.
    /// </summary>
    private void DisallowOtherAxisLimits(TransformConstraintHandler.Axis axis)
    {
        switch (axis)
        {
            case TransformConstraintHandler.Axis.X:
                _rotationLimits[1, 0] = 0;
                _rotationLimits[1, 1] = 360;
                _rotationLimits[2, 0] = 0;
                _rotationLimits[2, 1] = 360;
                break;
            case TransformConstraintHandler.Axis.Y:
                _rotationLimits[0, 0] = 0;
                _rotationLimits[0, 1] = 360;
                _rotationLimits[2, 0] = 0;
                _rotationLimits[2, 1] = 360;
                break;
            case TransformConstraintHandler.Axis.Z:
                _rotationLimits[0, 0] = 0;
                _rotationLimits[0, 1] = 360;
                _rotationLimits[1, 0] = 0;
                _rotationLimits[1, 1] = 360;
                break;
        }
    }
}
