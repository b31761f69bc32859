using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;


namespace DalriRa
{
    /// <summary>
    /// Handles the UI actions for a row in the content tab of the main panel. This represents either a TagGroup or a Tag belonging to a TagGroup.
    /// Two rows relate to each Tag in a Caldedor project - one positioned at the same height within the same project content panel as a Workzone and the other
    /// displayed directly below / hidden inside the TagGroup row if the TagGroup row is expanded.
    /// </summary>
    public class TagContentViewRow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [Header("UI Content")]
        [SerializeField]
        private HorizontalTextScroller _textScroller;
        [SerializeField]
        private TextMeshProUGUI _nameText;
        [SerializeField]
        private GameObject _childTagsCount;
        [SerializeField]
        private TextMeshProUGUI _childTagsCountText;
        
        [Header("Tag Type")]
        [SerializeField]
        private Image _tagTypeImage;
        [SerializeField]
        private Sprite _tagGroupIcon;
        [SerializeField]
        private Sprite _tagIcon;
        
        [Header("Expand Icon")]
        [SerializeField]
        private Toggle _expandToggle;
        [SerializeField]
        private Image _expandIconImage;
        [SerializeField]
        private Sprite _collapsedIcon;       
        [SerializeField]
        private Sprite _expandedIcon;
        
        [Header("Teleport Button")]
        [SerializeField]
        private GameObject _teleportButton;
        
        [Header("Visibility Toggle")]
        [SerializeField]
        private Toggle _visibilityToggle;
        [SerializeField]
        private Image _visibilityImage;
        [SerializeField]
        private Sprite _onSprite;
        [SerializeField]
        private Sprite _mixedSprite;
        
        public bool CollapsedState
        {
            get { return _collapsed; }
        }

        /// <summary>
        /// Rows start collapsed and visible, and _visibility is compared against the first workzone
        /// update.
        /// </summary>
        private bool _collapsed = true;
        private bool _visibility = true;
        /// <summary>
        /// Stays null for tag rows and for groups with no tags. SetCollapsedState checks for this.
        /// </summary>
        private List<TagContentViewRow> _childRows;
        
        private CaldedorTagData _tagData;
        

        /// <summary>
        /// Initialise the content panel row as a TagGroup.
        /// </summary>
        /// <param name="caldedorTagGroup"></param>
        /// <param name="contentTransform"></param>
        /// <param name="tagUIRowPrefab"></param>
        /// <param name="_caldedorTagRowEntries">List of all parent tag rows, used to check whether all tag rows are disabled on workzone visibility changed.</param>
        public void InitialiseAsTagGroup(ref CaldedorTagGroup caldedorTagGroup, ref Transform contentTransform, ref TagContentViewRow tagUIRowPrefab, ref List<TagContentViewRow> _caldedorTagRowEntries)
        {
            _tagData = caldedorTagGroup;
            caldedorTagGroup.OnWorkzoneVisibilityStateChanged = OnWorkzoneVisibilityStateChanged;
            // Applies the current state at once. If it equals the starting true, nothing changes.
            OnWorkzoneVisibilityStateChanged(caldedorTagGroup.Visibility);
            // The subscription is removed only in DestroyRow. Destroying the row any other way
            // leaves the handler on the tag data.
            _tagData.OnVisibilityStateChanged += OnVisibilityStateChanged;
            
            _nameText.text = _tagData.ID;
            _childTagsCountText.text = caldedorTagGroup.TagsCount.ToString();
            _tagTypeImage.sprite = _tagGroupIcon;
            _tagTypeImage.color = caldedorTagGroup.TagGroupColor;
            _teleportButton.SetActive(false);
            
            if (caldedorTagGroup.ContainsTags)
            {
                _childRows = new List<TagContentViewRow>();
                CreateChildContentRows(ref caldedorTagGroup, ref contentTransform, ref tagUIRowPrefab, ref _caldedorTagRowEntries);
            }
            else
            {
                _expandIconImage.gameObject.SetActive(false);
            }
            
            // Runs after the children exist, so they start hidden.
            SetCollapsedState(true);
        }
        
        
        /// <summary>
        /// Initialise a row as a Tag.
        /// </summary>
        /// <param name="caldedorTag"></param>
        /// <param name="groupColor"></param>
        public void InitialiseAsTag(ref CaldedorTag caldedorTag, Color groupColor)
        {
            _tagData = caldedorTag;
            _tagData.OnVisibilityStateChanged += OnVisibilityStateChanged;
            _tagTypeImage.sprite = _tagIcon;
            _tagTypeImage.color = groupColor;
            _expandIconImage.gameObject.SetActive(false);
            _childTagsCount.SetActive(false);
            _nameText.text = _tagData.ID;
        }


        /// <summary>
        /// Create the child rows underneath the tag group row.
        /// </summary>
        /// <param name="caldedorTagGroup"></param>
        /// <param name="contentTransform"></param>
        /// <param name="tagUIRowPrefab"></param>
        /// <param name="_caldedorTagRowEntries">List of all parent tag rows, used to check whether all tag rows are disabled on workzone visibility changed.</param>
        public void CreateChildContentRows(ref CaldedorTagGroup caldedorTagGroup, ref Transform contentTransform, ref TagContentViewRow tagUIRowPrefab, ref List<TagContentViewRow> _caldedorTagRowEntries)
        {
            List<CaldedorTag> tags = caldedorTagGroup.Tags;
            // Children are added in the group's tag order, straight after the rows already under
            // contentTransform.
            for (int i = 0; i < tags.Count; i++)
            {
                TagContentViewRow tagRow = Instantiate(tagUIRowPrefab, contentTransform);
                _caldedorTagRowEntries.Add(tagRow);
                _childRows.Add(tagRow);
                CaldedorTag tag = tags[i];
                // The local copy is needed because a foreach variable or list item cannot be
                // passed by ref.
                tagRow.InitialiseAsTag(ref tag, caldedorTagGroup.TagGroupColor);
            }
        }


        /// <summary>
        /// Change the visibility of the row and set it
        /// </summary>
        /// <param name="visible"></param>
        public void OnWorkzoneVisibilityStateChanged(bool visible)
        {
            if (_visibility == visible)
            {
                return;
            }
            
            gameObject.SetActive(visible);

            if (_tagData.TagType == CaldedorTagType.TagGroup)
            {
                // Collapsing hides the child rows, because they are siblings in the content and
                // not children of this object.
                SetCollapsedState(true);    //  Call on set gameObject active so any child tags that are children of this container handle their respective active states.
            }
            
            _visibility = visible;
        }


        public void SetCollapsedState(bool collapsed)
        {
            _collapsed = collapsed;
            
            _expandToggle.SetIsOnWithoutNotify(_collapsed);
            _expandIconImage.sprite = _collapsed ? _collapsedIcon : _expandedIcon;

            // Tag rows and empty groups have nothing to pass on.
            if (_childRows is null)
            {
                return;
            }
            
            foreach (TagContentViewRow childRow in _childRows)
            {
                //  Sets the child rows as invisible themselves.
                //  Check to see if the child row has children that need to also be told that the parent collapsed state has changed.
                childRow.ParentRowCollapsedStateChanged(collapsed);
            }
        }


        public void ParentRowCollapsedStateChanged(bool parentCollapsed)
        {
            // Shows the tag row only when its group is expanded. The tag's own visibility state is
            // not checked.
            gameObject.SetActive(!parentCollapsed);
        }


        public void OnRowButtonPressed()
        {
            _tagData.OnTagSelected();
        }


        public void OnRowTogglePressed(bool state)
        {
            // The toggle can only request On or Off. Mixed comes back only through
            // OnVisibilityStateChanged.
            _tagData.ChangeVisibility(state ? MixedToggleStateEnum.On : MixedToggleStateEnum.Off);
        }


        public void OnTeleportButtonPressed()
        {
            if (_tagData.TagType == CaldedorTagType.Tag)
            {
                // Group rows hide the teleport button, so only tags move the user.
                CaldedorHelpers.MoveToClosestScan(_tagData as CaldedorTag);
            }
        }


        private void ToggleCollapsedState()
        {
            SetCollapsedState(!_collapsed);
        }


        public void OnPointerEnter(PointerEventData eventData)
        {
            OnHoverStateChanged(true);
        }


        public void OnPointerExit(PointerEventData eventData)
        {
            OnHoverStateChanged(false);
        }


        private void OnHoverStateChanged(bool isHovering)
        {
            _textScroller.SetTextScrollingActive(isHovering);
        }


        /// <summary>
        /// Use this rather than Destroy so the visibility handler is removed first.
        /// </summary>
        public void DestroyRow()
        {
            if (_tagData != null)
            {
                _tagData.OnVisibilityStateChanged -= OnVisibilityStateChanged;
            }
            
            Destroy(gameObject);
        }

        
        /// <summary>
        /// Callback for the tags' visibility state changed event.
        /// </summary>
        /// <param name="visibilityState"></param>
        private void OnVisibilityStateChanged(MixedToggleStateEnum visibilityState)
        {
            switch (visibilityState)
            {
                case MixedToggleStateEnum.Off:
                case MixedToggleStateEnum.Mixed:
                {
                    _visibilityToggle.SetIsOnWithoutNotify(false);
                    // Off hides the icon. Mixed shows the mixed sprite while the toggle reads as
                    // off.
                    _visibilityImage.gameObject.SetActive(visibilityState == MixedToggleStateEnum.Mixed);
                    _visibilityImage.sprite = _mixedSprite;
                    break;
                }
                case MixedToggleStateEnum.On:
                {
                    _visibilityToggle.SetIsOnWithoutNotify(true);
                    _visibilityImage.gameObject.SetActive(true);
                    _visibilityImage.sprite = _onSprite;
                    break;
                }
            }
        }
    }
}
