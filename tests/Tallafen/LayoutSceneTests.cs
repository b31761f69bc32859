using System;
using System.IO;
using System.Linq;
using Ionic.Zip;
using MeshLineRenderer;
using Solrelia.PathAnalysis;
using Tallafen.ProductionLayout;
using Tests.Root;
using Tests.XR;
using UnityEngine;
using XR.External;
using XR.General;
using XR.ModelSelect;
using Xunit;
using Path = System.IO.Path;

namespace Tests.TallafenJobs
{
    /// <summary>
    /// P8 from its start classes: the layout scene opened on the web-service stand-in's factory layout,
    /// saved from the layout behaviour, and the save question panel showing the last save.
    /// </summary>
    public class LayoutSceneTests : XRTestServer, IDisposable
    {
        private static readonly Guid PlateModel = new Guid("3f1c2a4e-8b0d-4c1e-9a57-1d2e3f405161");

        private ProductionLayoutManager _layouts;
        private LayoutBehaviour _behaviour;
        private InteractionMenuLayoutManager _menu;
        private PathAnalysisManager _paths;
        private readonly Experience _loaded;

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
            var paths = _paths = new GameObject("PathAnalysis").AddComponent<PathAnalysisManager>();
            paths.EnsureInstance();
            new GameObject("Lines").AddComponent<DrawMeshLineManager>();
            new GameObject("SaveExperience").AddComponent<SaveExperienceManager>();
        }

        /// <summary>The layout scene's start objects, woken as the scene loads.</summary>
        private void OpenLayout()
        {
            _layouts = CoreUIScene.Wired<ProductionLayoutManager>("ProductionLayout", 1);
            _behaviour = CoreUIScene.Wired<LayoutBehaviour>("Layout", 0, "_layoutMenuManager", _menu, "_pathAnalysisManager", _paths);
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
