/*
 * Button that opens one panel of a handheld menu and colours itself by whether its panel is the
 * open one. The panel is resolved in Awake, a press calls the menu's ShowPanel, and ShowPanel then
 * calls PanelOpened on every panel's button.
 */
using Tallafen.Guides.Utility;

using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides.UI
{
    [RequireComponent(typeof(Button))]
    public class HandheldMenuPanelButton : MonoBehaviour
    {
        [SerializeField]
        private HandheldMenu _menu;

        [SerializeField]
        private GameObject _correspondingPanelObject;

        [SerializeField]
        private Image _buttonImage;

        private IHandheldMenuPanel _correspondingPanel;

        public void OnPanelButtonPressed()
        {
            _menu.ShowPanel(_correspondingPanel);
        }
        public void PanelOpened(IHandheldMenuPanel openedPanel)
        {
            // A reference comparison: only the button whose own panel was opened takes the
            // selected colour, and every other button takes the default colour.
            _buttonImage.color = openedPanel == _correspondingPanel ? _menu.SelectedPanelButtonColor : _menu.DefaultPanelButtonColor;
        }

        void Awake()
        {
            _correspondingPanel = _correspondingPanelObject.GetComponent<IHandheldMenuPanel>();
        }
    }
}
