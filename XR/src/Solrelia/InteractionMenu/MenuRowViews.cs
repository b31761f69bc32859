/*
 * Provides a views row with front, back, left, right, top and bottom buttons. Each button's
 * handler calls the delegate supplied through SetActions and does nothing when that delegate is
 * null. The row is shown only in single-user visualisation, single-user experience and multi-user
 * host modes, and then only when the views menu preference is enabled. It becomes non-interactable
 * while the explode exclusive row is on.
 */
using UnityEngine;
using XR.External;

namespace Solrelia.InteractionMenu
{
    public class MenuRowViews : InteractionMenuRow
    {
        /// <summary>
        /// Singleton instance of this InteractionMenuRow that allows global access via MenuRowViews.Instance
        /// </summary>
        public static MenuRowViews Instance { get; private set; }

        /// <summary>
        /// All six delegates stay null until SetActions runs, so pressing any view button before
        /// then does nothing.
        /// </summary>
        private System.Action FrontPressed = null;
        private System.Action BackPressed = null;
        private System.Action LeftPressed = null;
        private System.Action RightPressed = null;
        private System.Action TopPressed = null;
        private System.Action BottomPressed = null;

        /// <summary>
        /// Set up the menu and initialise the events.
        /// </summary>
        public override void Initialise()
        {
            if (_hasInitialised == false)
            {
                base.Initialise();

                if (Instance == null)
                {
                    Instance = this;
                }
            }
        }

        /// <summary>
        /// Localise all the interactable actions.
        /// </summary>
        public void SetActions(System.Action front, System.Action back, System.Action left, System.Action right, System.Action top, System.Action bottom)
        {
            // Every call replaces all six delegates; passing null for one leaves that button
            // inert.
            FrontPressed = front;
            BackPressed = back;
            LeftPressed = left;
            RightPressed = right;
            TopPressed = top;
            BottomPressed = bottom;
        }

        /// <summary>
        /// Localise the Set of OnPressed listeners.
        /// </summary>
        public void OnFrontPressed()
        {
            if (FrontPressed != null)
            {
                FrontPressed();
            }
        }

        public void OnBackPressed()
        {
            if (BackPressed != null)
            {
                BackPressed();
            }
        }

        public void OnLeftPressed()
        {
            if (LeftPressed != null)
            {
                LeftPressed();
            }
        }

        public void OnRightPressed()
        {
            if (RightPressed != null)
            {
                RightPressed();
            }
        }

        public void OnTopPressed()
        {
            if (TopPressed != null)
            {
                TopPressed();
            }
        }

        public void OnBottomPressed()
        {
            if (BottomPressed != null)
            {
                BottomPressed();
            }
        }

        protected override void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            // Hidden first, then shown only in the three listed modes when EnableViewsMenu is
            // true. For example, SingleUserVisualisation with the preference off leaves the row
            // hidden.
            SetRowActiveState(false);

            switch (newMenuMode)
            {
                case InteractionMenuMode.SingleUserVisualisation:
                case InteractionMenuMode.SingleUserExperience:
                case InteractionMenuMode.MultiUserHost:

                    if (PreferenceManager.Instance.EnableViewsMenu)
                    {
                        SetRowActiveState(true);
                    }

                    break;
                default:
                    break;
            }
        }

        protected override void OnExclusiveMenuRowStateChanged(ExclusiveMenuRowType exclusiveRowType, bool state)
        {
            switch (exclusiveRowType)
            {
                // Only explode affects interactability here; alignment and any other exclusive row
                // fall to default and leave the row unchanged.
                case ExclusiveMenuRowType.Explode:
                    SetRowInteractableState(!state);
                    break;
                default:
                    break;
            }
        }
    }
}
