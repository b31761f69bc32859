using Tallafen.ProductionLayout;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using XR.CADLoad;

/// <summary>
/// This class represents a clickable button in the Model Listing Panel
/// </summary>
public class ProductStructurePanelModelButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField]
    private Image _image;

    [SerializeField]
    private TextMeshProUGUI _instanceIdText;

    [SerializeField]
    private TextMeshProUGUI _nameText;

    [SerializeField]
    private Button _button;

    [Header("Lock Toggle")]
    [SerializeField]
    protected Toggle _lockToggle;

    [SerializeField]
    protected ButtonBehaviour _lockToggleButtonBehaviour;

    [SerializeField]
    protected TooltipBehaviour _lockToggleTooltip;

    [SerializeField]
    private Image _lockToggleImage;

    [SerializeField]
    private Sprite _lockOnImage;

    [SerializeField]
    private Sprite _lockOffImage;

    [Header("Outline Toggle")]
    [SerializeField]
    private GameObject _outlineOptions;

    [SerializeField]
    private Toggle _outlineToggle;

    [SerializeField]
    private GameObject _editColorButton;

    [SerializeField]
    private Image _toggleOnImage;

    [Header("Manipulation Box")]
    [SerializeField]
    private ButtonBehaviour _manipulationBoxButtonBehaviour;

    [SerializeField]
    protected TooltipBehaviour _manipulationBoxTooltip;


    /// <summary>
    /// The parent panel of displayed models which this button belongs to
    /// </summary>
    public ModelListingOverlay Panel { get; private set; }

    /// <summary>
    /// The model which the button is mapped to
    /// </summary>
    public CADAssembly Assembly { get; private set; }

    private bool _outlineStateBound;

    [Header("Host State UI")]
    [SerializeField] private CanvasGroup _hostControlsCanvasGroup;

    private const string AVAILABLE_LOCK_TOOLTIP_MESSAGE = "Lock/Unlock the Component";
    private const string UNAVAILABLE_LOCK_TOOLTIP_MESSAGE = "Scenery cannot be locked";
    private const string AVAILABLE_MANIPBOX_TOOLTIP_MESSAGE = "Apply Manipulation Box";
    private const string UNAVAILABLE_MANIPBOX_TOOLTIP_MESSAGE = "Unavailable whilst locked";

    /// <summary>
    /// Initialises the model button with the assembly which it maps to
    /// </summary>
    public void InitialiseButton(ModelListingOverlay panel, CADAssembly assembly)
    {
        SetPanelReference(panel);
        UpdateButton(assembly);
    }

    /// <summary>
    /// Updates the model button with the most current assembly reference
    /// </summary>
    public void UpdateButton(CADAssembly assembly)
    {
        // Drop the subscription on the previous assembly's top node before rebinding, so a reused
        // row never stays subscribed to a node it no longer shows, and repeated updates never
        // stack handlers.
        if (_outlineStateBound && Assembly != null)
        {
            Assembly.TopNode.OnOutlineStateChanged -= UpdateHighlightState;
            _outlineStateBound = false;
        }

        // Assembly must be assigned before the subscription and the refreshes below, because
        // UpdateHighlightState and UpdateLockToggle read it.
        Assembly = assembly;

        //Setting image and text fields
        _image.sprite = assembly.Thumbnail;
        _nameText.text = assembly.CADFile.Name;

        //Bind outline option
        Assembly.TopNode.OnOutlineStateChanged += UpdateHighlightState;
        _outlineStateBound = true;
        UpdateHighlightState();

        UpdateLockToggle();
    }


    public void SetPanelReference(ModelListingOverlay panel)
    {
        Panel = panel;
    }

    /// <summary>
    /// This method is called when the button is pressed, it will open the information menu for the selected model
    /// </summary>
    public virtual void OnButtonPressed()
    {
        // Clears any hover highlight first, so pressing after hovering does not leave the model
        // outlined once the info menu opens.
        Panel.HighlightModelStateChanged(false, Assembly, false);
        Panel.ShowInfoForAssembly(Assembly);
    }

    /// <summary>
    /// This method is called when the pointer moves into the trigger area of the button, it calls an event in the panel to highlight the model in the scene
    /// </summary>
    public void OnPointerEnter(PointerEventData eventData)
    {
        Panel.HighlightModelStateChanged(true, Assembly, false);
    }

    /// <summary>
    /// This method is called when the pointer exits the trigger area of the button, it calls an event in the panel to remove the model highlight
    /// </summary>
    public void OnPointerExit(PointerEventData eventData)
    {
        Panel.HighlightModelStateChanged(false, Assembly, false);
    }

    /// <summary>
    /// Callback method for when the outline toggle state is changed
    /// </summary>
    public void OnOutlineToggled(bool showOutline)
    {
        // The final true marks this as a toggle-driven change, unlike the hover calls, which pass
        // false.
        Panel.HighlightModelStateChanged(showOutline, Assembly, true);
        UpdateHighlightState();
    }

    /// <summary>
    /// Callback method for when colour is changed
    /// </summary>
    public void SetOutlineEffectColor(Color color)
    {
        // Picking a colour also turns the outline on. The setter notifies any listeners on the
        // toggle, so the outline-toggled path runs as well.
        _outlineToggle.isOn = true;
        Panel.HighlightColourChanged(Assembly, color);
        _toggleOnImage.color = color;
    }

    public void OnEditColorButtonPressed()
    {
        Panel.ShowColorPicker(this);
    }

    public void OnConfirmColourChange(Color colour)
    {
        SetOutlineEffectColor(colour);
        // Applies the colour locally first, then sends it to the network.
        Panel.NetworkColourChanged(Assembly, colour);
    }

    /// <summary>
    /// Enables or Disables panels which are only visible by the host
    /// </summary>
    public void HostStateChanged(bool isHost)
    {
        SetCanvasGroupHostState(_hostControlsCanvasGroup, isHost);
    }

    /// <summary>
    /// Called when lock button is pressed
    /// </summary>
    public virtual void OnLockToggleValueChanged(bool isOn)
    {
        // Only sends the lock request; the toggle's visuals are refreshed when
        // OnComponentLockedStateChanged reaches LockStatusToggled.
        var guid = Assembly.InstanceId;
        var layoutBehaviour = LayoutBehaviour.Instance;
        if (isOn)
        {
            layoutBehaviour.ComponentLocked(guid);
        }
        else
        {
            layoutBehaviour.ComponentUnlocked(guid);
        }
    }

    public void OnManipulationBoxButtonPressed()
    {
        Panel.ManipulationBoxEncapsulateModel(Assembly);
    }

    /// <summary>
    /// Updates highlight state of button, primarily useful to update when model is made invisible or destroyed
    /// </summary>
    protected void UpdateHighlightState()
    {
        bool isHighlighted = Panel.GetHighlightState(Assembly);
        // SetIsOnWithoutNotify keeps a state refresh from calling OnOutlineToggled and sending a
        // highlight change back to the panel.
        _outlineToggle.SetIsOnWithoutNotify(isHighlighted);
        _toggleOnImage.color = Panel.GetHighlightColor(Assembly);
    }

    private void SetCanvasGroupHostState(CanvasGroup canvasGroup, bool isHost)
    {
        // Turning off blocksRaycasts as well as interactable lets clicks pass through the
        // host-only controls for non-hosts.
        canvasGroup.interactable = isHost;
        canvasGroup.blocksRaycasts = isHost;
    }

    protected virtual void LockStatusToggled(int instanceId, bool isLocked)
    {
        // The locked-state event is raised for every component, so only a matching instance id
        // refreshes this row.
        if (instanceId == Assembly.InstanceId)
        {
            UpdateLockToggle();
        }
    }

    protected virtual void UpdateLockToggle()
    {
        // Without a component manager the lock controls keep their last state.
        if (BaseComponentManager.Instance != null)
        {
            var layoutData = BaseComponentManager.Instance.GetLayoutDataById(Assembly.InstanceId);

            // Scenery is checked before layout data. It always shows as unlocked and disabled, and
            // the manipulation box button is left as it was.
            if (BaseComponentManager.Instance.HasSceneryInstance(Assembly.InstanceId))
            {
                _lockToggle.SetIsOnWithoutNotify(false);
                _lockToggleButtonBehaviour.interactable = false;
                _lockToggleImage.sprite = _lockOffImage;
                _lockToggleTooltip.Description = UNAVAILABLE_LOCK_TOOLTIP_MESSAGE;
                return;
            }

            // With no layout data and no scenery, nothing is changed.
            if (layoutData != null)
            {
                LayoutComponent.ComponentType componentType = layoutData.Type;
                bool isLocked = componentType == LayoutComponent.ComponentType.Locked;
                _lockToggle.SetIsOnWithoutNotify(isLocked);
                _lockToggleButtonBehaviour.interactable = true;
                _lockToggleImage.sprite = isLocked ? _lockOnImage : _lockOffImage;
                _lockToggleTooltip.Description = AVAILABLE_LOCK_TOOLTIP_MESSAGE;
                // A locked component cannot take a manipulation box, so the button is disabled
                // while locked.
                _manipulationBoxButtonBehaviour.interactable = !isLocked;
                _manipulationBoxTooltip.Description = isLocked ? UNAVAILABLE_MANIPBOX_TOOLTIP_MESSAGE : AVAILABLE_MANIPBOX_TOOLTIP_MESSAGE;
            }
        }
    }

    private void OnEnable()
    {
        // Rows enabled before InitialiseButton have no assembly yet, so the refresh is skipped.
        if (Assembly != null)
        {
            UpdateHighlightState();
            UpdateLockToggle();
        }

        if (LayoutBehaviour.Instance != null)
        {
            // The subscription lives only while enabled, matching the removal in OnDisable, so
            // hidden rows ignore lock changes.
            LayoutBehaviour.Instance.OnComponentLockedStateChanged += LockStatusToggled;
        }
    }

    private void OnDisable()
    {
        if (LayoutBehaviour.Instance != null)
        {
            LayoutBehaviour.Instance.OnComponentLockedStateChanged -= LockStatusToggled;
        }
    }

    private void OnDestroy()
    {
        if (_outlineStateBound && Assembly != null)
        {
            Assembly.TopNode.OnOutlineStateChanged -= UpdateHighlightState;
            _outlineStateBound = false;
        }
    }
}
