// Stands in for the anaglyph (red/cyan) 3D image effect asset on the main camera, written from its
// callers: it keeps the eye separation and focal distance that the controls change; rendering is
// the engine's, so nothing is drawn here.
using UnityEngine;

/// <summary>
/// The anaglyph image effect's eye separation and focal distance.
/// </summary>
public class AnaglyphizerC : MonoBehaviour
{
    [SerializeField]
    private float _eyeDistance = 0.06f;
    [SerializeField]
    private float _focalDistance = 3.0f;

    public float EyeDistance => _eyeDistance;
    public float FocalDistance => _focalDistance;

    /// <summary>
    /// Widens (positive) or narrows (negative) the eye separation, never below zero.
    /// </summary>
    public void ChangeEyeDistance(float delta)
    {
        _eyeDistance = Mathf.Max(0.0f, _eyeDistance + delta);
    }

    /// <summary>
    /// Moves the focal plane away (positive) or closer (negative), never below zero.
    /// </summary>
    public void ChangeFocalDistance(float delta)
    {
        _focalDistance = Mathf.Max(0.0f, _focalDistance + delta);
    }
}
