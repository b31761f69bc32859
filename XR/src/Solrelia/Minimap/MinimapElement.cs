/*
 * Registers a scene object with the minimap manager singleton so the object gets an indicator on
 * the minimap. The manager is looked up once on first use, the element is added in Start and
 * removed in OnDestroy, and enabling or disabling the object shows or hides its indicator. The
 * color and tooltip setters change the stored values and then ask the manager to redraw the
 * indicator. An optional callback runs when the indicator is selected.
 */
using System;
using UnityEngine;

namespace Solrelia.Minimap
{
    public class MinimapElement : MonoBehaviour
    {
        /// <summary>
        /// The manager uses this to pick the list that holds the element when it is added or
        /// removed; Undefined matches no case there, so the element goes into no list.
        /// </summary>
        [SerializeField] private MinimapElementType _elementType = MinimapElementType.Undefined;
        /// <summary>
        /// The color setters below change this graphic definition, and the indicator reads it back
        /// when it refreshes.
        /// </summary>
        [SerializeField] private MinimapIndicatorGraphic _indicatorGraphicDefinition;
        [SerializeField] private bool _indicatorMatchRotation = true;
        [SerializeField] private bool _indicatorTrackOutOfFrame;
        [SerializeField] private string _tooltipName = "";
        [SerializeField] private string _tooltipDescription = "";

        /// <summary>
        /// Guards Initialise so that the manager lookup runs only once.
        /// </summary>
        private bool _hasInitialised;

        // References
        private MinimapManager _minimapManager;

        private Action _onSelectedAction;

        public MinimapElementType Type => _elementType;
        public MinimapIndicatorGraphic Graphic => _indicatorGraphicDefinition;
        public bool MatchRotation => _indicatorMatchRotation;
        public bool TrackOutOfFrame => _indicatorTrackOutOfFrame;
        public string TooltipName => _tooltipName;
        public string TooltipDescription => _tooltipDescription;

        /// <summary>
        /// Start, OnDestroy and every setter call this before they use _minimapManager, so the
        /// reference is set whichever of them runs first.
        /// </summary>
        private void Initialise()
        {
            if (_hasInitialised)
            {
                return;
            }

            _minimapManager = MinimapManager.Instance;

            _hasInitialised = true;
        }

        public virtual void Start()
        {
            Initialise();
            _minimapManager.AddNewElement(this);
        }

        private void OnDestroy()
        {
            Initialise();
            _minimapManager.RemoveElement(this);
        }

        /// <summary>
        /// On first activation OnEnable runs before Start, while _minimapManager is still unset, so
        /// that call is skipped and the registration in Start covers it.
        /// </summary>
        private void OnEnable()
        {
            if (_minimapManager != null)
            {
                _minimapManager.SetElementActiveState(this, true);
            }
        }

        /// <summary>
        /// A disable that happens before Start has run is skipped in the same way as in OnEnable.
        /// </summary>
        private void OnDisable()
        {
            if (_minimapManager != null)
            {
                _minimapManager.SetElementActiveState(this, false);
            }
        }

        /// <summary>
        /// Reached from MinimapElementIndicator.OnIndicatorButtonPressed; it is virtual so
        /// subclasses can add their own behaviour.
        /// </summary>
        public virtual void OnIndicatorSelected()
        {
            Debug.LogWarningFormat("Minimap Element attached to {0} selected", gameObject.name);

            // Feature - call an action on the element if an action has been registered so they can do anything specific on the indicator's selection
            if (_onSelectedAction != null)
            {
                _onSelectedAction();
            }
        }

        /// <summary>
        /// UpdateElementIndicator redraws the indicator and marks waypoint positions for refresh in
        /// the manager's next Update.
        /// </summary>
        public void SetElementColor(Color newColor)
        {
            Initialise();

            _indicatorGraphicDefinition.Color = newColor;
            _minimapManager.UpdateElementIndicator(this);
        }

        public void SetElementTooltip(string name, string description)
        {
            Initialise();

            _tooltipName = name;
            _tooltipDescription = description;
            _minimapManager.UpdateElementIndicator(this);
        }

        /// <summary>
        /// Replaces any earlier action; passing null clears it, so selecting the indicator then
        /// only logs.
        /// </summary>
        public void SetOnSelectedAction(Action onSelectedAction)
        {
            _onSelectedAction = onSelectedAction;
        }

        public void SetSecondaryColor(Color secondaryColor)
        {
            Initialise();

            _indicatorGraphicDefinition.SecondaryColor = secondaryColor;
            _minimapManager.UpdateElementIndicator(this);
        }
    }
}
