using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Solrelia.Waypoints;
using Tests.Root;
using Tests.TallafenJobs;
using Tests.XR;
using XR.External;
using XR.General;
using XR.ModelSelect;
using UnityEngine;
using Xunit;

namespace Tests.SolreliaJobs
{
    /// <summary>
    /// P13 from the layout scene: the plate model's saved waypoints experience is processed once its layout
    /// has loaded, placing an indicator and a panel row for each waypoint, and a row teleports the user there.
    /// </summary>
    public class WaypointsSceneTests
    {
        private static readonly Guid PlateModel = new Guid("3f1c2a4e-8b0d-4c1e-9a57-1d2e3f405161");

        /// <summary>The waypoint indicator prefab: its two type visuals and its name label.</summary>
        private static GameObject IndicatorPrefab()
        {
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            var indicator = new GameObject("WaypointIndicator");
            indicator.transform.SetParent(prefabs.transform, false);
            CoreUIScene.Wired<WaypointIndicator>(indicator, 2);
            return indicator;
        }

        [Fact]
        public void P13_LayoutWaypoints()
        {
            using (var scene = new LayoutSceneTests())
            {
                // A host saved the model's waypoints twice, as the waypoints panel's save uploads them: one, then two waypoints.
                var earlier = new WaypointsDefinition();
                earlier.Waypoints.Add(new Waypoint("Gate", "Old door", WaypointType.FeetPosition, Vector3.zero, 0f));
                var saved = new WaypointsDefinition();
                saved.Waypoints.Add(new Waypoint("Entrance", "Main door", WaypointType.FeetPosition, new Vector3(1f, 0f, -2f), 90f));
                saved.Waypoints.Add(new Waypoint("Cell 2", "Welding", WaypointType.ViewPosition, new Vector3(10f, 2f, 4f), 180f));
                foreach (WaypointsDefinition definition in new[] { earlier, saved })
                {
                    var upload = WebClientManager.Instance.ExportWaypointExperienceAsync(PlateModel, ZipUtilities.SaveToZipBytes(definition, "WaypointsDefinition.xml"), true);
                    XRTestServer.RunUntil(() => upload.IsCompleted);
                    Assert.True(string.IsNullOrEmpty(upload.Result.error), upload.Result.error);
                }
                // The model as the viewer now lists it, with the desktop player to move.
                ApplicationManager.Instance.SetCurrentBaseCADFile(PagedListingManager.Instance.AcquireIndividualCADFile(PlateModel, false, true).CADFile);
                var player = new GameObject("Player");
                player.SetActive(false);
                player.AddComponent<SolreliaDesktop.InteractionSystem.Player>();
                RootScene.SetSerialized(player.AddComponent<DesktopInputModule>(), "_mouseLook", new MouseLook());
                player.SetActive(true);
                SceneWiring.Set(NavigationBehaviourDesktop.Instance, "_player", player.transform);
                CoreUIScene.Wired<PlayerManager>("PlayerManager", 1);
                WaypointsManager waypoints = WaypointsManager.Instance;
                SceneWiring.Set(waypoints, "_waypointIndicatorPrefab", IndicatorPrefab());

                // The layout loads, then the waypoints experience is processed: the second save.
                scene.OpenLayout();
                XRTestServer.RunUntil(() => scene.Layouts.HasLayoutLoaded && waypoints.WaypointsAvailability != WaypointsAvailabilityState.Undefined);
                Assert.Equal(WaypointsAvailabilityState.HasExperience, waypoints.WaypointsAvailability);
                Assert.Equal(new[] { "Entrance", "Cell 2" }, waypoints.WaypointsDefinition.Waypoints.Select(w => w.Name));

                // An indicator in place for each, showing its type, and a row naming it in the panel.
                Waypoint cell = waypoints.WaypointsDefinition.Waypoints[1];
                Assert.Equal(2, waypoints.WaypointIndicators.Count(i => i.gameObject.activeSelf));
                Assert.Equal(new Vector3(10f, 2f, 4f), cell.LinkedIndicator.transform.localPosition);
                Assert.Equal(180f, cell.LinkedIndicator.transform.eulerAngles.y, 3);
                Assert.True(SceneWiring.Get<GameObject>(cell.LinkedIndicator, "_viewPositionVisual").activeSelf);
                Assert.False(SceneWiring.Get<GameObject>(cell.LinkedIndicator, "_feetPositionVisual").activeSelf);
                Assert.Equal("Cell 2", SceneWiring.Get<TMPro.TMP_Text>(cell.LinkedRow, "_nameText").text);
                Assert.False(SceneWiring.Get<GameObject>(SceneWiring.Get<WaypointsPanel>(waypoints, "_waypointsPanel"), "_noWaypointsIndicator").activeSelf);

                // The row's teleport button: a view waypoint puts the eyes at its point, facing its way.
                cell.LinkedRow.OnTeleportButtonPressed();
                Assert.Equal(cell.LinkedIndicator.transform.position.x, player.transform.position.x, 3);
                Assert.Equal(cell.LinkedIndicator.transform.position.y - BaseGazeManager.Instance.EmulatedHeight, player.transform.position.y, 3);
                Assert.Equal(180f, player.transform.eulerAngles.y, 1);

                // A model without a waypoints experience is processed next: the plate's waypoints are wiped.
                ApplicationManager.Instance.SetCurrentBaseCADFile(new CADFile { Id = Guid.NewGuid(), Name = "Bracket", Experiences = new Experience[0] });
                waypoints.ProcessWaypoints();
                Assert.Equal(WaypointsAvailabilityState.NoExperience, waypoints.WaypointsAvailability);
                Assert.Empty(waypoints.WaypointsDefinition.Waypoints);
                Assert.DoesNotContain(waypoints.WaypointIndicators, i => i.gameObject.activeSelf);
            }
        }
    }

    /// <summary>P13's error paths: the waypoints loader given broken data.</summary>
    public class WaypointsFileTests : RootScene, IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "waypoints-" + Guid.NewGuid().ToString("N"));

        public WaypointsFileTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public new void Dispose()
        {
            try { Directory.Delete(_folder, true); } catch (IOException) { }
            base.Dispose();
        }

        /// <summary>Broken waypoints data: an unreadable definition string and a missing package among good ones.</summary>
        [Fact]
        public void P13_BrokenWaypointsData()
        {
            var loader = new LoadWaypointsFile();
            Assert.Null(loader.GetDefinitionFromXMLString("<WaypointsDefinition><Waypoints>"));
            Assert.Equal("", loader.GetXMLStringFromDefinition(null));
            // The manager reads its packages together: one unreadable package fails them all.
            string package = Path.Combine(_folder, "waypoints.tallafen");
            File.WriteAllBytes(package, ZipUtilities.SaveToZipBytes(new WaypointsDefinition(), "WaypointsDefinition.xml"));
            Assert.False(loader.LoadFromZips(new List<string> { package, Path.Combine(_folder, "missing.zip") }, out string error));
            Assert.StartsWith("Failed to process the Waypoints data:", error);
            Assert.Null(loader.WaypointsDefinitions);
        }
    }
}
