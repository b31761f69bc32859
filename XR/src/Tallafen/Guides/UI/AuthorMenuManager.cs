/*
 * Shows or hides the author menu through Instance; hiding also closes the media panel if one is
 * assigned. Awake assigns Instance unconditionally, so the last instance to wake wins.
 */
using UnityEngine;

namespace Tallafen.Guides.UI
{
    public class AuthorMenuManager : MonoBehaviour
    {
        [SerializeField] private AuthorMenu _authorMenu;
        [SerializeField] private GameObject _mediaPanel;
        public static AuthorMenuManager Instance { get; private set; }

        public void SetAuthorMenuActive(bool active)
        {
            _authorMenu.gameObject.SetActive(active);
            if (!active && _mediaPanel)
            {
                _mediaPanel.SetActive(false);
            }
        }

        private void Awake()
        {
            Instance = this;
        }
    }
}
