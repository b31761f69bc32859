/*
 * Navigation button in the author panel for moving through the CAD node tree. On each highlight it
 * enables itself only if the highlighted node has somewhere to go in its direction. A click passes
 * its button type to the base class's press handlers.
 */
using UnityEngine;

using XR.Keyboard;

namespace Tallafen.Guides.UI
{
    public class TreeNavigationButton : AuthorPanelSelectable
    {
        #region ENUM

        // The types of navigation button available
        public enum ButtonType
        {
            /// <summary>
            /// Top and Up are both disabled at the assembly's top node, Down needs children, and
            /// Left and Right need a sibling.
            /// </summary>
            Top, Up, Left, Down, Right
        }

        #endregion

        #region VAIRABLES

        // Information relating to the type of navigation button
        public ButtonType NavigationButtonType;

        private ButtonBehaviour _button;

        #endregion

        #region NEW OBJECT HIGHLIGHTED METHOD

        public override void NewObjectHighlighted(GuidesObject guidesObject, CADNode cadNode)
        {
            base.NewObjectHighlighted(guidesObject, cadNode);


            // Can be highlighted even if no node is bound
            if (cadNode != null)
            {
                switch (NavigationButtonType)
                {
                    case ButtonType.Top:
                        _button.interactable = (cadNode.Assembly.TopNode != cadNode);
                        break;
                    case ButtonType.Up:
                        _button.interactable = (cadNode.Assembly.TopNode != cadNode);
                        break;
                    case ButtonType.Left:
                        // Left checks NextSibling and Right checks PreviousSibling. Both reject a
                        // null sibling and a sibling that is the node itself.
                        _button.interactable = (cadNode.NextSibling != cadNode && cadNode.NextSibling != null);
                        break;
                    case ButtonType.Down:
                        // Down is enabled only for a node with at least one child.
                        _button.interactable = (cadNode.Children.Length != 0);
                        break;
                    case ButtonType.Right:
                        _button.interactable = (cadNode.PreviousSibling != cadNode && cadNode.PreviousSibling != null);
                        break;
                    default:
                        break;
                }
            }
        }

        #endregion

        #region IMPLEMENT ON BUTTON DOWN

        // Implement on button down
        protected override void OnClick()
        {
            // Passes this button's NavigationButtonType as the only argument to the registered
            // handlers.
            _onButtonPress.Invoke(_buttonHandlers, new object[] { NavigationButtonType });
        }

        #endregion

        #region START

        protected override void Start()
        {
            base.Start();
            // The button behaviour is fetched after the base Start and is used by every later
            // highlight to set interactable.
            _button = GetComponent<ButtonBehaviour>();
        }

        #endregion
    }
}
