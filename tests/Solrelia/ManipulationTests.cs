using System;
using Solrelia.ModelManipulation;
using Tallafen.ProductionLayout;
using Tests.Root;
using Tests.XR;
using UnityEngine;
using Xunit;

namespace Tests.SolreliaJobs
{
    /// <summary>P17: with manipulation on, the component under the pointer is outlined, and a trigger press puts it in the manipulation box.</summary>
    public class ManipulationTests : RootScene
    {
        /// <summary>Fills each serialized transform array with child objects.</summary>
        internal static void FillHandles(Component owner)
        {
            foreach (var f in owner.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
            {
                if (f.FieldType == typeof(Transform[]) && f.GetValue(owner) is Transform[] handles)
                {
                    for (int i = 0; i < handles.Length; i++)
                    {
                        handles[i] = new GameObject(f.Name + i).transform;
                        handles[i].SetParent(owner.transform, false);
                    }
                }
            }
        }

        [Fact]
        public void P17_ManipulationBox()
        {
            // The layout scene's minimap, gaze, navigation, gestures, component manager and manipulation manager with its handler.
            MinimapTests.CreateMinimap(out Solrelia.Minimap.MinimapManager _, out Camera _);
            var camera = new GameObject("FPSCamera") { tag = "MainCamera" }.AddComponent<Camera>();
            Create<GazeManagerDesktop>("Gaze", "_fpsCamera", camera);
            new GameObject("Navigation").AddComponent<NavigationBehaviourDesktop>();
            var gestures = new GameObject("Gestures").AddComponent<GestureManagerDesktop>();
            Create<ComponentManager>("Components", "_resetManager", new GameObject("Reset").AddComponent<ResetComponentManager>());
            var go = new GameObject("Manipulation", typeof(RectTransform));
            go.SetActive(false);
            ManipulationManager manager = go.AddComponent<ManipulationManager>();
            SetSerialized(manager, "_boxMoveMaterial", new Material((Shader)null) { name = "Move" });
            typeof(SceneWiring).GetMethod("Wire", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, new object[] { manager, 3 });
            go.SetActive(true);
            // The box's handles, section sides and sectioning shader, as the prefab holds them.
            ManipulationHandler handler = manager.ManipulationHandler;
            SectionBoxUpdater sectionBox = SceneWiring.Get<SectionBoxUpdater>(handler, "_sectionBoxUpdater");
            SetSerialized(manager, "_sectionBoxUpdater", sectionBox);
            FillHandles(handler);
            FillHandles(sectionBox);
            SetSerialized(SceneWiring.Get<SectioningManager>(handler, "SectioningManager"), "_pointCloudShader", Shader.Find("PointCloud"));
            PlayerLoop.RunFrame();

            var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            part.name = "Part1";
            part.layer = LayerMask.NameToLayer("CADModel");
            Transform components = BaseComponentManager.Instance.transform;
            part.transform.SetParent(components, false);
            ComponentInstance instance = part.AddComponent<ComponentInstance>();
            instance.SetReferences(1, Guid.NewGuid(), null);
            instance.SetBoundingBox(part.transform.position, Vector3.one);

            manager.ToggleManipulation(true);
            Assert.False(manager.ManipulationOn);

            // The user looks at the part: it is outlined as movable.
            CoreUIScene.LookAt(part);
            Assert.True(instance.IsBoundingBoxShowing);

            // The trigger puts it in the box.
            Raise(gestures, "PointerTriggerPressed");
            for (int i = 0; i < 5; i++) PlayerLoop.RunFrame();
            Assert.True(manager.ManipulationOn);
            Assert.True(manager.ManipulationHandler.DetermineActiveObject(instance));
            Assert.NotSame(components, part.transform.parent);

            // Turning manipulation off takes the box down and gives the part back to the layout.
            manager.ToggleManipulation(false);
            PlayerLoop.RunFrame();
            Assert.False(manager.ManipulationOn);
            Assert.False(manager.ManipulationHandler.DetermineActiveObject(instance));
            Assert.Same(components, part.transform.parent);

            // Turned off while the box is still being built, the box comes down when the build ends,
            // and the next trigger press boxes the part again.
            manager.ToggleManipulation(true);
            CoreUIScene.LookAt(part);
            Raise(gestures, "PointerTriggerPressed");
            Assert.True(manager.ManipulationHandler.ProcessingEncapsulate);
            manager.ToggleManipulation(false);
            for (int i = 0; i < 5; i++) PlayerLoop.RunFrame();
            Assert.Same(components, part.transform.parent);
            manager.ToggleManipulation(true);
            CoreUIScene.LookAt(part);
            Raise(gestures, "PointerTriggerPressed");
            for (int i = 0; i < 5; i++) PlayerLoop.RunFrame();
            Assert.True(manager.ManipulationHandler.DetermineActiveObject(instance));

            // A joining client: the presenter's box round a group arrives before the material swaps are in, then its
            // moved pose and its full layout; once they are in, the box asked for again takes that pose.
            GroupingManager.Instance = null;
            try
            {
                SceneWiring.Create<Solrelia.SwapComponent.SwapComponentManager>("SwapComponent");
                GroupingManager grouping = Create<GroupingManager>("Grouping", "_groupingIndicator", new GameObject("Indicator", typeof(MeshRenderer)),
                    "_groupingIndicatorMaterial", new Material((Shader)null), "_preDefinedColours", new[] { Color.red });
                var other = GameObject.CreatePrimitive(PrimitiveType.Cube);
                other.transform.SetParent(components, false);
                other.AddComponent<ComponentInstance>().SetReferences(2, Guid.NewGuid(), null);
                grouping.SetupGroupedComponent(0, part, Vector3.one);
                grouping.SetupGroupedComponent(0, other, Vector3.one);
                var swap = Tests.Root.CoreUIScene.SwapMaterial();
                PlayerLoop.RunFrame();
                manager.NetworkedEncapsulateModels(0, true);
                Vector3[] pose = { new Vector3(4f, 0f, 2f), new Vector3(0f, 90f, 0f), new Vector3(3f, 1f, 1f) };
                manager.NetworkedManipulationBoxTransform(new[] { pose[0], pose[1] });
                manager.NetworkedManipulationBoxTransform(pose);
                swap.ProcessedLateJoinState();
                manager.NetworkedEncapsulateModels(0, true);
                for (int i = 0; i < 5; i++) PlayerLoop.RunFrame();
                Transform root = SceneWiring.Get<GameObject>(handler, "_manipulatableRoot").transform;
                Assert.Equal(pose[0], root.position);
            }
            finally
            {
                GroupingManager.Instance = null;
            }
        }
    }
}
