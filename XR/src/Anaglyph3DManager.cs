/*
 * Switches the main camera between normal rendering and an anaglyph effect component, driven by a
 * toggle event from the gesture manager. SetAnaglyphMode is where the effect is enabled, the
 * camera's clear flags and culling mask are changed, and the effect's eye-separation and
 * focal-distance handlers are subscribed or unsubscribed. Start needs Camera.main and
 * BaseGestureManager.Instance to exist.
 */
using UnityEngine;
using XR.General;

public class Anaglyph3DManager : MonoBehaviour
{
    public static Anaglyph3DManager Instance;
    [SerializeField] private AnaglyphizerC _anaglyph3D;
    
    private Camera _mainCamera;
    private LayerMask _mainCamCullingMask;
    
    private void Awake()
    {
        Instance = this;
    }
    
    void Start()
    {
        BaseGestureManager.Instance.ToggleAnaglyph3DButtonPressed += ToggleAnaglyph3DMode;

        _mainCamera = Camera.main;
        // The mask is captured once here. Leaving anaglyph mode restores it together with the skybox
        // clear.
        _mainCamCullingMask = _mainCamera.cullingMask;
        
        // Starts in normal mode; removing a delegate that was never added is a no-op in C#, so
        // this first unsubscribe does nothing.
        SetAnaglyphMode(false);
    }
    
    private void OnDestroy()
    {
        BaseGestureManager.Instance.ToggleAnaglyph3DButtonPressed -= ToggleAnaglyph3DMode;
    }

    private void ToggleAnaglyph3DMode()
    {
        _anaglyph3D.enabled = !_anaglyph3D.enabled;
        SetAnaglyphMode(_anaglyph3D.enabled);
    }
    
    /// <summary>
    /// Sets Anaglyph 3D mode
    /// </summary>
    public void SetAnaglyphMode(bool enabled)
    {
        if (_anaglyph3D != null)
        {
            _anaglyph3D.enabled = enabled;
            _mainCamera.clearFlags = enabled ? CameraClearFlags.Nothing : CameraClearFlags.Skybox;
            // While enabled the camera draws no layers (mask 0) and keeps the previous frame's
            // buffer.
            _mainCamera.cullingMask = enabled ? 0 : _mainCamCullingMask.value;
            OnAnaglyph3DModeChanged(_anaglyph3D.enabled);
        }
    }

    private void OnAnaglyph3DModeChanged(bool newState)
    {
        if (newState)
        {
            BaseGestureManager.Instance.EyeSeparationChanged += _anaglyph3D.ChangeEyeDistance;
            BaseGestureManager.Instance.FocalDistanceChanged += _anaglyph3D.ChangeFocalDistance;
        }
        else
        {
            BaseGestureManager.Instance.EyeSeparationChanged -= _anaglyph3D.ChangeEyeDistance;
            BaseGestureManager.Instance.FocalDistanceChanged -= _anaglyph3D.ChangeFocalDistance;
        }
    }
}
