using System;
using System.Collections.Generic;
using System.IO;
using Solrelia.Waypoints;
using Tests.XR;
using UnityEngine;
using XR.External;
using XR.General;
using Xunit;

namespace Tests.Root
{
    /// <summary>V20: a 360° panorama package downloaded, unpacked and shown from its CSV of points, as waypoints.</summary>
    public class PanoramaTests : XRTestServer
    {
        private static readonly Guid WorkshopTour = new Guid("c4d5e6f7-0819-4a2b-8c3d-4e5f60718293");

        private static GameObject Rendered(string name, Transform parent = null)
        {
            var go = new GameObject(name, typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>The environment scene's room: floor, grid and four walls with their materials.</summary>
        private static GridSceneryBehaviour GridScenery()
        {
            Func<Solrelia.GraphicsSettings.GraphicsSettingsPreset> preset = ScriptableObject.CreateInstance<Solrelia.GraphicsSettings.GraphicsSettingsPreset>;
            CoreUIScene.Wired<Solrelia.GraphicsSettings.GraphicsSettingsManager>("GraphicsSettings", 2,
                "_lowPreset", preset(), "_mediumPreset", preset(), "_highPreset", preset(), "_customPreset", preset());
            var walls = new Transform[4];
            for (int i = 0; i < walls.Length; i++)
            {
                walls[i] = Rendered("Wall" + i).transform;
                Rendered("Base", walls[i]);
            }
            var material = new Material(Shader.Find("Standard"));
            return CoreUIScene.Wired<GridSceneryBehaviour>(new GameObject("GridScenery", typeof(BoxCollider)), 1,
                "walls", walls,
                "_floorGrid", Rendered("FloorGrid"),
                "_floorBase", Rendered("FloorBase"),
                "_sizeSettings", new List<GridSizeOptions> { new GridSizeOptions(20f, 13.2f, 4f) },
                "_floorBaseMaterial", material, "_floorBaseTransparentMaterial", material, "_floorGridMaterial", material,
                "_wallBaseMaterial", material, "_wallGridMaterial", material);
        }

        [Fact]
        public void V20_Panoramas()
        {
            var errors = new List<string>();
            Application.LogCallback log = (message, stack, type) => { if ((type == LogType.Exception && stack.Contains("Panoramic")) || message.Contains("PanoramicFileReader")) errors.Add(message); };
            Application.logMessageReceived += log;
            try
            {
                // The viewer with the panorama experience scene: its download manager, panoramic
                // manager with the waypoint indicator it places for each point, video and waypoints.
                InteractionMenuManager menu = CoreUIScene.Viewer(Path.Combine(Data, "common"));
                GridScenery();
                CoreUIScene.Wired<PanoramicVideoManager>("PanoramicVideo", 1);
                CoreUIScene.Wired<WaypointsManager>("Waypoints", 4, "WaypointIndicators", new List<WaypointIndicator>(), "_waypointsDefinition", new WaypointsDefinition());
                GameObject indicatorPrefab = new GameObject("PanoramicWaypoint");
                indicatorPrefab.SetActive(false);
                PanoramicWaypointIndicator indicator = indicatorPrefab.AddComponent<PanoramicWaypointIndicator>();
                indicatorPrefab.AddComponent<PanoramicPointBehaviour>();
                PanoramicManager panoramas = CoreUIScene.Wired<PanoramicManager>("Panoramic", 1, "_panoramicWaypointIndicator", indicator);
                new GameObject("PanoramicDownload").AddComponent<PanoramicDownloadManager>();
                PlayerLoop.RunFrames(2);
                errors.Clear();

                // The user chooses the listed package, not yet in the cache: the viewer opens the
                // panorama experience (no licence check for panoramas), which downloads and opens it.
                CoreUIScene.Wired<VRStart>("VRStart", 1);
                PlayerLoop.RunFrames(2);
                var modified = new DateTime(2026, 1, 5, 10, 0, 0, DateTimeKind.Utc);
                var package = new CADFile(WorkshopTour, "Workshop tour.tallafen", modified, 554, null);
                package.Experiences = new[] { new Experience(WorkshopTour, "Workshop tour", "PanoramicImages", modified, "Workshop tour") };
                ApplicationManager.Instance.FoundPanoramaInCache = false;
                ((global::XR.ModelSelect.SelectModelViewModel)menu.SelectModelPanel).LoadModel(package, null);
                RunUntil(() => WaypointsManager.Instance.HasOverrideWaypoints);
                Assert.True(errors.Count == 0, string.Join("\n----\n", errors));

                // Each CSV line is a point: a waypoint at its position, the first one shown.
                List<Waypoint> waypoints = WaypointsManager.Instance.OverrideWaypoints;
                Assert.Equal(new[] { "Entrance", "Workbench" }, waypoints.ConvertAll(w => w.Name));
                Assert.Equal(new Vector3(4f, 0f, 2f), waypoints[1].WaypointPosition);
                Assert.Equal(2, panoramas._onClickBehaviour.Count);
                Assert.Equal("Entrance", RenderSettings.skybox.name);
                Assert.NotNull(RenderSettings.skybox.mainTexture);
                Assert.True(ApplicationManager.Instance.IsInPanoramic);
            }
            finally
            {
                Application.logMessageReceived -= log;
                Managers.Remove<FileCacheManager>(Managers.Get<FileCacheManager>());
                // Put back for the other tests, which share the one application manager.
                ApplicationManager.Instance.IsInPanoramic = false;
            }
        }

        [Fact]
        public void PanoramaKiosk_MissingPanorama_ShowsErrorAndLeavesKioskMode()
        {
            // The kiosk file in the common folder names a panorama that is neither cached nor listed.
            string kioskFile = Path.Combine(ApplicationManager.XR_COMMON_FOLDER_PATH, "Panorama.ksk");
            Directory.CreateDirectory(ApplicationManager.XR_COMMON_FOLDER_PATH);
            File.WriteAllText(kioskFile, "Missing tour.tallafen\n");
            try
            {
                // The start-up finds the kiosk file; the model selection launches its panorama as it starts.
                new GameObject("PanoramaKiosk").AddComponent<PanoramaKioskManager>();
                Assert.True(ApplicationManager.Instance.IsInPanoramicKioskMode);
                InteractionMenuManager menu = CoreUIScene.Viewer(Path.Combine(Data, "common"));

                var error = (ErrorPanelViewModel)menu.ErrorDisplayInterface;
                Assert.Equal("Could not access Panorama", SceneWiring.Get<TMPro.TMP_Text>(error, "_titleText").text);
                Assert.Contains("Missing tour.tallafen", SceneWiring.Get<TMPro.TMP_Text>(error, "_errorText").text);
                Assert.False(ApplicationManager.Instance.IsInPanoramicKioskMode);
            }
            finally
            {
                Managers.Remove<FileCacheManager>(Managers.Get<FileCacheManager>());
                File.Delete(kioskFile);
                ApplicationManager.Instance.IsInPanoramicKioskMode = false;
            }
        }
    }
}
