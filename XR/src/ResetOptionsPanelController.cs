/*
 * Three toggles choose which reset ResetComponentManager performs, and the chosen option's icon is
 * copied into a summary image. Start reads the manager's singleton, so that manager's Initialise
 * must already have run.
 */
using UnityEngine;
using UnityEngine.UI;

public class ResetOptionsPanelController : MonoBehaviour
{
    [SerializeField]
    private Toggle _rotationToggle = null;
    [SerializeField]
    private Toggle _positionToggle = null;
    [SerializeField]
    private Toggle _bothToggle = null;
    [SerializeField]
    private Image _rotationImage = null;
    [SerializeField]
    private Image _positionImage = null;
    [SerializeField]
    private Image _bothImage = null;
    [SerializeField]
    private Image _selectedImage = null;

    private ResetComponentManager _manager = null;

    private void Start()
    {
        _manager = ResetComponentManager.Instance;
        UpdateToggles();
    }

    public void SetResetOrientation()
    {
        _manager.SetMode(ResetComponentMode.ResetOrientation);
        _selectedImage.sprite = _rotationImage.sprite;
        UpdateToggles();
    }

    public void SetResetPosition()
    {
        _manager.SetMode(ResetComponentMode.ResetPosition);
        _selectedImage.sprite = _positionImage.sprite;
        UpdateToggles();
    }

    public void SetResetBoth()
    {
        _manager.SetMode(ResetComponentMode.ResetOrientationAndPosition);
        _selectedImage.sprite = _bothImage.sprite;
        UpdateToggles();
    }

    private void UpdateToggles()
    {
        var mode = _manager.Mode;
        // SetIsOnWithoutNotify matches all three toggles to the manager's mode without raising
        // their change events, so handlers wired to those toggles do not run again.
        _rotationToggle.SetIsOnWithoutNotify(mode == ResetComponentMode.ResetOrientation);
        _positionToggle.SetIsOnWithoutNotify(mode == ResetComponentMode.ResetPosition);
        _bothToggle.SetIsOnWithoutNotify(mode == ResetComponentMode.ResetOrientationAndPosition);
    }
}
