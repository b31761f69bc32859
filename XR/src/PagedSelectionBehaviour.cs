/*
 * Shows a list of strings across pages of buttons, using one button for each child of the item
 * container, and passes the overall index of a clicked item to a callback. Initialise caches the
 * children once, on the first SetItems call or in Start. Every change to the items or the page
 * then goes through UpdateEntries, which relabels the buttons, hides spare ones and sets the page
 * text and arrow states.
 */
using System;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class PagedSelectionBehaviour : MonoBehaviour
{

    [SerializeField]
    private Transform itemContainer;
    [SerializeField]
    private ButtonBehaviour previousPage;
    [SerializeField]
    private ButtonBehaviour nextPage;
    [SerializeField]
    private TextMeshProUGUI pageText;

    private bool _isInitialised;
    /// <summary>
    /// Stays -1 until Initialise sets it from the container's child count.
    /// </summary>
    private int _itemsPerPage = -1;
    private string[] _items = new string[0];
    private int _page;
    private GameObject[] _buttons;
    private TextMeshProUGUI[] _labels;
    private Action<int> _onSelect;
    private int _totalPages;


    public void SetItems(string[] items, Action<int> onSelect)
    {
        if (!_isInitialised)
        {
            Initialise();
        }

        _items = items;
        _page = 0;
        _onSelect = onSelect;

        // Rounds up, so 7 items with 3 buttons per page give ceil(2.33) = 3 pages. An empty list
        // gives 0, which blanks the page text.
        _totalPages = Mathf.CeilToInt((float)items.Length / _itemsPerPage);
        UpdateEntries();
    }

    public void AddItem(string item)
    {
        int newLength = _items.Length + 1;
        Array.Resize(ref _items, newLength);
        _items[newLength-1] = item;
        _totalPages = Mathf.CeilToInt((float)_items.Length / _itemsPerPage);
        UpdateEntries();

    }

    public void PageBack()
    {
        _page -= 1;
        UpdateEntries();
    }

    public void PageNext()
    {
        _page += 1;
        UpdateEntries();
    }

    public void ItemSelected(int buttonNumber)
    {
        // Turns a button slot on the current page into an index in the item array: zero-based page
        // 2 with 3 items per page and button 1 gives 7.
        _onSelect.Invoke(_itemsPerPage * _page + buttonNumber);
    }

    private void Initialise()
    {
        _itemsPerPage = itemContainer.childCount;
        _buttons = new GameObject[_itemsPerPage];
        _labels = new TextMeshProUGUI[_itemsPerPage];

        for (var i = 0; i < _itemsPerPage; i++)
        {
            _buttons[i] = itemContainer.GetChild(i).gameObject;
            _labels[i] = _buttons[i].GetComponentInChildren<TextMeshProUGUI>();
        }

        _isInitialised = true;
    }

    private void UpdateEntries()
    {
        int index = _itemsPerPage * _page;
        // Counts the items from the first one on this page to the end of the list. This count can
        // exceed the page size, which is how the next arrow knows that more items follow.
        int availableEntries = _items.Length - index;
        int i;

        for (i = 0; i < availableEntries && i < _itemsPerPage; i++)
        {
            _labels[i].text = _items[index + i];
            _buttons[i].gameObject.SetActive(true);
        }

        // Picks up where the filled slots stopped and hides the rest, so a short last page shows
        // no stale labels.
        for (; i < _itemsPerPage; i++)
        {
            _buttons[i].gameObject.SetActive(false);
        }

        if (_totalPages > 0)
        {
            pageText.text = $"Page: {_page + 1} of {_totalPages}";
        }
        else
        {
            pageText.text = string.Empty;
        }

        previousPage.Selectable.interactable = _page > 0;
        // With 7 items and 3 per page, page 2 has 1 available entry, so the next arrow is off.
        nextPage.Selectable.interactable = availableEntries > _itemsPerPage;
    }

    private void Start()
    {
        // SetItems may already have filled the page before Start runs, and this check keeps Start
        // from overwriting it with the empty default list.
        if (!_isInitialised)
        {
            Initialise();
            UpdateEntries();
        }
    }


}
