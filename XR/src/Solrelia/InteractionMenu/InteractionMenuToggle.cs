/*
 * Extends the menu selectable with a Unity Toggle and shows its on or off state according to
 * ToggleType. Initialise caches the Toggle and sets up the chosen presentation: an outline
 * graphic, a swapped icon sprite, swapped text, or sprite and outline together. When the value
 * changes, OnInteractionMenuToggleValueChanged refreshes that presentation, tells the linked row,
 * and, if a group key is set, tells the InteractionMenuManager. Rows and groups drive the toggle
 * from code through SetToggleState, which can be told to skip ignorable resets.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;

namespace Solrelia.InteractionMenu
{
    public class InteractionMenuToggle : InteractionMenuSelectable
    {
        [Header("Toggle Specific Fields")]
        [SerializeField]
        private ToggleType _toggleType;
        [SerializeField]
        private bool _setToggleOffWhenRowTurnedOff = true;
        protected string _interactionToggleGroupKey;

        [Header("Sprite Swap Graphics")]
        [SerializeField]
        private Sprite _toggleOnSprite;
        [SerializeField]
        private Sprite _toggleOffSprite;

        [Header("String Swap")]
        [SerializeField]
        private TextMeshProUGUI _stringSwapText;
        [SerializeField]
        private string _toggleOnString = string.Empty;
        [SerializeField]
        private string _toggleOffString = string.Empty;
        private Toggle _toggle;
        private bool _canIgnoreResetRequests;

        public ToggleType ToggleType{get{return _toggleType;}}
        public Toggle LinkedToggle{get{return _toggle; }}
        public Sprite ToggleOnSprite{get{return _toggleOnSprite;}}
        public Sprite ToggleOffSprite{get{return _toggleOffSprite;}}
        public bool SetToggleOffWhenRowTurnedOff{get{return _setToggleOffWhenRowTurnedOff;}}


        /// <summary>
        /// initialise should call up to InteractionmenuSelectable and cache a reference to the toggle
        /// </summary>
        public override void Initialise()
        {
            // base.Initialise sets _hasInitialised, so the base.Awake call below dispatches back
            // into this override and returns at once.
            if(!_hasInitialised)
            {
                //call normal initialise
                base.Initialise();

                //cached toggle
                if(_stringSwapText != null)
                {
                    // The swap text starts hidden, and only StringSwap and BothSwap turn it back
                    // on, so other types never show it.
                    _stringSwapText.gameObject.SetActive(false);
                }
                _toggle = GetComponent<Toggle>();
                
                //manually call awake
                base.Awake();

                // Outline keeps the Toggle's graphic as the outline. Swap types clear it and carry
                // the state in the icon or text. SpriteSwapOutline swaps the sprite but keeps the
                // graphic for SetOutlineColor.
                switch (_toggleType)
                {
                    case ToggleType.Outline:
                        break;
                    case ToggleType.SpriteSwap:
                        PrepareSpriteSwapToggle();
                        break;
                    case ToggleType.StringSwap:
                        PrepareStringSwapToggle();
                        break;
                    case ToggleType.BothSwap:
                        PrepareSpriteSwapToggle();
                        PrepareStringSwapToggle();
                        break;
                    case ToggleType.SpriteSwapOutline:
                        SetSpriteFromToggleState();
                        break;
                    default:
                        Debug.LogError("Unexpected Toggle Type given on "+gameObject.name);
                        break;
                }
            }
        }


        protected override void Awake()
        {
            Initialise();
        }


        /// <summary>
        /// sets the group key, usually done by group managers since toggles generally can't see foster types
        /// </summary>
        public void SetInteractionToggleGroupKey(string key)
        {
            // A non-empty key makes every value change also report to the manager's
            // OnGroupedTogglePressed.
            _interactionToggleGroupKey = key;
        }


        /// <summary>
        /// With graphic null, the Toggle no longer shows or hides a checkmark, so the swapped
        /// sprite is the only sign of the state.
        /// </summary>
        private void PrepareSpriteSwapToggle()
        {
            //setup disabling graphic
            _toggle.graphic = null;
            SetSpriteFromToggleState();
        }


        private void PrepareStringSwapToggle()
        {
            //hide underlying graphic
            _toggle.graphic = null;
            SetStringFromToggleState();
        }


        private void SetSpriteFromToggleState()
        {
            // The guard lets the shared value-change handler call this safely for types that have
            // no sprite swap.
            if(_toggleType == ToggleType.SpriteSwap || _toggleType == ToggleType.BothSwap || _toggleType == ToggleType.SpriteSwapOutline)
            {
                _selectableIconImage.sprite = GetSpriteForCurrentToggleState();
            }
        }


        private void SetStringFromToggleState()
        {
            if(_toggleType == ToggleType.StringSwap || _toggleType == ToggleType.BothSwap)
            {
                _stringSwapText.gameObject.SetActive(true);
                _stringSwapText.text = GetStringForCurrentToggleState();
            }
        }


        /// <summary>
        /// isOn true returns _toggleOnSprite and false returns _toggleOffSprite. An unassigned
        /// sprite comes back as null.
        /// </summary>
        public Sprite GetSpriteForCurrentToggleState()
        {
            if(!_toggle.isOn)
            {
                return _toggleOffSprite;
            }
            else
            {
                return _toggleOnSprite;
            }
        }


        public string GetStringForCurrentToggleState()
        {
            if(!_toggle.isOn)
            {
                return _toggleOffString;
            }
            else
            {
                return _toggleOnString;
            }
        }


        /// <summary>
        /// when this toggle is pressed by the player, this class invokes this event, then triggers an event based on its toggle group key if it is set
        /// </summary>
        public void OnInteractionMenuToggleValueChanged(bool value)
        {
            // Outline needs no refresh, because the Toggle shows or hides the outline graphic
            // itself.
            switch (_toggleType)
            {
                case ToggleType.SpriteSwap:
                    SetSpriteFromToggleState();
                    break;
                case ToggleType.SpriteSwapOutline:
                    SetSpriteFromToggleState();
                    break;
                case ToggleType.StringSwap:
                    SetStringFromToggleState();
                    break;
                case ToggleType.BothSwap:
                    SetSpriteFromToggleState();
                    SetStringFromToggleState();
                    break;
                default:
                    break;
            }

            //alert its linked row, if it has one
            if(_linkedRow != null)
            {
                // The row passes quick-selectable toggles on to its QuickSelectableHandler and
                // ignores the rest.
                _linkedRow.ChildTogglePressed(this, value);
            }

            //alert its toggleGroupingManager if it has one
            if(!string.IsNullOrEmpty(_interactionToggleGroupKey))
            {
                InteractionMenuManager.Instance.OnGroupedTogglePressed(_interactionToggleGroupKey, this, value);
            }
        }


        /// <summary>
        /// Set the state of this toggle programatically from outside a row or a group
        /// </summary>
        public void SetToggleState(bool isOn, bool isIgnorable = false)
        {
            // This can run before Initialise has cached _toggle, for example on a row reset, so
            // the Toggle is fetched lazily.
            if(_toggle == null)
            {
                _toggle = GetComponent<Toggle>();
            }

            if(_toggle == null)
            {
                Debug.LogWarning("No Toggle available on "+name);
                return;
            }

            // InteractionMenuRow.ResetRow(true), used on entering SelectModel mode, passes
            // isIgnorable. A toggle flagged through SetCanIgnoreResetRequests(true) then keeps its
            // state, while plain resets and row removal still switch it off.
            if(isIgnorable && _canIgnoreResetRequests)
            {
                return;
            }
            _toggle.isOn = isOn;
        }


        public override void SetInteractable(bool interactable)
        {
            // Both the Toggle and the canvas group are locked, so the Toggle cannot change value
            // while the selectable is disabled.
            _toggle.interactable = interactable;
            base.SetInteractable(interactable);
        }
        

        public override void SetColors(ColorPalette newPalette)
        {
            base.SetColors(newPalette);
            // Outline types take the palette's positive highlight for the outline, on top of the
            // base colours.
            SetOutlineColor(newPalette.HighlightPositive);
        }


        public void SetOutlineColor(Color newOutlineColor)
        {
            // Only these types keep a Toggle graphic. The swap types set it to null in Initialise.
            if(_toggleType == ToggleType.Outline || _toggleType == ToggleType.SpriteSwapOutline)
            {
                if(_toggle == null)
                {
                    _toggle = GetComponent<Toggle>();
                }
                _toggle.graphic.color = newOutlineColor;
            }
        }


        public void SetCanIgnoreResetRequests(bool canIgnoreResetRequests)
        {
            // Read only by SetToggleState, and only when a request is marked ignorable.
            _canIgnoreResetRequests = canIgnoreResetRequests;
        }   
    }
}
