using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Ionic.Zip;
using Solrelia.PathAnalysis;
using Solrelia.PathAnalysis.UI;
using Tallafen.ProductionLayout;
using Tests.TallafenJobs;
using Tests.XR;
using TMPro;
using UnityEngine;
using XR.External;
using XR.General;
using Xunit;
using Path = System.IO.Path;

namespace Tests.SolreliaJobs
{
    /// <summary>
    /// P11 in the layout scene: the layout package's recorded paths listed by the path-analysis panel's
    /// instance selection, one opened in the overview and the layout saved with it. Reviewing is behind
    /// the time-and-motion licence check, which the licence service refuses.
    /// </summary>
    public class PathReviewTests
    {
        /// <summary>The server's layout package: one recorded walk of the user, 11 m in 6 s.</summary>
        private const string RECORDED_PATHS =
            "<ArrayOfPathAnalysisDefinition><PathAnalysisDefinition><Name>Walk to the cell</Name>" +
            "<Guid>5b1e0c2d-7a3f-4e9b-8d61-0f2a3b4c5d6e</Guid><Device_x0020_Platform>Desktop</Device_x0020_Platform>" +
            "<Paths><Path><TrackedObjectType>User</TrackedObjectType><ObjectName>User</ObjectName><Nodes>" +
            "<Node Position=\"0,0,0\" ElapsedTime=\"0\" /><Node Position=\"3,0,4\" ElapsedTime=\"2.5\" /><Node Position=\"3,0,10\" ElapsedTime=\"6\" />" +
            "</Nodes></Path></Paths><PathVideos /></PathAnalysisDefinition></ArrayOfPathAnalysisDefinition>";

        /// <summary>
        /// The layout scene opened on the server's layout package, which holds the recorded path, with the
        /// scene's path-analysis manager wired (panel, pages, displays) and woken as the layout behaviour wakes it.
        /// </summary>
        private static PathAnalysisManager OpenLayoutWithRecordedPath(LayoutSceneTests scene)
        {
            string package = Path.Combine(scene.Data, "service", "experiences", "e2a1b3c4-d5e6-4f70-8192-a3b4c5d6e7f8", "Demo line.tallafen");
            using (ZipFile zip = ZipFile.Read(package))
            {
                zip.UpdateEntry(PathAnalysisManager.XML_FILENAME, RECORDED_PATHS);
                zip.Save();
            }
            // The application builds its time-and-motion licence singleton once, on its licensing manager.
            typeof(TimeAndMotionLicenseManager).GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic)
                .SetValue(null, System.Activator.CreateInstance(typeof(TimeAndMotionLicenseManager), true));
            SceneWiring.Create<PlayerManager>("PlayerManager");
            PathAnalysisManager manager = PathAnalysisManager.Instance;
            typeof(SceneWiring).GetMethod("Wire", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { manager, 6 });
            scene.OpenLayout();
            manager.Initialise();
            XRTestServer.RunUntil(() => scene.Layouts.HasLayoutLoaded);
            // The panels shown from the menu and the path-analysis panel opened; the menu offers it only with the licence, so this is behind the check.
            Solrelia.InteractionMenu.MenuRowMiscellaneous.Instance.OnPanelsDisplayValueChanged(true);
            manager.Panel.ShowPanel();
            return manager;
        }

        /// <summary>The package the layout save stored on the server.</summary>
        private static LoadProductionLayoutFile SaveLayout(LayoutSceneTests scene)
        {
            scene.Behaviour.SaveLayout();
            XRTestServer.RunUntil(() => scene.Layouts.LastLayoutSaveInfo.HasBeenSaved);
            var loader = new LoadProductionLayoutFile();
            Assert.True(loader.LoadFromZip(Directory.GetFiles(Path.Combine(scene.Data, "service", "experiences", ExperienceData.Experience.Id.ToString())).Single(), out _));
            return loader;
        }

        [Fact]
        public void P11_ReviewAndSaveRecordedPaths()
        {
            using (var scene = new LayoutSceneTests())
            {
                PathAnalysisManager manager = OpenLayoutWithRecordedPath(scene);
                PathAnalysisPanel panel = manager.Panel;

                // "Review paths" asks the licence service first; it refuses and the list stays closed.
                TMP_Text error = SceneWiring.Get<TMP_Text>(panel.ErrorPanel, "_titleText");
                panel.OnReviewPathsButtonPressed();
                XRTestServer.RunUntil(() => !string.IsNullOrEmpty(error.text));
                Assert.Equal("Time and Motion License", error.text);
                Assert.Equal(InterfaceState.SelectMode, panel.CurrentInterfaceState);

                // Behind the check: the instance selection lists the layout's recorded path.
                var selection = SceneWiring.Get<PathAnalysisInstanceSelection>(panel, "_instanceSelectionPage");
                panel.SetInterfaceState(InterfaceState.SelectPathAnalysisInstance);
                selection.DisplayInstanceSelection(manager.GetInstanceDefinitionsToList());
                PathAnalysisInstanceSelectionRow row = Assert.Single(SceneWiring.Get<List<PathAnalysisInstanceSelectionRow>>(selection, "_instantiatedRows"));
                Assert.Equal("Walk to the cell", SceneWiring.Get<TMP_Text>(row, "_instanceName").text);
                Assert.Equal("1 Object", SceneWiring.Get<TMP_Text>(row, "_objectCountText").text);
                Assert.Equal("0:06.000s", SceneWiring.Get<TMP_Text>(row, "_totalTimeText").text);
                Assert.False(SceneWiring.Get<GameObject>(row, "_notSavedIndicatorGroup").activeSelf);

                // Picking it opens the overview: name, duration and the user's walk with its distance.
                row.OnRowButtonPressed();
                PathAnalysisOverviewInterface overview = panel.OverviewPage;
                Assert.Equal(InterfaceState.PathOverview, panel.CurrentInterfaceState);
                Assert.True(overview.gameObject.activeInHierarchy);
                Assert.Equal("Walk to the cell", SceneWiring.Get<InputFieldEditGroup>(overview, "_nameEditGroup").Text);
                Assert.Equal("0:06.000", SceneWiring.Get<TMP_Text>(overview, "_elapsedTimeText").text);
                PathOverviewObjectDetailsRow pathRow = Assert.Single(SceneWiring.Get<List<PathOverviewObjectDetailsRow>>(overview, "_instantiatedObjectDetailsRows"));
                Assert.Equal("User Position", SceneWiring.Get<TMP_Text>(pathRow, "_nameText").text);
                Assert.Equal("11m", SceneWiring.Get<TMP_Text>(pathRow, "_distanceText").text);

                // Scrubbing to half way shows 3 s of 6; playing on stops at the end.
                TMP_Text time = SceneWiring.Get<TMP_Text>(overview, "_currentScrubbingTimeText");
                overview.OnScrubbingSliderBeginDrag();
                SceneWiring.Get<UnityEngine.UI.Slider>(overview, "_playbackScrubbingSlider").SetValueWithoutNotify(0.5f);
                overview.OnScrubbingSliderValueChanged(0.5f);
                overview.OnScrubbingSliderEndDrag();
                Assert.Equal("0:03.000 / 0:06.000", time.text);
                overview.OnPlayPauseButtonPressed();
                PlayerLoop.RunFrames(10, 0.5f);
                Assert.Equal(1f, overview.PathProgress);
                Assert.Equal("0:06.000 / 0:06.000", time.text);

                // The layout save writes the recorded path back into the saved package.
                LoadProductionLayoutFile loader = SaveLayout(scene);
                PathAnalysisDefinition definition = Assert.Single(loader.PathAnalysisDefinitions);
                Assert.Equal("Walk to the cell", definition.Name);
                // The save fills in the nodes' positions in the model, which the recording lacked.
                Assert.All(definition.Paths.Single().Nodes, node => Assert.NotNull(node.GlobalPositionString));
            }
        }

        [Fact]
        public void DeletedPathLeavesTheSavedPackage()
        {
            using (var scene = new LayoutSceneTests())
            {
                PathAnalysisManager manager = OpenLayoutWithRecordedPath(scene);
                var selection = SceneWiring.Get<PathAnalysisInstanceSelection>(manager.Panel, "_instanceSelectionPage");
                manager.Panel.SetInterfaceState(InterfaceState.SelectPathAnalysisInstance);
                selection.DisplayInstanceSelection(manager.GetInstanceDefinitionsToList());

                // The host turns on delete mode and deletes the saved path: it is only marked until the layout is saved.
                SceneWiring.Get<UnityEngine.UI.Toggle>(selection, "_deleteModeToggle").isOn = true;
                selection.OnDeleteModeToggleValueChanged(true);
                PathAnalysisInstanceSelectionRow row = SceneWiring.Get<List<PathAnalysisInstanceSelectionRow>>(selection, "_instantiatedRows")[0];
                Assert.True(SceneWiring.Get<GameObject>(row, "_deleteButtonContainer").activeSelf);
                row.OnDeleteButtonPressed();
                Assert.False(row.gameObject.activeSelf);
                Assert.True(SceneWiring.Get<GameObject>(selection, "_noContentMessage").activeSelf);
                Assert.Equal("1 unsaved Path Analysis deletion", manager.GetUnsavedContentString());

                Assert.Empty(SaveLayout(scene).PathAnalysisDefinitions);
                Assert.False(manager.HasUnsavedChanges);
            }
        }
    }
}
