using System.Linq;
using System.Threading.Tasks;
using Solrelia.InteractionMenu;
using Tests.Root;
using Tests.SolreliaJobs;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.CADLoad;
using XR.QuadTree;
using XR.RoomTransition;
using Xunit;
using QuadTreeCell = XR.QuadTree.QuadTree;

namespace Tests.XR
{
    /// <summary>V7: room transitions: the clipping spheres round the viewer and the quadtree cells that cull the model.</summary>
    public class TransitionsTests : RootScene
    {
        private static readonly int UserLayer = LayerMask.NameToLayer("User");

        /// <summary>
        /// The project's prefabs: a quadtree cell (a trigger box on the transition layers) and the unit box shown for a
        /// culled part; the stand-in's Resources gives a blank prefab that the scene's asset content is put on.
        /// </summary>
        private static void Prefabs()
        {
            var cell = (GameObject)Resources.Load("QuadTree");
            if (cell.GetComponent<QuadTreeCell>() == null)
            {
                BoxCollider box = cell.AddComponent<BoxCollider>();
                box.isTrigger = true;
                QuadTreeCell quadTree = cell.AddComponent<QuadTreeCell>();
                SetSerialized(quadTree, "_collider", box);
                SetSerialized(quadTree, "_cadModelLayer", LayerMask.NameToLayer("CADModel"));
                SetSerialized(quadTree, "_userLayer", UserLayer);
                SetSerialized(quadTree, "_userSurroundsLayer", LayerMask.NameToLayer("UserSurrounds"));
            }
            var boxPrefab = (GameObject)Resources.Load("QuadTreeBox");
            if (boxPrefab.GetComponent<MeshRenderer>() == null)
            {
                boxPrefab.AddComponent<MeshRenderer>();
            }
        }

        /// <summary>The scene's transition panel: the clipping toggle and the two radius sliders, wired to the manager.</summary>
        private static TransitionInterfaceManager Panel(out Toggle toggle, out Slider inner, out Slider outer)
        {
            var toggleObject = new GameObject("TransitionClipping");
            toggle = toggleObject.AddComponent<Toggle>();
            toggleObject.AddComponent<CanvasGroup>();
            InteractionMenuToggle menuToggle = toggleObject.AddComponent<InteractionMenuToggle>();
            inner = new GameObject("Inner").AddComponent<Slider>();
            outer = new GameObject("Outer").AddComponent<Slider>();
            inner.maxValue = outer.maxValue = 200f;
            TransitionInterfaceManager panel = Create<TransitionInterfaceManager>("TransitionPanel",
                "_transitionClippingToggle", menuToggle,
                "_innerRadiusSlider", inner, "_outerRadiusSlider", outer,
                "_innerRadiusText", new GameObject("InnerText").AddComponent<TextMeshProUGUI>(),
                "_outerRadiusText", new GameObject("OuterText").AddComponent<TextMeshProUGUI>());
            toggle.onValueChanged.AddListener(panel.OnTransitioningModeToggleValueChanged);
            inner.onValueChanged.AddListener(panel.OnInnerRadiusSliderValueChanged);
            outer.onValueChanged.AddListener(panel.OnOuterRadiusSliderValueChanged);
            return panel;
        }

        /// <summary>The viewer's scene: camera, input and tooltip managers, minimap, the transition panel and manager.</summary>
        private static TransitionManager Scene(out Camera camera, out TransitionHandler handler, out TransitionInterfaceManager panel,
            out Toggle toggle, out Slider inner, out Slider outer)
        {
            var cameraObject = new GameObject("Camera") { tag = "MainCamera" };
            camera = cameraObject.AddComponent<Camera>();
            Create<GazeManagerDesktop>("Gaze", "_fpsCamera", camera);
            new GameObject("Gestures").AddComponent<GestureManagerDesktop>();
            SceneWiring.Create<TooltipManagerDesktop>("Tooltips");
            MinimapTests.CreateMinimap(out _, out _);
            Prefabs();

            panel = Panel(out toggle, out inner, out outer);
            panel.Initialise();
            handler = new GameObject("TransitionHandler") { layer = UserLayer }.AddComponent<TransitionHandler>();
            return Create<TransitionManager>("Transitions", "_transitionHandler", handler,
                "_transitionerBoxMaterial", new Material((Shader)null));
        }

        [Fact]
        public async Task V7_TransitionsAndQuadTree()
        {
            var loaded = await ViewerModel.LoadAsync();
            using ViewerModel model = loaded.Model;
            // the user has scaled the model up: 1.5 m across becomes 60 m, a medium model
            loaded.Result.ModelContainer.localScale = Vector3.one * 40f;

            TransitionManager manager = Scene(out Camera camera, out TransitionHandler handler, out TransitionInterfaceManager panel,
                out Toggle toggle, out Slider inner, out Slider outer);
            GameObject handlerObject = handler.gameObject;
            Assert.Same(manager, TransitionManager.Instance);

            // As the viewer does once the model is shown: limits reset, then the quadtree built over the model.
            panel.ResetInnerOuterLimits();
            GameObject root = AssemblyManager.Instance.Root;
            manager.Initialise(AssemblyManager.Instance.RootNode.RendererBounds, root);
            PlayerLoop.RunFrame();

            // The spheres follow the camera; clipping is off, so they are 5000 m until the toggle turns it on.
            Assert.Same(camera.transform, handler.transform.parent);
            SphereCollider innerSphere = handlerObject.GetComponent<SphereCollider>();
            SphereCollider outerSphere = handler.transform.Find("SurroundsSphere").GetComponent<SphereCollider>();
            Assert.Equal(5000f, innerSphere.radius);
            toggle.isOn = true;
            Assert.True(panel.TransitioningActive);
            Assert.Equal(10f, innerSphere.radius);
            Assert.Equal(20f, outerSphere.radius);

            // A medium model: 5 m cells and the sliders reach 50 m; an inner radius past the outer pushes it along.
            QuadTreeManager quadTrees = root.GetComponent<QuadTreeManager>();
            Assert.Equal(5f, quadTrees.QuadTreeWidth);
            Assert.Equal(500f, inner.maxValue);
            inner.value = 300f;
            Assert.Equal(300f, outer.value);
            Assert.Equal(30f, innerSphere.radius);
            Assert.Equal(30f, outerSphere.radius);

            // 60 m across in 5 m cells: a 12 x 12 grid kept level with the world, colliders on after the first frame.
            QuadTreeCell[] cells = root.GetComponentsInChildren<QuadTreeCell>();
            Assert.Equal(144, cells.Length);
            Assert.True(cells.All(c => c.GetComponent<BoxCollider>().enabled));

            // The physics engine reports the plate entering a cell: the plate is culled to its box.
            Transform face = root.transform.Find("Plate_1/MESH_Face");
            MeshRenderer faceRenderer = face.GetComponent<MeshRenderer>();
            QuadTreeBoxContainer container = face.GetComponent<QuadTreeBoxContainer>();
            MeshRenderer boxRenderer = container.transform.GetChild(0).GetComponent<MeshRenderer>();
            QuadTreeCell cell = cells[0];
            cell.gameObject.SendMessage("OnTriggerEnter", face.GetComponent<Collider>());
            Assert.False(faceRenderer.enabled);
            Assert.False(boxRenderer.enabled);

            // The viewer's outer sphere reaches the cell: its box shows; the inner sphere: the part itself shows.
            cell.gameObject.SendMessage("OnTriggerEnter", outerSphere);
            Assert.True(boxRenderer.enabled);
            Assert.False(faceRenderer.enabled);
            cell.gameObject.SendMessage("OnTriggerEnter", innerSphere);
            Assert.True(faceRenderer.enabled);
            Assert.False(boxRenderer.enabled);

            // Clipping off: spheres back to 5000 m.
            toggle.isOn = false;
            Assert.Equal(5000f, innerSphere.radius);
        }

        /// <summary>A model node as the loader leaves it: a node view model over one mesh with a collider, of the given size.</summary>
        private static GameObject Model(string name, float size)
        {
            var root = new GameObject(name);
            root.AddComponent<MeshNodeViewModel>();
            var mesh = new GameObject("MESH_" + name);
            mesh.transform.SetParent(root.transform, false);
            mesh.AddComponent<MeshRenderer>();
            mesh.AddComponent<MeshCollider>();
            root.GetComponent<MeshNodeViewModel>().RendererBounds = new Bounds(Vector3.zero, Vector3.one * size);
            return root;
        }

        [Fact]
        public void CellSizeAndSliderLimitFollowTheModelDiagonal()
        {
            TransitionManager manager = Scene(out _, out _, out TransitionInterfaceManager panel, out _, out Slider inner, out Slider outer);

            // Diagonal up to 50 m: 2 m cells and the 20 m slider limit; 150 m or more: 10 m cells and 100 m.
            GameObject small = Model("Small", 20f);
            manager.Initialise(small.GetComponent<MeshNodeViewModel>().RendererBounds, small);
            Assert.Equal(2f, small.GetComponent<QuadTreeManager>().QuadTreeWidth);
            Assert.Equal(200f, outer.maxValue);
            GameObject large = Model("Large", 100f);
            manager.Initialise(large.GetComponent<MeshNodeViewModel>().RendererBounds, large);
            Assert.Equal(10f, large.GetComponent<QuadTreeManager>().QuadTreeWidth);
            Assert.Equal(1000f, inner.maxValue);

            // A medium model after it gets 5 m cells but never lowers the limit; only the reset does, radii back to 10 and 20 m.
            GameObject medium = Model("Medium", 50f);
            manager.Initialise(medium.GetComponent<MeshNodeViewModel>().RendererBounds, medium);
            Assert.Equal(5f, medium.GetComponent<QuadTreeManager>().QuadTreeWidth);
            Assert.Equal(1000f, outer.maxValue);
            inner.value = 600f;
            panel.ResetInnerOuterLimits();
            Assert.Equal(200f, inner.maxValue);
            Assert.Equal(100f, inner.value);
            Assert.Equal(200f, outer.value);
        }
    }
}
