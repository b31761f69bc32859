using System;
using System.IO;
using System.Text.RegularExpressions;
using Ionic.Zip;
using Solrelia.Alignment;
using Solrelia.InteractionMenu;
using Tallafen.ProductionLayout;
using Tests.Root;
using Tests.TallafenJobs;
using Tests.XR;
using UnityEngine;
using UnityEngine.UI;
using XR.CADLoad;
using XR.External;
using Xunit;

namespace Tests.SolreliaJobs
{
    /// <summary>P16: one loaded layout component's face aligned onto another's through the alignment menu and the alignment manager.</summary>
    public class AlignmentTests : RootScene, IDisposable
    {
        public new void Dispose()
        {
            UndoManager.Instance.Deactivate();
            base.Dispose();
        }

        /// <summary>The layout scene's alignment managers, which give each loaded component its surfaces.</summary>
        internal static void CreateAlignment()
        {
            Create<AlignmentSnappingManager>("Snapping", "SnappingPlane", new GameObject("SnappingPlane"));
            var surfacePrefab = new GameObject("AlignableSurface");
            var thin = new GameObject("ThinSurface");
            thin.transform.SetParent(surfacePrefab.transform, false);
            SetSerialized(surfacePrefab.AddComponent<AlignableSurface>(), "_meshRenderer", thin.AddComponent<MeshRenderer>());
            var shader = Shader.Find("Alignment");
            Create<AlignmentManager>("Alignment",
                "faceModeToggleGroup", new GameObject("FaceModes").AddComponent<ToggleGroup>(),
                "alignableSurfacePrefab", surfacePrefab,
                "alignmentSelectedMaterial", new Material(shader) { name = "AlignmentSelected" },
                "alignableSelectedMaterial", new Material(shader) { name = "AlignableSelected" },
                "defaultMaterial", new Material(shader) { name = "Default" },
                "alignmentLockedMaterial", new Material(shader) { name = "Locked" },
                "_exclusiveAlignmentToggle", new GameObject("Exclusive").AddComponent<Toggle>());
        }

        /// <summary>
        /// The layout scene on the server's layout, its plate at the origin and its cloud at (2, 0, 0), each with the
        /// surfaces its load gave it; then the alignment menu.
        /// </summary>
        private static AlignmentUIManager OpenLayout(LayoutSceneTests scene, out AlignableObject plate, out AlignableObject cloud)
        {
            scene.OpenLayout();
            XRTestServer.RunUntil(() => scene.Layouts.HasLayoutLoaded && BaseComponentManager.Instance.GetComponentForInstance(2) != null);
            plate = BaseComponentManager.Instance.GetComponentForInstance(1).GetComponentInChildren<AlignableObject>();
            cloud = BaseComponentManager.Instance.GetComponentForInstance(2).GetComponentInChildren<AlignableObject>();
            return Create<AlignmentUIManager>("AlignmentUI",
                "alignmentManager", AlignmentManager.Instance,
                "alignmentToggleGroup", new GameObject("AlignmentModes").AddComponent<ToggleGroup>(),
                "faceModeSelectablesToManage", new[] { new GameObject("FaceModeRow") },
                "faceNominatePrimaryToggle", SceneWiring.Create<InteractionMenuToggle>("NominatePrimary"));
        }

        /// <summary>The surface on the given side of the component, found by where it stands.</summary>
        private static AlignableSurface Side(AlignableObject alignable, Vector3 direction)
        {
            AlignableSurface best = null;
            foreach (AlignableSurface surface in alignable.GetComponentsInChildren<AlignableSurface>(true))
            {
                if (best == null || Vector3.Dot(surface.transform.position, direction) > Vector3.Dot(best.transform.position, direction)) best = surface;
            }
            return best;
        }

        [Fact]
        public void P16_AlignModels()
        {
            using (var scene = new LayoutSceneTests())
            {
                AlignmentUIManager ui = OpenLayout(scene, out AlignableObject plate, out AlignableObject cloud);
                Transform cloudContainer = cloud.transform.parent;

                // Auto mode shows every component's surfaces.
                ui.AutomaticAlignmentMode(true);
                Assert.True(AlignmentManager.Instance.AlignmentActive);
                Assert.True(Side(plate, Vector3.up).gameObject.activeInHierarchy);

                // The plate's top is the surface to align to, the cloud's bottom the face to bring onto it.
                ui.AlignmentSurfaceMode(true);
                Side(plate, Vector3.up).OnSelect();
                Assert.Equal("AlignmentSelected", Side(plate, Vector3.up).GetSurfaceRenderer().sharedMaterial.name);
                ui.AlignableSurfaceMode(true);
                Side(cloud, Vector3.down).OnSelect();
                Assert.Equal("AlignableSelected", Side(cloud, Vector3.down).GetSurfaceRenderer().sharedMaterial.name);

                // Confirming waits a few frames, then sets the cloud down on the plate where it stood.
                ui.ConfirmAlignment();
                PlayerLoop.RunFrames(4);
                Assert.Equal(2f, cloudContainer.position.x, 3);
                Assert.Equal(0f, cloudContainer.position.z, 3);
                Assert.Equal(Side(plate, Vector3.up).transform.position.y, Side(cloud, Vector3.down).transform.position.y, 3);
                Assert.Equal(LayoutComponent.ComponentStatus.Moved, BaseComponentManager.Instance.GetLayoutData(cloudContainer.gameObject).Status);
                Assert.Equal("Default", Side(cloud, Vector3.down).GetSurfaceRenderer().sharedMaterial.name);

                // Leaving auto mode hides the surfaces again.
                ui.AutomaticAlignmentMode(false);
                Assert.False(AlignmentManager.Instance.AlignmentActive);
                Assert.False(Side(plate, Vector3.up).gameObject.activeInHierarchy);
            }
        }

        [Fact]
        public void P16_ATiltedModelIsSetFlatOnTheSurface()
        {
            using (var scene = new LayoutSceneTests())
            {
                AlignmentUIManager ui = OpenLayout(scene, out AlignableObject plate, out AlignableObject cloud);
                // The cloud stands turned a quarter about the vertical and tilted 20 degrees about the world x axis.
                cloud.transform.parent.rotation = Quaternion.AngleAxis(20f, Vector3.right) * Quaternion.AngleAxis(90f, Vector3.up);
                AlignableSurface top = Side(plate, Vector3.up), bottom = Side(cloud, Vector3.down);

                ui.AutomaticAlignmentMode(true);
                ui.AlignmentSurfaceMode(true);
                top.OnSelect();
                ui.AlignableSurfaceMode(true);
                bottom.OnSelect();
                ui.ConfirmAlignment();
                PlayerLoop.RunFrames(4);

                // Its bottom face now lies flat on the plate's top.
                Assert.Equal(1f, Mathf.Abs(Vector3.Dot(top.transform.forward, bottom.transform.forward)), 3);
                Assert.Equal(top.transform.position.y, bottom.transform.position.y, 3);
            }
        }

        [Fact]
        public void P16_NothingAlignsOntoALockedComponent()
        {
            using (var scene = new LayoutSceneTests())
            {
                // The saved layout has its plate locked.
                string package = Directory.GetFiles(Path.Combine(scene.Data, "service", "experiences"), "Demo line.tallafen", SearchOption.AllDirectories)[0];
                using (ZipFile zip = ZipFile.Read(package))
                {
                    string xml;
                    using (var reader = new StreamReader(zip["layout.xml"].OpenReader())) xml = reader.ReadToEnd();
                    zip.UpdateEntry("layout.xml", new Regex("Movable").Replace(xml, "Locked", 1));
                    zip.Save();
                }
                AlignmentUIManager ui = OpenLayout(scene, out AlignableObject plate, out AlignableObject cloud);
                Vector3 cloudAt = cloud.transform.parent.position;
                ui.AutomaticAlignmentMode(true);

                // The cloud's top as the surface to align to; the locked plate cannot be the one that moves.
                ui.AlignmentSurfaceMode(true);
                Side(cloud, Vector3.up).OnSelect();
                ui.AlignableSurfaceMode(true);
                Side(plate, Vector3.down).OnSelect();
                Assert.Equal("Locked", Side(plate, Vector3.down).GetSurfaceRenderer().sharedMaterial.name);

                ui.ConfirmAlignment();
                PlayerLoop.RunFrames(4);
                Assert.Equal(Vector3.zero, plate.transform.parent.position);
                Assert.Equal(cloudAt, cloud.transform.parent.position);
            }
        }
    }
}
