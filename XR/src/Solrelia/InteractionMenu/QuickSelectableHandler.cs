/*
 * Mirrors one menu selectable, either a button or a toggle, onto a compact quick-access control.
 * It copies the selectable's name, icons and toggle state, makes the original non-interactable
 * while it is linked, and forwards presses and value changes back to it. Linking first re-enables
 * the previous selectable and hides both quick controls, then records the new link, so at most one
 * of _currentLinkedQuickButton and _currentLinkedQuickToggle is set and
 * _currentQuickSelectableType says which. SetNoQuickAction restores the defaults captured in
 * Awake, or relinks _initialSelectableToCopy when one is assigned. With persistent rows enabled,
 * toggle states can also keep the linked row always on.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using XR.External;

namespace Solrelia.InteractionMenu
{
    public class QuickSelectableHandler : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        /// <summary>
        /// When assigned, this selectable is linked at Start and also takes the place of the empty
        /// state, because SetNoQuickAction relinks it instead of clearing.
        /// </summary>
        [SerializeField] private InteractionMenuSelectable _initialSelectableToCopy = null;

        [SerializeField] private TextMeshProUGUI _nameText = default;
        
        [SerializeField] private Image _iconImage = null;

        [Header("Quick Button Elements")] 
        [SerializeField] private Button _button = default;
        
        [Header("Quick Toggle Elements")] 
        [SerializeField] private Toggle _toggle = default;
        /// <summary>
        /// Shown to mark an on state for Outline and SpriteSwapOutline toggles and for the
        /// exclusive toggle.
        /// </summary>
        [SerializeField] private Image _toggleOutlineImage = default;

        [Header("Exclusive Toggle Elements")] 
        [SerializeField] private Toggle _exclusiveToggle = null;
        [Header("Default Tooltip")]
        [SerializeField] private bool _hasTooltip = false;
        [SerializeField] private string _tooltipName = string.Empty;
        [SerializeField][TextArea] private string _tooltipDescription = string.Empty;

        /// <summary>
        /// Selects which link field is live; ReenableCurrentQuickAction and the pointer handlers
        /// switch on it.
        /// </summary>
        private QuickSelectableType _currentQuickSelectableType = QuickSelectableType.None;
        private InteractionMenuButton _currentLinkedQuickButton = null;
        private InteractionMenuToggle _currentLinkedQuickToggle = null;
        private CanvasGroup _canvasGroup = null;
        private RectTransform _quickSelectableRect = null;
        private Image _backgroundImage = null;
        /// <summary>
        /// Created lazily by cloning _iconImage the first time a linked selectable has a secondary
        /// icon, then reused and shown or hidden for each later link.
        /// </summary>
        private Image _iconImageSecondary = null;
        
        /// <summary>
        /// The empty-state name and icon are captured from the serialized UI in Awake;
        /// SetDefaultName can replace the name later.
        /// </summary>
        private string _noQuickActionName = string.Empty;
        private Sprite _noQuickActionIcon = null;
        private InteractionMenuRow _linkedMenuRow;
        public InteractionMenuRow LinkedMenuRow => _linkedMenuRow;
        public QuickSelectableType CurrentQuickSelectableType => _currentQuickSelectableType;
        /// <summary>
        /// The button link is checked first, but the set methods clear the other field, so both are
        /// never non-null together.
        /// </summary>
        public InteractionMenuSelectable CurrentLinkedQuickSelectable
        {
            get
            {
                if (_currentLinkedQuickButton != null)
                    return _currentLinkedQuickButton;
                if (_currentLinkedQuickToggle != null)
                    return _currentLinkedQuickToggle;
                return null;
            }
        }

        /// <summary>
        /// Caches components and captures the current name and icon as the empty-state defaults.
        /// SetColors calls this directly when it runs before Unity has awoken the object.
        /// </summary>
        private void Awake()
        {
            _canvasGroup = GetComponent<CanvasGroup>();
            _quickSelectableRect = GetComponent<RectTransform>();
            _backgroundImage = GetComponent<Image>();
            _noQuickActionIcon = _iconImage.sprite;
            _noQuickActionName = _nameText.text;

            _hasAwoken = true;
        }

        /// <summary>
        /// Runs after Awake, so the defaults are already captured before SetNoQuickAction may need
        /// them.
        /// </summary>
        private void Start()
        {
            if (_initialSelectableToCopy != null)
            {
                SetLinkedSelectable(_initialSelectableToCopy);
                return;
            }
            SetNoQuickAction();
        }

        public void LinkMenuRow(InteractionMenuRow rowToLink)
        {
            _linkedMenuRow = rowToLink;
        }

        /// <summary>
        /// The visible text changes only while nothing is linked; otherwise the new name appears at
        /// the next SetNoQuickAction.
        /// </summary>
        public void SetDefaultName(string defaultName)
        {
            _noQuickActionName = defaultName;
            if (_currentQuickSelectableType == QuickSelectableType.None)
                _nameText.text = _noQuickActionName;
        }

        /// <summary>
        /// The next link or SetNoQuickAction overwrites this sprite.
        /// </summary>
        public void SetSprite(Sprite newSprite)
        {
            _iconImage.sprite = newSprite;
        }
        
        /// <summary>
        /// Must run before the link fields change, because ReenableCurrentQuickAction reads them to
        /// hand control back to the previous selectable. The tooltip is hidden because it may still
        /// describe the old selectable.
        /// </summary>
        private void OnNewQuickSelectable()
        {
            ReenableCurrentQuickAction();
            SetQuickInteractablesOff();
            TooltipManagerDesktop.Instance.HideTooltip();
        }
        
        /// <summary>
        /// Dispatches on runtime type; any other type logs an error and leaves the current link as
        /// it was.
        /// </summary>
        public void SetLinkedSelectable(InteractionMenuSelectable selectable)
        {
            if (selectable is InteractionMenuButton)
            {
                SetQuickButton(selectable as InteractionMenuButton);
                return;
            }
            
            if (selectable is InteractionMenuToggle)
            {
                SetQuickToggle(selectable as InteractionMenuToggle);
                return;
            }
            
            Debug.LogError("In SetLinkedSelectable, failed to cast selectable to any known type");
        }

        /// <summary>
        /// Unlike SetQuickToggle, this always does the full relink, even for the button that is
        /// already linked; that button is re-enabled and then disabled again.
        /// </summary>
        public void SetQuickButton(InteractionMenuButton newQuickButton)
        {
            OnNewQuickSelectable();
            _currentQuickSelectableType = QuickSelectableType.Button;
            _currentLinkedQuickToggle = null;
            _currentLinkedQuickButton = newQuickButton;
            _iconImage.sprite = newQuickButton.SelectableSprite;
            _nameText.text = newQuickButton.SelectableName;
            GetSecondaryIconImage(newQuickButton);
            _button.gameObject.SetActive(true);
            // The original stays non-interactable for as long as the quick button stands in for
            // it.
            newQuickButton.SetInteractable(false);
        }

        /// <summary>
        /// Relinking the toggle that is already linked skips the reset and only refreshes the
        /// visuals, so this also serves as a refresh after the linked toggle changes.
        /// </summary>
        public void SetQuickToggle(InteractionMenuToggle newQuickToggle)
        {
            if (_currentLinkedQuickToggle == null ||
                _currentLinkedQuickToggle != newQuickToggle)
            {
                OnNewQuickSelectable();
                _currentQuickSelectableType = QuickSelectableType.Toggle;
                _currentLinkedQuickButton = null;
                _currentLinkedQuickToggle = newQuickToggle;
                _nameText.text = newQuickToggle.SelectableName;
                GetSecondaryIconImage(newQuickToggle);
            }
            
            _toggle.isOn = newQuickToggle.LinkedToggle.isOn;
            // For example, an Outline toggle keeps its fixed icon and shows the outline when on,
            // while BothSwap swaps both the icon and the name and never shows the outline. Other
            // types leave the icon as it is.
            switch (newQuickToggle.ToggleType)
            {
                case ToggleType.Outline:
                    _iconImage.sprite = newQuickToggle.SelectableSprite;
                    _toggleOutlineImage.gameObject.SetActive(newQuickToggle.LinkedToggle.isOn);
                    break;
                case ToggleType.SpriteSwap:
                    _iconImage.sprite = newQuickToggle.GetSpriteForCurrentToggleState();
                    _toggleOutlineImage.gameObject.SetActive(false);
                    break;
                case ToggleType.BothSwap:
                    _iconImage.sprite = newQuickToggle.GetSpriteForCurrentToggleState();
                    _nameText.text = newQuickToggle.GetStringForCurrentToggleState();
                    _toggleOutlineImage.gameObject.SetActive(false);
                    break;
                case ToggleType.SpriteSwapOutline:
                    _iconImage.sprite = newQuickToggle.GetSpriteForCurrentToggleState();
                    _toggleOutlineImage.gameObject.SetActive(newQuickToggle.LinkedToggle.isOn);
                    break;
            }
            _toggle.gameObject.SetActive(true);
            newQuickToggle.SetInteractable(false);
            // Called explicitly so the linked toggle and the row's always-on state follow the
            // current value right after linking.
            OnQuickToggleValueChanged(newQuickToggle.LinkedToggle.isOn);
        }

        public void SetNoQuickAction()
        {
            // With an initial selectable, clearing becomes relinking it, so this handler never
            // shows the empty state.
            if (_initialSelectableToCopy != null)
            {
                SetLinkedSelectable(_initialSelectableToCopy);
                return;
            }
            
            _iconImage.sprite = _noQuickActionIcon;
            _nameText.text = _noQuickActionName;

            if (_iconImageSecondary != null)
            {
                _iconImageSecondary.gameObject.SetActive(false);
            }

            // The outline is hidden unless an exclusive toggle exists and is on; a previously
            // linked toggle hides it again below.
            if (_exclusiveToggle != null && !_exclusiveToggle.isOn)
            {
                _toggleOutlineImage.gameObject.SetActive(false);
            }
            
            // Re-enables the old selectable before the fields are cleared, since it is reached
            // through them.
            ReenableCurrentQuickAction();
            SetQuickInteractablesOff();
            if (_currentLinkedQuickToggle != null)
            {
                _toggleOutlineImage.gameObject.SetActive(false);
            }

            _currentLinkedQuickToggle = null;
            _currentLinkedQuickButton = null;
            _currentQuickSelectableType = QuickSelectableType.None;
        }

        /// <summary>
        /// Compares references, so the link is only dropped when the disabled selectable is the one
        /// currently mirrored.
        /// </summary>
        public void RowSelectableDisabled(InteractionMenuSelectable disabledSelectable)
        {
            if ((_currentLinkedQuickToggle != null && _currentLinkedQuickToggle == disabledSelectable) ||
                (_currentLinkedQuickButton != null && _currentLinkedQuickButton == disabledSelectable))
            {
                SetNoQuickAction();
            }
        }

        private void ReenableCurrentQuickAction()
        {
            switch (_currentQuickSelectableType)
            {
                case QuickSelectableType.Button:
                    _currentLinkedQuickButton.SetInteractable(true);
                    break;
                case QuickSelectableType.Toggle:
                    _currentLinkedQuickToggle.SetInteractable(true);
                    break;
                case QuickSelectableType.None:
                    break;
            }
        }

        private void SetQuickInteractablesOff()
        {
            _button.gameObject.SetActive(false);
            _toggle.gameObject.SetActive(false);
        }

        private void ClearAll()
        {
            _button.onClick.RemoveAllListeners();
            _toggle.onValueChanged.RemoveAllListeners();
        }

        /// <summary>
        /// The secondary icon copies both the sprite and the colour from the selectable's own
        /// secondary image; otherwise any existing clone is hidden.
        /// </summary>
        private void GetSecondaryIconImage(InteractionMenuSelectable selectable)
        {
            if (selectable.SecondaryIconImage != null)
            {
                if (_iconImageSecondary == null)
                {
                    _iconImageSecondary = Instantiate(_iconImage, _iconImage.transform.parent);
                    _iconImageSecondary.name = "Icon-Secondary";
                }

                _iconImageSecondary.gameObject.SetActive(true);
                _iconImageSecondary.sprite = selectable.SecondaryIconImage.sprite;
                _iconImageSecondary.color = selectable.SecondaryIconImage.color;
            }
            else
            {
                if (_iconImageSecondary != null)
                {
                    _iconImageSecondary.gameObject.SetActive(false);
                }
            }
        }

        public void SetRectSize(Vector2 newSize)
        {
            // The rect is fetched here if missing, because this may be called before Awake has
            // cached it.
            if (_quickSelectableRect == null)
            {
                _quickSelectableRect = GetComponent<RectTransform>();
            }
            
            _quickSelectableRect.sizeDelta = newSize;
        }

        /// <summary>
        /// The name text and icon share the icon colour. The background goes through
        /// UIHelpers.GetColorWithUnchangedAlpha with its current colour and the new one.
        /// </summary>
        public void SetColors(Color newBackgroundColor, Color newIconColor, Color newToggleOutlineColor)
        {
            if (!_hasAwoken)
            {
                Awake();
            }

            if (_backgroundImage == null)
            {
                Debug.LogWarning("No Background Image for " + gameObject.name);
            }
            _backgroundImage.color = UIHelpers.GetColorWithUnchangedAlpha(_backgroundImage.color, newBackgroundColor);
            _nameText.color = newIconColor;
            _iconImage.color = newIconColor;
            _toggleOutlineImage.color = newToggleOutlineColor;
        }

        /// <summary>
        /// The press is forwarded only when a button is linked and the quick button is active in
        /// the hierarchy.
        /// </summary>
        public void OnQuickButtonPressed()
        {
            if (_currentQuickSelectableType == QuickSelectableType.Button)
            {
                if (_currentLinkedQuickButton != null && _button.gameObject.activeInHierarchy)
                {
                    _currentLinkedQuickButton.SimulateButtonClick();
                }
            }
        }

        /// <summary>
        /// With persistent rows enabled and a row that mutes while its quick selectable is on, the
        /// row follows the value. For example, true calls SetRowAlwaysOnState(true), which shows
        /// and mutes the row until false arrives.
        /// </summary>
        public void OnQuickToggleValueChanged(bool value)
        {
            if (_currentQuickSelectableType == QuickSelectableType.Toggle)
            {
                if (_currentLinkedQuickToggle != null)
                {
                    _currentLinkedQuickToggle.SetToggleState(value, false);

                    if (PreferenceManager.Instance.PersistentMenuRowsEnabled)
                    {
                        if (_linkedMenuRow != null && _linkedMenuRow.MuteRowWhenQuickSelectableOn)
                        {
                            _linkedMenuRow.SetRowAlwaysOnState(value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The outline reflects the exclusive toggle directly, and the row's always-on state
        /// follows the same preference rule as quick toggles.
        /// </summary>
        public void OnExclusiveToggleValueChanged(bool value)
        {
            _toggleOutlineImage.gameObject.SetActive(value);
            
            if (PreferenceManager.Instance.PersistentMenuRowsEnabled)
            {
                if (_linkedMenuRow != null && _linkedMenuRow.MuteRowWhenQuickSelectableOn)
                {
                    _linkedMenuRow.SetRowAlwaysOnState(value);
                }
            }
        }

        public void SetExclusiveToggleState(bool isOn)
        {
            if (_exclusiveToggle != null)
            {
                // Assigning isOn on a Unity Toggle raises onValueChanged when the value actually
                // changes, so listeners wired to it also run.
                _exclusiveToggle.isOn = isOn;
            }
        }

        public void SetInteractableState(bool interactable)
        {
            if (_canvasGroup != null)
            {
                _canvasGroup.interactable = interactable;
                // A disabled control fades to the manager's SelectableDisabledAlpha instead of
                // being hidden.
                _canvasGroup.alpha = interactable ? 1.0f : InteractionMenuManager.Instance.SelectableDisabledAlpha;
            }
            else
            {
                Debug.LogWarning("In QuickSelectableHandler, can't find a canvasGroup to modify");
            }

            // Disabling also switches a linked toggle off if it is on. Because this assigns isOn
            // on the linked Toggle, that toggle's own change listeners run.
            if (_currentQuickSelectableType == QuickSelectableType.Toggle && !interactable)
            {
                if (_currentLinkedQuickToggle != null && _currentLinkedQuickToggle.LinkedToggle.isOn)
                {
                    _currentLinkedQuickToggle.LinkedToggle.isOn = false;
                }
            }
        }

        /// <summary>
        /// Sound and tooltip are given only while interactable, and the tooltip comes from the
        /// linked selectable's type.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (_canvasGroup.interactable)
            {
                AudioFeedbackManager.Instance.GazeOver(transform.position);
                switch (_currentQuickSelectableType)
                {
                    case QuickSelectableType.None:
                        ShowDefaultTooltip();
                        break;
                    case QuickSelectableType.Button:
                        ShowTooltipForButton();
                        break;
                    case QuickSelectableType.Toggle:
                        ShowTooltipForToggle();
                        break;
                }
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Hides the tooltip on every exit, including exits after an enter that showed nothing.
            TooltipManagerDesktop.Instance.HideTooltip();
        }

        /// <summary>
        /// Only gives audio feedback; the button and toggle child controls handle the actual
        /// action.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (_canvasGroup.interactable)
            {
                AudioFeedbackManager.Instance.Tap(transform.position);
            }
        }

        private void ShowDefaultTooltip()
        {
            if (_currentQuickSelectableType == QuickSelectableType.None)
            {
                if (_hasTooltip)
                {
                    TooltipManagerDesktop.Instance.SetNewTooltip(_tooltipName, _tooltipDescription);
                }
            }
        }

        private void ShowTooltipForButton()
        {
            if (_currentQuickSelectableType == QuickSelectableType.Button)
            {
                TooltipManagerDesktop.Instance.SetNewTooltip(_currentLinkedQuickButton.TooltipName,
                    _currentLinkedQuickButton.TooltipDescription);
            }
        }

        private void ShowTooltipForToggle()
        {
            if (_currentQuickSelectableType == QuickSelectableType.Toggle)
            {
                TooltipManagerDesktop.Instance.SetNewTooltip(_currentLinkedQuickToggle.TooltipName,
                    _currentLinkedQuickToggle.TooltipDescription);
            }
        }

        /// <summary>
        /// Set in Awake so that SetColors can run Awake on demand without repeating it on later
        /// calls.
        /// </summary>
        private bool _hasAwoken;
    }
}
