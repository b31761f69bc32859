/*
 * Shows a timed confirmation prompt for unlocking a layout component or a group of components.
 * ShowPrompt fills the header and image from the component or its group count, resets the timer
 * and activates the object. Update drains the progress bar and cancels once _promptTimeoutLength
 * seconds pass or path recording starts. ConfirmUnlock asks LayoutBehaviour to unlock the single
 * component or its group, and CancelUnlock just closes the prompt. A locked-state handler
 * subscribed in Awake also closes the prompt when the shown component becomes unlocked by other
 * means.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Tallafen.ProductionLayout;
using XR.General;
using Solrelia.PathAnalysis;

public class UnlockPromptQuestionManager : MonoBehaviour
{
    [Header("Layout Behaviour")]
    [SerializeField]
    private LayoutBehaviour _layoutBehaviour;

    [Header("Path Analysis Manager")]
    [SerializeField]
    private PathAnalysisManager _pathAnalysisManager;

    [Header("Progress Bar")]
    [SerializeField]
    private ProgressBarDisplay _progressBar;

    [Header("Timeout Duration")]
    [SerializeField]
    private float _promptTimeoutLength = 15f;

    [Header("Header")]
    [SerializeField]
    private TextMeshProUGUI _headerText;

    [Header("Content")]
    [SerializeField]
    private Image _componentImage;
    [SerializeField]
    private Sprite _defaultImage;
    [SerializeField]
    private Sprite _groupedComponentImage;
    [SerializeField]
    private GameObject _singleComponentMessage;
    [SerializeField]
    private GameObject _groupedComponentMessage;

    private ComponentInstance _componentInstance;
    /// <summary>
    /// True while the prompt is open; Update does nothing when it is false.
    /// </summary>
    private bool _promptPending;
    private float _currentRequestTime;

    public static UnlockPromptQuestionManager Instance
    {
        get;
        private set;
    }

    /// <summary>
    /// Display is blocked only while a path-analysis recording is running; with no manager assigned
    /// it is always allowed.
    /// </summary>
    private bool IsPromptDisplayPossible
    {
        get
        {
            if (_pathAnalysisManager != null && _pathAnalysisManager.IsRecordingInProgress)
            {
                return false;
            }
            return true;
        }
    }

    public void ShowPrompt(ComponentInstance componentInstance)
    {
        // Requests made during a recording are ignored, and nothing is shown.
        if(!IsPromptDisplayPossible)
        {
            return;
        }
        _currentRequestTime = 0;
        SetPromptDisplay(componentInstance);
        // The bar starts full and falls toward 0 as time runs out.
        _progressBar.SetProgress(1);
        ShowPrompt();
    }

    public void ConfirmUnlock()
    {
        // Any GroupedComponent makes this a group unlock, even a group of one, which is displayed
        // as a single component.
        GroupedComponent groupedComponent = _componentInstance.GetComponent<GroupedComponent>();
        bool grouped = groupedComponent != null;
        // The group index and the id are read before ClosePrompt clears _componentInstance.
        int id = grouped ? groupedComponent.GroupedIndex : _componentInstance.InstanceId;
        ClosePrompt();

        if (grouped)
        {
            LayoutBehaviour.Instance.ComponentGroupUnlock(id);
        }
        else
        {
            LayoutBehaviour.Instance.ComponentUnlocked(id);
        }
    }

    public void CancelUnlock()
    {
        ClosePrompt();
    }

    private void SetPromptDisplay(ComponentInstance componentInstance)
    {
        _componentInstance = componentInstance;
        bool grouped = false;

        GroupedComponent groupedComponent = _componentInstance.GetComponent<GroupedComponent>();
        grouped = groupedComponent != null;
        if (grouped)
        {
            // A group with only one member is shown with the single-component layout.
            grouped = GroupingManager.Instance.GetGroupedCollectionCount(groupedComponent.GroupedIndex) > 1;
        }

        if (grouped)
        {
            // A group of 3 gives "Unlock 3 Components?".
            _headerText.text = string.Format("Unlock {0} Components?", GroupingManager.Instance.GetGroupedCollectionCount(groupedComponent.GroupedIndex));
            _componentImage.sprite = _groupedComponentImage;
        }
        else
        {
            _headerText.text = "Unlock " + _componentInstance.CADFile.Name + "?";
            if (_componentInstance.CADFile.HasImage)
            {
                _componentImage.sprite = _componentInstance.CADFile.ImageSprite;
            }
            else
            {
                _componentImage.sprite = _defaultImage;
            }
        }
            
        _singleComponentMessage.SetActive(!grouped);
        _groupedComponentMessage.SetActive(grouped);
    }

    private void ShowPrompt()
    {
        _promptPending = true;
        gameObject.SetActive(true);
    }

    private void ClosePrompt()
    {
        // Clearing the component and the pending flag and then deactivating the object stops
        // Update's countdown.
        _componentInstance = null;
        _promptPending = false;
        gameObject.SetActive(false);
    }

    private void OnComponentLockedStateChanged(int instanceID, bool locked)
    {
        // Only an unlock of the component currently shown closes the prompt.
        if (_componentInstance != null && _componentInstance.InstanceId == instanceID && !locked)
        {
            GroupedComponent groupedComponent = _componentInstance.GetComponent<GroupedComponent>();
            if (groupedComponent != null)
            {
                // For a group, the prompt stays open while any member is still Locked.
                foreach (GroupedComponent memberComponent in GroupingManager.Instance.GetGroupedCollection(groupedComponent.GroupedIndex))
                {
                    if(BaseComponentManager.Instance.GetLayoutData(memberComponent.gameObject).Type == LayoutComponent.ComponentType.Locked)
                    {
                        return;
                    }
                }
            }

            // Automatically close the prompt
            CancelUnlock();
        }
    }

    #region Unity Functions

    private void Awake()
    {
        // Instance is set before ClosePrompt deactivates the object, so the prompt can still be
        // reached while hidden.
        Instance = this;
        ClosePrompt();        

        // Attach Handlers
        _layoutBehaviour.OnComponentLockedStateChanged += OnComponentLockedStateChanged;
    }

    private void Update()
    {
        if (!_promptPending)
        {
            return;
        }

        // Check if no longer able to display path
        if(_componentInstance == null || !IsPromptDisplayPossible)
        {
            CancelUnlock();
        }

        // Time.deltaTime accumulates the seconds spent open.
        _currentRequestTime += Time.deltaTime;

        if(_currentRequestTime > _promptTimeoutLength)
        {
            CancelUnlock();
            return;
        }

        // Remaining fraction, e.g. timeout 15 and 6 seconds elapsed gives (15 - 6) / 15 = 0.6.
        _progressBar.SetProgress((_promptTimeoutLength - _currentRequestTime) / _promptTimeoutLength);
    }

    private void OnDestroy()
    {
        // Remove Handlers
        _layoutBehaviour.OnComponentLockedStateChanged -= OnComponentLockedStateChanged;
    }
    #endregion
}
