using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Small class to handle adding hover over behaviour to the
/// model command buttons in interaction menu.
/// Will display a grey background with the icon asset associated with that button to help a user understand the purpose of that button.
/// </summary>
public class ModelButtonIconTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField]
    private CanvasGroup _iconTooltipCanvasGroup = null;
    /// <summary>
    /// If true, this ModelButtonIconHover will swap the linked button
    /// icon image to the alternate sprite when that button is hovered over
    /// </summary>
    [SerializeField]
    private bool _showAlternateIconWhenHovered = false;

    [SerializeField]
    private Image _iconImage = null;

    /// <summary>
    /// The starting icon in this ModelButtonIconHover. 
    /// If ShowAlternateIconWhenHovered is true, this sprite will be reverted to when the button is not hovered over.
    /// </summary>
    private Sprite _defaultSprite = null;
    /// <summary>
    /// The icon shown while the button is hovered over, if ShowAlternateIconWhenHovered is true
    /// </summary>
    private Sprite _alternateSprite = null;
    [SerializeField]
    protected bool _isHovered = false;

    public void OnPointerEnter(PointerEventData eventData)
    {
        if(_showAlternateIconWhenHovered)
        {
            _iconImage.sprite = _alternateSprite;
        }
        _isHovered = true;

        UpdateAppearance();
    }


    public void OnPointerExit(PointerEventData eventData)
    {
        if (_showAlternateIconWhenHovered)
        {
            _iconImage.sprite = _defaultSprite;
        }
        _isHovered = false;
        UpdateAppearance();
    }

    public void SetSprites(Sprite defaultSprite, Sprite hoveredSprite)
    {
        _defaultSprite = defaultSprite;
        _alternateSprite = hoveredSprite;
        UpdateAppearance();
    }

    /// <summary>
    /// Update the currently displayed state of this component based on whether it is hovered over or not.
    /// </summary>
    protected virtual void UpdateAppearance()
    {
        if(_iconTooltipCanvasGroup != null)
        {
            // The tooltip is shown by alpha only; its object is kept active from Awake onward.
            _iconTooltipCanvasGroup.alpha = (_isHovered ? 1 : 0);
        }        

        if (_showAlternateIconWhenHovered)
        {
            // Before SetSprites runs, both sprites are null, so the image is cleared when the
            // alternate icon option is on.
            _iconImage.sprite = _isHovered ? _alternateSprite : _defaultSprite;
        }
    }

    private void Awake()
    {
        if(_iconTooltipCanvasGroup != null)
        {
            _iconTooltipCanvasGroup.gameObject.SetActive(true);
        }
        
        UpdateAppearance();
    }

    private void OnDisable()
    {
        // Clears the hover state so a re-enabled button does not show a stale tooltip, as no exit
        // event comes when it is disabled.
        _isHovered = false;
        UpdateAppearance();
    }
}
