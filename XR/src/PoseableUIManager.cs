/*
 * UI for one poseable model. The pose dropdown forwards to PoseController.ChangePose, and the
 * panel can be maximised, minimised or deleted. Initialise shows the controls only to the session
 * presenter, or always when there is no network client, and follows presenter changes. While a
 * guide is loading it waits for GuidesManager, then shows itself only in author mode. OnDestroy
 * removes whichever subscriptions were made.
 */
using System.Collections;
using Tallafen.Guides;
using Tallafen.ProductionLayout;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

public class PoseableUIManager : MonoBehaviour
{
    [SerializeField] TMP_Dropdown _posesDropdown;
    [SerializeField] GameObject poseableUI;
    [SerializeField] GameObject maximizedPoseableUI;
    [SerializeField] GameObject minimizedPoseableUI;

    PoseController _poseController;

    /// <summary>
    /// _inSession and _isGuides record which event subscriptions OnDestroy must undo.
    /// </summary>
    bool _isHost;
    bool _inSession;
    bool _isGuides;

    public void OnPoseDropdownValueChanged(int poseIndex)
    {
        if (_poseController != null)
        {
            _poseController.ChangePose(poseIndex);
        }
    }

    public void SetUIVisibilityState(bool maximize)
    {
        minimizedPoseableUI.SetActive(!maximize);
        maximizedPoseableUI.SetActive(maximize);
    }

    public void EnsureCorrectDropdownItem(int index)
    {
        // Writes only on a real change, so no change event fires for the same value.
        if (_posesDropdown.value != index)
        {
            _posesDropdown.value = index;
        }
    }

    public void DeletePoseableModel()
    {
        LayoutBehaviour.Instance.DeleteComponentByInstance(_poseController.ComponentInstance, true, false);
    }

    private void HostChanged(bool isHost)
    {
        _isHost = isHost;

        poseableUI.SetActive(_isHost);
    }

    public void Initialise(PoseController poseController)
    {
        _poseController = poseController;

        // Turned on first, then HostChanged may hide it again for a client that is not the
        // presenter.
        poseableUI.SetActive(true);

        if (BaseNetworkClientMain.Instance != null)
        {
            _inSession = true;
            HostChanged(BaseNetworkClientMain.Instance.IsPresenter);
            BaseNetworkClientMain.Instance.OnPresenterStateChange += HostChanged;
        }
        else
        {
            // With no network client, this user is treated as the host.
            HostChanged(true);
        }

        if (VRStart.Instance != null && VRStart.Instance.IsLoadingGuide)
        {
            StartCoroutine(AwaitGuideLoad());
        }
    }

    private IEnumerator AwaitGuideLoad()
    {
        // Checks every frame until GuidesManager exists.
        yield return new WaitUntil(() => GuidesManager.Instance != null);

        GuidesManager.Instance.OnModeChange += OnGuidesModeChange;

        // Hidden whatever the current guide mode is, until the next mode change shows it in author
        // mode.
        gameObject.SetActive(false);

        _isGuides = true;
    }

    private void OnGuidesModeChange()
    {
        gameObject.SetActive(GuidesManager.Instance.IsAuthorMode);
    }

    private void OnDestroy()
    {
        if (_inSession)
        {
            BaseNetworkClientMain.Instance.OnPresenterStateChange -= HostChanged;
        }

        if (_isGuides && GuidesManager.Instance != null)
        {
            GuidesManager.Instance.OnModeChange -= OnGuidesModeChange;
        }
    }
}
