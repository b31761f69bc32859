/*
 * Drives the animations panel through three states, which are an overview list of preview rows,
 * the controls for one animation, and an empty "No Animations" view. SetInterfaceState switches
 * the sub-panels, the back button and the title together. Adding and removing controllers goes
 * through the base overview's row dictionary. This class also moves between states and detaches
 * the single-animation panel when its animation is removed. Initialise subscribes to the manager's
 * in-control event, and the destroy hook on the panel behaviour unsubscribes it again.
 */
using Tallafen.Guides;
using TMPro;
using UnityEngine;
using UnityEngine.Assertions;
using XR.External;
using XR.General;

namespace XR.Animation
{
public class AnimationInterfacePanel : BaseAnimationOverview
{
    /// <summary>
    /// Overview shows the row list, SingleAnimationControl shows one animation's controls plus the
    /// back button, and NoAnimations shows neither panel.
    /// </summary>
    private enum InterfaceState
    {
        Overview,
        SingleAnimationControl,
        NoAnimations,
    }

    [SerializeField] protected AnimationInterfacePanelBehaviour _panelBehaviour = default;

    [Header("General Panel Interface Elements")]
    [SerializeField] private TextMeshProUGUI _titleText = null;
    [SerializeField] private GameObject      _backButton = null;
    [SerializeField] private GameObject      _minimiseButton = null;
    [SerializeField] private GameObject      _animationsOverviewPanel = null;

    [Header("Single Animation Control Panel")]
    [SerializeField] private SingleAnimationControlPanel _singleAnimationControlPanel = null;

    [Header("Overlay Panels")]
    [SerializeField] private ProgressPanelViewModel _progressPanel = default;
    [SerializeField] private ErrorPanelViewModel _errorPanel = default;

    /// <summary>
    /// The panel starts empty, but Initialise moves it to Overview even when no rows exist yet.
    /// </summary>
    private InterfaceState _currentInterfaceState = InterfaceState.NoAnimations;
    private IAnimationController _currentAnimation;

    public ProgressPanelViewModel ProgressPanelVM => _progressPanel;
    public ErrorPanelViewModel ErrorPanelVM => _errorPanel;

    public override void Initialise(AnimationManager animManager)
    {
        _panelBehaviour.Initialise();
        // Registering this hook makes destroying the panel behaviour also remove this panel's
        // in-control subscription.
        _panelBehaviour.PanelDestroyed = DestroyPanel;
        base.Initialise(animManager);
        _animationManager.InControlStatusChanged += InControlStatusChangedHandler;
        // Calling the handler once with the current status sets the control-all buttons right away
        // instead of waiting for the first change.
        InControlStatusChangedHandler(_animationManager.IsInControl);

        SetInterfaceState(InterfaceState.Overview);
    }

    protected void SetPanelIsShowing(bool enabled)
    {
        _panelBehaviour.SetPanelIsShowing(enabled);
    }


    protected virtual void DestroyPanel()
    {
        if (_animationManager)
        {
            _animationManager.InControlStatusChanged -= InControlStatusChangedHandler;
        }
    }

#region IAnimationUI
    public override bool AddAnimationExperienceManager(IAnimationController animTallafen)
    {
        if (!base.AddAnimationExperienceManager(animTallafen))
        {
            return false;
        }

        // Only the empty state is left here, so an open single-animation view is not interrupted
        // by a new animation.
        if (_currentInterfaceState == InterfaceState.NoAnimations)
        {
            SetInterfaceState(InterfaceState.Overview);
        }

        return true;
    }

    public override bool RemoveAnimationExperienceManager(IAnimationController animTallafen)
    {
        // If the removed controller is the one shown in the control panel, its handlers are
        // detached first and the view returns to the overview.
        if (_singleAnimationControlPanel.CurrentAnimationExperience == animTallafen)
        {
            _singleAnimationControlPanel.UnlinkCurrentAnimation();
            SetInterfaceState(InterfaceState.Overview);
        }

        if (_instantiatedPreviewRows.ContainsKey(animTallafen))
        {
            // This unsubscribes the row from its controller's events before the base class
            // destroys the row's GameObject.
            _instantiatedPreviewRows[animTallafen].DestroyPreviewRow();
        }

        // The base returns false both when no row was found and when the last row was just
        // removed. For example, removing the only row leaves a count of 0, so the panel shows
        // NoAnimations and returns false even though the removal succeeded.
        if (!base.RemoveAnimationExperienceManager(animTallafen))
        {
            SetInterfaceState(InterfaceState.NoAnimations);
            return false;
        }

        return true;
    }

    public override void AnimationRowSelected(IAnimationController animation)
    {
        // This is stored before the state change because the SingleAnimationControl title is read
        // from it.
        _currentAnimation = animation;
        _singleAnimationControlPanel.DisplayAnimation(animation);
        SetInterfaceState(InterfaceState.SingleAnimationControl);
    }
#endregion

    public void SetMinimiseButtonActive(bool active)
    {
        _minimiseButton.SetActive(active);
    }

    private void SetInterfaceState(InterfaceState state)
    {
        _currentInterfaceState = state;
        // Each sub-panel is active only in its own state, and the back button only appears in the
        // single-animation view.
        _animationsOverviewPanel.SetActive(_currentInterfaceState == InterfaceState.Overview);
        _singleAnimationControlPanel.gameObject.SetActive(_currentInterfaceState == InterfaceState.SingleAnimationControl);
        _backButton.gameObject.SetActive(state == InterfaceState.SingleAnimationControl);

        switch (state)
        {
            case InterfaceState.NoAnimations:
            {
                SetTitleText("No Animations");
            }
                break;
            case InterfaceState.SingleAnimationControl:
            {
                SetTitleText(_currentAnimation.ModelDisplayName);
            }
                break;
            case InterfaceState.Overview:
            {
                SetTitleText("Animations");
            }
                break;
        }
    }

    public void SetTitleText(string titleText)
    {
        _titleText.text = titleText;
    }

    /// <summary>
    /// This returns to the list but leaves the control panel linked to its animation until the next
    /// DisplayAnimation or removal.
    /// </summary>
    public void OnBackButtonPressed()
    {
        SetInterfaceState(InterfaceState.Overview);
    }
    
    
}
}
