/*
 * Checks two things about the core UI scene built by CoreUIScene. Building the scene must raise no
 * exception from the scene manager or from MenuManager.Awake, and the application's selection,
 * error, progress and metadata displays must be the very objects the scene holds. A second test
 * checks that an option popup the pointer enters while it fades in stays shown and fully opaque
 * after the pointer leaves its button.
 */
using System.Collections.Generic;
using Tests.XR;
using UnityEngine;
using Xunit;

namespace Tests.Root
{
    /// <summary>S2: the core UI scene initialises its panels and registers them with the application.</summary>
    public class CoreUITests : XRTestServer
    {
        [Fact]
        public void S2_CoreUI()
        {
            var errors = new List<string>();
            // Only exceptions whose stack passes through CoreUISceneManager or MenuManager.Awake
            // are collected; other logged messages and exceptions are ignored.
            Application.LogCallback log = (message, stack, type) => { if (type == LogType.Exception && (stack.Contains("CoreUISceneManager.") || stack.Contains("MenuManager.Awake"))) errors.Add(message + stack); };
            Application.logMessageReceived += log;
            try
            {
                CoreUISceneManager core = CoreUIScene.Scene(out InteractionMenuManager menu);
                PlayerLoop.RunFrames(2);
                // The failure message joins every collected message with its stack, so each
                // exception shows.
                Assert.True(errors.Count == 0, string.Join("\n----\n", errors));
                var app = ApplicationManager.Instance;
                Assert.Same(menu.SelectModelPanel, app.ModelSelectionMenu);
                Assert.Same(menu.ErrorDisplayInterface, app.ErrorDisplay);
                Assert.Same(menu.ProgressIndicatorInterface, app.ProgressIndicator);
                Assert.Same(SceneWiring.Get<global::XR.MetaData.MetaDataPanelViewModel>(core, "_metaDataPanel"), app.MetaDataDisplay);
            }
            finally
            {
                // Unhooking here keeps the callback from collecting errors in later tests, even
                // when an assertion fails.
                Application.logMessageReceived -= log;
            }
        }

        /// <summary>A menu's option popup, entered by the pointer while it still fades in, stays open when the pointer leaves the menu's button.</summary>
        [Fact]
        public void S2_OptionPopupStaysOpenUnderThePointer()
        {
            var menu = SceneWiring.Create<global::XR.UI.MultiOptionMenuBehaviour>("OptionMenu");
            var popup = SceneWiring.Get<global::XR.UI.PopupMenuViewModel>(menu, "popupMenu");
            SceneWiring.Set(popup, "parentMenu", null);
            PlayerLoop.RunFrame();
            menu.OnPointerEnter(null);
            PlayerLoop.RunFrame();
            // The popup is entered before the button is left, one frame into its fade-in; that
            // order is the case under test.
            popup.OnPointerEnter(null);
            menu.OnPointerExit(null);
            // Sixty frames let the fade run on before the popup's state is checked.
            PlayerLoop.RunFrames(60);
            Assert.True(popup.gameObject.activeSelf);
            Assert.Equal(1f, popup.GetComponent<CanvasGroup>().alpha);
        }
    }
}
