using System.Collections;

using UnityEngine;

namespace Tallafen.Guides.UI
{
    public class AuthorMenu : HandheldMenu
    {
        #region SINGLETON INSTANCE

        public static AuthorMenu Instance { get; private set; }

        #endregion

        private GuidesManager _guidesManager;

        #region PUBLIC METHODS

        public void SetScale(float scale)
        {
            // Prevent world space canvas from opening in browser
            if (PlatformHandler.IsVR)
            {
                // The value is divided by 1000, so a UI scale of 1 gives a local scale of 0.001.
                GetComponent<RectTransform>().localScale = Vector3.one * scale / 1000f;
            }
        }

        #endregion

        #region PRIVATE METHODS

        /// <summary>
        /// Waits to the end of the frame before showing the menu for the current mode and
        /// initialising the media panel.
        /// </summary>
        private IEnumerator StartGuide()
        {
            yield return new WaitForEndOfFrame();
            SetMenuActive(_guidesManager.IsAuthorMode);
            MediaPanel.Instance.Initialise();
        }

        void OnModeChange()
        {
            SetMenuActive(_guidesManager.IsAuthorMode);
        }

        #endregion

        #region UNITY METHODS

        void Awake()
        {
            // Set in Awake so other scripts can find the instance from their Start.
            Instance = this;
        }

        void Start()
        {
            _guidesManager = GuidesManager.Instance;
            _guidesManager.OnModeChange += OnModeChange;
            SetScale(GuidesSettings.Instance.UIScale);
            // Shown at start only if the guide is already in author mode; the mode change event
            // shows or hides it later. A coroutine cannot be used here, because hiding the menu
            // deactivates this object.
            SetMenuActive(_guidesManager.IsAuthorMode);
        }

        private void OnDestroy()
        {
            _guidesManager.OnModeChange -= OnModeChange;
        }

        #endregion
    }
}
