/*
 * VR-only menu that follows the menu hand and shows one panel at a time out of a configured set.
 * Panels are resolved from their GameObjects on the first ShowPanel or SetMenuActive call.
 * ShowPanel turns every panel off, tells each panel button which one opened, turns the chosen
 * panel on and opens the menu if it is closed. SetMenuActive makes sure a panel is selected,
 * toggles the object, and on activation starts a coroutine that moves the menu with the hand every
 * frame. On non-VR platforms every public call returns at once.
 */
using Tallafen.Guides.Utility;

using System.Collections;

using UnityEngine;

namespace Tallafen.Guides.UI
{
    public class HandheldMenu : MonoBehaviour
    {
        #region INSPECTOR

        [Header("Panels")]
        [SerializeField]
        private GameObject[] _menuPanelObjects;

        [Header("Default Panel")]
        [SerializeField]
        private GameObject _defaultPanelObject;

        [Header("Menu Position")]
        [SerializeField]
        private Vector3 _positionOffset = new Vector3(0.05f, 0.01f, 0.01f);
        [SerializeField]
        private Vector3 _rotationOffset = new Vector3(60, 0, 0);

        [Header("Colors")]
        [SerializeField]
        private Color _defaultPanelButtonColor;
        [SerializeField]
        private Color _selectedPanelButtonColor;

        #endregion

        #region VARIABLES

        public Color DefaultPanelButtonColor
        {
            get => _defaultPanelButtonColor;
        }
        public Color SelectedPanelButtonColor
        {
            get => _selectedPanelButtonColor;
        }

        /// <summary>
        /// Stays null until the first ShowPanel, which SetMenuActive triggers with the default
        /// panel.
        /// </summary>
        public IHandheldMenuPanel ActivePanel { get; private set; }

        private IHandheldMenuPanel[] _menuPanels;
        private IHandheldMenuPanel _defaultPanel;

        private Transform _menuHand;

        private bool _initialised;
        /// <summary>
        /// Mirrors the last value passed to SetMenuActive, and ShowPanel uses it to decide whether
        /// it must open the menu.
        /// </summary>
        private bool _isActive;

        #endregion

        #region PUBLIC METHODS

        public virtual void ShowPanel(IHandheldMenuPanel menuPanel)
        {
            if (!PlatformHandler.IsVR)
            {
                return;
            }

            TooltipHandler.HideTooltip();

            if (!_initialised)
            {
                Initialise();
            }

            // Every panel, including the target, is turned off first; the target is then turned
            // back on. Each panel's button is told which panel opened so it can recolour itself.
            foreach (IHandheldMenuPanel panel in _menuPanels)
            {
                panel.SetPanelActiveState(false);
                panel.HandheldMenuPanelButton.PanelOpened(menuPanel);
            }

            ActivePanel = menuPanel;
            menuPanel.SetPanelActiveState(true);

            // ActivePanel is set before this call, so SetMenuActive does not call back into
            // ShowPanel. For example, a first SetMenuActive(false) shows the default panel, which
            // opens the menu, and then the outer call hides it again.
            if (!_isActive)
            {
                SetMenuActive(true);
            }
        }

        public virtual void SetMenuActive(bool active)
        {
            if (!PlatformHandler.IsVR)
            {
                return;
            }

            if (!_initialised)
            {
                Initialise();
            }

            // Ensures that opening the menu always shows a panel, falling back to the default one.
            if (ActivePanel == null)
            {
                ShowPanel(_defaultPanel);
            }

            gameObject.SetActive(active);
            _isActive = active;

            if (active)
            {
                // A new follow coroutine is started on each activation. It stops once the object
                // is inactive, since Unity also halts coroutines on deactivated objects.
                StartCoroutine(AttachToHand());
            }
        }

            #endregion

            #region PRIVATE METHODS

            // Hand position/rotation updater
            private IEnumerator AttachToHand()
        {
            // The menu hand transform is fetched from the gesture manager on the first run and
            // reused after that.
            if (_menuHand == null)
            {
                _menuHand = GestureManager.Instance.MenuHand;
            }

            do
            {
                // The offset uses the menu's own current axes, not the hand's. For example, an x
                // offset of 0.05 moves the menu 0.05 units along its own right direction.
                transform.position = _menuHand.transform.position + transform.right * _positionOffset.x + transform.up * _positionOffset.y + transform.forward * _positionOffset.z;
                // The hand's rotation is composed with the fixed local tilt; the default tilts the
                // menu 60 degrees about x.
                transform.rotation = _menuHand.rotation * Quaternion.Euler(_rotationOffset);

                // Yields once per frame, and the loop condition is checked after each move.
                yield return null;
            }
            while (gameObject.activeSelf);
        }

        #endregion

        #region INITIALISATION

        private void Initialise()
        {
            // Don't build if not using VR
            if (!PlatformHandler.IsVR)
            {
                return;
            }
            // Holds one entry per serialized panel object, in the same order. An object without
            // the panel component gives a null entry.
            _menuPanels = new IHandheldMenuPanel[_menuPanelObjects.Length];
            for (int i = 0; i < _menuPanels.Length; i++)
            {
                _menuPanels[i] = _menuPanelObjects[i].GetComponent<IHandheldMenuPanel>();
            }
            _defaultPanel = _defaultPanelObject.GetComponent<IHandheldMenuPanel>();
            // Only reached in VR, so outside VR the menu stays uninitialised.
            _initialised = true;
        }

        #endregion
    }
}
