/*
 * Exercises the point-cloud path from a served scan to built meshes. ServeScan writes a scan and
 * its listing entry under the test data folder. CreateScene waits out the licence check, registers
 * a file cache and wires the minimap, component manager, menu row, point-mesh prefab, UI, reader,
 * read manager and point-cloud manager in dependency order. Each test then hands the read manager
 * a file and starts the read. The registered cache is the shared state that Dispose takes back out
 * of Managers.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Solrelia.InteractionMenu;
using Solrelia.Minimap;
using Solrelia.PointClouds;
using Tallafen.ProductionLayout;
using Tests.Root;
using Tests.XR;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;
using Xunit;

namespace Tests.SolreliaJobs
{
    /// <summary>P18: a scan text file listed by the web service, downloaded to the cache and read into point meshes.</summary>
    public class PointCloudTests : XRTestServer, IDisposable
    {
        /// <summary>
        /// Two ids so the well-formed scan and the refused scan sit in separate service folders.
        /// </summary>
        private static readonly Guid ScanId = new Guid("5b0e6a1c-7d2f-4e3a-9c18-2a4b6c8d0e11");
        private static readonly Guid BrokenScanId = new Guid("5b0e6a1c-7d2f-4e3a-9c18-2a4b6c8d0e12");
        /// <summary>
        /// Set by CreateScene and removed in Dispose, so the cache does not stay registered after
        /// the test.
        /// </summary>
        private FileCacheManager _cache;

        /// <summary>
        /// Hides the base Dispose so the cache is unregistered before the base teardown runs.
        /// </summary>
        public new void Dispose()
        {
            Managers.Remove<FileCacheManager>(_cache);
            base.Dispose();
        }

        /// <summary>Writes a scan to the service's files and lists it as scan data.</summary>
        private void ServeScan(Guid id, string name, string text)
        {
            // Served files live at service/nonproc/<id>/<name> under the test data folder.
            string folder = Path.Combine(Data, "service", "nonproc", id.ToString());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name), text);
            string list = Path.Combine(Data, "service", "nonproc.xml");
            // The existing list's root tags are stripped so entries accumulate: serving a second
            // scan gives one ArrayOfNonProcFile holding two NonProcFile entries.
            string entries = File.Exists(list) ? File.ReadAllText(list).Replace("<ArrayOfNonProcFile>", "").Replace("</ArrayOfNonProcFile>", "") : "";
            // FileSize is the text length, which equals the byte count for this ASCII text; the
            // refused-file test writes the same text to the cache so its size matches the listing.
            entries += $"<NonProcFile><Id>{id}</Id><Name>{name}</Name><FileSize>{text.Length}</FileSize><Type>ScanData</Type><Folder>Scans</Folder><ModifiedDate>2026-01-02T03:04:05</ModifiedDate></NonProcFile>";
            File.WriteAllText(list, "<ArrayOfNonProcFile>" + entries + "</ArrayOfNonProcFile>");
        }

        /// <summary>The layout scene's point-cloud objects, the cache and the menu row, as the scene holds them.</summary>
        private PointCloudUI CreateScene(out PointCloudReadManager readManager)
        {
            // The licence check is waited out before the cache is pointed at the web client's
            // server id and host name.
            Licensing.StartTVPValidateRequest();
            RunUntil(() => !Licensing.IsChecking);
            _cache = new FileCacheManager(Path.Combine(Data, "common"));
            _cache.ChangeServerCache(WebClientManager.Instance.ServerID, WebClientManager.Instance.HostName);
            Managers.Add<FileCacheManager>(_cache);

            MinimapTests.CreateMinimap(out MinimapManager _, out Camera _);
            // The component manager is built first because its transform is handed to the read
            // manager below.
            var components = Create<ComponentManager>("Components", "_resetManager", new GameObject("Reset").AddComponent<ResetComponentManager>());
            var canvas = new GameObject("MenuCanvas");
            canvas.AddComponent<Canvas>();
            canvas.AddComponent<CanvasGroup>();
            Create<InteractionMenuManager>("InteractionMenu",
                "_interactionMenuCanvasGO", canvas,
                "_gridContainer", new GameObject("Grid").AddComponent<VerticalLayoutGroup>().transform,
                "_navigationModeHintText", new GameObject("Hint").AddComponent<TMPro.TextMeshProUGUI>());
            SceneWiring.Create<MenuRowMiscellaneous>("Miscellaneous").Initialise();

            // The prefab stays inactive while its mesh filter and renderer fields are set, so it
            // becomes active with both already assigned.
            var prefab = new GameObject("PointMesh");
            prefab.SetActive(false);
            RootScene.SetSerialized(prefab.AddComponent<PointMesh>(), "_meshFilter", prefab.AddComponent<MeshFilter>());
            RootScene.SetSerialized(prefab.GetComponent<PointMesh>(), "_meshRenderer", prefab.AddComponent<MeshRenderer>());
            prefab.SetActive(true);

            PointCloudUI ui = SceneWiring.Create<PointCloudUI>("PointCloudUI");
            // A 1 to 10 range starting at 1 means every line is read unless a test moves the
            // slider.
            Slider oneInX = SceneWiring.Get<Slider>(ui, "_readingOneInXSlider");
            oneInX.minValue = 1f;
            oneInX.maxValue = 10f;
            oneInX.value = 1f;
            SceneWiring.Get<Slider>(ui, "_colorCompressionSlider").maxValue = 256f;

            var reader = Create<PointCloudFileReader>("Reader", "_pointCloudUI", ui);
            readManager = Create<PointCloudReadManager>("ReadManager", "_pointCloudFileReader", reader, "_componentsTransform", components.transform);
            var manager = Create<PointCloudManager>("PointClouds", "_readManager", readManager, "_pointMeshPrefab", prefab, "_pointMaterial", new Material(Shader.Find("Point")));
            // Set after the point-cloud manager exists, since that manager itself takes the read
            // manager.
            RootScene.SetSerialized(readManager, "_PCM", manager);
            // One frame lets the newly wired components run their start-up.
            PlayerLoop.RunFrame();
            return ui;
        }

        /// <summary>
        /// Fields come in (name, value) pairs; each object is built inactive so its Awake sees the
        /// values already set.
        /// </summary>
        private static T Create<T>(string name, params object[] fields) where T : Component
        {
            var go = new GameObject(name);
            go.SetActive(false);
            T component = go.AddComponent<T>();
            for (int i = 0; i < fields.Length; i += 2)
            {
                RootScene.SetSerialized(component, (string)fields[i], fields[i + 1]);
            }
            go.SetActive(true);
            return component;
        }

        [Fact]
        public void P18_PointCloudFromScanFile()
        {
            // Seven points: XYZ, XYZ with intensity and colour, XYZ with colour, and one malformed line.
            ServeScan(ScanId, "hall.pts", "7\n1 2 3\n9 9 9\nbad line\n9 9 9\n4 5 6 7 0 255 0\n9 9 9\n2 2 2 255 0 0\n");
            PointCloudUI ui = CreateScene(out PointCloudReadManager readManager);
            float diameter = -1f;
            // -1 shows whether the callback ran; the bounds (1,2,2) to (4,6,5) span (3,4,3), so
            // the diameter is sqrt(9+16+9) = sqrt(34), about 5.83.
            ApplicationManager.Instance.OnModelLoaded = d => diameter = d;

            // The decimation slider reads one line in every two; the layout then sets the file and starts the read.
            SceneWiring.Get<Slider>(ui, "_readingOneInXSlider").value = 2f;
            // The UI copies the slider value to the read manager, and SetFile receives it back
            // unchanged.
            ui.OnReadOneInXSliderValueChanged();
            readManager.SetFile(new CADFile { Id = ScanId, Name = "hall.pts" }, readManager.ReadOneLineInEveryX);
            Assert.Equal(2u, readManager.ReadOneLineInEveryX);
            GameObject anchor = readManager.StartRead();

            // Not cached: downloaded, then read on worker threads and built into meshes on the main thread.
            RunUntil(() => anchor.transform.childCount > 0 && readManager.LoadingState == PointCloudReadManager.LoadState.Waiting);
            // The cached copy matching the served file shows the read went through a download.
            Assert.Equal(File.ReadAllText(Path.Combine(_cache.CachePath, "hall.pts")), File.ReadAllText(Path.Combine(Data, "service", "nonproc", ScanId.ToString(), "hall.pts")));
            Mesh mesh = anchor.transform.GetChild(0).GetComponent<MeshFilter>().sharedMesh;
            Vector3[] points = mesh.vertices;
            Assert.Equal(3, points.Length);
            // Files are Z-up: y and z swap; the intensity column is skipped.
            Color[] colours = mesh.colors;
            // "1 2 3" becomes (1,3,2) and, with no colour columns, is white; in "4 5 6 7 0 255 0"
            // the 7 is skipped and 0 255 0 maps to (0,1,0).
            Assert.Equal(Color.white, colours[Array.IndexOf(points, new Vector3(1f, 3f, 2f))]);
            Assert.Equal(new Color(0f, 1f, 0f), colours[Array.IndexOf(points, new Vector3(4f, 6f, 5f))]);
            Assert.Equal(new Color(1f, 0f, 0f), colours[Array.IndexOf(points, new Vector3(2f, 2f, 2f))]);
            // The model-loaded diameter spans the cloud's bounds, (1, 2, 2) to (4, 6, 5).
            Assert.Equal(Mathf.Sqrt(34f), diameter, 3);
            // The object returned by StartRead is the one the manager exposes as its cloud anchor.
            Assert.Same(anchor.transform, PointCloudManager.Instance.CloudAnchor);
        }

        [Fact]
        public void P18_FirstLineWithoutCountIsRefused()
        {
            // The first line holds no point count.
            string text = "points: unknown\n1 2 3\n";
            ServeScan(BrokenScanId, "broken.pts", text);
            PointCloudUI ui = CreateScene(out PointCloudReadManager readManager);
            readManager.SetFile(new CADFile { Id = BrokenScanId, Name = "broken.pts" }, 1);
            // Already cached at the listed size: read without downloading.
            File.WriteAllText(readManager.PTSPath, text);

            GameObject anchor = readManager.StartRead();
            // Three frames are enough for the read to be refused.
            PlayerLoop.RunFrames(3);

            ErrorPanelViewModel error = SceneWiring.Get<ErrorPanelViewModel>(ui, "_errorPanel");
            Assert.True(error.gameObject.activeInHierarchy);
            Assert.Equal("Invalid File", SceneWiring.Get<TMPro.TMP_Text>(error, "_titleText").text);
            // After the refusal the read options stay locked and no mesh is built under the
            // anchor.
            Assert.False(SceneWiring.Get<CanvasGroup>(ui, "_fileReadOptionsGroup").interactable);
            Assert.Equal(0, anchor.transform.childCount);
        }

        [Fact]
        public void P18_DecimalPointsOnACommaLocale()
        {
            // One point whose decimals use a point separator.
            string text = "1\n1.5 2.25 3\n";
            ServeScan(ScanId, "hall.pts", text);
            PointCloudUI ui = CreateScene(out PointCloudReadManager readManager);
            readManager.SetFile(new CADFile { Id = ScanId, Name = "hall.pts" }, 1);
            File.WriteAllText(readManager.PTSPath, text);
            // Both cultures are saved so the finally block restores them for later tests.
            CultureInfo culture = CultureInfo.CurrentCulture, threadCulture = CultureInfo.DefaultThreadCurrentCulture;
            try
            {
                // The machine's locale writes decimals with a comma; the scan file uses a point.
                CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
                // The read starts after the culture change, so threads it starts pick up the comma
                // locale.
                GameObject anchor = readManager.StartRead();
                RunUntil(() => anchor.transform.childCount > 0 && readManager.LoadingState == PointCloudReadManager.LoadState.Waiting);
                // (1.5, 2.25, 3) read with a point separator and swapped to y-up gives (1.5, 3,
                // 2.25).
                Assert.Equal(new Vector3(1.5f, 3f, 2.25f), Assert.Single(anchor.transform.GetChild(0).GetComponent<MeshFilter>().sharedMesh.vertices));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                CultureInfo.DefaultThreadCurrentCulture = threadCulture;
            }
        }
    }
}
