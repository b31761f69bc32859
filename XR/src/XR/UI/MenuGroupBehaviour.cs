using UnityEngine;
using XR.UI;

namespace XR.UI
{
    /// <summary>
    /// This component is used to allow a list of menus to be switched off together.
    /// An example use-case if for the model explorer tabs
    /// </summary>
    public class MenuGroupBehaviour : MonoBehaviour
    {
        [SerializeField] private ButtonBehaviour[] menuButtons = default;

        #region private members 	
        private MultiOptionMenuBehaviour[] _menus;
        #endregion

        #region public methods
        public void SetMenuState(bool isActive)
        {
            // _menus is set in Start, so calling this before Start throws.
            foreach (MultiOptionMenuBehaviour menu in _menus)
            {
                menu.SetInteractable(isActive);
            }
            if (menuButtons != null)
            {
                foreach (var button in menuButtons)
                {
                    // Buttons are set along with the child menus, which lets serialized buttons
                    // outside this hierarchy be switched off together.
                    button.interactable = isActive;
                }
            }
        }
        #endregion

        #region private methods
        private void Start()
        {
            _menus = GetComponentsInChildren<MultiOptionMenuBehaviour>();
        }
        #endregion
    }
}
