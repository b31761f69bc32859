using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ionic.Zip;
using MeshLineRenderer;
using Solrelia.PathAnalysis;
using Solrelia.SwapComponent;
using Solrelia.Waypoints;
using Tallafen.ProductionLayout;
using Tests.Root;
using Tests.XR;
using UnityEngine;
using XR.CADLoad;
using XR.External;
using XR.General;
using XR.ModelSelect;
using Xunit;
using Path = System.IO.Path;

namespace Tests.TallafenJobs
{
    /// <summary>
    /// P8 from its start classes: the layout scene opened on the web-service stand-in's factory layout,
    /// saved from the layout behaviour, and the save question panel showing the last save. The scene
    /// (constructor, then OpenLayout) is shared: `using (var scene = new LayoutSceneTests())` in P1, P2 and others.
    /// </summary>
    public class LayoutSceneTests : XRTestServer, IDisposable
    {
        private static readonly Guid PlateModel = new Guid("3f1c2a4e-8b0d-4c1e-9a57-1d2e3f405161");

        private ProductionLayoutManager _layouts;
        private LayoutBehaviour _behaviour;
        private InteractionMenuLayoutManager _menu;
        private PathAnalysisManager _paths;
        private readonly Experience _loaded;
        private bool? _transitionMode;

        /// <summary>The layout scene as it opens on the plate model's factory layout.</summary>
        public LayoutSceneTests()
        {
            // Awaits resume on the engine's loop, as in the player: its context replaces the test runner's.
            System.Threading.SynchronizationContext.SetSynchronizationContext(null);
            Licensing.StartTVPValidateRequest();
            RunUntil(() => !Licensing.IsChecking);
            var cache = new FileCacheManager(Path.Combine(Data, "cache"));
            cache.ChangeServerCache(Guid.NewGuid(), "test");
            Directory.CreateDirectory(cache.CachePath);
            Managers.Add<FileCacheManager>(cache);
            new GameObject("ListingRefresh").AddComponent<SelectableRefreshManager>();

            CADFile plate = PagedListingManager.Instance.AcquireIndividualCADFile(PlateModel, false, true).CADFile;
            MetaDataTests.Panel(out _, out _);
            ApplicationManager.Instance.SetCurrentBaseCADFile(plate);
            _loaded = plate.Experiences.Single(e => e.Type == "FactoryLayout");
            ExperienceData.ModelId = PlateModel;
            ExperienceData.Experience = new Experience(_loaded);

            CoreUIScene.Scene(out InteractionMenuManager coreMenu);
            // The menu's colours as the scene sets them.
            SceneWiring.Set(coreMenu, "_currentColorPalette", new Solrelia.InteractionMenu.ColorPalette(Color.grey, Color.grey, Color.white, Color.cyan, Color.red));
            CoreUIScene.Wired<ProductStructurePanel>("ProductStructure");
            Tests.SolreliaJobs.MinimapTests.CreateMinimap(out Solrelia.Minimap.MinimapManager _, out Camera _);
            InteractionMenuLayoutManager menu = _menu = CoreUIScene.Wired<InteractionMenuLayoutManager>("LayoutMenu",
                "_manipulateMenuRow", CoreUIScene.Row<Solrelia.InteractionMenu.MenuRowLayoutManipulate>("Manipulate"),
                "_alignmentMenuRow", CoreUIScene.Row<Solrelia.InteractionMenu.MenuRowLayoutAlignment>("Alignment"),
                "_addMenuRow", CoreUIScene.Row<Solrelia.InteractionMenu.MenuRowLayoutAdd>("Add"),
                "_manageMenuRow", CoreUIScene.Row<Solrelia.InteractionMenu.MenuRowLayoutManage>("Manage"));
            // The component listing's scan-project type toggle.
            object caldedorType = SceneWiring.Get<object>(menu.ComponentVM, "_caldedorTypeStruct");
            caldedorType.GetType().GetField("ToggleObject").SetValue(caldedorType, new GameObject("CaldedorType"));
            SceneWiring.Set(menu.ComponentVM, "_caldedorTypeStruct", caldedorType);
            CoreUIScene.Wired<ComponentManager>("Components", "_resetManager", new GameObject("Reset").AddComponent<ResetComponentManager>());
            Tests.SolreliaJobs.AlignmentTests.CreateAlignment();
            // The model's waypoints (it has none), which the layout takes over once loaded.
            CoreUIScene.Wired<WaypointsManager>("Waypoints", 4, "WaypointIndicators", new List<WaypointIndicator>(), "_waypointsDefinition", new WaypointsDefinition());
            CoreUIScene.Wired<Solrelia.SwapMaterial.SwapMaterialManager>("SwapMaterial", 1);
            // The models' materials and loader.
            QualityLevel quality = ViewerModel.Materials();
            CoreUIScene.Wired<QualityManager>("Quality", "_qualityLevels", new[] { quality });
            new GameObject("LoadManager").AddComponent<BaseLoadManager>();
            new GameObject("Assemblies").AddComponent<AssemblyDictionary>();
            new GameObject("Library").AddComponent<LibraryManager>();
            CoreUIScene.Wired<NavigationManager>("Navigation", 1);
            CoreUIScene.Wired<PositionDebug>("PositionDebug");
            // The managers that follow a component's removal.
            CoreUIScene.Wired<Solrelia.Checklists.ChecklistsManager>("Checklists");
            CoreUIScene.Wired<ProductStructureManager>("ProductStructureManager", 1);
            CoreUIScene.Wired<global::XR.Animation.AnimationManager>("Animations", 1);
            CoreUIScene.Wired<SELVOTIA.PMIManager>("PMI", 1);
            CoreUIScene.Wired<Solrelia.ModelManipulation.ManipulationManager>("Manipulation", "_boxMoveMaterial", new Material((Shader)null) { name = "Move" });
            var paths = _paths = new GameObject("PathAnalysis").AddComponent<PathAnalysisManager>();
            paths.EnsureInstance();
            new GameObject("Lines").AddComponent<DrawMeshLineManager>();
            new GameObject("SaveExperience").AddComponent<SaveExperienceManager>();
        }

        public new void Dispose()
        {
            if (_transitionMode.HasValue) ApplicationManager.Instance.SetTransitionMode(_transitionMode.Value);
            base.Dispose();
        }

        internal ProductionLayoutManager Layouts => _layouts;
        internal LayoutBehaviour Behaviour => _behaviour;

        /// <summary>
        /// The plate model loaded as the viewer loads it before the layout scene, then the layout scene's
        /// start objects, woken as the scene loads.
        /// </summary>
        internal void OpenLayout()
        {
            // The user's transition clipping setting is off; the next test gets the user's setting back.
            _transitionMode = ApplicationManager.Instance.IsTransitionMode;
            ApplicationManager.Instance.SetTransitionMode(false);
            var load = BaseLoadManager.Instance.ManageAsync(ApplicationManager.Instance.CurrentBaseCADFile, false);
            RunUntil(() => load.IsCompleted);
            Assert.False(load.Result.IsError, load.Result.Error);
            ApplicationManager.Instance.SetFixedModelOrigin(true);
            _layouts = CoreUIScene.Wired<ProductionLayoutManager>("ProductionLayout", 1);
            var configurations = CoreUIScene.Wired<SwapComponentConfigurationManager>("SwapConfigurations", 0,
                "_swapComponentConfigurationPanel", CoreUIScene.Wired<SwapComponentConfigurationPanel>("ConfigurationsPanel", 2));
            SceneWiring.Set(configurations, "_swapComponentManager", CoreUIScene.Wired<SwapComponentManager>("SwapComponent", 2,
                "_productionLayoutManager", _layouts, "_compManager", BaseComponentManager.Instance, "_swapComponentConfigurationManager", configurations,
                "_interactionMenuLayoutManager", _menu, "_alignmentManager", Solrelia.Alignment.AlignmentManager.Instance));
            _behaviour = CoreUIScene.Wired<LayoutBehaviour>("Layout", 0, "_layoutMenuManager", _menu, "_pathAnalysisManager", _paths,
                "selectionBehaviour", CoreUIScene.Wired<SelectionBehaviour>("Selection", "highlightMaterial", new Material((Shader)null) { name = "Highlight" }),
                "boxLockedMaterial", new Material((Shader)null) { name = "Locked" }, "boxHighlightMaterial", new Material((Shader)null) { name = "BoxHighlight" });
            PlayerLoop.RunFrame();
        }

        [Fact]
        public void P8_SaveLayout()
        {
            OpenLayout();
            RunUntil(() => _layouts.HasLayoutLoaded);

            // The save button: the loaded layout is uploaded over itself.
            _behaviour.SaveLayout();
            RunUntil(() => _layouts.LastLayoutSaveInfo.HasBeenSaved);

            Experience listed = Assert.Single(PagedListingManager.Instance.AcquireIndividualCADFile(PlateModel, false, true).CADFile.Experiences);
            Assert.Equal(_loaded.Id, listed.Id);
            Assert.True(listed.ModifiedDate > _loaded.ModifiedDate);
            using (ZipFile zip = ZipFile.Read(Path.Combine(Data, "service", "experiences", listed.Id.ToString(), listed.File)))
            {
                Assert.True(zip.ContainsEntry(ProductionLayoutManager.XML_FILENAME_FACTORY_LAYOUT));
            }

            // Leaving the layout asks to save, showing the last save.
            LayoutSaveQuestionPanel question = InteractionMenuLayoutManager.Instance.LayoutSaveQuestionPanel;
            question.Show("Layout", _layouts.LastLayoutSaveInfo, null, null, null);
            Assert.True(question.gameObject.activeSelf);
            Assert.Equal(_loaded.Name, SceneWiring.Get<TMPro.TextMeshProUGUI>(question, "_layoutNameText").text);
            Assert.Equal("Last Saved:", SceneWiring.Get<TMPro.TextMeshProUGUI>(question, "_layoutTimeSavedHintText").text);
        }
    }
}
