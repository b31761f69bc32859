using System;
using System.Collections.Generic;
using System.Linq;
using Solrelia.Minimap;
using Solrelia.SwapComponent;
using Tallafen.ProductionLayout;
using Tests.Root;
using Tests.SolreliaJobs;
using Tests.XR;
using UnityEngine;
using XR.General;
using Xunit;

namespace Tests.TallafenJobs
{
    /// <summary>P5: grouping mode colours the components clicked into a group; copy takes the whole group and the grip pastes it as new components in a group of their own.</summary>
    public class GroupingTests : RootScene, IDisposable
    {
        private GestureManagerDesktop _gestures;
        private GroupingManager _grouping;
        private GroupingBehaviour _behaviour;

        public new void Dispose()
        {
            UndoManager.Instance.Deactivate();
            GroupingManager.Instance = null;
            base.Dispose();
        }

        /// <summary>The layout scene's gaze, gestures, swap component and grouping managers; the grouping behaviour in grouping mode.</summary>
        private void CreateScene(params Color[] colours)
        {
            MinimapTests.CreateMinimap(out MinimapManager _, out Camera _);
            var camera = new GameObject("FPSCamera") { tag = "MainCamera" }.AddComponent<Camera>();
            Create<GazeManagerDesktop>("Gaze", "_fpsCamera", camera);
            _gestures = new GameObject("Gestures").AddComponent<GestureManagerDesktop>();
            Create<ComponentManager>("Components", "_resetManager", new GameObject("Reset").AddComponent<ResetComponentManager>());
            SceneWiring.Create<SwapComponentManager>("SwapComponent");

            CreateGrouping(colours);
            _behaviour = new GameObject("LayoutBehaviour").AddComponent<GroupingBehaviour>();
            UndoManager.Instance.Activate();
            PlayerLoop.RunFrame();
        }

        private void CreateGrouping(Color[] colours)
        {
            // The indicator prefab: a box drawn round each grouped component, which the pointer passes through.
            var indicator = new GameObject("GroupingIndicator", typeof(MeshRenderer));
            _grouping = Create<GroupingManager>("Grouping",
                "_groupingIndicator", indicator,
                "_groupingIndicatorMaterial", new Material((Shader)null) { name = "Grouping", color = new Color(1f, 1f, 1f, 0.4f) },
                "_preDefinedColours", colours);
        }

        private static ComponentInstance Place(int instanceId, Vector3 centre)
        {
            var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            part.name = "Part" + instanceId;
            part.transform.SetParent(BaseComponentManager.Instance.transform, false);
            part.transform.position = centre;
            ComponentInstance instance = part.AddComponent<ComponentInstance>();
            instance.SetReferences(instanceId, Guid.NewGuid(), null);
            instance.SetBoundingBox(centre, Vector3.one);
            return instance;
        }

        /// <summary>The user looks at the object for a frame, then presses the trigger.</summary>
        private void Click(GameObject target)
        {
            CoreUIScene.LookAt(target);
            Raise(_gestures, "PointerTriggerPressed");
        }

        /// <summary>
        /// The layout scene on its two loaded components, with the grouping and copy-paste managers it holds;
        /// the layout behaviour's grouping mode is the grouping behaviour. The copy-paste manager takes the
        /// layout behaviour when it starts, so it is made once the layout behaviour is there.
        /// </summary>
        private CopyPasteManager OpenLayoutScene(LayoutSceneTests layout, GameObject pasteIndicator, params Color[] colours)
        {
            CreateGrouping(colours);
            _behaviour = new GameObject("GroupingBehaviour").AddComponent<GroupingBehaviour>();
            layout.OpenLayout();
            SceneWiring.Set(layout.Behaviour, "groupBehaviour", _behaviour);
            CopyPasteManager copyPaste = Create<CopyPasteManager>("CopyPaste", "_pastePlacementIndicator", pasteIndicator);
            LayoutSceneTests.RunUntil(() => layout.Layouts.HasLayoutLoaded && BaseComponentManager.Instance.GetComponentForInstance(2) != null);
            _gestures = BaseGestureManager.Instance;
            return copyPaste;
        }

        /// <summary>A part of the component's model, on the layer the pointer picks CAD models on.</summary>
        private static GameObject ModelPart(ComponentInstance component)
        {
            int layer = LayerMask.NameToLayer("CADModel");
            return component.GetComponentsInChildren<Transform>().First(t => t.gameObject.layer == layer).gameObject;
        }

        [Fact]
        public void P5_ColourGroupsAndCopy()
        {
            using (var layout = new LayoutSceneTests())
            {
                var indicator = new GameObject("PasteIndicator");
                CopyPasteManager copyPaste = OpenLayoutScene(layout, indicator, Color.red, Color.green);
                LayoutBehaviour modes = layout.Behaviour;
                ComponentInstance first = BaseComponentManager.Instance.GetComponentForInstance(1);
                ComponentInstance second = BaseComponentManager.Instance.GetComponentForInstance(2);

                modes.GroupMode(true);
                Click(ModelPart(first));
                Click(ModelPart(second));

                // Both components are in the first group, shown in its colour, and each change can be undone.
                Assert.Equal(2, _grouping.GetGroupedCollectionCount(0));
                GroupedComponent grouped = second.GetComponent<GroupedComponent>();
                Assert.Equal(0, grouped.GroupedIndex);
                Assert.Equal(Color.red, grouped.GetCurrentMaterialColour());
                Assert.True(_grouping.GroupingIndicatorsVisible);
                Assert.True(UndoManager.Instance.CanUndo);

                // Clicking a member of the working group takes it out again.
                Click(ModelPart(second));
                PlayerLoop.RunFrame();
                Assert.Null(second.GetComponent<GroupedComponent>());
                Assert.Equal(1, _grouping.GetGroupedCollectionCount(0));
                modes.GroupMode(false);
                Assert.False(_grouping.GroupingIndicatorsVisible);

                // A fresh session starts a new group on the first ungrouped component, in the next colour;
                // a component of another group clicked then moves into it, leaving the first group empty.
                modes.GroupMode(true);
                Click(ModelPart(second));
                Assert.Equal(1, second.GetComponent<GroupedComponent>().GroupedIndex);
                Assert.Equal(Color.green, second.GetComponent<GroupedComponent>().GetCurrentMaterialColour());
                Click(ModelPart(first));
                Assert.Equal(2, _grouping.GetGroupedCollectionCount(1));
                Assert.Equal(0, _grouping.GetGroupedCollectionCount(0));
                modes.GroupMode(false);
                PlayerLoop.RunFrame();

                // Copy mode: clicking a grouped component copies its group; the paste indicator takes the group's size.
                Bounds copied = _grouping.CalculateCollectiveBounds(new List<ComponentInstance> { first, second });
                copyPaste.SetCopyPasteState(true);
                Click(ModelPart(first));
                Assert.Equal(copied.size, indicator.transform.localScale);
                PlayerLoop.RunFrame();
                Assert.True(indicator.activeSelf);

                // The grip pastes the group where the indicator stands: both models loaded anew as components,
                // placed as the originals stood around their centre, in a group of their own (the emptied first group).
                Vector3 pasteCentre = indicator.transform.position;
                Raise(_gestures, "GripFollowButtonDown");
                LayoutSceneTests.RunUntil(() => BaseComponentManager.Instance.GetComponentForInstance(4) != null && _grouping.GetGroupedCollectionCount(0) == 2);
                foreach (ComponentInstance original in new[] { first, second })
                {
                    ComponentInstance pasted = BaseComponentManager.Instance.GetComponentsInChildren<ComponentInstance>()
                        .Single(c => c.InstanceId > 2 && c.ModelId == original.ModelId);
                    Assert.Same(original.CADFile, pasted.CADFile);
                    Assert.True(Vector3.Distance(pasteCentre + original.transform.position - copied.center, pasted.transform.position) < 1e-3f);
                    Assert.Equal(original.transform.rotation, pasted.transform.rotation);
                    Assert.Equal(0, pasted.GetComponent<GroupedComponent>().GroupedIndex);
                    Assert.Equal(Color.red, pasted.GetComponent<GroupedComponent>().GetCurrentMaterialColour());
                }
                Assert.Equal(4, BaseComponentManager.Instance.GetComponentsInChildren<ComponentInstance>().Length);

                copyPaste.SetCopyPasteState(false);
                PlayerLoop.RunFrame();
                Assert.False(indicator.activeSelf);
            }
        }

        [Fact]
        public void P5_NextGroupIndexReusesEmptiedGroups()
        {
            CreateScene(Color.red);
            ComponentInstance a = Place(1, Vector3.zero);
            ComponentInstance b = Place(2, Vector3.right);
            ComponentInstance c = Place(3, Vector3.left);
            _grouping.SetupGroupedComponent(0, a.gameObject, a.Bounds);
            _grouping.SetupGroupedComponent(1, b.gameObject, b.Bounds);
            Assert.Equal(2, _grouping.GetNextGroupIndex());

            // A group left empty is offered again before a new index is taken.
            _grouping.RemoveFromCollection(a.GetComponent<GroupedComponent>());
            Assert.Equal(0, _grouping.GetNextGroupIndex());

            // A network change moves a component between groups; past the predefined colours a hue is kept per index.
            _grouping.GroupingComponent(3, 1, Vector3.zero);
            Assert.Equal(2, _grouping.GetGroupedCollectionCount(1));
            Color random = c.GetComponent<GroupedComponent>().GetCurrentMaterialColour();
            Assert.Equal(random, b.GetComponent<GroupedComponent>().GetCurrentMaterialColour());
            Assert.Equal(0.4f, random.a, 3);
        }
    }
}
