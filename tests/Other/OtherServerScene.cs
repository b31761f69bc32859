/*
 * Scene-building helpers shared by the tests built on XRTestServer. Create, Fill and CoreInterface
 * follow how a loaded scene sets up objects. Components are added to inactive objects and their
 * serialized fields are set by reflection or through RootScene.SetSerialized; only then are the
 * objects activated, so their wake-up code sees the wiring. CoreInterface assembles the menu,
 * tooltip and panel managers the UI panels depend on. AddExperience puts a zipped package into the
 * server's data folder, and Connect runs the licensing check against the server.
 */
using System;
using System.IO;
using System.IO.Compression;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;
using Xunit;
using Tests.Root;

namespace Tests.Other
{
    /// <summary>The web-service stand-in (XRTestServer) with the scene-building steps the other part's tests share.</summary>
    public class OtherServerScene : Tests.XR.XRTestServer
    {
        internal static readonly Guid PlateModel = new Guid("3f1c2a4e-8b0d-4c1e-9a57-1d2e3f405161");

        /// <summary>Adds T to a new inactive object, sets its serialized fields, then wakes it as a scene load does.</summary>
        internal static T Create<T>(string name, params object[] fields) where T : Component
        {
            // The object starts inactive so the component does not wake while its fields are still
            // empty.
            var go = new GameObject(name);
            go.SetActive(false);
            T component = go.AddComponent<T>();
            // fields alternates name and value, so ("_progressBar", image) sets one field; an odd
            // count runs past the end of the array.
            for (int i = 0; i < fields.Length; i += 2)
            {
                RootScene.SetSerialized(component, (string)fields[i], fields[i + 1]);
            }
            go.SetActive(true);
            return component;
        }

        internal static ProgressPanelViewModel Progress() =>
            Create<ProgressPanelViewModel>("Progress", "_progressBar", new GameObject("Bar").AddComponent<Image>());

        internal static ErrorPanelViewModel Error(out TMP_Text message)
        {
            message = new GameObject("Message").AddComponent<TextMeshProUGUI>();
            ErrorPanelViewModel error = Create<ErrorPanelViewModel>("Error", "_titleText", new GameObject("Title").AddComponent<TextMeshProUGUI>(), "_errorText", message);
            // Deactivated after waking, so the panel starts hidden with its texts already wired.
            error.gameObject.SetActive(false);
            return error;
        }

        /// <summary>An experience package on the server holding one file; returns its id.</summary>
        internal Guid AddExperience(string entry, string text)
        {
            Guid id = Guid.NewGuid();
            string folder = Path.Combine(Data, "service", "experiences", id.ToString());
            Directory.CreateDirectory(folder);
            // The archive is named package.tallafen, sits in a folder named by the new id, and
            // holds one entry with the given text.
            using (ZipArchive zip = ZipFile.Open(Path.Combine(folder, "package.tallafen"), ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
            {
                writer.Write(text);
            }
            return id;
        }


        /// <summary>A prefab: an object outside the scene whose components do not wake; Instantiate copies it.</summary>
        internal static GameObject Prefab(string name, Transform parent = null)
        {
            // A new suffix on each call makes every requested name distinct.
            GameObject prefab = Resources.Load<GameObject>("Tests/" + name + "-" + Guid.NewGuid().ToString("N"));
            if (parent != null)
            {
                prefab.transform.SetParent(parent, false);
            }
            return prefab;
        }

        internal static T Add<T>(string name, Transform parent = null) where T : Component
        {
            var go = new GameObject(name);
            if (parent != null)
            {
                go.transform.SetParent(parent, false);
            }
            return go.AddComponent<T>();
        }

        /// <summary>The core interface the panels link to: the interaction menu and the panels manager (as the CoreUI scene has them).</summary>
        internal static void CoreInterface()
        {
            var canvas = new GameObject("MenuCanvas");
            canvas.AddComponent<Canvas>();
            canvas.AddComponent<CanvasGroup>();
            canvas.AddComponent<CanvasScaler>();
            if (Camera.main == null)
            {
                // A camera is created only when the scene has no main camera yet, so repeated
                // calls keep a single one.
                new GameObject("FPSCamera") { tag = "MainCamera" }.AddComponent<Camera>();
            }
            var tooltipObject = new GameObject("Tooltip");
            // The tooltip stays inactive while its two fields are set and is then activated, as in
            // Create.
            tooltipObject.SetActive(false);
            tooltipObject.transform.SetParent(new GameObject("TooltipCanvas").AddComponent<RectTransform>(), false);
            TooltipViewModel tooltip = tooltipObject.AddComponent<TooltipViewModel>();
            RootScene.SetSerialized(tooltip, "toolTipRoot", new GameObject("TooltipRoot"));
            RootScene.SetSerialized(tooltip, "toolTipText", Add<TextMeshProUGUI>("TooltipText"));
            tooltipObject.SetActive(true);
            Create<InteractionMenuManager>("InteractionMenu",
                "_interactionMenuCanvasGO", canvas,
                "_gridContainer", Add<VerticalLayoutGroup>("Grid").transform,
                "_navigationModeHintText", Add<TextMeshProUGUI>("Hint"),
                "_modelTooltipVM", tooltip);
            GameObject rowPrefab = Prefab("PanelRow");
            // The row template is assembled on a prefab, so the panels interface copies it instead
            // of waking it.
            var row = rowPrefab.AddComponent<Solrelia.Panels.PanelInterfaceListRow>();
            RootScene.SetSerialized(row, "_panelNameText", Prefab("Name", rowPrefab.transform).AddComponent<TextMeshProUGUI>());
            RootScene.SetSerialized(row, "_panelIconImage", Prefab("Icon", rowPrefab.transform).AddComponent<Image>());
            RootScene.SetSerialized(row, "_showHideStateButtonImage", Prefab("ShowHide", rowPrefab.transform).AddComponent<Image>());
            RootScene.SetSerialized(row, "_autoPositionButtonContainer", Prefab("AutoPosition", rowPrefab.transform));
            RootScene.SetSerialized(row, "_canvasGroup", rowPrefab.AddComponent<CanvasGroup>());
            // PanelsManager is created before the interface, which is initialised explicitly once
            // its fields are set.
            Create<Solrelia.Panels.PanelsManager>("Panels");
            Create<Solrelia.Panels.PanelsManagerInterface>("PanelsInterface", "_panelRowPrefab", row,
                "_rowParent", new GameObject("Rows").transform, "_panelsParent", new GameObject("PanelsParent").transform).Initialise();
        }

        /// <summary>
        /// The scene's wiring of a UI object: every serialized object field still empty gets a child object of
        /// its type (a plain object, an engine or text component, or, down to the given depth, a project
        /// component filled the same way), as the scene's prefab holds them.
        /// </summary>
        internal static T Fill<T>(T target, int depth = 2, bool asset = false) where T : Component
        {
            // Walks from the concrete type up to MonoBehaviour. DeclaredOnly takes each field once
            // at its declaring level, which includes private base-class fields that a plain
            // GetFields would miss.
            for (Type t = target.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (System.Reflection.FieldInfo f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    bool serialized = f.IsPublic || f.IsDefined(typeof(SerializeField), false);
                    // Skips fields that are not serialized, are readonly, or are already set. The
                    // second test catches Unity objects that compare equal to null after
                    // destruction, which 'is null' alone misses.
                    if (!serialized || f.IsInitOnly || !(f.GetValue(target) is null || (f.GetValue(target) is UnityEngine.Object o && o == null)))
                    {
                        continue;
                    }
                    // TMP_Text is abstract, so its fields get the concrete UI text type instead.
                    Type type = f.FieldType == typeof(TMP_Text) ? typeof(TextMeshProUGUI) : f.FieldType;
                    if (type == typeof(GameObject))
                    {
                        // In asset mode the object comes from Prefab; either way it becomes a
                        // child of the target, named after the field.
                        GameObject plain = asset ? Prefab(f.Name, target.transform) : new GameObject(f.Name);
                        plain.transform.SetParent(target.transform, false);
                        f.SetValue(target, plain);
                    }
                    else if (typeof(Component).IsAssignableFrom(type) && !type.IsAbstract && !type.IsInterface)
                    {
                        // Engine and TextMesh Pro types are always filled, but project types only
                        // while depth is above 0. With depth 2, the target's project components
                        // are filled, their own fields are filled with depth 1, and the level
                        // below that keeps its project fields empty.
                        bool engine = type.Namespace != null && (type.Namespace.StartsWith("UnityEngine") || type.Namespace.StartsWith("TMPro"));
                        if (!engine && depth <= 0)
                        {
                            continue;
                        }
                        GameObject child = asset ? Prefab(f.Name) : new GameObject(f.Name);
                        // The child stays inactive while its component is added and filled, so
                        // that component wakes only after its own fields are set.
                        child.SetActive(false);
                        child.transform.SetParent(target.transform, false);
                        if (typeof(Solrelia.InteractionMenu.InteractionMenuToggle).IsAssignableFrom(type))
                        {
                            // A Toggle is added to the child before the toggle component itself.
                            child.AddComponent<Toggle>();
                        }
                        // Every object already has a Transform, so a Transform field gets the
                        // child's own.
                        Component component = type == typeof(Transform) ? child.transform : child.AddComponent(type);
                        if (!engine)
                        {
                            Fill(component, depth - 1, asset);
                        }
                        f.SetValue(target, component);
                        child.SetActive(true);
                    }
                }
            }
            return target;
        }

        /// <summary>Checks the connection to the server, as the licensing manager does at start-up.</summary>
        internal void Connect()
        {
            // Starts the same request as start-up does, runs frames until the check ends, and
            // fails with the licensing error as the message.
            Licensing.StartTVPValidateRequest();
            RunUntil(() => !Licensing.IsChecking);
            Assert.True(Licensing.IsValid, Licensing.Error);
        }
    }
}
