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
    /// Jobs D1–D9: the scan viewer inside the application, on the SDK stand-in's file:// data. The
    /// engine's part is done here: the scene's objects are created inactive, their serialized
    /// fields filled as the scene would, then activated; frames run through the player loop. The
    /// scan-platform licence check stays in force and is refused, so each test begins behind it.
    /// </summary>
    public class DalriRaTests : IDisposable
    {
        private const string PlantProject = "0b7e-project-plant";

        private readonly CaldedorManager _manager;
        private readonly CaldedorInteractionManager _interaction;
        private readonly CaldedorPanel _panel;
        private readonly CaldedorTagExplorerPanel _tagExplorer;
        private readonly Camera _camera;
        private readonly Light _light;
        private readonly Transform _dataHolder;
        private readonly List<GameObject> _scene = new List<GameObject>();
        private readonly List<Component> _components = new List<Component>();

        public DalriRaTests()
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            // The server's preference: the scan platform is the folder of the example's data.
            var preferences = (Dictionary<string, string>)typeof(BasePreferenceManager)
                .GetField("_preferences", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(PreferenceManager.Instance);
            preferences["CaldedorURL"] = "file://test/data-test-files";

            GameObject licensing = new GameObject("Licensing");
            licensing.AddComponent<LicensingManager>();
            _scene.Add(licensing);
            GameObject cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
            _camera = cameraObject.AddComponent<Camera>();
            _scene.Add(cameraObject);
            Create<InteractionMenuLayoutManager>("InteractionMenuLayout");
            Create<NavigationBehaviourDesktop>("Navigation");
            Create<Solrelia.Minimap.MinimapManager>("Minimap");
            Create<GridSceneryBehaviour>("GridScenery");

            _manager = Create<CaldedorManager>("CaldedorManager");
            _interaction = Create<CaldedorInteractionManager>("CaldedorInteractionManager");
            _panel = Create<CaldedorPanel>("CaldedorPanel");
            _tagExplorer = Create<CaldedorTagExplorerPanel>("CaldedorTagExplorerPanel");
            var materials = Create<CaldedorMaterialManager>("CaldedorMaterialManager");
            var processor = Create<MeshPartProcessor>("MeshPartProcessor");
            var capture = Create<CaldedorRenderTargetCapture>("CaldedorRenderTargetCapture");

            Set(_manager, "_caldedorInteractionManager", _interaction);
            Set(_manager, "_materialManager", materials);
            Set(_interaction, "_caldedorManager", _manager);
            Set(_interaction, "_caldedorPanel", _panel);
            Set(_interaction, "_caldedorTagExplorerPanel", _tagExplorer);
            Set(_interaction, "_meshPartProcessor", processor);
            Set(_interaction, "_materialManager", materials);
            Set(_interaction, "_caldedorRenderTargetCapture", capture);
            Set(_interaction, "_camera", _camera);
            ScanHandler scanHandler = Prefab<ScanHandler>("ScanHandler");
            Set(scanHandler, "_scanVisitorIndicator", Prefab<ScanVisitorIndicator>("ScanVisitorIndicator").gameObject);
            Set(_interaction, "_caldedorScanHandler", scanHandler);
            Set(_interaction, "_caldedorModelHandler", Prefab<ModelHandler>("ModelHandler"));
            Set(_panel, "_caldedorInteractionManager", _interaction);
            Set(_tagExplorer, "_caldedorManager", _manager);
            Set(processor, "_caldedorMaterialManager", materials);
            Set(processor, "_meshPartHandlerPrefab", Prefab<MeshPartHandler>("MeshPartHandler"));
            Set(capture, "_caldedorInteractionManager", _interaction);
            foreach (Component component in _components)
                Wire(component, 1);
            _light = Get<Light>(_interaction, "_caldedorPointLight");
            _dataHolder = Get<Transform>(_interaction, "_caldedorDataHolder");
            // The tag resources: an indicator and a properties panel.
            Prefab<CaldedorTagIndicator>("CaldedorTagIndicator");
            Prefab<CaldedorTagPropertiesPanel>("CaldedorTagPropertiesPanel");

            foreach (GameObject gameObject in _scene)
                gameObject.SetActive(true);
            PlayerLoop.RunFrame();
        }

        public void Dispose()
        {
            PlayerLoop.Reset();
        }

        /// <summary>A scene object, inactive until the scene is built, with its serialized fields filled.</summary>
        private T Create<T>(string name) where T : MonoBehaviour
        {
            var gameObject = new GameObject(name);
            gameObject.SetActive(false);
            _scene.Add(gameObject);
            T component = gameObject.AddComponent<T>();
            _components.Add(component);
            return component;
        }

        /// <summary>A prefab: a template outside the scene (a resource), its fields filled once.</summary>
        private static T Prefab<T>(string name) where T : Component
        {
            GameObject asset = Resources.Load<GameObject>(name);
            T component = asset.GetComponent<T>();
            if (component == null)
            {
                component = asset.AddComponent<T>();
                Wire(component, 2);
            }
            return component;
        }

        private static FieldInfo Field(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (field != null)
                    return field;
            }
            throw new MissingFieldException(name);
        }

        private static void Set(object target, string name, object value) => Field(target.GetType(), name).SetValue(target, value);

        private static T Get<T>(object target, string name) => (T)Field(target.GetType(), name).GetValue(target);

        /// <summary>
        /// Fills the serialized fields the scene left empty: objects and components on child
        /// objects (their own fields filled in turn, depth levels down), materials and shaders.
        /// </summary>
        private static void Wire(Component component, int depth)
        {
            for (Type type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null || field.GetValue(component) != null)
                        continue;
                    Type fieldType = field.FieldType == typeof(TMP_Text) ? typeof(TextMeshProUGUI) : field.FieldType;
                    if (fieldType == typeof(GameObject))
                    {
                        field.SetValue(component, Child(component, field.Name));
                    }
                    else if (typeof(Transform).IsAssignableFrom(fieldType))
                    {
                        GameObject child = Child(component, field.Name);
                        field.SetValue(component, fieldType == typeof(RectTransform) ? child.AddComponent<RectTransform>() : child.transform);
                    }
                    else if (typeof(Component).IsAssignableFrom(fieldType) && !fieldType.IsAbstract)
                    {
                        Component value = Child(component, field.Name).AddComponent(fieldType);
                        field.SetValue(component, value);
                        if (depth > 0)
                            Wire(value, depth - 1);
                    }
                    else if (fieldType == typeof(Material))
                    {
                        field.SetValue(component, new Material(Shader.Find("Standard")) { name = field.Name });
                    }
                    else if (fieldType == typeof(Shader))
                    {
                        field.SetValue(component, Shader.Find("Standard"));
                    }
                }
            }
        }

        private static GameObject Child(Component parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        private void Run(IEnumerator routine)
        {
            bool done = false;
            _manager.StartCoroutine(Finish(routine, () => done = true));
            Assert.True(PlayerLoop.RunUntil(() => done, 600));
        }

        private static IEnumerator Finish(IEnumerator routine, Action done)
        {
            yield return routine;
            done();
        }

        /// <summary>The licence check, refused; the tests go on behind it.</summary>
        private void CheckLicenceRefused()
        {
            Run(_manager.GetCaldedorLicense());
            Assert.False(BaseLicensingManager.Instance.IsCaldedorLicense);
        }

        private WorkzoneNodeData OpenPlantProject()
        {
            CheckLicenceRefused();
            _interaction.OpenCaldedorProject(PlantProject);
            Assert.True(PlayerLoop.RunUntil(() => _interaction.ProjectRead && _interaction.ProjectOpened, 600));
            string rootID = "0b7e-wz-site";
            _interaction.GetWorkzoneNodeDataByID(ref rootID, out WorkzoneNodeData root);
            return root;
        }

        private static MeshPartHandler[] Parts(ICaldedorNode node) => node.GetNodeTransform().GetComponentsInChildren<MeshPartHandler>(true);

        [Fact]
        public void D1_LicenceAndProjectList()
        {
            Run(_manager.GetCaldedorLicense());
            Assert.False(BaseLicensingManager.Instance.IsCaldedorLicense);
            Assert.Equal("Caldedor License Check", Get<TMP_Text>(InteractionMenuLayoutManager.Instance.ErrorVM, "_titleText").text);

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
            Assert.Equal(2, root.ChildWorkzones[0].ChildCaldedorNodes.Count);
            Assert.True(_interaction.ProjectContainsScans && _interaction.ProjectContainsModels);
            Assert.Equal("Plant site", _dataHolder.GetChild(0).name);
            Assert.True(_panel.IsAvailable);
        }

        [Fact]
        public void D2_UnknownProjectIsAnError()
        {
            CheckLicenceRefused();
            _interaction.OpenCaldedorProject("no-such-project");
            _manager.OpenProject("no-such-project");
            PlayerLoop.RunFrames(5);

            Assert.False(_interaction.ProjectRead);
            Assert.False(_manager.CaldedorProjectOpen);
        }

        [Fact]
        public void D3_OpenWorkzone()
        {
            WorkzoneNodeData root = OpenPlantProject();

            // Loading every workzone opened the tree: a handler per scan and model, an indicator per scan.
            Assert.True(root.WorkzoneGenerated);
            Assert.Equal(2, _dataHolder.GetComponentsInChildren<ScanHandler>(true).Length);
            Assert.Single(_dataHolder.GetComponentsInChildren<ModelHandler>(true));
            Assert.Equal(2, root.GetAllScanNodes().Count);

            _panel.CloseWorkzone(root.ChildWorkzones[0]);
            PlayerLoop.RunFrames(3);
            Assert.All(root.ChildWorkzones[0].ScanVisitorIndicators, i => Assert.False(i.gameObject.activeSelf));
        }

        [Fact]
        public void D4_RenderStreamedMeshes()
        {
            WorkzoneNodeData root = OpenPlantProject();
            ScanHandler north = _dataHolder.GetComponentsInChildren<ScanHandler>(true).First(s => s.GetCaldedorNodeID() == "0b7e-scan-north");

            _interaction.SetCaldedorNodeState("0b7e-scan-north", true);
            Assert.True(PlayerLoop.RunUntil(() => Parts(north).Length == 3, 600));

            Mesh mesh = Parts(north)[0].GetComponent<MeshFilter>().mesh;
            Assert.Equal(4, mesh.vertexCount);
            Assert.Empty(_dataHolder.GetComponentsInChildren<ModelHandler>(true).SelectMany(m => Parts(m)));
        }

        [Fact]
        public void D5_MoveBetweenScans()
        {
            WorkzoneNodeData root = OpenPlantProject();
            ScanVisitorHandler visitor = _interaction.ScanVisitorHandler;
            ScanVisitorIndicator south = root.GetAllScanNodes().First(s => s.ScanVisitorID == "0b7e-scan-south");

            visitor.MoveToScanLocation(south);

            Assert.Equal("0b7e-scan-south", visitor.CurrentScanIndicatorID);
            Assert.False(south.gameObject.activeSelf);

            _interaction.OnTurboMeshStateChanged(true);
            Assert.True(visitor.TurboMeshState);
            Assert.True(visitor.CurrentlyShowingScan);
        }

        [Fact]
        public void D6_ToggleModel()
        {
            OpenPlantProject();
            ModelHandler pump = _dataHolder.GetComponentsInChildren<ModelHandler>(true).Single();

            pump.GetOnUIRowToggleSelectionAction()(true);
            Assert.True(PlayerLoop.RunUntil(() => Parts(pump).Length == 2, 600));

            pump.GetOnUIRowToggleSelectionAction()(false);
            PlayerLoop.RunFrames(2);
            Assert.False(pump.gameObject.activeSelf);
            Assert.Empty(Parts(pump));
        }

        [Fact]
        public void D7_ViewSettings()
        {
            OpenPlantProject();

            _panel.EnableIntensityRenderMode();
            Assert.True(Shader.IsKeywordEnabled("COLOR_TYPE_CALDEDOR_INTENSITY"));
            Assert.False(Shader.IsKeywordEnabled("COLOR_TYPE_CALDEDOR_RGB"));

            _panel.FOVSliderUpdate(45f);
            Assert.Equal(45f, _camera.fieldOfView);

            _panel.SetCaldedorLighting(true);
            Assert.True(_light.enabled);

            _panel.SetCaldedorVisibilityState(false);
            Assert.False(_dataHolder.gameObject.activeSelf);
        }

        [Fact]
        public void D8_Tags()
        {
            OpenPlantProject();
            List<CaldedorTagGroup> groups = null;

            Run(_manager.GetCaldedorTags(result => groups = result));

            // Sorted by name: the list without tags (NotFound) is still a group.
            Assert.Equal(new[] { "Notes", "Safety checks" }, groups.Select(g => g.Name));
            CaldedorTag valve = groups[1].Tags.First(t => t.ID == "data-valve");
            var properties = valve.GetProperties();
            Assert.Contains(properties, p => p.Item1 == "Created by" && p.Item2 == "Alice Martin");
            Assert.Contains(properties, p => p.Item1 == "Inspector" && p.Item2 == "Alice Martin");

            valve.ChangeVisibility(MixedToggleStateEnum.Off);
            valve.ChangeVisibility(MixedToggleStateEnum.On);
            Assert.NotNull(_interaction.CaldedorVisitorHolder.GetComponentInChildren<CaldedorTagIndicator>());
        }

        [Fact]
        public void D9_CloseProject()
        {
            OpenPlantProject();

            Run(_interaction.CloseCaldedorProject());

            Assert.False(_manager.CaldedorProjectOpen);
            Assert.Equal(string.Empty, _manager.OpenCaldedorProjectID);
            Assert.False(_interaction.ProjectOpened);
            Assert.Equal(0, _dataHolder.childCount);
        }
    }
}
