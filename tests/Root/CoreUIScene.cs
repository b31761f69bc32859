using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tests.Root
{
    /// <summary>
    /// The core UI scene's frame as its jobs need it: the camera, the desktop gaze manager and the
    /// panels manager and the interaction menu with its canvas, row grid, hint text and pointer tooltip, set as the scene holds them.
    /// </summary>
    internal static class CoreUIScene
    {
        /// <summary>
        /// A scene object with the given serialized fields (name, value pairs) set and every other
        /// reference filled as Tests.XR.SceneWiring fills them, before it wakes.
        /// </summary>
        public static T Wired<T>(string name, params object[] fields) where T : Component => Wired<T>(name, 3, fields);

        /// <summary>As Wired, filling component references that many levels deep.</summary>
        public static T Wired<T>(string name, int depth, params object[] fields) where T : Component
            => Wired<T>(new GameObject(name, typeof(RectTransform)), depth, fields);

        /// <summary>As Wired, on an object that already holds the components T reads when it wakes.</summary>
        public static T Wired<T>(GameObject go, int depth, params object[] fields) where T : Component
        {
            go.SetActive(false);
            T component = go.AddComponent<T>();
            for (int i = 0; i < fields.Length; i += 2)
            {
                RootScene.SetSerialized(component, (string)fields[i], fields[i + 1]);
            }
            typeof(Tests.XR.SceneWiring).GetMethod("Wire", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .Invoke(null, new object[] { component, depth });
            go.SetActive(true);
            return component;
        }

        /// <summary>
        /// A menu row whose toggles and buttons sit under its selectables, each with its Toggle or
        /// Button and canvas group beside it, as the row prefabs hold them.
        /// </summary>
        public static TRow Row<TRow>(string name) where TRow : Solrelia.InteractionMenu.InteractionMenuRow
        {
            var selectables = new GameObject("Selectables", typeof(RectTransform), typeof(CanvasGroup));
            var fields = new System.Collections.Generic.List<object> { "_selectablesParent", selectables };
            foreach (System.Reflection.FieldInfo f in typeof(TRow).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
            {
                if (typeof(Solrelia.InteractionMenu.InteractionMenuSelectable).IsAssignableFrom(f.FieldType))
                {
                    bool isToggle = typeof(Solrelia.InteractionMenu.InteractionMenuToggle).IsAssignableFrom(f.FieldType);
                    var go = new GameObject(f.Name, typeof(RectTransform), isToggle ? typeof(Toggle) : typeof(Button), typeof(CanvasGroup));
                    go.SetActive(false);
                    go.transform.SetParent(selectables.transform, false);
                    fields.Add(f.Name);
                    fields.Add(go.AddComponent(f.FieldType));
                    go.SetActive(true);
                }
            }
            return Wired<TRow>(name, fields.ToArray());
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
            gaze.AddComponent<GestureManagerDesktop>();
            gaze.SetActive(true);
            new GameObject("Navigation").AddComponent<NavigationBehaviourDesktop>();
            new GameObject("SceneColours").AddComponent<SceneColoursManager>();
            var tooltipPanel = new GameObject("TooltipPanel", typeof(RectTransform), typeof(CanvasGroup));
            Wired<TooltipManagerDesktop>("Tooltips", "_tooltipGameObject", tooltipPanel);
            var panelsGo = new GameObject("Panels", typeof(RectTransform));
            panelsGo.SetActive(false);
            RootScene.SetSerialized(panelsGo.AddComponent<Solrelia.Panels.PanelsManager>(), "_panelsParent", panelsGo.transform);
            panelsGo.SetActive(true);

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
            RootScene.SetSerialized(menu, "_coreUIPadding", new GameObject("CoreUIPadding", typeof(RectTransform)).GetComponent<RectTransform>());
            RootScene.SetSerialized(menu, "_fadeInCurve", new AnimationCurve { keys = new[] { new Keyframe(0f, 0f), new Keyframe(1f, 1f) } });
            RootScene.SetSerialized(menu, "_fadeInTime", 0.25f);
            RootScene.SetSerialized(menu, "_fadeOutCurve", new AnimationCurve { keys = new[] { new Keyframe(0f, 1f), new Keyframe(1f, 0f) } });
            RootScene.SetSerialized(menu, "_fadeOutTime", 0.25f);
            for (int i = 0; i < fields.Length; i += 2)
            {
                RootScene.SetSerialized(menu, (string)fields[i], fields[i + 1]);
            }
            go.SetActive(true);
            return menu;
        }

        /// <summary>
        /// The user walks up to the object (2 m off) and turns the gaze's camera onto a point of it, a quarter of the way
        /// across its collider's box; a frame runs, whose gaze ray meets what stands there.
        /// </summary>
        public static void LookAt(GameObject target)
        {
            Bounds box = target.GetComponentInChildren<Collider>().bounds;
            Vector3 point = Vector3.Lerp(box.min, box.max, 0.25f);
            Transform pointer = global::XR.General.BaseGazeManager.Instance.FPSPointerManagerTransform;
            pointer.position = point + (pointer.position - point).normalized * 2f;
            pointer.LookAt(point);
            PlayerLoop.RunFrame();
        }

        /// <summary>
        /// The core UI scene: the menu with its model selection, progress and error panels, the
        /// menu rows, the menu manager and the scene manager with its panels.
        /// </summary>
        public static CoreUISceneManager Scene(out InteractionMenuManager menu)
        {
            menu = Menu(
                "_selectModelVM", Wired<global::XR.ModelSelect.SelectModelViewModel>("SelectModel", 1),
                "_progressPanelVM", Wired<global::XR.General.ProgressPanelViewModel>("Progress", 1),
                "_errorPanelVM", Wired<global::XR.General.ErrorPanelViewModel>("Error", 1));
            Row<Solrelia.InteractionMenu.MenuRowNavigation>("MenuRowNavigation").Initialise();
            Row<Solrelia.InteractionMenu.MenuRowViews>("MenuRowViews").Initialise();
            Row<Solrelia.InteractionMenu.MenuRowMiscellaneous>("MenuRowMiscellaneous").Initialise();
            Row<Solrelia.InteractionMenu.MenuRowMeasure>("MenuRowMeasure").Initialise();
            Wired<MenuManager>("MenuManager");
            return Wired<CoreUISceneManager>("CoreUI", 6, "_interactionMenuManager", menu, "_tooltipManager", TooltipManagerDesktop.Instance);
        }

        /// <summary>
        /// The material swapper, with its (here empty) preset materials; its configuration panel points back at it,
        /// not at a swapper of its own.
        /// </summary>
        public static Solrelia.SwapMaterial.SwapMaterialManager SwapMaterial()
        {
            var swap = Wired<Solrelia.SwapMaterial.SwapMaterialManager>("SwapMaterial", 3);
            foreach (string presets in new[] { "metals", "nonMetals", "matte", "gloss" })
                Tests.XR.SceneWiring.Set(Tests.XR.SceneWiring.Get<object>(swap, "materialSwapVM"), presets, new Material[0]);
            var configurations = Tests.XR.SceneWiring.Get<Component>(swap, "_customConfigurationBehaviour");
            Object.DestroyImmediate(Tests.XR.SceneWiring.Get<Component>(configurations, "_swapMaterialManager").gameObject);
            Tests.XR.SceneWiring.Set(configurations, "_swapMaterialManager", swap);
            return swap;
        }

        /// <summary>
        /// The viewer's scenes before its start object: the start-up's file cache and listing
        /// refresh, the core UI, then the player and the viewer's managers.
        /// </summary>
        public static InteractionMenuManager Viewer(string cacheFolder)
        {
            var cache = new global::XR.External.FileCacheManager(cacheFolder);
            cache.ChangeServerCache(System.Guid.NewGuid(), "test");
            System.IO.Directory.CreateDirectory(cache.CachePath);
            global::XR.General.Managers.Add<global::XR.External.FileCacheManager>(cache);
            new GameObject("ListingRefresh").AddComponent<global::XR.ModelSelect.SelectableRefreshManager>();
            PlayerLoop.RunFrame();
            Scene(out InteractionMenuManager menu);
            PlayerLoop.RunFrames(2);

            var events = new GameObject("EventSystem", typeof(UnityEngine.EventSystems.EventSystem));
            events.AddComponent<StandaloneInputModuleWrapper>();
            var player = new GameObject("Player");
            player.SetActive(false);
            player.AddComponent<SolreliaDesktop.InteractionSystem.Player>();
            RootScene.SetSerialized(player.AddComponent<DesktopInputModule>(), "_mouseLook", new MouseLook());
            player.SetActive(true);
            Wired<CrosshairBehaviour>("Crosshair");
            Wired<PlayerManager>("PlayerManager", 1);
            Wired<Solrelia.Minimap.MinimapManager>("Minimap");
            Wired<Solrelia.Minimap.MinimapPanel>("MinimapPanel");
            new GameObject("Assemblies").AddComponent<AssemblyDictionary>();
            Wired<Tallafen.ProductionLayout.MeasurementBehaviour>("Measurement", 1);
            new GameObject("LoadManager").AddComponent<global::XR.CADLoad.BaseLoadManager>();
            return menu;
        }
    }
}
