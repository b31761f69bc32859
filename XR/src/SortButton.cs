/*
 * Each sort button keeps its own sort direction and selected state, shows the direction with an up
 * or down sprite, and dims its image when unselected. Initialise captures the image's starting
 * colour as the selected colour; it runs in Awake and again before each select or unselect call,
 * so those calls also work before Awake.
 */
using UnityEngine;
using UnityEngine.UI;
using XR.Utility;

public class SortButton : MonoBehaviour
{
    [SerializeField] private Image _directionImage;

    [SerializeField] private Sprite _upSprite;
    [SerializeField] private Sprite _downSprite;

    [SerializeField] private Image _buttonImage;

    [SerializeField] private float _unselectedAlpha = 0.8f;

    [SerializeField] private bool _sortDescending = true;
    [SerializeField] private bool _isCurrentSelection = false;

    public bool SortDescending => _sortDescending;

    public bool IsCurrentSelection => _isCurrentSelection;

    private Color _selectedColor;
    private Color _unselectedColor;

    /// <summary>
    /// Ensures the selected colour is read only once, since reading it after dimming would treat
    /// the dimmed colour as selected.
    /// </summary>
    private bool _hasInitialised = false;

    private void Awake()
    {
        Initialise();
    }

    private void Initialise()
    {
        if (!_hasInitialised)
        {
            _directionImage.sprite = _sortDescending ? _downSprite : _upSprite;

            _selectedColor = _buttonImage.color;
            _unselectedColor = _selectedColor.ModifyAlpha(_unselectedAlpha);
            _hasInitialised = true;
        }
    }

    /// <summary>
    /// Handle the sort button being pressed, or toggling it's own direction.
    /// This is handled on the sort button itself, as it needs to store information about descending/ascending.
    /// </summary>
    public void OnSortButtonPressed()
    {
        // Only pressing the already-selected button reverses direction; pressing an unselected one
        // selects it and keeps its stored direction.
        if (_isCurrentSelection)
        {
            _sortDescending = !_sortDescending;
        }

        _directionImage.sprite = _sortDescending ? _downSprite : _upSprite;

        _buttonImage.color = _selectedColor;
        _isCurrentSelection = true;
    }

    public void SetButtonUnselected()
    {
        Initialise();

        _isCurrentSelection = false;
        _buttonImage.color = _unselectedColor;
    }

    public void SetButtonSelected()
    {
        Initialise();

        _isCurrentSelection = true;
        _directionImage.sprite = _sortDescending ? _downSprite : _upSprite;

        _buttonImage.color = _selectedColor;
    }

    public void SetInitialSelectedSortButton(bool sortDescending)
    {
        _sortDescending = sortDescending;
        SetButtonSelected();
    }

    public void DeactivateButton()
    {
        // Unselecting first means the button comes back dimmed and not current if it is
        // reactivated.
        SetButtonUnselected();
        gameObject.SetActive(false);
    }
}
