using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Tallafen.Guides;
using Tallafen.Guides.AssemblyGroups;
using Tallafen.Guides.UI;
using Tallafen.ProductionLayout;
using Tests.ModelLoad;
using Tests.XR;
using UnityEngine;
using XR.CADLoad;
using XR.External;
using XR.General;
using Xunit;

namespace Tests.TallafenJobs
{
    /// <summary>The demo guide with the server's plate model as an assembly, loaded by the real loader.</summary>
    internal static class GuideModel
    {
        private const string PLATE = "3f1c2a4e-8b0d-4c1e-9a57-1d2e3f405161";

        private class SceneQualityManager : QualityManager
        {
            public void Use(QualityLevel level) => _qualityLevels = new[] { level };
        }

        private static T Prefab<T>() where T : Component
        {
            var prefab = new GameObject(typeof(T).Name, typeof(RectTransform));
            prefab.SetActive(false);
            T component = Tests.Root.CoreUIScene.Wired<T>(prefab, 2);
            prefab.SetActive(false);
            return component;
        }

        /// <summary>Lists the plate model in the server's demo guide, opens the guide in author mode and adds the model as an assembly.</summary>
        public static GuideAssembly OpenWithAssembly(GuideSceneTests scene)
        {
            scene.EditServerGuide("<Models />", "<Models><Model><Id>" + PLATE + "</Id><Name>Plate assembly</Name></Model></Models>");
            QualityLevel quality = ViewerModel.Materials();
            new GameObject("Quality").AddComponent<SceneQualityManager>().Use(quality);
            new GameObject("Licensing").AddComponent<LicensingManager>();
            new GameObject("LoadManager").AddComponent<BaseLoadManager>();
            new GameObject("Assemblies").AddComponent<AssemblyDictionary>();
            if (DalvoNia.OutlineEffectManager.Instance == null)
            {
                Tests.Root.CoreUIScene.Wired<DalvoNia.OutlineEffectManager>("Outlines", "_maskMaterial", new Material((Shader)null) { name = "Mask" }, "_fillMaterial", new Material((Shader)null) { name = "Fill" });
            }
            Tests.Root.CoreUIScene.Wired<NavigationManager>("Navigation", 1);

            scene.Open(scene.Listed(GuideSceneTests.DEMO_GUIDE));
            GuidesManager.Instance.StartGuide(GuidesManager.Mode.Author, GuideDifficulty.Level1);
            PlayerLoop.RunFrames(3);

            // The palette's model in the file cache.
            CADFile file = GuidesManager.Instance.DataManager.GetModelCAD(0);
            string path = Path.Combine(Managers.Get<FileCacheManager>().CachePath, file.Id.ToString());
            // Two plates: a point model's parts have no collider to pick them by.
            ModelFileWriter writer = ModelFileWriter.Sample();
            writer.Instances[1].ObjectName = "Plate";
            writer.Models.Remove("Cloud");
            writer.Write(path);
            File.SetLastWriteTimeUtc(path, file.ModifiedDate);
            // The core UI's model listing has its button prefabs, which are not scene objects.
            ModelListingOverlay listing = SceneWiring.Get<ModelListingOverlay>(ProductStructurePanel.Instance, "_modelListingOverlay");
            SceneWiring.Set(listing, "_groupedModelButtonPrefab", Prefab<ProductStructurePanelModelGroupButton>());
            SceneWiring.Set(listing, "_modelButtonPrefab", Prefab<ProductStructurePanelModelButton>());
            // The labels panel's button prefabs: a button with its text and, in its first child, its thumbnail.
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            var modelButton = new GameObject("ModelButton", typeof(RectTransform), typeof(UnityEngine.UI.Button));
            modelButton.transform.SetParent(prefabs.transform, false);
            var content = new GameObject("Content", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
            content.transform.SetParent(modelButton.transform, false);
            new GameObject("Thumbnail", typeof(RectTransform), typeof(UnityEngine.UI.Image)).transform.SetParent(content.transform, false);
            var levelButton = new GameObject("LevelButton", typeof(RectTransform), typeof(UnityEngine.UI.Button));
            levelButton.transform.SetParent(prefabs.transform, false);
            new GameObject("Text", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI)).transform.SetParent(levelButton.transform, false);
            SceneWiring.Set(Tallafen.Guides.UI.LabelsPanel.Instance, "_buttonPrefab", modelButton);
            SceneWiring.Set(Tallafen.Guides.UI.LabelsPanel.Instance, "_levelButtonPrefab", levelButton);
            // The library, in the server's paged listing mode, counts the plate as scenery: it is in no library.
            // The preference is read as the library wakes, then put back for the tests after.
            string preferences = Path.Combine(scene.Data, "service", "clientapp", "preferences.xml");
            string served = File.ReadAllText(preferences);
            scene.EnablePreference(PreferenceManager.USE_PAGED_MODEL_LISTING);
            new GameObject("Library").AddComponent<LibraryManager>();
            File.WriteAllText(preferences, served);
            PreferenceManager.Instance.BeginRefresh();
            XRTestServer.RunUntil(() => !PreferenceManager.Instance.IsProcessing);
            // The palette's thumbnail with the assembly toggle on: the layout manager loads the model and hands it
            // to the guide as an assembly.
            // The user's transition clipping setting is off while it loads, then given back.
            bool transitionMode = ApplicationManager.Instance.IsTransitionMode;
            ApplicationManager.Instance.SetTransitionMode(false);
            GuideModelsManager.Instance.LoadModel(0, -1, false);
            XRTestServer.RunUntil(() => GuideModelsManager.Instance.LoadedObjects.Count > 0);
            ApplicationManager.Instance.SetTransitionMode(transitionMode);
            return (GuideAssembly)GuideModelsManager.Instance.LoadedObjects.Single();
        }
    }

    /// <summary>G6: the author selects two parts of an assembly in the groups panel, makes a group of them and renames it.</summary>
    public class NodeGroupTests
    {
        [Fact]
        public void G6_NodeGroups()
        {
            using (var scene = new GuideSceneTests())
            {
                GuideAssembly assembly = GuideModel.OpenWithAssembly(scene);
                CADNode[] parts = assembly.CADAssembly.TopNode.Children;
                Assert.Equal(2, parts.Length);
                // The trigger finds the assembly above the part it is on.
                Assert.Same(assembly, parts[1].Transform.GetComponentInParent<GuideAssembly>());
                NodeGroupManager groups = NodeGroupManager.Instance;
                // One info panel and its groups panel, as in the scene.
                AuthorMenuInfoPanel info = AuthorMenuInfoPanel.Instance;
                GuideSceneTests.EmptyLists(info.gameObject);
                if (info.GroupsPanel != null) SceneWiring.Set(groups, "_groupsPanelVM", info.GroupsPanel);
                // The groups panels' references, and their scroll views with their content.
                foreach (GroupsPanel panel in UnityEngine.Object.FindObjectsOfType<GroupsPanel>(true))
                {
                    SceneWiring.Set(panel, "_infoPanel", info);
                    typeof(SceneWiring).GetMethod("Wire", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { panel, 2 });
                    GuideSceneTests.EmptyLists(panel.gameObject);
                    foreach (UnityEngine.UI.ScrollRect scroll in panel.GetComponentsInChildren<UnityEngine.UI.ScrollRect>(true))
                    {
                        if (scroll.content == null) scroll.content = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
                    }
                    // A side-bar tab, hidden until it is opened.
                    panel.gameObject.SetActive(false);
                }

                new GameObject("Audio").AddComponent<AudioFeedbackManager>();
                NodePhotographer photographer = Tests.Root.CoreUIScene.Wired<NodePhotographer>("Photographer", 1);
                SceneWiring.Get<Camera>(photographer, "_photoCam").targetTexture = new RenderTexture(64, 64, 24);
                if (Camera.main == null) new GameObject("FPSCamera") { tag = "MainCamera" }.AddComponent<Camera>();

                // The create page starts a selection on the part on show; the trigger on the second part adds it.
                groups.BeginMultiSelect(assembly, parts[0]);
                GroupMultiSelectHandler selection = groups.ActiveMultiSelectHandler;
                selection.AddNode(parts[1]);
                selection.AddNode(parts[1]);
                Assert.Equal(parts, selection.SelectedNodes);

                // The create button with the typed name: the group holds both parts, in selection order.
                selection.SetName("Top");
                Task<AssemblyNodeGroup> created = groups.CreateGroupFromMultiSelection(selection);
                XRTestServer.RunUntil(() => created.IsCompleted);
                AssemblyNodeGroup group = created.Result;
                groups.EndMultiSelect();
                Assert.Same(group, assembly.Groups["Top"]);
                Assert.Equal(parts, group.NodesInGroup.Select(n => n.CADNode));
                Assert.True(groups.NodeAlreadyInGroup(parts[0]));
                Assert.Null(groups.ActiveMultiSelectHandler);

                // Renamed from its edit page.
                groups.RenameGroup(group, "Plates");
                Assert.True(assembly.GroupExists("Plates"));
                Assert.False(assembly.GroupExists("Top"));
                Assert.Equal("Plates", group.Name);

                // A part's own thumbnail, as its first grab gives it a component: its hidden face is shown for the
                // render and hidden again after.
                ComponentInstance.EnsureComponentInstance(parts[0].Transform.gameObject, assembly.transform);
                Renderer face = parts[0].Transform.GetComponentInChildren<MeshRenderer>();
                face.enabled = false;
                System.Collections.IEnumerator photo = photographer.GenerateThumbnailForObject(parts[0].Transform, false);
                photo.MoveNext();
                Assert.True(face.enabled);
                while (photo.MoveNext()) { }
                Assert.False(face.enabled);
            }
        }

        /// <summary>A newly imported assembly, deleted, leaves the loaded assemblies.</summary>
        [Fact]
        public void G6_DeletedAssembly()
        {
            using (var scene = new GuideSceneTests())
            {
                GuideAssembly assembly = GuideModel.OpenWithAssembly(scene);
                Assert.Contains(assembly.CADAssembly, AssemblyDictionary.Instance.Assemblies);
                assembly.Delete();
                PlayerLoop.RunFrame();
                Assert.DoesNotContain(assembly.CADAssembly, AssemblyDictionary.Instance.Assemblies);
            }
        }

        /// <summary>A saved assembly whose part the model no longer has is deleted as the guide opens, and the guide goes on loading.</summary>
        [Fact]
        public void G6_IncompatibleAssemblyData()
        {
            using (var scene = new GuideSceneTests())
            {
                GuideModel.OpenWithAssembly(scene).Delete();
                PlayerLoop.RunFrame();
                // The server's guide now holds the plate as an assembly with a part the model does not have.
                scene.EditServerGuide("<Name>Plate assembly</Name></Model>", "<Name>Plate assembly</Name><Assemblies><Assembly><Nodes><Node><ChildRef>0,9</ChildRef>"
                    + "<Name>Gone</Name><OriginalPosition>0,0,0</OriginalPosition><OriginalRotation>0,0,0</OriginalRotation></Node></Nodes></Assembly></Assemblies></Model>");
                File.Delete(Path.Combine(Managers.Get<FileCacheManager>().CachePath, GuideSceneTests.DEMO_GUIDE));

                // Opened again with the user's transition clipping setting off while the models load.
                bool transitionMode = ApplicationManager.Instance.IsTransitionMode;
                ApplicationManager.Instance.SetTransitionMode(false);
                scene.Open(scene.Listed(GuideSceneTests.DEMO_GUIDE));
                ApplicationManager.Instance.SetTransitionMode(transitionMode);
                PlayerLoop.RunFrame();
                Assert.Empty(GuidesManager.Instance.DataManager.Models[0].Assemblies);
                Assert.DoesNotContain(GuideModelsManager.Instance.LoadedObjects, o => o is GuideAssembly);
                Assert.False(LabelsPanel.Instance.ShowLabelPanelButton);
            }
        }
    }
}
