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

        [Fact]
        public async Task V7_TransitionsAndQuadTree()
        {
            var loaded = await ViewerModel.LoadAsync();
            using ViewerModel model = loaded.Model;
            // the user has scaled the model up: 1.5 m across becomes 60 m, a medium model
            loaded.Result.ModelContainer.localScale = Vector3.one * 40f;

            var cameraObject = new GameObject("Camera") { tag = "MainCamera" };
            Camera camera = cameraObject.AddComponent<Camera>();
            Create<GazeManagerDesktop>("Gaze", "_fpsCamera", camera);
            new GameObject("Gestures").AddComponent<GestureManagerDesktop>();
            SceneWiring.Create<TooltipManagerDesktop>("Tooltips");
            MinimapTests.CreateMinimap(out _, out _);
            Prefabs();

            TransitionInterfaceManager panel = Panel(out Toggle toggle, out Slider inner, out Slider outer);
            panel.Initialise();
            var handlerObject = new GameObject("TransitionHandler") { layer = UserLayer };
            TransitionHandler handler = handlerObject.AddComponent<TransitionHandler>();
            TransitionManager manager = Create<TransitionManager>("Transitions", "_transitionHandler", handler,
                "_transitionerBoxMaterial", new Material((Shader)null));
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
    }
}
