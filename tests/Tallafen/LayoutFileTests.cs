using System;
using System.Collections.Generic;
using System.IO;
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
    /// P1 from the layout manager's start in the layout scene; then P6, P11 and the design review's own name:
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

        private static DrawMeshLineManager LinesWithOneSealerLine()
        {
            DrawMeshLineManager lines = Create<DrawMeshLineManager>("Lines");
            // The sealer gun's line arrives in segments, each extending the tool instance's line.
            lines.ReceiveSegment(5, new[] { Vector3.zero, new Vector3(1f, 0f, 0f) });
            lines.ReceiveSegment(5, new[] { new Vector3(1f, 0f, 1f) });
            return lines;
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
                // The layout manager starts on the server's factory layout over the loaded plate model.
                scene.OpenLayout();
                XRTestServer.RunUntil(() => scene.Layouts.HasLayoutLoaded && BaseComponentManager.Instance.GetComponentForInstance(2) != null);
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
            Assert.Equal(90f, robot.Rotation().eulerAngles.y, 2);
            Assert.Equal(Quaternion.identity, layout.Components[0].Rotation());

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
            DrawMeshLineManager lines = LinesWithOneSealerLine();
            Mesh drawn = lines.transform.GetChild(0).GetComponent<MeshFilter>().sharedMesh;
            // Two segments, each a quad of four corners.
            Assert.Equal(8, drawn.vertices.Length);
            Assert.Equal(12, drawn.triangles.Length);

            var loader = new LoadProductionLayoutFile();
            Assert.True(loader.LoadFromZip(SavePackage(lines.SaveToolLinesToLayout()), out _));
            MeshLine saved = Assert.Single(loader.ToolMeshLines.Lines);
            Assert.Equal(5, saved.InstanceId);
            Assert.Equal(new[] { Vector3.zero, new Vector3(1f, 0f, 0f), new Vector3(1f, 0f, 1f) }, saved.LinePositions);

            // Erasing clears the drawing; loading the layout draws its lines again.
            lines.EraseClientLines();
            PlayerLoop.RunFrame();
            Assert.Empty(lines.SaveToolLinesToLayout().Lines);
            lines.LoadToolLinesFromLayout(loader.ToolMeshLines);
            Assert.Single(lines.SaveToolLinesToLayout().Lines);
            Assert.Equal(8, lines.transform.GetChild(lines.transform.childCount - 1).GetComponent<MeshFilter>().sharedMesh.vertices.Length);
        }

        [Fact]
        public void P11_RecordedPathsInThePackage()
        {
            var loader = new LoadProductionLayoutFile();
            Assert.True(loader.LoadFromZip(SavePackage(null), out _));
            PathAnalysisDefinition definition = Assert.Single(loader.PathAnalysisDefinitions);
            definition.InitialiseFromXML();

            Assert.Equal("Walk to the cell", definition.Name);
            Assert.Equal(1, definition.PathDisplayCount);
            Assert.Equal(6.0, definition.GetTotalElapsedTime());
            Path path = definition.Paths[0];
            Assert.Equal("User Position", path.DisplayName);
            Assert.Equal(11f, path.TotalDistance, 3);
            Assert.Equal(0.5f, definition.GetProgress01FromTime(3.0));
            Assert.Equal(1f, definition.GetProgress01FromTime(60.0));
        }
    }
}
