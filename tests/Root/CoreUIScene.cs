using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tests.Root
{
    /// <summary>
    /// The core UI scene's frame as its jobs need it: the camera, the desktop gaze manager and the
    /// interaction menu with its canvas, row grid, hint text and pointer tooltip, set as the scene holds them.
    /// </summary>
    internal static class CoreUIScene
    {
        /// <summary>
        /// A scene object with the given serialized fields (name, value pairs) set and every other
        /// reference filled as Tests.XR.SceneWiring fills them, before it wakes.
        /// </summary>
        public static T Wired<T>(string name, params object[] fields) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.SetActive(false);
            T component = go.AddComponent<T>();
            for (int i = 0; i < fields.Length; i += 2)
            {
                RootScene.SetSerialized(component, (string)fields[i], fields[i + 1]);
            }
            typeof(Tests.XR.SceneWiring).GetMethod("Wire", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .Invoke(null, new object[] { component, 3 });
            go.SetActive(true);
            return component;
        }

        /// <summary>A menu toggle (its Toggle beside it) under a row's selectables.</summary>
        public static TToggle Toggle<TToggle>(string name, GameObject selectables) where TToggle : Component
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Toggle), typeof(CanvasGroup));
            go.SetActive(false);
            go.transform.SetParent(selectables.transform, false);
            TToggle toggle = go.AddComponent<TToggle>();
            go.SetActive(true);
            return toggle;
        }

        public static InteractionMenuManager Menu(params object[] fields)
        {
            // The core UI scene's frame: camera, gaze, navigation and tooltips come before the menu.
            var camera = new GameObject("Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            var gaze = new GameObject("Gaze");
            gaze.SetActive(false);
            GazeManagerDesktop gazeManager = gaze.AddComponent<GazeManagerDesktop>();
            RootScene.SetSerialized(gazeManager, "_fpsCamera", camera.GetComponent<Camera>());
            RootScene.SetSerialized(gazeManager, "_fpsPointerManagerTransform", camera.transform);
            RootScene.SetSerialized(gazeManager, "_fadeCanvas", new GameObject("Fade"));
            gaze.SetActive(true);
            new GameObject("Navigation").AddComponent<NavigationBehaviourDesktop>();
            var tooltipPanel = new GameObject("TooltipPanel", typeof(RectTransform), typeof(CanvasGroup));
            Wired<TooltipManagerDesktop>("Tooltips", "_tooltipGameObject", tooltipPanel);

            var canvas = new GameObject("InteractionMenuCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasGroup), typeof(CanvasScaler));
            var grid = new GameObject("Grid", typeof(RectTransform), typeof(VerticalLayoutGroup));
            grid.transform.SetParent(canvas.transform, false);
            var tooltipRoot = new GameObject("Tooltip", typeof(RectTransform));
            tooltipRoot.transform.SetParent(canvas.transform, false);
            var tooltipGo = new GameObject("TooltipVM", typeof(RectTransform));
            tooltipGo.SetActive(false);
            tooltipGo.transform.SetParent(tooltipRoot.transform, false);
            TooltipViewModel tooltip = tooltipGo.AddComponent<TooltipViewModel>();
            RootScene.SetSerialized(tooltip, "toolTipRoot", new GameObject("TooltipRoot", typeof(RectTransform)));
            RootScene.SetSerialized(tooltip, "toolTipText", new GameObject("TooltipText").AddComponent<TextMeshProUGUI>());
            tooltipGo.SetActive(true);

            var go = new GameObject("InteractionMenu", typeof(RectTransform));
            go.SetActive(false);
            InteractionMenuManager menu = go.AddComponent<InteractionMenuManager>();
            RootScene.SetSerialized(menu, "_interactionMenuCanvasGO", canvas);
            RootScene.SetSerialized(menu, "_gridContainer", grid.transform);
            RootScene.SetSerialized(menu, "_navigationModeHintText", new GameObject("Hint").AddComponent<TextMeshProUGUI>());
            RootScene.SetSerialized(menu, "_modelTooltipVM", tooltip);
            for (int i = 0; i < fields.Length; i += 2)
            {
                RootScene.SetSerialized(menu, (string)fields[i], fields[i + 1]);
            }
            go.SetActive(true);
            return menu;
        }
    }
}
