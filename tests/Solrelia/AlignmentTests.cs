using System;
using Solrelia.Alignment;
using Solrelia.InteractionMenu;
using Solrelia.Minimap;
using Tallafen.ProductionLayout;
using Tests.Root;
using Tests.XR;
using UnityEngine;
using UnityEngine.UI;
using XR.CADLoad;
using XR.External;
using Xunit;

namespace Tests.SolreliaJobs
{
    /// <summary>P16: one component's face aligned onto another's through the alignment menu and the alignment manager.</summary>
    public class AlignmentTests : RootScene, IDisposable
    {
        public new void Dispose()
        {
            UndoManager.Instance.Deactivate();
            base.Dispose();
        }

        private static AlignmentUIManager CreateAlignmentScene(out AlignmentManager manager)
        {
            MinimapTests.CreateMinimap(out MinimapManager _, out Camera _);
            Create<ComponentManager>("Components", "_resetManager", new GameObject("Reset").AddComponent<ResetComponentManager>());
            new GameObject("Library").AddComponent<LibraryManager>();
            Create<AlignmentSnappingManager>("Snapping", "SnappingPlane", new GameObject("SnappingPlane"));

            var surfacePrefab = new GameObject("AlignableSurface");
            var thin = new GameObject("ThinSurface");
            thin.transform.SetParent(surfacePrefab.transform, false);
            SetSerialized(surfacePrefab.AddComponent<AlignableSurface>(), "_meshRenderer", thin.AddComponent<MeshRenderer>());
            var shader = Shader.Find("Alignment");
            manager = Create<AlignmentManager>("Alignment",
                "faceModeToggleGroup", new GameObject("FaceModes").AddComponent<ToggleGroup>(),
                "alignableSurfacePrefab", surfacePrefab,
                "alignmentSelectedMaterial", new Material(shader) { name = "AlignmentSelected" },
                "alignableSelectedMaterial", new Material(shader) { name = "AlignableSelected" },
                "defaultMaterial", new Material(shader) { name = "Default" },
                "alignmentLockedMaterial", new Material(shader) { name = "Locked" },
                "_exclusiveAlignmentToggle", new GameObject("Exclusive").AddComponent<Toggle>());
            return Create<AlignmentUIManager>("AlignmentUI",
                "alignmentManager", manager,
                "alignmentToggleGroup", new GameObject("AlignmentModes").AddComponent<ToggleGroup>(),
                "faceModeSelectablesToManage", new[] { new GameObject("FaceModeRow") },
                "faceNominatePrimaryToggle", SceneWiring.Create<InteractionMenuToggle>("NominatePrimary"));
        }

        /// <summary>A placed component: its container in the component manager, its model with bounds and surfaces.</summary>
        private static AlignableObject PlaceComponent(int instanceId, string name, LayoutComponent.ComponentType type, Vector3 position, Vector3 size)
        {
            var container = new GameObject(name);
            var model = new GameObject(name + "Model");
            model.transform.SetParent(container.transform, false);
            MeshNodeViewModel node = model.AddComponent<MeshNodeViewModel>();
            node.RendererBounds = new Bounds(Vector3.zero, size);
            var file = new CADFile { Id = Guid.NewGuid(), Name = name };
            BaseComponentManager.Instance.Add(container, file, new LayoutComponent { Name = name, InstanceID = instanceId, Type = type, GUID = file.Id }, instanceId, false);
            container.transform.position = position;
            AlignableObject alignable = model.AddComponent<AlignableObject>();
            alignable.GenerateAlignmentSurfaces(model);
            return alignable;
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
            AlignmentUIManager ui = CreateAlignmentScene(out AlignmentManager manager);
            AlignableObject table = PlaceComponent(1, "Table", LayoutComponent.ComponentType.Locked, Vector3.zero, new Vector3(2f, 1f, 2f));
            AlignableObject box = PlaceComponent(2, "Box", LayoutComponent.ComponentType.Rigid, new Vector3(3f, 2f, 0f), Vector3.one);
            Transform boxContainer = box.transform.parent;

            // Auto mode shows every component's surfaces.
            ui.AutomaticAlignmentMode(true);
            Assert.True(manager.AlignmentActive);
            Assert.True(Side(table, Vector3.up).gameObject.activeInHierarchy);

            // The table's top is the surface to align to, the box's bottom the face to bring onto it.
            ui.AlignmentSurfaceMode(true);
            Side(table, Vector3.up).OnSelect();
            Assert.Equal("AlignmentSelected", Side(table, Vector3.up).GetSurfaceRenderer().sharedMaterial.name);
            ui.AlignableSurfaceMode(true);
            Side(box, Vector3.down).OnSelect();
            Assert.Equal("AlignableSelected", Side(box, Vector3.down).GetSurfaceRenderer().sharedMaterial.name);

            // Confirming waits a few frames, then sets the box down on the table where it stood.
            ui.ConfirmAlignment();
            PlayerLoop.RunFrames(4);
            Assert.Equal(3f, boxContainer.position.x, 3);
            Assert.Equal(1f, boxContainer.position.y, 3);
            Assert.Equal(0f, boxContainer.position.z, 3);
            Assert.Equal(LayoutComponent.ComponentStatus.Moved, BaseComponentManager.Instance.GetLayoutData(boxContainer.gameObject).Status);
            Assert.Equal("Default", Side(box, Vector3.down).GetSurfaceRenderer().sharedMaterial.name);

            // Leaving auto mode hides the surfaces again.
            ui.AutomaticAlignmentMode(false);
            Assert.False(manager.AlignmentActive);
            Assert.False(Side(table, Vector3.up).gameObject.activeInHierarchy);
        }

        [Fact]
        public void P16_NothingAlignsOntoALockedComponent()
        {
            AlignmentUIManager ui = CreateAlignmentScene(out AlignmentManager _);
            AlignableObject table = PlaceComponent(1, "Table", LayoutComponent.ComponentType.Locked, Vector3.zero, new Vector3(2f, 1f, 2f));
            AlignableObject box = PlaceComponent(2, "Box", LayoutComponent.ComponentType.Rigid, new Vector3(3f, 2f, 0f), Vector3.one);
            ui.AutomaticAlignmentMode(true);

            // The box's top as the surface to align to; the locked table cannot be the one that moves.
            ui.AlignmentSurfaceMode(true);
            Side(box, Vector3.up).OnSelect();
            ui.AlignableSurfaceMode(true);
            Side(table, Vector3.down).OnSelect();
            Assert.Equal("Locked", Side(table, Vector3.down).GetSurfaceRenderer().sharedMaterial.name);

            ui.ConfirmAlignment();
            PlayerLoop.RunFrames(4);
            Assert.Equal(Vector3.zero, table.transform.parent.position);
            Assert.Equal(new Vector3(3f, 2f, 0f), box.transform.parent.position);
        }
    }
}
