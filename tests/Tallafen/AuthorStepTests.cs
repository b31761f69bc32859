using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Ionic.Zip;
using Tallafen.Guides;
using Tallafen.Guides.Tether;
using Tallafen.Guides.UI;
using Tallafen.Guides.XML;
using Tests.Root;
using Tests.XR;
using UnityEngine;
using XR.General;
using Xunit;

namespace Tests.TallafenJobs
{
    /// <summary>G5: the author adds a ghost, a shape from the palette and a tether to the step, and the guide is saved with them.</summary>
    public class AuthorStepTests
    {
        /// <summary>The guides scene's shape library: one arrow, its prefab with the animated transform the arrow follows.</summary>
        private static Shape ArrowShape()
        {
            var prefabs = new GameObject("ShapePrefabs");
            prefabs.SetActive(false);
            var prefab = new GameObject("Arrow");
            prefab.transform.SetParent(prefabs.transform, false);
            var active = new GameObject("ActiveTransform");
            active.transform.SetParent(prefab.transform, false);
            active.AddComponent<Animator>();
            active.AddComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh { name = "Arrow" };
            var animated = new GameObject("Animated");
            animated.transform.SetParent(prefab.transform, false);
            CoreUIScene.Wired<ArrowShape>(prefab, 0, "_shapeType", ShapeType.Arrow, "_animationTransform", animated.transform);
            return new Shape { Name = "Arrow", Type = ShapeType.Arrow, Prefab = prefab };
        }

        /// <summary>
        /// The author's tools in the guides scene with the guide open in author mode: the shapes library,
        /// the ghost materials, the info panel's ghost rows and its button handlers.
        /// </summary>
        private static AuthorMenuButtonHandlers AuthorTools(Shape arrow)
        {
            CoreUIScene.Wired<ShapesManager>("Shapes", 0, "_guidesManager", GuidesManager.Instance, "_modelsManager", GuideModelsManager.Instance,
                "_shapes", new[] { arrow }, "_shapeMaterials", new List<Material>(), "_areaMaterials", new List<Material>(), "_lineMaterials", new List<Material>());
            GuideSceneTests.GhostMaterials(new AnimationCurve { keys = new[] { new Keyframe(0f, 0f), new Keyframe(1f, 1f) } });
            AuthorMenuInfoPanel info = AuthorMenuInfoPanel.Instance;
            // The ghosts tab lists each ghost in a row made from its prefab, with its number, toggles and copy button.
            var rows = new GameObject("GhostRowPrefabs");
            rows.SetActive(false);
            var row = new GameObject("GhostRow", typeof(RectTransform));
            row.transform.SetParent(rows.transform, false);
            GhostRowUI rowPrefab = CoreUIScene.Wired<GhostRowUI>(row, 1);
            SceneWiring.Get<UnityEngine.UI.Button>(rowPrefab, "_copyButton").gameObject.AddComponent<ButtonBehaviour>();
            foreach (UnityEngine.UI.Toggle toggle in row.GetComponentsInChildren<UnityEngine.UI.Toggle>(true)) toggle.image = toggle.gameObject.AddComponent<UnityEngine.UI.Image>();
            SceneWiring.Set(info.GhostArea, "_ghostRowPrefab", rowPrefab);
            // The panel's scroll views hold their content.
            foreach (UnityEngine.UI.ScrollRect scroll in info.GetComponentsInChildren<UnityEngine.UI.ScrollRect>(true))
            {
                if (scroll.content == null) scroll.content = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
            }
            // Shapes fade in along the guides' curve on each step.
            CoreUIScene.Wired<AnimationCurves>("AnimationCurves", 0, "_tallafenCurve", new AnimationCurve { keys = new[] { new Keyframe(0f, 0f), new Keyframe(1f, 1f) } });
            AuthorMenuButtonHandlers buttons = CoreUIScene.Wired<AuthorMenuButtonHandlers>("AuthorMenuButtons", 0, "_infoPanel", info);
            PlayerLoop.RunFrame();
            return buttons;
        }

        [Fact]
        public void G5_AuthorStep()
        {
            using (var scene = new GuideSceneTests())
            {
                GuideAssembly assembly = GuideModel.OpenWithAssembly(scene);
                GuidesManager guides = GuidesManager.Instance;
                GuideDataManager data = guides.DataManager;
                Guid step = StepTracker.Instance.CurrentStep;
                Shape arrow = ArrowShape();
                AuthorMenuButtonHandlers buttons = AuthorTools(arrow);
                AuthorMenuInfoPanel info = AuthorMenuInfoPanel.Instance;

                // The ghost button with the assembly's top node on show: its ghost is the part's target this step.
                GuideAssemblyNode top = assembly.TopNode;
                info.ShowInfoForGuidesObject(top);
                PlayerLoop.RunFrame();
                buttons.OnAddGhostButtonPressed();
                GuidesGhost ghost = Assert.Single(top.GhostsThisStep);
                Assert.Same(ghost, top.TargetGhost);
                Assert.Equal("1", SceneWiring.Get<TMPro.TextMeshProUGUI>(info.GhostArea.GetComponentInChildren<GhostRowUI>(true), "_number").text);
                Vector3 ghostPosition = ghost.ActiveTransform.position;

                // The arrow's thumbnail in the shapes palette, clicked: a new arrow in front of the author.
                var entry = new GameObject("ArrowThumbnail", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.Button));
                Thumbnail thumbnail = CoreUIScene.Wired<Thumbnail>(entry, 0, "_button", entry.GetComponent<UnityEngine.UI.Button>(),
                    "_image", entry.GetComponent<UnityEngine.UI.Image>(), "_interactionMenuButton", entry.AddComponent<Solrelia.InteractionMenu.InteractionMenuButton>());
                thumbnail.Initialise(arrow);
                entry.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
                GuideShape shape = Assert.Single(data.ShapeObjects);
                Assert.True(shape.IsCurrentlyActive);
                Vector3 arrowPosition = shape.ActiveTransform.position;
                // Shown in the panel, its animation button cycles the arrow to the next animation.
                info.ShowInfoForGuidesObject(shape);
                PlayerLoop.RunFrame();
                buttons.OnCycleShapeAnimationPressed();
                ShapeAnimationType animation = shape.CurrentAnimation;
                Assert.Equal(ShapeAnimationType.Bobbing, animation);
                Assert.Equal("Bobbing", SceneWiring.Get<TMPro.TextMeshProUGUI>(info.ShapeArea, "_animationButtonText").text);

                // The step panel's tether button: the sphere a metre in front of the camera.
                GuidesUI.StepPanel.OnGenerateTetherButtonPressed();
                Transform sphere = SceneWiring.Get<Transform>(TetherSphere.Instance, "_tetherSphereObj");
                Vector3 tetherPosition = sphere.position;
                Assert.True(sphere.gameObject.activeSelf);

                // Tried in test mode: the step is left, which records it, and shown again from the record.
                guides.SetCurrentMode(GuidesManager.Mode.AuthorTest);
                PlayerLoop.RunFrame();
                GuidesGhost shown = Assert.Single(top.GhostsThisStep);
                Assert.NotSame(ghost, shown);
                Assert.Same(shown, top.TargetGhost);
                Assert.Equal(ghostPosition, shown.ActiveTransform.position);
                Assert.True(sphere.gameObject.activeSelf);
                Assert.Equal(tetherPosition, sphere.position);
                Assert.True(shape.IsCurrentlyActive);
                Assert.Equal(animation, shape.CurrentAnimation);
                guides.SetCurrentMode(GuidesManager.Mode.Author);
                PlayerLoop.RunFrame();

                // Saved as a new guide: the step's ghost, arrow and tether are in its file.
                QuitGuidePanel quit = GuidesUI.QuitPanel;
                quit.ShowPanel();
                string[] before = Directory.GetFiles(Path.Combine(scene.Data, "service", "guides"), "*.tallafen");
                quit.SaveAsNewClicked();
                XRTestServer.RunUntil(() => !guides.SaveInProgress && !quit.gameObject.activeSelf);
                string package = Assert.Single(Directory.GetFiles(Path.Combine(scene.Data, "service", "guides"), "*.tallafen"), f => Array.IndexOf(before, f) < 0);
                GuideXML saved;
                using (ZipFile zip = ZipFile.Read(package))
                using (Stream xml = zip["guide.xml"].OpenReader())
                {
                    saved = (GuideXML)new XmlSerializer(typeof(GuideXML)).Deserialize(xml);
                }

                GuideXML.NodePosition nodeOnStep = saved.Models.Single().Assemblies.Single().Nodes.SelectMany(n => n.Positions).Single(p => p.StepId == step);
                GuideXML.GhostPos savedGhost = Assert.Single(nodeOnStep.GhostPositions);
                // Positions are written to six decimals.
                Assert.True(Vector3.Distance(ghostPosition, GuidesHelpers.GetV3(savedGhost.Pos)) < 1e-5f, savedGhost.Pos);
                GuideXML.ShapeInstance savedArrow = Assert.Single(Assert.Single(saved.Shapes).ShapeInstances);
                Assert.Equal(animation.ToString(), savedArrow.AnimationType);
                GuideXML.Position arrowOnStep = Assert.Single(savedArrow.ShapePositions, p => p.StepId == step);
                Assert.True(Vector3.Distance(arrowPosition, GuidesHelpers.GetV3(arrowOnStep.StartPos)) < 1e-5f, arrowOnStep.StartPos);
                Assert.Equal(bool.TrueString, arrowOnStep.Visible);
                string savedTether = saved.Tasks.Single().Steps.Single().TetherPosition;
                Assert.True(Vector3.Distance(tetherPosition, GuidesHelpers.GetV3(savedTether)) < 1e-5f, savedTether);
            }
        }

        /// <summary>The guide's saved arrow is placed each time the guide is read, and again after a return to the title.</summary>
        [Fact]
        public void G5_SavedShapeOnEachRead()
        {
            using (var scene = new GuideSceneTests())
            {
                scene.EditServerGuide("<Models />", "<Models /><Shapes><Shape><Name>Arrow</Name><Type>Arrow</Type><Instances><ShapeInstance>"
                    + "<InstanceID>1</InstanceID><AnimationType>None</AnimationType><ShapePositions /></ShapeInstance></Instances></Shape></Shapes>");
                AuthorTools(ArrowShape());
                CoreUIScene.Wired<ToolboxRE>("Toolbox", 1);
                scene.Open(scene.Listed(GuideSceneTests.DEMO_GUIDE));
                PlayerLoop.RunFrames(3);
                Assert.True(ShapesManager.Instance.StartingShapesLoaded);
                Assert.Single(GuidesManager.Instance.DataManager.ShapeObjects);

                bool read = false;
                GuidesManager.Instance.OnGuideReadSuccessful += () => read = true;
                GuidesManager.Instance.ReturnToTitle();
                Assert.True(PlayerLoop.RunUntil(() => { System.Threading.Thread.Sleep(2); return read; }, 3000));
                PlayerLoop.RunFrames(3);
                Assert.True(ShapesManager.Instance.StartingShapesLoaded);
                Assert.Single(GuidesManager.Instance.DataManager.ShapeObjects);
            }
        }

        /// <summary>
        /// The ghost button only acts on an object that can have ghosts, and a removed tether leaves the step
        /// with none: it stays hidden when the step is shown again.
        /// </summary>
        [Fact]
        public void G5_AuthorStepRules()
        {
            using (var scene = new GuideSceneTests())
            {
                GuideAssembly assembly = GuideModel.OpenWithAssembly(scene);
                GuidesManager guides = GuidesManager.Instance;
                Guid step = StepTracker.Instance.CurrentStep;
                Shape arrow = ArrowShape();
                AuthorMenuButtonHandlers buttons = AuthorTools(arrow);
                AuthorMenuInfoPanel info = AuthorMenuInfoPanel.Instance;

                // An arrow on show is not a part: the ghost button adds no ghost.
                GuideShape shape = ShapesManager.Instance.LoadNewShape(arrow);
                info.ShowInfoForGuidesObject(shape);
                PlayerLoop.RunFrame();
                Assert.Same(shape, info.CurrentlyDisplayedObject);
                buttons.OnAddGhostButtonPressed();
                Assert.Empty(assembly.TopNode.GhostsThisStep);
                Assert.Empty(UnityEngine.Object.FindObjectsOfType<GuidesGhost>());

                // Placed, then removed from the step panel: the step records no tether and offers to add one.
                StepPanel panel = GuidesUI.StepPanel;
                Transform sphere = SceneWiring.Get<Transform>(TetherSphere.Instance, "_tetherSphereObj");
                panel.OnGenerateTetherButtonPressed();
                Assert.NotEqual(Vector3.zero, sphere.position);
                panel.OnResetTetherButtonPressed();
                PlayerLoop.RunFrame();
                Assert.False(sphere.gameObject.activeSelf);
                Assert.Equal(Vector3.zero, guides.DataManager.GetTetherPosition(step));
                Assert.True(SceneWiring.Get<UnityEngine.UI.Button>(panel, "_generateTetherButton").gameObject.activeSelf);
                Assert.False(SceneWiring.Get<UnityEngine.UI.Button>(panel, "_resetTetherButton").gameObject.activeSelf);

                // Shown again in test mode: still no tether.
                guides.SetCurrentMode(GuidesManager.Mode.AuthorTest);
                PlayerLoop.RunFrame();
                Assert.False(sphere.gameObject.activeSelf);
                Assert.Equal(Vector3.zero, guides.DataManager.GetTetherPosition(step));
            }
        }
    }
}
