using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.InteractionMenu
{
    /// <summary>
    /// A menu row owns the selectables under _selectablesParent, links them back to itself, and
    /// reacts to InteractionMenuManager mode, exclusive-row and override events until it is
    /// destroyed or removed.
    /// </summary>
    public class InteractionMenuRow : MonoBehaviour
    {
        [Header("Interaction Menu Row Default Fields")]
        [SerializeField]
        protected QuickSelectableHandler _quickSelectable;
        [SerializeField]
        protected GameObject _selectablesParent;
        [SerializeField]
        private bool _muteRowWhenQuickSelectableToggleOn;
        [SerializeField]
        private ExclusiveMenuRowType _exclusiveMenuRowType;
        private InteractionMenuManager _interactionMenuManager;
        private List<InteractionMenuSelectable> _interactionRowSelectables;
        private List<InteractionMenuRowElement> _interactionRowOtherElements;
        private HorizontalLayoutGroup _rowHorizontalLG;
        private HorizontalLayoutGroup _selectablesHorizontalLG;
        private ContentSizeFitter _contentSizeFitter;
        private CanvasGroup _selectablesCanvasGroup;
        protected HoverMenuRowBehaviour _hoverOverBehaviour;
        protected bool _hasInitialised;
        protected bool _hasEvents;

        public QuickSelectableHandler LinkedQuickSelectable{get{return _quickSelectable;}}
        public bool MuteRowWhenQuickSelectableOn{get{return _muteRowWhenQuickSelectableToggleOn;}}
        public ExclusiveMenuRowType ExclusiveMenuRowType{get{return _exclusiveMenuRowType;}}


        /// <summary>
        /// Initialise caches the row components, links its children and subscribes to the manager events
        /// </summary>
        public virtual void Initialise()
        {
            // Guarded so that a second call does not re-cache components or re-link children;
            // _hasInitialised is set after the block either way.
            if(!_hasInitialised)
            {
                //Get row elements
                _rowHorizontalLG = GetComponent<HorizontalLayoutGroup>();
                // _selectablesParent must be assigned in the inspector, or this line throws before
                // anything else is cached.
                _selectablesHorizontalLG = _selectablesParent.GetComponent<HorizontalLayoutGroup>();
                _selectablesCanvasGroup = _selectablesParent.GetComponent<CanvasGroup>();
                _hoverOverBehaviour = GetComponent<HoverMenuRowBehaviour>();

                //If a Quickselectable is added, link this row to it
                if(_quickSelectable != null)
                {
                    _quickSelectable.LinkMenuRow(this);
                }

                //Link hover over behaviour to this row (will link its own hover talk to row as its parent)
                if(_hoverOverBehaviour != null)
                {
                    _hoverOverBehaviour.LinkMenuRow(this);
                }

                //ContentSizeFitter
                _contentSizeFitter = GetComponent<ContentSizeFitter>();

                //Make menu row references to all its interaction children, ready to call commands on them
                UpdateInteractablesList();

                //cache reference to manager
                _interactionMenuManager = InteractionMenuManager.Instance;

                //subscribe to required events from the InteractionMenuManager
                if(!_hasEvents)
                {
                    _hasEvents = true;
                    _interactionMenuManager.MenuModeChanged += OnMenuModeChanged;
                    _interactionMenuManager.ExclusiveMenuRowStateChanged += OnExclusiveMenuRowStateChanged;
                    _interactionMenuManager.MenuOverrideStateChanged += OnMenuOverrideStateChanged;
                }
            }

            _hasInitialised = true;
        }


        /// <summary>
        /// Rows start hidden without a fade, so the selectables parent is simply deactivated on the
        /// first frame.
        /// </summary>
        protected virtual void Start()
        {
            //hide begin
            HideMenuRow(false);
        }


        private void OnDestroy()
        {
            RemoveEventSubscriptions();
        }


        /// <summary>
        /// Also called from RemoveRow before Destroy, so OnDestroy finds _hasEvents false and does
        /// not unsubscribe a second time.
        /// </summary>
        private void RemoveEventSubscriptions()
        {
            if(_hasEvents)
            {
                _interactionMenuManager.MenuModeChanged -= OnMenuModeChanged;
                _interactionMenuManager.ExclusiveMenuRowStateChanged -= OnExclusiveMenuRowStateChanged;
                _interactionMenuManager.MenuOverrideStateChanged -= OnMenuOverrideStateChanged;
                _hasEvents = false;
            }
        }


        /// <summary>
        /// Resets the Row in it's idle state with no toggles active
        /// </summary>
        public virtual void ResetRow(bool isIgnorable = false)
        {
            // _quickSelectable is optional here, as in Initialise and
            // SetRowInteractableState.
            if(_quickSelectable != null)
            {
                _quickSelectable.SetNoQuickAction();
            }
            foreach(InteractionMenuSelectable item in _interactionRowSelectables)
            {
                // Exact type match, so toggles that derive from InteractionMenuToggle are not
                // reset by this loop.
                if(item.GetType() == typeof(InteractionMenuToggle))
                {
                    (item as InteractionMenuToggle).SetToggleState(false,isIgnorable);
                }
            }
        }


        /// <summary>
        /// Only reset the quick action on the row
        /// </summary>
        public virtual void ResetQuickAction()
        {
            if(_quickSelectable != null)
            {
                _quickSelectable.SetNoQuickAction();
            }
        }


        /// <summary>
        /// virtual function that will handle what happens when the manager changes its state. Best to ignore for layout add stuff
        /// </summary>
        /// <param name="newMenuMode"></param>
        protected virtual void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            // In SelectModel mode the reset is ignorable, so toggles with _canIgnoreResetRequests
            // set keep their state; in NoInteraction every toggle is forced off.
            switch (newMenuMode)
            {
                case InteractionMenuMode.NoInteraction:
                    ResetRow();
                    break;
                case InteractionMenuMode.SelectModel:
                    ResetRow(true);
                    break;
                default:
                    break;
            }
        }


        protected virtual void OnExclusiveMenuRowStateChanged(ExclusiveMenuRowType exclusiveRowType, bool state)
        {
            //virtual
        }


        protected virtual void OnMenuOverrideStateChanged(InteractionMenuOverrideState newMenuOverrideState)
        {
            switch (newMenuOverrideState)
            {
                case InteractionMenuOverrideState.None:
                    ClearRowOverride();
                    break;

                default:
                    break;
            }
        }


        /// <summary>
        /// Re-applies the behaviour for the manager's current mode, so clearing an override
        /// restores what that mode dictates.
        /// </summary>
        protected void ClearRowOverride()
        {
            OnMenuModeChanged(_interactionMenuManager.InteractionMenuMode);
        }


        /// <summary>
        /// Gets a reference to all its fellow interaction menu selectables in its selectables parent
        /// </summary>
        private void UpdateInteractablesList()
        {
            // The lists are created lazily and cleared, so this method can be run again to rebuild
            // them from the current children.
            if(_interactionRowSelectables == null)
            {
                _interactionRowSelectables = new List<InteractionMenuSelectable>();
            }
            if(_interactionRowOtherElements == null)
            {
                _interactionRowOtherElements = new List<InteractionMenuRowElement>();
            }
            _interactionRowSelectables.Clear();
            _interactionRowOtherElements.Clear();
            // Each direct child is registered as a selectable if it has one, otherwise as another
            // row element; children with neither component are skipped.
            foreach (Transform child in _selectablesParent.transform)
            {
                InteractionMenuSelectable line = child.GetComponent<InteractionMenuSelectable>();
                if (line)
                {
                    // The row is linked before Initialise so that the child already knows its row
                    // while it initialises.
                    line.SetLinkedRow(this);
                    _interactionRowSelectables.Add(line);
                    line.Initialise();
                }
                else
                {
                    InteractionMenuRowElement element = child.GetComponent<InteractionMenuRowElement>();
                    if (element)
                    {
                        _interactionRowOtherElements.Add(element);
                        element.Initialise();
                    }
                }
            }
        }


        /// <summary>
        /// Row behaviour to add a selectable relative to the far right
        /// </summary>
        /// <param name="newSelectable"></param>
        public void AddSelectableRelativeToRight(InteractionMenuSelectable newSelectable, int columnsFromRight)
        {
            // Index counts back from the last child. For example, with 5 children and
            // columnsFromRight 0 the index is 4, and with 1 it is 3.
            AddSelectableAtPosition(newSelectable, _selectablesParent.transform.childCount - 1 - columnsFromRight);
        }


        /// <summary>
        /// Row behaviour to add a selectable relative to the far left (makes decoration toggle appear to the left of the main build toggle)
        /// </summary>
        /// <param name="newSelectable"></param>
        public void AddSelectableRelativeToLeft(InteractionMenuSelectable newSelectable, int columnsFromLeft)
        {
            AddSelectableAtPosition(newSelectable, columnsFromLeft);
        }


        /// <summary>
        /// Selectables added this way are marked externally managed, so
        /// SetAllSelectablesActiveState leaves their active state alone.
        /// </summary>
        private void AddSelectableAtPosition(InteractionMenuSelectable newSelectable, int siblingIndex)
        {
            newSelectable.IsExternallyManaged = true;
            newSelectable.SetLinkedRow(this);
            // false keeps the local layout values instead of the world position when the
            // selectable is reparented into the row.
            newSelectable.transform.SetParent(_selectablesParent.transform, false);
            newSelectable.transform.SetSiblingIndex(siblingIndex);
            newSelectable.SetColors(_interactionMenuManager.CurrentColorPalette);
            // Added to the list after reparenting, so later interactable, colour and size passes
            // include it.
            _interactionRowSelectables.Add(newSelectable);
            newSelectable.Initialise();
        }


        /// <summary>
        /// Row behaviour to remove a selectable from the list
        /// </summary>
        /// <param name="selectable"></param>
        public void RemoveSelectable(InteractionMenuSelectable selectable)
        {
            if(_interactionRowSelectables.Contains(selectable))
            {
                _interactionRowSelectables.Remove(selectable);
            }

            // The toggle is switched off before destruction so that its value-changed handlers can
            // run while the object still exists.
            if(selectable.GetType() == typeof(InteractionMenuToggle))
            {
                (selectable as InteractionMenuToggle).SetToggleState(false,false);
            }

            // The selectable is destroyed even when it was not in this row's list.
            Destroy(selectable.gameObject);
        }


        /// <summary>
        /// Be told a child button in the row has been pressed
        /// </summary>
        public void ChildButtonPressed(InteractionMenuButton childButton)
        {
            // Only quick-selectable buttons update the quick selectable; other buttons do nothing
            // here.
            if(childButton.IsQuickSelectable)
            {
                _quickSelectable.SetQuickButton(childButton);
            }
        }


        /// <summary>
        /// Be told a child toggle in the row has been pressed (this function is for when the toggle is not in a group)
        /// </summary>
        /// <param name="childToggle">toggle being pressed</param>
        /// <param name="toggleValue">is the toggle on</param>
        public void ChildTogglePressed(InteractionMenuToggle childToggle, bool toggleValue)
        {
            if(childToggle.IsQuickSelectable)
            {
                //if a toggle is a quick selectable, only one of the row's elements can be toggled at a time
                _quickSelectable.SetQuickToggle(childToggle);
            }
        }


        /// <summary>
        /// Be told a child selectable was disabled via canvasgroup in the row
        /// </summary>
        /// <param name="childSelectable"></param>
        public void ChildSelectableDisabled(InteractionMenuSelectable childSelectable)
        {
            // _quickSelectable is optional here.
            if(_quickSelectable != null)
            {
                _quickSelectable.RowSelectableDisabled(childSelectable);
            }
        }


        /// <summary>
        /// Sets row interactability, including selectables
        /// </summary>
        /// <param name="interactable"></param>
        public void SetRowInteractableState(bool interactable)
        {
            //disable the qs
            if(_quickSelectable != null)
            {
                _quickSelectable.SetInteractableState(interactable);
            }
            if(_hoverOverBehaviour != null)
            {
                _hoverOverBehaviour.SetMuted(!interactable);
            }
            SetAllSelectablesInteractableState(interactable);
        }


        /// <summary>
        /// Method used to simultaenously set a row interactable true/false and active true/false, since lots of rows will generally do that
        /// </summary>
        /// <param name="active"></param>
        public void SetRowActiveState(bool active)
        {
            SetRowInteractableState(active);
            gameObject.SetActive(active);
        }


        /// <summary>
        /// Fade menu row selectables in
        /// </summary>
        public virtual void ShowMenuRow()
        {
            //ensure selectables obj active
            _selectablesParent.SetActive(true);
            // Starts alongside any running FadeOut; the fade state field makes the older coroutine
            // stop on its next step.
            StartCoroutine(FadeIn());

            //hide any currently displayed panel row
            _interactionMenuManager.HideCurrentDisplayedPanelRow();

            //Fix content size fitter
            FixContentSizeFitter();

            //virtual call on ShowMenuRow
            OnShowMenuRow();
        }
        

        /// <summary>
        /// fade the row out and set the selectables parent inactive
        /// </summary>
        public virtual void HideMenuRow(bool animate = true)
        {
            if(animate)
            {
                StartCoroutine(FadeOut());
            }
            else
            {
                _selectablesParent.SetActive(false);
            }

            // Any tooltip is hidden even for an animated hide, since the pointer may be over a row
            // that is going away.
            TooltipManagerDesktop.Instance.HideTooltip();
        }


        /// <summary>
        /// Shared by FadeIn and FadeOut so that a newer fade cancels an older one and resumes from
        /// the current alpha.
        /// </summary>
        private FadeState _currentFadeState = FadeState.FullyHidden;
        /// <summary>
        /// Coroutine to fade canvas in 
        /// </summary>
        /// <returns></returns>
        private IEnumerator FadeIn()
        {
            float startAlpha = _selectablesCanvasGroup.alpha;
            float elapsedTime = 0;
            AnimationCurve animCurve = _interactionMenuManager.FadeInCurve;
            float maxTime = _interactionMenuManager.FadeInTime;
            if (_currentFadeState == FadeState.FadingOut)
            {
                // When interrupting a fade-out, time is resumed in proportion to the current
                // alpha. For example, alpha 0.4 with FadeInTime 0.5 starts at 0.2.
                elapsedTime = Mathf.Lerp(0, maxTime, startAlpha);
            }
            _currentFadeState = FadeState.FadingIn;
            do
            {
                // Exits when a FadeOut has taken over the shared state.
                if (_currentFadeState != FadeState.FadingIn)
                {
                    yield break;
                }
                elapsedTime += Time.deltaTime;
                // maxTime of zero gives a division by zero here; the do-while still runs one step
                // before checking the time.
                _selectablesCanvasGroup.alpha = Mathf.Lerp(0, 1, animCurve.Evaluate(elapsedTime / maxTime));
                yield return null;
            } while (elapsedTime < maxTime);
            _currentFadeState = FadeState.FullyVisible;
        }


        /// <summary>
        /// Coroutine to fade canvas out
        /// </summary>
        /// <returns></returns>
        private IEnumerator FadeOut()
        {
            float startAlpha = _selectablesCanvasGroup.alpha;
            float elapsedTime = 0;
            AnimationCurve animCurve = _interactionMenuManager.FadeOutCurve;
            float maxTime = _interactionMenuManager.FadeOutTime;
            if (_currentFadeState == FadeState.FadingIn)
            {
                // Lerp from maxTime toward 0 by the current alpha. For example, alpha 0.75 with
                // FadeOutTime 1 starts at 0.25.
                elapsedTime = Mathf.Lerp(maxTime, 0, startAlpha);
            }
            _currentFadeState = FadeState.FadingOut;
            do
            {
                if (_currentFadeState != FadeState.FadingOut)
                {
                    yield break;
                }
                elapsedTime += Time.deltaTime;
                // Alpha follows FadeOutCurve directly, so that curve has to fall from 1 to 0 for
                // the row to fade out.
                _selectablesCanvasGroup.alpha = Mathf.Lerp(0, 1, animCurve.Evaluate(elapsedTime / maxTime));
                yield return null;
            } while (elapsedTime < maxTime);
            _currentFadeState = FadeState.FullyHidden;
            // The selectables are only deactivated when the fade-out finishes without being
            // interrupted.
            _selectablesParent.SetActive(false);
        }


        /// <summary>
        /// Virtual to enable overrides to remove excess wrap formatting, needed rarely
        /// </summary>
        protected virtual void OnShowMenuRow()
        {
            
        }


        /// <summary>
        /// Removes the interaction menu row from the panel (virtual for derived classes which have additional removel steps)
        /// </summary>
        public virtual void RemoveRow(bool destroyRow = true)
        {
            // Exact-type check, the same as in ResetRow; toggles are switched off even when
            // destroyRow is false.
            foreach(InteractionMenuSelectable item in _interactionRowSelectables)
            {
                if(item.GetType() == typeof(InteractionMenuToggle))
                {
                    (item as InteractionMenuToggle).SetToggleState(false,false);
                }
            }

            if(destroyRow)
            {
                // Unsubscribes here explicitly rather than waiting for OnDestroy, since Destroy
                // only takes effect at the end of the frame.
                RemoveEventSubscriptions();
                Destroy(gameObject);
            }
        }


        /// <summary>
        /// Enable / Disable the row's selectables canvas group, controlling interactability and alpha
        /// </summary>
        /// <param name="enabled"></param>
        public void SetSelectablesCanvasGroupEnabled(bool enabled)
        {
            // When disabled, the canvas group uses the manager's RowDisabledAlpha rather than the
            // per-selectable disabled alpha.
            _selectablesCanvasGroup.alpha = enabled ? 1.0f : _interactionMenuManager.RowDisabledAlpha;
            _selectablesCanvasGroup.interactable = enabled;
            SetAllSelectablesInteractableState(enabled);
        }

        
        /// <summary>
        /// Internal method to set all row selectables and other row elements interactable or not,
        /// turning off toggles that are set to switch off with the row
        /// </summary>
        /// <param name="interactable"></param>
        private void SetAllSelectablesInteractableState(bool interactable)
        {
            foreach(InteractionMenuSelectable selectable in _interactionRowSelectables)
            {
                //set the interactble
                selectable.SetInteractable(interactable);

                //toggle specific behaviour
                if(!interactable && selectable.GetType() == typeof(InteractionMenuToggle))
                {
                    // Only when turning off, and only for toggles that opt in through
                    // SetToggleOffWhenRowTurnedOff, which defaults to true.
                    if((selectable as InteractionMenuToggle).SetToggleOffWhenRowTurnedOff)
                    {
                        (selectable as InteractionMenuToggle).SetToggleState(false,false);
                    }
                }
            }
            foreach(InteractionMenuRowElement element in _interactionRowOtherElements)
            {
                element.SetInteractable(interactable);
            }
        }


        /// <summary>
        /// Force all selectables in the row active or inactive
        /// </summary>
        /// <param name="active"></param>
        protected void SetAllSelectablesActiveState(bool active)
        {
            foreach(InteractionMenuSelectable selectable in _interactionRowSelectables)
            {
                if(!selectable.IsExternallyManaged)
                {
                    selectable.SetSelectableActiveState(active);
                }
            }
            // Hiding all selectables clears the quick action, so it cannot point at a hidden
            // selectable.
            if(!active && _quickSelectable != null)
            {
                _quickSelectable.SetNoQuickAction();
            }
        }


        public void SetRowAlwaysOnState(bool rowAlwaysOn)
        {
            // _hoverOverBehaviour is optional, as in Initialise.
            if(_hoverOverBehaviour != null)
            {
                _hoverOverBehaviour.SetAlwaysOnState(rowAlwaysOn);
            }
        }

        /// <summary>
        /// Set a new dimension for the row and its selectables.
        /// </summary>
        /// <param name="newCellDimensions">Desired dimension of each cell. By default, all cells will have the same dimension</param>
        /// <param name="newCellSpacing">Desired spacing in between cells. </param>
        public void SetDimensions(Vector2 newCellDimensions, float newCellSpacing)
        {
            _rowHorizontalLG.spacing = newCellSpacing;
            if(_selectablesHorizontalLG != null)
            {
                _selectablesHorizontalLG.spacing = newCellSpacing;
            }
            // Every cell, including the quick selectable, is given the same size.
            if(_quickSelectable != null)
            {
                _quickSelectable.SetRectSize(newCellDimensions);
            }
            foreach(InteractionMenuSelectable selectable in _interactionRowSelectables)
            {
                selectable.SetRectSize(newCellDimensions);
            }
        }


        /// <summary>
        /// Sets the colors of the row and it's selectables
        /// </summary>
        /// <param name="newPalette"></param>
        public void SetRowColors(ColorPalette newPalette)
        {
            if(_quickSelectable != null)
            {
                _quickSelectable.SetColors(newPalette.QuickSelectBackgroundColor, newPalette.IconColor, newPalette.HighlightPositive);
            }
            foreach(InteractionMenuSelectable selectable in _interactionRowSelectables)
            {
                // The loop returns as soon as it reaches a PaletteSelectButton, so selectables
                // after it in the list are not recoloured either.
                if(selectable.GetType() == typeof(PaletteSelectButton))
                {
                    return;
                }
                selectable.SetColors(newPalette);
            }
        }


        /// <summary>
        /// Temporary way to fix the new 2022 bug, forcing the horizontal button rects to be equal
        /// </summary>
        public void FixContentSizeFitter()
        {
            // Forces a layout pass, then toggles the fitter so that it recalculates its size from
            // the updated children.
            Canvas.ForceUpdateCanvases();
            _contentSizeFitter.enabled = false;
            _contentSizeFitter.enabled = true;
        }
    }
}
