/*
 * Drives the pose of a poseable model. Initialise runs once: it links the UI manager, the layout
 * record for this component instance and the layout action listener, then applies the starting
 * pose. ChangePose applies a new index through SetPose. SetPose sets the animator's PoseIndex, the
 * stored layout Pose and the dropdown. ChangePose also reports the change to the listener when
 * this client is the presenter.
 */
using TMPro;
using UnityEngine;
using Tallafen.ProductionLayout;

public class PoseController : MonoBehaviour
{
    [SerializeField] PoseableUIManager _uiManager;
    [SerializeField] Animator animator;

    public ComponentInstance ComponentInstance
    {
        get
        {
            if (_componentInstance == null)
            {
                // Looked up once, starting at the parent, so a ComponentInstance on this object
                // itself is not found.
                _componentInstance = transform.parent.GetComponentInParent<ComponentInstance>();
            }
            return _componentInstance;
        }
    }

    private bool _hasInitialised;
    private int _currentPoseIndex;
    private ILayoutActionListener _layoutActionListener;
    private LayoutComponentPoseable _linkedLayoutComponent;
    private ComponentInstance _componentInstance;

    public void Initialise(int initialPose)
    {
        if (!_hasInitialised)
        {
            _uiManager.Initialise(this);

            _linkedLayoutComponent = BaseComponentManager.Instance.GetLayoutDataById(ComponentInstance.InstanceId) as LayoutComponentPoseable;

            _layoutActionListener = ApplicationManager.Instance.LayoutActionListener;

            // _currentPoseIndex starts at 0, so an initial pose of 0 is skipped: the animator,
            // layout record and dropdown are left as they are.
            ChangePose(initialPose);
            
            _hasInitialised = true;
        }
        else
        {
            Debug.LogWarning("PoseController has already initialised");
        }
    }
    
    public void SetPose(int index)
    {
        animator.SetInteger("PoseIndex", index);
        // Stored as text, so index 3 becomes "3".
        _linkedLayoutComponent.Pose = index.ToString();
        _uiManager.EnsureCorrectDropdownItem(index);
    }

    public void ChangePose(int index)
    {
        // Choosing the index already in use does nothing, so there is no repeat broadcast.
        if (_currentPoseIndex != index)
        {
            _currentPoseIndex = index;
            SetPose(_currentPoseIndex);
            
            // Only the presenter broadcasts, and calling SetPose directly never broadcasts.
            if (_layoutActionListener != null && BaseNetworkClientMain.Instance.IsPresenter)
            {
                _layoutActionListener.PoseablePoseChange(ComponentInstance.InstanceId, _currentPoseIndex);
            }
        }
    }
}
