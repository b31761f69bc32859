/*
 * Drives keyboard navigation of Unity UI. Tab moves the EventSystem selection to a neighbouring
 * Selectable, and Return passes the current selection to each configured InputSubmitPair. A static
 * Instance lets UIPanel components register themselves and report which panel is current. When
 * nothing is selected, Tab falls back to the current panel's default selectable, or to the scene
 * default when no panel is current.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UINavigationManager : MonoBehaviour
{
    [SerializeField]
    private Selectable _sceneDefaultSelectable;
    [SerializeField]
    private List<UIPanel> _listOfUIPanels;
    [SerializeField]
    private UIPanel _currentUIPanel;

    [SerializeField]
    private List<InputSubmitPair> _listOfInputSubmitPairs;

    /// <summary>
    /// Set by the most recent Awake and cleared by this manager's OnDestroy, whichever manager it
    /// points to by then.
    /// </summary>
    public static UINavigationManager Instance { get; private set; }

    protected GameObject _currentlySelected;

    public List<UIPanel> ListOfUIPanels
    {
        get { return _listOfUIPanels; }
        set { _listOfUIPanels = value; }
    }
    public UIPanel CurrentUIPanel
    {
        get { return _currentUIPanel; }
        set { _currentUIPanel = value;}
    }

    private Selectable GetCurrentPanelDefaultSelectable()
    {
        if( _currentUIPanel != null)
        {
            return _currentUIPanel.DefaultSelectable;
        }

        return _sceneDefaultSelectable;
    }

    void Awake()
    {
        Instance = this;

        // Gives the scene an initial selection so the first Tab press moves from it rather than
        // from the fallback.
        if(_sceneDefaultSelectable != null)
        {
            EventSystem.current.SetSelectedGameObject(_sceneDefaultSelectable.gameObject);
            _sceneDefaultSelectable.Select();
        }
    }

    void OnDestroy()
    {
        Instance = null;
    }

    //Delegates input specific events to various input sources
    void Update()
    {
        // Refreshed every frame so the Return handlers receive this frame's selection.
        _currentlySelected = EventSystem.current.currentSelectedGameObject;
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            SelectNextItem();
        }

        if (Input.GetKeyDown(KeyCode.Return))
        {
            foreach (InputSubmitPair pair in _listOfInputSubmitPairs)
            {
                pair.OnUpdateReturnDown(_currentlySelected);
            }
        }
    }

    protected void SelectNextItem()
    {
        if (EventSystem.current != null)
        {
            _currentlySelected = EventSystem.current.currentSelectedGameObject;
            GameObject previouslySelected = _currentlySelected;

            if (_currentlySelected == null)
            {
                Selectable currentUIPanelDefaultSelectable = GetCurrentPanelDefaultSelectable();
                if (currentUIPanelDefaultSelectable != null)
                {
                    _currentlySelected = currentUIPanelDefaultSelectable.gameObject;
                    EventSystem.current.SetSelectedGameObject(_currentlySelected);
                }
            }
            else if (_currentlySelected != null)
            {
                Selectable selectable = _currentlySelected.GetComponent<Selectable>();
                if (selectable != null)
                {
                    Selectable nextSelectable;

                    // Neighbours are tried in the order down, right, up, left, and the first
                    // non-null one is selected; at the bottom of a column Tab moves right, then
                    // up, then left.
                    nextSelectable = selectable.FindSelectableOnDown();
                    Selectable nextSelectableRight = selectable.FindSelectableOnRight();
                    Selectable nextSelectableUp = selectable.FindSelectableOnUp();
                    Selectable nextSelectableLeft = selectable.FindSelectableOnLeft();

                    if (nextSelectable != null)
                    {
                        nextSelectable.Select();
                    }
                    else if (nextSelectableRight != null)
                    {
                        nextSelectableRight.Select();
                    }
                    else if(nextSelectableUp != null)
                    {
                        nextSelectableUp.Select();
                    }
                    else if( nextSelectableLeft != null)
                    {
                        nextSelectableLeft.Select();
                    }
                    // Re-read because Select changes the EventSystem selection; with no neighbour
                    // found it stays the previous object.
                    _currentlySelected = EventSystem.current.currentSelectedGameObject;
                }
            }

            // If the newly selected object is inactive or not interactable, Tab is repeated from
            // it. This recursion continues until a usable object is reached or the selection stops
            // changing.
            if (_currentlySelected != null && _currentlySelected != previouslySelected)
            {
                Selectable currentSelectable = _currentlySelected.GetComponent<Selectable>();
                if (!_currentlySelected.activeInHierarchy || (currentSelectable != null && !currentSelectable.IsInteractable()))
                {
                    SelectNextItem();
                }
            }
        }
    }
}
