using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace Solrelia.InteractionMenu
{
    /// <summary>
    /// Base for row buttons and toggles: caches its components, plays hover and tap sounds, shows a
    /// tooltip and applies palette colours.
    /// </summary>
    public class InteractionMenuSelectable : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        [Header("Selectable")]
        [SerializeField]
        private bool _isQuickSelectable;
        [SerializeField]
        protected Image _selectableIconImage;
        [SerializeField]
        private TextMeshProUGUI _selectableNameText;
        [SerializeField]
        private bool _ignoreIconColorChanges = false;
        [Header("Secondary Icon Elements (only needed for 2 part icons)")]
        [SerializeField]
        protected Image _secondaryIconImage;
        [SerializeField]
        private bool _useNegativeColorForSecondary;
        [Header("Tooltip")]
        [SerializeField]
        private bool _hasTooltip;
        [SerializeField]
        private string _tooltipName = string.Empty;
        [SerializeField]
        [TextArea(minLines: 3, maxLines: 10)]
        private string _tooltipDescription = string.Empty;
        private Sprite _iconSprite;
        private string _name;
        protected InteractionMenuRow _linkedRow;
        protected CanvasGroup _canvasGroup;
        private RectTransform _selectableRect;
        private Image _backgroundImage;
        private bool _isExternallyManaged;
        protected bool _hasInitialised;

        public InteractionMenuRow LinkedMenuRow{get{ return _linkedRow;}}
        public Sprite SelectableSprite{get{return _iconSprite;}}
        public string SelectableName{get{return _name; }}
        public bool IsQuickSelectable{get{return _isQuickSelectable;}}
        public Image SecondaryIconImage{get{return _secondaryIconImage;}}
        public bool UseNegativeColorForSecondary{get{return _useNegativeColorForSecondary;}}
        public bool HasTooltip{get {return _hasTooltip;} set{_hasTooltip = value;}}
        public string TooltipName{get{return _tooltipName;}}
        public string TooltipDescription{get{return _tooltipDescription;}}
        public RectTransform SelectableRect {get{return _selectableRect;}}
        /// <summary>
        /// A virtual method by default cross-checking against the canvas group for interaction checks, do different stuff for toggles, etc
        /// </summary>
        public virtual bool IsInteractable{get{return _canvasGroup.interactable;}}
        public bool IsExternallyManaged{get{return _isExternallyManaged;} set{_isExternallyManaged = value;}}


        /// <summary>
        /// Initialise should get a reference to its canvas group, use a variation when initialising its derivations which contain a toggle
        /// </summary>
        public virtual void Initialise()
        {
            // Runs from Awake or from the row's list update, whichever comes first; the guard
            // makes the second call do nothing.
            if(!_hasInitialised)
            {
                //Grab internal references
                _canvasGroup = GetComponent<CanvasGroup>();
                _selectableRect = GetComponent<RectTransform>();
                _backgroundImage = GetComponent<Image>();
                if(_selectableNameText != null)
                {
                    // Name and sprite are taken from the prefab's current text and icon at first
                    // initialisation only; SetIconSprite keeps the sprite in step afterwards.
                    _name = _selectableNameText.text;
                }
                //grab selectable sprite and name from the prefab asset to set into the object if it has an image or text component
                if(_selectableIconImage != null)
                {
                    _iconSprite = _selectableIconImage.sprite;
                }
            }
            _hasInitialised = true;
        }

        protected virtual void Awake()
        {
            Initialise();
        }


        /// <summary>
        /// simply sets the reference to the linked row
        /// </summary>
        /// <param name="rowToLink"></param>
        public void SetLinkedRow(InteractionMenuRow rowToLink)
        {
            _linkedRow = rowToLink;
        }


        /// <summary>
        /// uses its row to delete this selectable, used for overspill elements
        /// </summary>
        public void RemoveSelectable()
        {
            _linkedRow.RemoveSelectable(this);
        }


        /// <summary>
        /// Set a new rect transform for the selectable element
        /// </summary>
        /// <param name="newSize"></param>
        public void SetRectSize(Vector2 newSize)
        {
            // Fetched lazily because SetDimensions can run before this object has initialised.
            if(_selectableRect == null)
            {
                _selectableRect = GetComponent<RectTransform>();
            }
            _selectableRect.sizeDelta = newSize;
        }


        public virtual void SetColors(ColorPalette newPalette)
        {
            if(_backgroundImage == null)
            {
                _backgroundImage = GetComponent<Image>();
            }
            _backgroundImage.color = UIHelpers.GetColorWithUnchangedAlpha(_backgroundImage.color, newPalette.BackgroundColor);
            // _selectableNameText and _selectableIconImage are optional, as in
            // Initialise.
            if(_selectableNameText != null)
            {
                _selectableNameText.color = newPalette.IconColor;
            }
            if(!_ignoreIconColorChanges)
            {
                if(_selectableIconImage != null)
                {
                    _selectableIconImage.color = newPalette.IconColor;
                }
                if(_secondaryIconImage != null)
                {
                    // The secondary icon uses the negative highlight when
                    // _useNegativeColorForSecondary is set, otherwise the positive one.
                    _secondaryIconImage.color = _useNegativeColorForSecondary?  newPalette.HighlightNegative : newPalette.HighlightPositive;
                }
            }
        }


        protected void OnSelectableInteracted()
        {

        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Hover feedback and tooltip are only given when the selectable is interactable.
            if(_canvasGroup.interactable && IsInteractable)
            {
                AudioFeedbackManager.Instance.GazeOver(transform.position);
                if(_hasTooltip)
                {
                    TooltipManagerDesktop.Instance.SetNewTooltip(this);
                }
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Hidden on every exit, whether or not this selectable showed the tooltip.
            TooltipManagerDesktop.Instance.HideTooltip();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if(_canvasGroup.interactable && IsInteractable)
            {
                AudioFeedbackManager.Instance.Tap(transform.position);
            }
        }


        public virtual void SetInteractable(bool interactable)
        {
            _canvasGroup.interactable = interactable;
            _canvasGroup.alpha = interactable? 1f : InteractionMenuManager.Instance.SelectableDisabledAlpha;
        }


        public void SetSelectableActiveState(bool active)
        {
            gameObject.SetActive(active);
            //ensure if a quickselect is disabled, it removes the no action in case  setlocalstate is never called after
            if(!active)
            {
                // Requires a linked row; a selectable that is not linked throws here. A row
                // without a quick selectable has nothing to clear.
                _linkedRow.ChildSelectableDisabled(this);
            }
        }


        public void SetIconSprite(Sprite newIconSprite)
        {
            _selectableIconImage.sprite = newIconSprite;
            _iconSprite = newIconSprite;
        }


        /// <summary>
        /// Expose infrastructure for other classes to change text elements such as name, description and the name for shown for hoverovers. passing in null or empty text leaves that part unchanged
        /// </summary>
        /// <param name="tooltipName"></param>
        /// <param name="tooltipDescription"></param>
        /// <param name="selectableName"></param>
        public void SetTextElements(string tooltipName = null, string tooltipDescription = null, string selectableName = null)
        {
            // Null or empty leaves that text unchanged, so an empty value cannot be used to clear
            // a field.
            if(!string.IsNullOrEmpty(tooltipName))
            {
                _tooltipName = tooltipName;
            }
            if(!string.IsNullOrEmpty(tooltipDescription))
            {
                _tooltipDescription = tooltipDescription;
            }
            if(!string.IsNullOrEmpty(selectableName))
            {
                _selectableNameText.text = selectableName;
            }
        }
    }
}
