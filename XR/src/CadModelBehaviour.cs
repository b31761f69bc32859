/*
 * Keeps a CAD model container's transform in step across the session and loads models for an
 * experience. A client that is both hosting and holding authority samples the container every
 * sixth frame and sends its local pose, only when changed, through the CADModelNetworkBehaviour on
 * the same object. Any other client stores poses received through SetTransform and eases the
 * container toward them each frame, then refreshes the section box. Loading first checks a feature
 * licence for the experience type, then parses the model and extra experience ids, starts the
 * experience and decides whether a full state request is made. Initialise must run before Update,
 * because Update reads the container.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XR.General;
using XRServer;

public class CadModelBehaviour : MonoBehaviour, ICADModel
{
    /// <summary>
    /// Frames between transform checks while hosting; at 60 fps a change is sent at most ten times
    /// a second.
    /// </summary>
    const int UPDATE_FRAMES = 6;

    CADModelNetworkBehaviour _modelNetworkBehaviour;

    Transform _modelContainer;
    Quaternion _rotation = Quaternion.identity;
    Vector3 _position = Vector3.zero;
    /// <summary>
    /// Target scale for non-hosting clients. Only the x scale is sent, and SetTransform writes that
    /// one value to all three axes.
    /// </summary>
    Vector3 _scale = new(1f, 1f, 1f);

    /// <summary>
    /// Counts down to the next check. Starting at 1 makes the first hosting frame check at once,
    /// then every sixth frame.
    /// </summary>
    int _updateFrame = 1;
    Vector3 _positionVel = Vector3.zero;
    Vector3 _scaleVel = Vector3.zero;

    /// <summary>
    /// Last pose sent, starting at zero with scale 0, so the first check sends unless the container
    /// sits at the origin with zero rotation and scale 0.
    /// </summary>
    Vector3 _lastPositionSent = Vector3.zero;
    Vector3 _lastRotationSent = Vector3.zero;
    float _lastScaleSent = 0;

    SectionBoxUpdater _sectionBoxUpdater;

    public string SelectedComponent => _modelNetworkBehaviour.SelectedComponent;

    public bool IsHosting { get; set; } = false;

    public void Initialise(Transform modelContainer, SectionBoxUpdater sectionBoxUpdater)
    {
        Debug.Log($"CadModelBehaviour.Initialise({modelContainer}, {sectionBoxUpdater})");

        _modelContainer = modelContainer;
        _sectionBoxUpdater = sectionBoxUpdater;
    }

    public void SelectComponent(string instanceName)
    {
        _modelNetworkBehaviour.ComponentSelectServerRpc(instanceName);
    }

    /// <summary>
    /// Clears the loaded flag before starting the coroutine, so the application reads as loading
    /// throughout the licence check.
    /// </summary>
    public void LoadModel(ExperienceType tallafenType, string[] additionalExperienceIds, string modelId, string tallafenId, bool useLayoutHeightOffset)
    {
        ApplicationManager.Instance.IsEverythingLoaded = false;

        StartCoroutine(LoadModelIfLicensed(tallafenType, additionalExperienceIds, modelId, tallafenId, useLayoutHeightOffset));
    }

    private IEnumerator LoadModelIfLicensed(ExperienceType tallafenType, string[] additionalExperienceIds, string modelId, string tallafenId, bool useLayoutHeightOffset)
    {
        // Only experience types other than None need a licence. The check coroutine finishes
        // before IsValid is read. On failure, the error panel's action exits the session and
        // nothing is loaded.
        if (tallafenType != ExperienceType.None)
        {
            Debug.Log($"[CadModel] LoadModelIfLicensed: checking out license for {tallafenType}...");

            yield return StartCoroutine(BaseLicensingManager.Instance.CheckFeatureLicenseByExperience(tallafenType));

            if (!BaseLicensingManager.Instance.IsValid)
            {
                MultiUserManager.Instance.ShowErrorPanelMessage("Experience License Check", BaseLicensingManager.Instance.Error, false, MultiUserManager.Instance.ExitSession);
                yield break;
            }

            Debug.Log($"[CadModel] LoadModelIfLicensed: ...got license - loading model {modelId}...");
        }
        // Each extra id must be a GUID string; otherwise Guid's constructor throws
        // FormatException, ending the coroutine before the model loads.
        List<Guid> _additional = new();
        if (additionalExperienceIds != null && additionalExperienceIds.Length > 0)
        {
            for (int i = 0; i < additionalExperienceIds.Length; i++)
            {
                _additional.Add(new Guid(additionalExperienceIds[i]));
            }
        }
        LoadModel(modelId, _additional);
        // The experience starts even when modelId is empty, as long as an experience behaviour has
        // been registered.
        if (NetworkClientMain.Instance.ExperienceBehaviour != null)
        {
            NetworkClientMain.Instance.ExperienceBehaviour.StartExperience(tallafenType, tallafenId, useLayoutHeightOffset);
        }
        else
        {
            System.Console.WriteLine("[CadModel] LoadModelIfLicensed: NetworkClientMain.Instance.ExperienceBehaviour is null");
        }

        // Factory layout, design review and layout skip the full state request; every other type,
        // None included, asks for it. The call is made only when a model id was given, and passing
        // false also cancels a stored request.
        bool requestState = false;
        switch (tallafenType)
        {
            case ExperienceType.FactoryLayout:
                break;

            case ExperienceType.DesignReview:
                break;

            case ExperienceType.Layout:
                break;

            default:
                requestState = true;
                break;
        }

        if (NetworkClientMain.Instance != null)
        {
            if (!string.IsNullOrEmpty(modelId))
            {
                NetworkClientMain.Instance.RequestState(requestState);
            }
        }

        yield return null;
    }

    /// <summary>
    /// An empty id loads nothing but still leaves IsEverythingLoaded false. Otherwise the id is
    /// parsed, throwing on a bad GUID, and MultiUserManager's load coroutine runs on this
    /// component.
    /// </summary>
    void LoadModel(string modelId, List<Guid> additiveExperience)
    {
        ApplicationManager.Instance.IsEverythingLoaded = false;
        if (!string.IsNullOrEmpty(modelId))
        {
            var id_ = new Guid(modelId);
            StartCoroutine(MultiUserManager.Instance.LoadModel(id_, additiveExperience));
        }
    }

    /// <summary>
    /// Pose received from the server. It is ignored on the object holding authority, so that
    /// object's container is not pulled back by its own updates. Elsewhere it is stored as the
    /// target that Update eases toward.
    /// </summary>
    public void SetTransform(Vector3 position, Vector3 rotation, float scale)
    {
        if (!gameObject.HasAuthority())
        {
            Debug.Log($"[CadModelBehaviour] SetTransform  position={position}");
            _position = position;
            _rotation = Quaternion.Euler(rotation);
            _scale.x = scale;
            _scale.y = scale;
            _scale.z = scale;
        }
    }

    public void RefreshTransform()
    {
        _modelNetworkBehaviour.RefreshTransform();
    }
    
    public void ComponentHidden(string instaneName)
    {
        ApplicationManager.Instance.ComponentHidden(instaneName);
    }

    public void ComponentShown(string instaneName)
    {
        ApplicationManager.Instance.ComponentShown(instaneName);
    }

    public void ComponentAllShown()
    {
        ApplicationManager.Instance.ComponentAllShown();
    }

    public void ComponentSelected(string instaneName)
    {
        ApplicationManager.Instance.ComponentSelected(instaneName);
    }

    void Awake()
    {
        _modelNetworkBehaviour = GetComponent<CADModelNetworkBehaviour>();
    }

    /// <summary>
    /// Once the client is no longer connected, the component disables itself, which ends both
    /// sending and smoothing.
    /// </summary>
    void Update()
    {
        if (!NetworkClientMain.Instance.IsConnected)
        {
            enabled = false;
            return;
        }
        if (IsHosting && gameObject.HasAuthority())
        {
            if (--_updateFrame == 0)
            {
                _updateFrame = UPDATE_FRAMES;
                var localPos = _modelContainer.localPosition;
                var localRotEuler = _modelContainer.localRotation.eulerAngles;
                var localScale = _modelContainer.localScale.x;

                // The comparison is exact, so any float change, however small, triggers a send at
                // the next check.
                if (localPos != _lastPositionSent || localRotEuler != _lastRotationSent || localScale != _lastScaleSent)
                {
                    Debug.Log($"[CadModel] Sending transform ({localPos})");
                    _lastPositionSent = localPos;
                    _lastRotationSent = localRotEuler;
                    _lastScaleSent = localScale;
                    _modelNetworkBehaviour.SetTransformServerRpc(localPos, localRotEuler, localScale);
                }
            }
        }
        else
        {
            // SmoothDamp closes most of the gap in about 0.1 s. Rotation moves 20 × deltaTime of
            // the remaining angle each frame: about a third at 60 fps, and at 20 fps or slower the
            // factor reaches 1 and it snaps.
            _modelContainer.localPosition = Vector3.SmoothDamp(_modelContainer.localPosition, _position, ref _positionVel, 0.1f);
            _modelContainer.localRotation = Quaternion.Lerp(_modelContainer.localRotation, _rotation, Time.deltaTime * 20);
            _modelContainer.localScale = Vector3.SmoothDamp(_modelContainer.localScale, _scale, ref _scaleVel, 0.1f);

            if (_sectionBoxUpdater != null)
            {
                _sectionBoxUpdater.UpdateSectioning();
            }
        }
    }
}
