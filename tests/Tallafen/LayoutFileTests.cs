using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ionic.Zip;
using MeshLineRenderer;
using Solrelia.PathAnalysis;
using Tallafen.ProductionLayout;
using Tests.Root;
using Tests.XR;
using UnityEngine;
using XR.CADLoad;
using XR.External;
using XR.Utility;
using Xunit;
using Path = Solrelia.PathAnalysis.Path;

namespace Tests.TallafenJobs
{
    /// <summary>
    /// P1 from the layout manager's start in the layout scene; then P6 and the design review's own name:
    /// a layout package written by the layout saver (layout, recorded paths and tool lines) and read back by the
    /// layout file loader.
    /// </summary>
    public class LayoutFileTests : RootScene, IDisposable
    {
        private readonly string _folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "layouts-" + Guid.NewGuid().ToString("N"));
        private readonly Guid _robotId = Guid.NewGuid();

        public LayoutFileTests()
        {
            Directory.CreateDirectory(_folder);
            ExperienceData.Experience = new Experience { Type = "Layout" };
        }

        public new void Dispose()
        {
            ExperienceData.Experience = null;
            try { Directory.Delete(_folder, true); } catch (IOException) { }
            base.Dispose();
        }

        private Layout NewLayout()
        {
            var layout = new Layout { name = "Cell 2", description = "Welding cell" };
            layout.SetLayoutSourceType(LayoutSourceType.XRClientSave);
            layout.Components = new[]
            {
                new LayoutComponent { Name = "Hall", InstanceID = 1, Type = LayoutComponent.ComponentType.Scenery, Status = LayoutComponent.ComponentStatus.Unchanged, GUID = Guid.NewGuid() },
                new LayoutComponent
                {
                    Name = "Robot", InstanceID = 2, Type = LayoutComponent.ComponentType.Movable, Status = LayoutComponent.ComponentStatus.Moved, GUID = _robotId,
                    Position = new Vector3(1f, 0f, 2f).ToFullString(),
                    // Right, up and forward: turned a quarter to the right.
                    Orientation = "0,0,-1,0,1,0,1,0,0",
                    AdditiveExperiences = new List<Guid>()
                }
            };
            return layout;
        }

        private static PathAnalysisDefinition NewPathDefinition()
        {
            var path = new Path();
            path.SetType(TrackedObjectType.User);
            path.SetObjectName("User");
            path.AddPathNode(new PathNode { Position = Vector3.zero, TimeSinceStart = 0 });
            path.AddPathNode(new PathNode { Position = new Vector3(3f, 0f, 4f), TimeSinceStart = 2.5 });
            path.AddPathNode(new PathNode { Position = new Vector3(3f, 0f, 10f), TimeSinceStart = 6 });
            return new PathAnalysisDefinition { Name = "Walk to the cell", GUID = Guid.NewGuid(), Paths = new List<Path> { path }, PathVideos = new List<PathVideo>() };
        }

        private string SavePackage(ToolLines lines)
        {
            byte[] zip = new SaveLayout().SaveToZipBytes(NewLayout(), false, new List<PathAnalysisDefinition> { NewPathDefinition() }, lines);
            string file = System.IO.Path.Combine(_folder, "layout.zip");
            File.WriteAllBytes(file, zip);
            return file;
        }

        /// <summary>The layout scene's hand tools: the sealer gun in the tool container, its nozzle at the gun's tip.</summary>
        private static SealerGun SealerGunInToolManager(out Transform hand)
        {
            var gun = new GameObject("SealerGunModel");
            var nozzle = new GameObject("Nozzle").transform;
            nozzle.SetParent(gun.transform, false);
            nozzle.localPosition = new Vector3(0f, 0f, 0.2f);
            SealerGun sealer = Create<SealerGun>("SealerGun", "_toolObject", gun, "_toolInfo", new GameObject("SealerGunInfo"), "_rayOrigin", nozzle);
            hand = new GameObject("ToolSlot").transform;
            Create<ToolManager>("Tools", "_toolSlot", hand, "_toolContainer", new GameObject("ToolContainer").transform, "_tools", new LayoutTool[] { sealer });
            return sealer;
        }

        [Fact]
        public void DesignReviewPackageHoldsReviewOnly()
        {
            // A design review is stored under its own name.
            byte[] review = new SaveLayout().SaveToZipBytes(NewLayout(), true, null);
            using (ZipFile zip = ZipFile.Read(new MemoryStream(review)))
            {
                Assert.True(zip.ContainsEntry("review.xml"));
                Assert.False(zip.ContainsEntry("layout.xml"));
                Assert.False(zip.ContainsEntry("pathAnalysis.xml"));
            }
        }

        [Fact]
        public void P1_LoadLayoutPackage()
        {
            using (var scene = new LayoutSceneTests())
            {
                // The server's factory layout places the cloud model six more times, and its file is long: the loads overlap.
                using (ZipFile zip = ZipFile.Read(System.IO.Path.Combine(scene.Data, "service", "experiences", "e2a1b3c4-d5e6-4f70-8192-a3b4c5d6e7f8", "Demo line.tallafen")))
                {
                    string xml = new StreamReader(zip["layout.xml"].OpenReader()).ReadToEnd();
                    string copy = xml.Substring(xml.LastIndexOf("<Component>")).Replace("</layout>", "");
                    for (int i = 3; i < 9; i++)
                    {
                        xml = xml.Replace("</layout>", copy.Replace("<InstanceID>2", "<InstanceID>" + i) + "</layout>");
                    }
                    zip.UpdateEntry("layout.xml", xml);
                    zip.Save();
                }
                using (var model = File.Open(System.IO.Path.Combine(scene.Data, "service", "models", "7a9b0c1d-2e3f-4a5b-8c6d-7e8f90a1b2c3.bin"), FileMode.Append))
                {
                    model.Write(new byte[1 << 24]);
                }

                // The layout manager starts on the server's factory layout over the loaded plate model.
                scene.OpenLayout();
                XRTestServer.RunUntil(() => scene.Layouts.HasLayoutLoaded && Enumerable.Range(2, 7).All(i => BaseComponentManager.Instance.GetComponentForInstance(i) != null));
                Assert.True(ApplicationManager.Instance.IsEverythingLoaded);
                Assert.Equal(LayoutSourceType.XRClientSave, scene.Layouts.LayoutSource);

                // The base model is the fixed scenery; each listed component is loaded and placed where the layout puts it.
                Assert.Same(AssemblyManager.Instance.CadFile, BaseComponentManager.Instance.GetSceneryForInstance(0).CadFile);
                ComponentInstance plate = BaseComponentManager.Instance.GetComponentForInstance(1);
                ComponentInstance cloud = BaseComponentManager.Instance.GetComponentForInstance(2);
                Assert.Equal("Plate assembly", plate.CADFile.Name);
                Assert.Equal("Cloud assembly", cloud.CADFile.Name);
                Assert.Equal(Vector3.zero, plate.transform.localPosition);
                Assert.Equal(new Vector3(2f, 0f, 0f), cloud.transform.localPosition);
                Assert.Equal(LayoutComponent.ComponentType.Movable, BaseComponentManager.Instance.GetLayoutDataById(2).Type);
            }
        }

        [Fact]
        public void P1_LayoutWithGlobalPositionsLoadsAgainAfterAClear()
        {
            using (var scene = new LayoutSceneTests())
            {
                scene.OpenLayout();
                XRTestServer.RunUntil(() => scene.Layouts.HasLayoutLoaded);

                // A component placed by its global position only, loaded, cleared and loaded again as the next layout does.
                for (int load = 0; load < 2; load++)
                {
                    BaseComponentManager.Instance.Clear();
                    var container = new GameObject("Container");
                    new GameObject("Mesh").transform.SetParent(container.transform, false);
                    BaseComponentManager.Instance.Add(container, ApplicationManager.Instance.CurrentBaseCADFile,
                        new LayoutComponent { Name = "Robot", InstanceID = 9, Type = LayoutComponent.ComponentType.Movable, GlobalPosition = "1,0,0" }, 9, false);
                }
                Assert.NotNull(BaseComponentManager.Instance.GetComponentForInstance(9));
            }
        }

        [Fact]
        public void MovedBasePartDirectlyUnderTheSceneryIsSavedInLocalUnits()
        {
            var components = Create<ComponentManager>("Components", "_resetManager", new GameObject("Reset").AddComponent<ResetComponentManager>());
            // The base scenery (a file in millimetres) with one part directly under it, moved half a metre.
            var scenery = new GameObject("Hall").AddComponent<SceneryAssembly>();
            scenery.transform.SetParent(components.transform, false);
            scenery.Initialise(new CADFile { UnitScale = 0.001f }, 0, "Hall");
            var part = new GameObject("Column");
            part.transform.SetParent(scenery.transform, false);
            ComponentInstance column = part.AddComponent<ComponentInstance>();
            components.AddDisassembledScenery(0, column);
            part.transform.localPosition = new Vector3(0.5f, 0f, 0f);

            // The layout loader puts such a part back at the saved position unscaled.
            Assert.Equal("0.5,0,0", Assert.Single(components.GetBaseDisassembledSceneryParts()).Position);
        }

        [Fact]
        public void SavedPackageReadBackAndItsErrors()
        {
            string file = SavePackage(null);
            var loader = new LoadProductionLayoutFile();

            Assert.True(loader.LoadFromZip(file, out string error));
            // The package has no tool lines: the layout still loads, with that message.
            Assert.Equal("The tool lines data could not be found!", error);
            Layout layout = loader.ProductionLayout;
            Assert.Equal(LayoutSourceType.XRClientSave, layout.GetLayoutSourceType);
            LayoutComponent robot = layout.Components[1];
            Assert.Equal(_robotId, robot.GUID);
            Assert.Equal(LayoutComponent.ComponentStatus.Moved, robot.Status);

            // A design review package is read under its own name only.
            ExperienceData.Experience = new Experience { Type = "DesignReview" };
            Assert.False(loader.LoadFromZip(file, out error));
            Assert.Null(loader.ProductionLayout);
            Assert.False(loader.LoadFromZip(System.IO.Path.Combine(_folder, "missing.zip"), out error));
            Assert.Equal("The experience package file could not be found!", error);
        }

        [Fact]
        public void P6_ToolLinesDrawnSavedAndLoaded()
        {
            using (var scene = new LayoutSceneTests())
            {
                SealerGun sealer = SealerGunInToolManager(out Transform hand);
                scene.OpenLayout();
                XRTestServer.RunUntil(() => scene.Layouts.HasLayoutLoaded);

                // Tool mode with the sealer gun in hand: holding the trigger lays the nozzle's path as one line.
                scene.Behaviour.ToolMode(true);
                sealer.SetEquippedState(true);
                Transform nozzle = sealer.RayOrigin;
                var gestures = global::XR.General.BaseGestureManager.Instance;
                var laid = new List<string> { nozzle.position.ToFullString() };
                Raise(gestures, "PointerTriggerPressed");
                foreach (Vector3 at in new[] { new Vector3(0.5f, 0f, 0f), new Vector3(0.5f, 0f, 0.002f), new Vector3(1f, 0f, 0.5f) })
                {
                    hand.position = at;
                    PlayerLoop.RunFrame();
                    // A move shorter than the bead's spacing lays no point.
                    if (at.z != 0.002f) laid.Add(nozzle.position.ToFullString());
                }
                Raise(gestures, "PointerTriggerReleased");
                hand.position = new Vector3(2f, 0f, 0f);
                PlayerLoop.RunFrame();
                scene.Behaviour.ToolMode(false);
                Assert.False(sealer.ToolInfo.activeSelf);

                // The line is saved with the layout.
                scene.Behaviour.SaveLayout();
                XRTestServer.RunUntil(() => scene.Layouts.LastLayoutSaveInfo.HasBeenSaved);
                Experience saved = Assert.Single(global::XR.ModelSelect.PagedListingManager.Instance.AcquireIndividualCADFile(ExperienceData.ModelId, false, true).CADFile.Experiences);
                var loader = new LoadProductionLayoutFile();
                Assert.True(loader.LoadFromZip(System.IO.Path.Combine(scene.Data, "service", "experiences", saved.Id.ToString(), saved.File), out _));
                MeshLine line = Assert.Single(loader.ToolMeshLines.Lines);
                Assert.Equal(laid, line.PositionStrings);

                // Erasing clears the drawing; the saved lines, read by the layout file loader, are drawn again
                // as the layout manager draws them on load: a quad per segment.
                scene.Behaviour.EraseSealerLines(line.InstanceId);
                Assert.Empty(DrawMeshLineManager.Instance.SaveToolLinesToLayout().Lines);
                // A layout whose line colour is written with ", " between its components.
                line.ColourString = "1, 0.5, 0";
                DrawMeshLineManager.Instance.LoadToolLinesFromLayout(loader.ToolMeshLines);
                Transform drawn = DrawMeshLineManager.Instance.transform;
                Mesh mesh = drawn.GetChild(drawn.childCount - 1).GetComponent<MeshFilter>().sharedMesh;
                Assert.Equal(8, mesh.vertices.Length);
                Assert.Equal(12, mesh.triangles.Length);
                Assert.Equal(new Color(1f, 0.5f, 0f, 1f), mesh.colors[0]);
            }
        }
    }
}
