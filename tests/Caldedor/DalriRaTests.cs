/*
 * Builds a scan-viewer scene by hand for each test and drives it frame by frame. The constructor
 * loads the preferences, creates the managers on inactive objects and connects their private
 * fields through reflection. Wire then fills the serialized fields that are still empty with new
 * child objects, and the constructor activates everything and runs one frame. The tests share
 * helpers that step in a fixed order: the refused licence check, then the project open, then the
 * panel and workzone open, each waiting through Until, which runs frames for up to twenty seconds.
 * Set, Get and Field reach private fields anywhere in a type's base chain.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DalriRa;
using TMPro;
using UnityEngine;
using Xunit;
using XR.External;
using XR.General;

namespace Tests.Caldedor
{
    /// <summary>
    /// Jobs D1–D9: the scan viewer inside the application, on the SDK stand-in's file:// data and
    /// the web-service stand-in. The engine's part is done here: the scene's objects are created
    /// inactive, their serialized fields filled as the scene would, then activated; frames run
    /// through the player loop. The scan-platform licence check stays in force and the service
    /// refuses it, so each test begins behind it.
    /// </summary>
    public class DalriRaTests : Tests.XR.XRTestServer, IDisposable
    {
        /// <summary>
        /// Expected as the first project in the listing (D1 checks its ID) and opened by the shared
        /// project helper.
        /// </summary>
        private const string PlantProject = "0b7e-project-plant";

        /// <summary>
        /// Kept so the tests can reach the viewer's parts. Of these, only _light and _dataHolder
        /// are not created directly: they are read back from the interaction manager after Wire has
        /// filled its empty fields.
        /// </summary>
        private readonly CaldedorManager _manager;
        private readonly CaldedorInteractionManager _interaction;
        private readonly CaldedorPanel _panel;
        private readonly CaldedorTagExplorerPanel _tagExplorer;
        private readonly Camera _camera;
        private readonly Light _light;
        private readonly Transform _dataHolder;
        private readonly MeshPartProcessor _processor;
        /// <summary>
        /// Every root object created inactive; the constructor activates the whole list in one pass
        /// at the end, after all wiring.
        /// </summary>
        private readonly List<GameObject> _scene = new List<GameObject>();
        /// <summary>
        /// Components created with wire left true. Only these get the depth-1 Wire pass, which runs
        /// after the explicit Set calls so that it touches only fields those calls left empty.
        /// </summary>
        private readonly List<Component> _components = new List<Component>();

        public DalriRaTests()
        {
            // Relative paths then resolve against the test assembly's output folder rather than
            // the runner's starting directory.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            // The server's preferences: the scan platform is the folder of the example's data.
            PreferenceManager.Instance.BeginRefresh();
            // The refresh runs asynchronously: Until pumps frames until IsProcessing clears, and
            // the assertion fails if that takes more than twenty seconds.
            Assert.True(Until(() => !PreferenceManager.Instance.IsProcessing));
            Assert.Equal("file://test/data-test-files", PreferenceManager.Instance.CaldedorURL);

            // Added outside Create, so it is already active and is never passed to Wire.
            GameObject licensing = new GameObject("Licensing");
            licensing.AddComponent<LicensingManager>();
            _scene.Add(licensing);
            // Tagged MainCamera so the engine's main-camera lookup finds it; the interaction
            // manager also gets it directly through _camera.
            GameObject cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
            _camera = cameraObject.AddComponent<Camera>();
            _scene.Add(cameraObject);
            // The scene's other managers that the scan viewer calls; their own fields stay empty.
            var layoutMenu = Create<InteractionMenuLayoutManager>("InteractionMenuLayout", false);
            // The error view model sits on a child named Error. Wiring it at depth 0 gives its
            // empty fields new children and components but does not fill those components' own
            // fields.
            Set(layoutMenu, "_errorPanelVM", Child(layoutMenu, "Error").AddComponent<ErrorPanelViewModel>());
            Wire(Get<ErrorPanelViewModel>(layoutMenu, "_errorPanelVM"), 0);
            // wire false keeps these out of _components, so no Wire pass reaches them.
            Create<InteractionMenuManager>("InteractionMenu", false);
            Create<Solrelia.Panels.PanelsManager>("Panels", false);
            Create<NavigationBehaviourDesktop>("Navigation", false);
            // The minimap, as its scene holds it, with the icon prefab that scan indicators are drawn with.
            Solrelia.Minimap.MinimapPanel minimap = Tests.SolreliaJobs.MinimapTests.CreateMinimap(out _, out _);
            // Prefab loads the indicator resource and wires it at depth 2 before it is assigned
            // here.
            Set(minimap, "_elementIndicatorPrefab", Prefab<Solrelia.Minimap.MinimapElementIndicator>("MinimapElementIndicator"));
            Create<GridSceneryBehaviour>("GridScenery", false);
            Create<Tallafen.ProductionLayout.LayoutBehaviour>("Layout", false);

            // These seven components are all created with wire true, so each gets a Wire pass once
            // the explicit Set calls below are done.
            _manager = Create<CaldedorManager>("CaldedorManager");
            _interaction = Create<CaldedorInteractionManager>("CaldedorInteractionManager");
            _panel = Create<CaldedorPanel>("CaldedorPanel");
            _tagExplorer = Create<CaldedorTagExplorerPanel>("CaldedorTagExplorerPanel");
            var materials = Create<CaldedorMaterialManager>("CaldedorMaterialManager");
            // Also stored in a field so Dispose can stop its processing.
            var processor = _processor = Create<MeshPartProcessor>("MeshPartProcessor");
            var capture = Create<CaldedorRenderTargetCapture>("CaldedorRenderTargetCapture");

            // Cross-references are set by private field name. Field throws MissingFieldException
            // when no type in the chain declares the name, so a renamed field fails the
            // constructor.
            Set(_manager, "_caldedorInteractionManager", _interaction);
            Set(_manager, "_materialManager", materials);
            Set(_interaction, "_caldedorManager", _manager);
            Set(_interaction, "_caldedorPanel", _panel);
            Set(_interaction, "_caldedorTagExplorerPanel", _tagExplorer);
            Set(_interaction, "_meshPartProcessor", processor);
            Set(_interaction, "_materialManager", materials);
            Set(_interaction, "_caldedorRenderTargetCapture", capture);
            Set(_interaction, "_camera", _camera);
            // The handler prefab is wired at depth 2 first. The Set on the next line then replaces
            // whatever Wire put in _scanVisitorIndicator with the indicator prefab's object.
            ScanHandler scanHandler = Prefab<ScanHandler>("ScanHandler");
            Set(scanHandler, "_scanVisitorIndicator", Prefab<ScanVisitorIndicator>("ScanVisitorIndicator").gameObject);
            Set(_interaction, "_caldedorScanHandler", scanHandler);
            Set(_interaction, "_caldedorModelHandler", Prefab<ModelHandler>("ModelHandler"));
            Set(_panel, "_caldedorInteractionManager", _interaction);
            Set(_tagExplorer, "_caldedorManager", _manager);
            Set(processor, "_caldedorMaterialManager", materials);
            Set(processor, "_meshPartHandlerPrefab", Prefab<MeshPartHandler>("MeshPartHandler"));
            Set(capture, "_caldedorInteractionManager", _interaction);
            // The bounds prefab: a unit box under a holder.
            GameObject bounds = Resources.Load<GameObject>("CaldedorBounds");
            if (bounds.transform.childCount == 0)
            {
                GameObject box = new GameObject("Box", typeof(MeshFilter), typeof(MeshRenderer));
                // Only the mesh's bounds are set, a one-unit cube centred on the origin; the mesh
                // itself has no vertices.
                box.GetComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one) };
                box.transform.SetParent(bounds.transform, false);
            }
            Set(_interaction, "_caldedorBoundsObject", bounds);
            // This pass runs after every explicit Set. Wire skips fields that already hold a live
            // reference, so running it earlier would put throwaway children where the real
            // components belong.
            foreach (Component component in _components)
                Wire(component, 1);
            // Neither field was set explicitly, so these are the Light and Transform that Wire
            // just created on children named after the fields.
            _light = Get<Light>(_interaction, "_caldedorPointLight");
            _dataHolder = Get<Transform>(_interaction, "_caldedorDataHolder");
            // The tag resources: an indicator and a properties panel.
            Prefab<CaldedorTagIndicator>("CaldedorTagIndicator");
            Prefab<CaldedorTagPropertiesPanel>("CaldedorTagPropertiesPanel");
            // Activation comes last so that each component's awake and enable callbacks see a
            // fully wired scene.
            foreach (GameObject gameObject in _scene)
                gameObject.SetActive(true);
            // One frame lets start callbacks run before any test step.
            PlayerLoop.RunFrame();
        }

        /// <summary>The processing threads end before the engine's objects go.</summary>
        public new void Dispose()
        {
            _processor.StopProcessing();
            // Resetting the player loop and clearing this thread's synchronization context come
            // before the base disposal, so that no frame work or context is carried into the next
            // test's fresh instance.
            PlayerLoop.Reset();
            System.Threading.SynchronizationContext.SetSynchronizationContext(null);
            base.Dispose();
        }

        /// <summary>A scene object, inactive until the scene is built, with its serialized fields filled.</summary>
        private T Create<T>(string name, bool wire = true) where T : MonoBehaviour
        {
            // The object is deactivated before AddComponent, so the component's awake does not run
            // until the constructor activates the scene.
            var gameObject = new GameObject(name);
            gameObject.SetActive(false);
            _scene.Add(gameObject);
            T component = gameObject.AddComponent<T>();
            // With wire false the component still belongs to the scene, but it is never wired.
            if (wire)
                _components.Add(component);
            return component;
        }

        /// <summary>A prefab: a template outside the scene (a resource), its fields filled once.</summary>
        private static T Prefab<T>(string name) where T : Component
        {
            // Resources.Load hands back the same asset object on each call in the process, so the
            // components added here persist across tests.
            GameObject asset = Resources.Load<GameObject>(name);
            // Its filled fields hang under it as scene objects, which an earlier test's scene took down: filled again.
            T component = asset.GetComponent<T>() ?? asset.AddComponent<T>();
            // Depth 2 fills the prefab's fields, then the fields of the components created for
            // them, then one more level, and stops there.
            Wire(component, 2);
            return component;
        }

        /// <summary>
        /// Walks from the runtime type up through its base types, checking each type's own declared
        /// fields. Private fields declared on a base class are therefore found, and the most
        /// derived declaration wins.
        /// </summary>
        private static FieldInfo Field(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (field != null)
                    return field;
            }
            // Reached only when no type in the chain, up to object, declares the name.
            throw new MissingFieldException(name);
        }

        private static void Set(object target, string name, object value) => Field(target.GetType(), name).SetValue(target, value);

        /// <summary>
        /// The value is cast to T: a mismatched T throws InvalidCastException, and a null value
        /// stays null only for reference types.
        /// </summary>
        private static T Get<T>(object target, string name) => (T)Field(target.GetType(), name).GetValue(target);

        /// <summary>
        /// Fills the serialized fields the scene left empty: objects and components on child
        /// objects (their own fields filled in turn, depth levels down), materials and shaders.
        /// </summary>
        private static void Wire(Component component, int depth)
        {
            // For MonoBehaviour subclasses the walk stops before MonoBehaviour itself; other
            // components, such as Light, walk their whole base chain.
            for (Type type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // && binds tighter than ||, so a field is skipped when it is neither public
                    // nor marked SerializeField, or when it already holds a value. A destroyed
                    // engine object counts as empty because its overloaded == equals null. Fields
                    // of other types, such as strings, numbers or lists, are left untouched by
                    // every branch below.
                    if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null || !(field.GetValue(component) is null || field.GetValue(component) is UnityEngine.Object o && o == null))
                        continue;
                    // TMP_Text is abstract and cannot be added, so such a field gets the concrete
                    // user-interface text component instead.
                    Type fieldType = field.FieldType == typeof(TMP_Text) ? typeof(TextMeshProUGUI) : field.FieldType;
                    if (fieldType == typeof(GameObject))
                    {
                        // A GameObject field gets a new child named after the field.
                        field.SetValue(component, Child(component, field.Name));
                    }
                    else if (typeof(Transform).IsAssignableFrom(fieldType))
                    {
                        // A user-interface rect is laid out: it has its layout element.
                        GameObject child = Child(component, field.Name);
                        // A RectTransform field gets a layout element and a RectTransform on its
                        // child; any other Transform-typed field gets the child's own transform.
                        if (fieldType == typeof(RectTransform))
                            child.AddComponent<UnityEngine.UI.LayoutElement>();
                        field.SetValue(component, fieldType == typeof(RectTransform) ? child.AddComponent<RectTransform>() : child.transform);
                    }
                    else if (typeof(Component).IsAssignableFrom(fieldType) && !fieldType.IsAbstract)
                    {
                        Component value = Child(component, field.Name).AddComponent(fieldType);
                        field.SetValue(component, value);
                        // Each level of recursion lowers the depth by one, so at depth 0
                        // components are added but their fields stay empty.
                        if (depth > 0)
                            Wire(value, depth - 1);
                    }
                    else if (fieldType == typeof(Material))
                    {
                        // Each material is new, uses the Standard shader, and is named after its
                        // field, so tests can tell the materials apart.
                        field.SetValue(component, new Material(Shader.Find("Standard")) { name = field.Name });
                    }
                    else if (fieldType == typeof(Shader))
                    {
                        field.SetValue(component, Shader.Find("Standard"));
                    }
                    else if (typeof(ScriptableObject).IsAssignableFrom(fieldType) && !fieldType.IsAbstract)
                    {
                        // An asset the scene names, such as a minimap indicator's graphic.
                        field.SetValue(component, ScriptableObject.CreateInstance(fieldType));
                    }
                }
            }
        }

        /// <summary>
        /// The child is parented with worldPositionStays false, so it keeps identity local values
        /// under its parent.
        /// </summary>
        private static GameObject Child(Component parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        /// <summary>
        /// Starts the routine on the manager so the player loop advances it, then pumps frames
        /// until the wrapper marks it done. The assertion fails if that takes more than twenty
        /// seconds.
        /// </summary>
        private void Run(IEnumerator routine)
        {
            bool done = false;
            _manager.StartCoroutine(Finish(routine, () => done = true));
            Assert.True(Until(() => done));
        }

        /// <summary>Runs frames until the condition holds; the web service answers in real time.</summary>
        private static bool Until(Func<bool> condition)
        {
            // The condition is checked before the first frame, so one that already holds returns
            // true without running a frame. Otherwise each pass runs one frame and sleeps a
            // millisecond until the condition holds or twenty seconds pass.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > 20)
                    return false;
                PlayerLoop.RunFrame();
                System.Threading.Thread.Sleep(1);
            }
            return true;
        }

        private static IEnumerator Finish(IEnumerator routine, Action done)
        {
            // Yielding the inner enumerator runs it as a nested coroutine. done is reached only if
            // that coroutine finishes without throwing, in which case Run times out.
            yield return routine;
            done();
        }

        /// <summary>The licence check, refused; the tests go on behind it.</summary>
        private void CheckLicenceRefused()
        {
            // The first step of both open helpers and of the unknown-project test.
            Run(_manager.GetCaldedorLicense());
            Assert.False(BaseLicensingManager.Instance.IsCaldedorLicense);
        }

        private WorkzoneNodeData OpenPlantProject()
        {
            CheckLicenceRefused();
            // Opening is asynchronous. The helper waits for both the read and opened flags, then
            // runs three more frames before it looks up the root.
            _interaction.OpenCaldedorProject(PlantProject);
            Assert.True(Until(() => _interaction.ProjectRead && _interaction.ProjectOpened));
            PlayerLoop.RunFrames(3);
            // A local is needed because the lookup takes the ID by ref.
            string rootID = "0b7e-wz-site";
            // The out value is returned as given; the helper does not check that the lookup
            // succeeded.
            _interaction.GetWorkzoneNodeDataByID(ref rootID, out WorkzoneNodeData root);
            return root;
        }

        /// <summary>The panel shown, its workzone row's button: the handlers and scan indicators of its tree are made.</summary>
        private WorkzoneNodeData OpenPlantWorkzone()
        {
            WorkzoneNodeData root = OpenPlantProject();
            // Waits on WorkzoneGenerated for the root returned by the project helper, then three
            // frames so the handlers and indicators are in place.
            _panel.ShowPanel();
            _panel.OpenWorkzone(root);
            Assert.True(Until(() => root.WorkzoneGenerated));
            PlayerLoop.RunFrames(3);
            return root;
        }

        /// <summary>
        /// Searches inactive children too; First throws if no handler reports the ID.
        /// </summary>
        private T Handler<T>(string id) where T : Component, ICaldedorNode =>
            _dataHolder.GetComponentsInChildren<T>(true).First(h => h.GetCaldedorNodeID() == id);

        /// <summary>
        /// Includes inactive parts, so a count of zero means none exist, not merely that they are
        /// hidden.
        /// </summary>
        private static MeshPartHandler[] Parts(ICaldedorNode node) => node.GetNodeTransform().GetComponentsInChildren<MeshPartHandler>(true);

        [Fact]
        public void D1_LicenceAndProjectList()
        {
            // Repeats the licence check inline so it can also read the error panel's title.
            Run(_manager.GetCaldedorLicense());
            Assert.False(BaseLicensingManager.Instance.IsCaldedorLicense);
            Assert.Equal("Caldedor License Check", Get<TMP_Text>(InteractionMenuLayoutManager.Instance.ErrorVM, "_titleText").text);

            // The listing is fetched after the refused check; names and order are asserted
            // exactly.
            Run(_manager.RefreshProjects());
            CADFile[] projects = _manager.GetCaldedorProjects();

            Assert.True(_manager.CaldedorProjectsFetched);
            Assert.Equal(new[] { "Pump Plant", "Assembly Hall" }, projects.Select(p => p.Name));
            Assert.Equal(PlantProject, projects[0].CaldedorId);
        }

        [Fact]
        public void D2_OpenScanProject()
        {
            WorkzoneNodeData root = OpenPlantProject();

            Assert.False(_interaction.LoadError);
            Assert.True(_manager.CaldedorProjectOpen);
            Assert.Equal("Plant site", root.Name);
            Assert.Equal(new[] { "Pump room" }, root.ChildWorkzones.Select(w => w.Name));
            // Two nodes under the single child workzone, matching the two scan handlers and one
            // model handler checked in D3.
            Assert.Equal(2, root.ChildWorkzones[0].ChildCaldedorNodes.Count);
            Assert.True(root.WorkzoneOpened);
            Assert.True(_interaction.ProjectContainsScans && _interaction.ProjectContainsModels);
            // The data holder's first child is named after the root workzone.
            Assert.Equal("Plant site", _dataHolder.GetChild(0).name);
            Assert.True(_panel.IsAvailable);
        }

        [Fact]
        public void D2_UnknownProjectIsAnError()
        {
            CheckLicenceRefused();
            Run(_manager.RefreshProjects());
            _interaction.OpenCaldedorProject("no-such-project");
            // Waits on LoadError rather than on the read flags, which stay false for an unknown
            // ID.
            Assert.True(Until(() => _interaction.LoadError));

            Assert.False(_interaction.ProjectRead);
            Assert.False(_manager.CaldedorProjectOpen);
            // The constructor never set the manager's _errorPanelVM, so this is the view model
            // Wire created for it.
            Assert.Equal("project not found", Get<TMP_Text>(Get<ErrorPanelViewModel>(_manager, "_errorPanelVM"), "_errorText").text);

            // The viewer is no longer opening: a later open goes through.
            _interaction.OpenCaldedorProject(PlantProject);
            Assert.True(Until(() => _interaction.ProjectRead && _manager.CaldedorProjectOpen));
        }

        [Fact]
        public void D3_OpenWorkzone()
        {
            WorkzoneNodeData root = OpenPlantWorkzone();

            // A handler per scan and model, placed at its pose (Z-up to Y-up), an indicator per scan.
            Assert.Equal(2, _dataHolder.GetComponentsInChildren<ScanHandler>(true).Length);
            // Compared exactly, so the converted pose must match without rounding error.
            Assert.Equal(new Vector3(6f, 1.6f, 0f), Handler<ScanHandler>("0b7e-scan-south").transform.localPosition);
            Assert.Single(_dataHolder.GetComponentsInChildren<ModelHandler>(true));
            // Every scan handler must have received its visitor indicator.
            Assert.All(_dataHolder.GetComponentsInChildren<ScanHandler>(true), h => Assert.NotNull(h.ScanVisitor));
        }

        [Fact]
        public void D3_OpenWorkzoneOneAtATime()
        {
            // The scene's preference off: each workzone is opened on the platform when its row is pressed.
            Set(_interaction, "_loadAllWorkzones", false);
            WorkzoneNodeData root = OpenPlantWorkzone();

            Assert.True(root.WorkzoneOpened);
            Assert.Equal(2, _dataHolder.GetComponentsInChildren<ScanHandler>(true).Length);
            Assert.Single(_dataHolder.GetComponentsInChildren<ModelHandler>(true));
        }

        [Fact]
        public void D4_RenderStreamedMeshes()
        {
            OpenPlantWorkzone();
            ScanHandler north = Handler<ScanHandler>("0b7e-scan-north");

            // Shown, the scan streams its parts once the camera follows in Update.
            _interaction.SetCaldedorNodeState("0b7e-scan-north", true);
            Assert.True(Until(() => Parts(north).Length == 3));

            // The first streamed part carries a four-vertex mesh.
            Mesh mesh = Parts(north)[0].GetComponentInChildren<MeshFilter>(true).mesh;
            Assert.Equal(4, mesh.vertexCount);
            // The model was never switched on, so no parts have been streamed for it.
            Assert.Empty(Parts(Handler<ModelHandler>("0b7e-model-pump")));
        }

        /// <summary>The desktop player the scene holds: its body with the main camera at eye height, gaze, gestures and the player manager.</summary>
        private Transform CreatePlayer()
        {
            // Each object stays inactive until its private fields are set, so its awake callback
            // sees them filled.
            var player = new GameObject("Player");
            player.SetActive(false);
            player.AddComponent<SolreliaDesktop.InteractionSystem.Player>();
            // The camera is moved under the player with its local values kept.
            _camera.transform.SetParent(player.transform, false);
            Set(player.AddComponent<DesktopInputModule>(), "_mouseLook", new MouseLook());
            player.SetActive(true);
            var gaze = new GameObject("Gaze");
            gaze.SetActive(false);
            Set(gaze.AddComponent<GazeManagerDesktop>(), "_fpsCamera", _camera);
            gaze.SetActive(true);
            new GameObject("Gestures").AddComponent<GestureManagerDesktop>();
            var eventSystem = new GameObject("EventSystem");
            eventSystem.AddComponent<UnityEngine.EventSystems.EventSystem>();
            eventSystem.AddComponent<StandaloneInputModuleWrapper>();
            // The navigation component from the constructor gets the new player's transform.
            Set(NavigationBehaviourDesktop.Instance, "_player", player.transform);
            new GameObject("PlayerManager").AddComponent<PlayerManager>();
            // Gestures and PlayerManager are not added to this list.
            _scene.AddRange(new[] { player, gaze, eventSystem });
            return player.transform;
        }

        [Fact]
        public void D5_MoveBetweenScans()
        {
            CreatePlayer();
            OpenPlantWorkzone();
            ScanVisitorHandler visitors = _interaction.ScanVisitorHandler;
            ScanVisitorIndicator north = Handler<ScanHandler>("0b7e-scan-north").ScanVisitor;
            ScanVisitorIndicator south = Handler<ScanHandler>("0b7e-scan-south").ScanVisitor;
            // Opening the workzone took the user to its first scan.
            string first = visitors.CurrentScanIndicatorID;
            // Takes whichever of the two scans the user is not at, so the test does not depend on
            // which one counts as first.
            ScanVisitorIndicator other = first == north.ScanVisitorID ? south : north;
            Assert.Contains(first, new[] { north.ScanVisitorID, south.ScanVisitorID });

            visitors.MoveToScanLocation(other);

            // The head stands at the scan; its indicator hides and the scan left shows its marker.
            Assert.Equal(other.ScanVisitorID, visitors.CurrentScanIndicatorID);
            // Compared exactly: moving puts the camera on the indicator's world position.
            Assert.Equal(other.transform.position, _camera.transform.position);
            Assert.False(other.gameObject.activeSelf);
            Assert.True((other == north ? south : north).gameObject.activeSelf);
        }

        [Fact]
        public void D5_TurboModeShowsNearestFive()
        {
            CreatePlayer();
            OpenPlantWorkzone();
            ScanVisitorHandler visitors = _interaction.ScanVisitorHandler;
            // Five more scans beside the workzone's two: three near the user, two far off.
            var extra = new HashSet<string>();
            // Each extra indicator is an instance of the wired prefab, placed along world X at the
            // given distance from the camera.
            foreach (float distance in new[] { 1f, 2f, 3f, 100f, 200f })
            {
                ScanVisitorIndicator indicator = UnityEngine.Object.Instantiate(Prefab<ScanVisitorIndicator>("ScanVisitorIndicator"));
                indicator.transform.position = _camera.transform.position + Vector3.right * distance;
                visitors.AddScanVisitIndicator("scan-" + distance, "Scan " + distance, indicator, new GameObject("Scan " + distance));
                extra.Add("scan-" + distance);
            }
            // The five extra IDs are passed by ref and marked as enabled scan nodes.
            visitors.ScanNodesEnabled(ref extra);

            // Seven scans are now enabled. The asserts expect five visible: both workzone scans
            // plus the three extras at 1, 2 and 3, with the two far ones left out.
            visitors.OnTurboMeshStateChanged(true);

            List<string> shown = Get<List<string>>(_interaction, "_visibleCaldedorNodes");
            Assert.Equal(5, shown.Count);
            Assert.Contains("0b7e-scan-north", shown);
            Assert.Contains("0b7e-scan-south", shown);
            Assert.DoesNotContain("scan-100", shown);
            Assert.DoesNotContain("scan-200", shown);
        }

        [Fact]
        public void D6_ToggleModel()
        {
            OpenPlantWorkzone();
            ModelHandler pump = Handler<ModelHandler>("0b7e-model-pump");

            // Invokes the row's toggle action directly, as the UI row would.
            pump.GetOnUIRowToggleSelectionAction()(true);
            Assert.True(Until(() => Parts(pump).Length == 2));
            // The outline part (lines 0-1, 1-2, 2-3, 3-0) keeps its segments as sent.
            Mesh outline = Parts(pump).Select(p => p.GetComponentInChildren<MeshFilter>(true).mesh).Single(m => m.GetTopology(0) == MeshTopology.Lines);
            // The mesh's _indices list is read by reflection; its first entry holds the first
            // submesh's indices.
            Assert.Equal(new[] { 0, 1, 1, 2, 2, 3, 3, 0 }, Get<List<int[]>>(outline, "_indices")[0]);

            pump.GetOnUIRowToggleSelectionAction()(false);
            // Two frames let the hide take effect before the object and its parts are checked.
            PlayerLoop.RunFrames(2);
            Assert.False(pump.gameObject.activeSelf);
            Assert.Empty(Parts(pump));
        }

        [Fact]
        public void D6_ToggleModelRowBeforeItsWorkzoneOpens()
        {
            OpenPlantProject();
            // The row is found among the panel's content rows, inactive ones included, by its node
            // data ID. First throws if the project open did not create it.
            WorkzoneContentViewRow row = Get<Transform>(_panel, "_workzoneContentArea").GetComponentsInChildren<WorkzoneContentViewRow>(true)
                .First(r => Get<CaldedorNodeData>(r, "_nodeData").ID == "0b7e-model-pump");

            // Its model has no handler yet: the toggle and the row button do nothing.
            row.OnRowTogglePressed(true);
            row.OnRowButtonPressed();
        }

        [Fact]
        public void D7_ViewSettings()
        {
            OpenPlantProject();

            // Each setting is checked on the object it drives: render mode on the interaction
            // manager, field of view on the camera, and lighting on the wired light.
            _panel.EnableIntensityRenderMode();
            Assert.Equal(CaldedorInteractionManager.RenderMode.Intensity, Get<CaldedorInteractionManager.RenderMode>(_interaction, "_meshRenderMode"));

            _panel.FOVSliderUpdate(45f);
            Assert.Equal(45f, _camera.fieldOfView);

            _panel.SetCaldedorLighting(true);
            Assert.True(_light.enabled);

            _panel.SetCaldedorVisibilityState(false);
            // Hiding deactivates the data holder object itself.
            Assert.False(_dataHolder.gameObject.activeSelf);
        }

        [Fact]
        public void D8_Tags()
        {
            OpenPlantWorkzone();

            // Opening the project refreshed the tag listing.
            Assert.True(Until(() => Get<List<CaldedorTagGroup>>(_tagExplorer, "_caldedorTagGroups") != null));
            List<CaldedorTagGroup> groups = Get<List<CaldedorTagGroup>>(_tagExplorer, "_caldedorTagGroups");

            // Sorted by name: the list without tags (NotFound) is still a group.
            Assert.Equal(new[] { "Notes", "Safety checks" }, groups.Select(g => g.Name));
            // ?? treats a group whose Tags is null the same as one with an empty list.
            Assert.Empty(groups[0].Tags ?? new List<CaldedorTag>());
            CaldedorTag valve = groups[1].Tags.First(t => t.ID == "data-valve");
            var properties = valve.GetProperties();
            Assert.Contains(properties, p => p.Item1 == "Created by" && p.Item2 == "Alice Martin");
            // The creator and the inspector property resolve to the same user name.
            Assert.Contains(properties, p => p.Item1 == "Inspector" && p.Item2 == "Alice Martin");
            // A tag or tag list never updated since it was created has no update rows.
            Assert.DoesNotContain(groups[1].Tags.First(t => t.ID == "data-extinguisher").GetProperties(), p => p.Item1 == "Updated at");
            Assert.DoesNotContain(groups[0].GetProperties(), p => p.Item1 == "Updated at");

            // Switching visibility off and then on must leave a tag indicator under the visitor
            // holder.
            valve.ChangeVisibility(MixedToggleStateEnum.Off);
            valve.ChangeVisibility(MixedToggleStateEnum.On);
            Assert.NotNull(_interaction.CaldedorVisitorHolder.GetComponentInChildren<CaldedorTagIndicator>());
        }

        [Fact]
        public void D9_CloseProject()
        {
            OpenPlantProject();

            // Closing is a coroutine and is run to completion before the asserts.
            Run(_interaction.CloseCaldedorProject());

            Assert.False(_manager.CaldedorProjectOpen);
            Assert.Equal(string.Empty, _manager.OpenCaldedorProjectID);
            Assert.False(_interaction.ProjectOpened);
            // Every child of the data holder is gone after the close.
            Assert.Equal(0, _dataHolder.childCount);
        }

        [Fact]
        public void D9_CloseThenOpenAnotherProject()
        {
            OpenPlantProject();
            Run(_interaction.CloseCaldedorProject());

            // The hall project alone: its floor centre (0, 1.6, 0) is placed at the origin.
            _interaction.OpenCaldedorProject("0b7e-project-hall");
            Assert.True(Until(() => _interaction.ProjectRead && _interaction.ProjectOpened));

            // The offset's local position is the negated floor centre, so (0, 1.6, 0) becomes (0,
            // -1.6, 0), compared within 1e-4.
            Vector3 offset = Get<Transform>(_interaction, "_caldedorOffset").localPosition;
            Assert.True(Vector3.Distance(new Vector3(0f, -1.6f, 0f), offset) < 1e-4f, offset.ToString());
        }
    }
}
