using System;
using Solrelia.Minimap;
using Solrelia.SwapComponent;
using Tallafen.ProductionLayout;
using Tests.Root;
using Tests.SolreliaJobs;
using Tests.XR;
using UnityEngine;
using Xunit;

namespace Tests.TallafenJobs
{
    /// <summary>P5: grouping mode colours the components clicked into a group, and copy takes the whole group.</summary>
    public class GroupingTests : RootScene, IDisposable
    {
        private GazeManagerDesktop _gaze;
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
            _gaze = Create<GazeManagerDesktop>("Gaze", "_fpsCamera", camera);
            _gestures = new GameObject("Gestures").AddComponent<GestureManagerDesktop>();
            Create<ComponentManager>("Components", "_resetManager", new GameObject("Reset").AddComponent<ResetComponentManager>());
            SceneWiring.Create<SwapComponentManager>("SwapComponent");

            var indicator = GameObject.CreatePrimitive(PrimitiveType.Cube);
            indicator.name = "GroupingIndicator";
            _grouping = Create<GroupingManager>("Grouping",
                "_groupingIndicator", indicator,
                "_groupingIndicatorMaterial", new Material((Shader)null) { name = "Grouping", color = new Color(1f, 1f, 1f, 0.4f) },
                "_preDefinedColours", colours);
            _behaviour = new GameObject("LayoutBehaviour").AddComponent<GroupingBehaviour>();
            UndoManager.Instance.Activate();
            PlayerLoop.RunFrame();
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

        /// <summary>The pointer rests on the object for a frame, then the trigger is pressed.</summary>
        private void Click(GameObject target)
        {
            _gaze.FocusedObjectOverride = target;
            PlayerLoop.RunFrame();
            Raise(_gestures, "PointerTriggerPressed");
        }

        [Fact]
        public void P5_ColourGroupsAndCopy()
        {
            CreateScene(Color.red, Color.green);
            ComponentInstance first = Place(1, new Vector3(0f, 0.5f, 0f));
            ComponentInstance second = Place(2, new Vector3(3f, 0.5f, 0f));

            _behaviour.EnableGrouping();
            Click(first.gameObject);
            Click(second.gameObject);

            // Both components are in the first group, shown in its colour, and each change can be undone.
            Assert.Equal(2, _grouping.GetGroupedCollectionCount(0));
            GroupedComponent grouped = second.GetComponent<GroupedComponent>();
            Assert.Equal(0, grouped.GroupedIndex);
            Assert.Equal(Color.red, grouped.GetCurrentMaterialColour());
            Assert.True(_grouping.GroupingIndicatorsVisible);
            Assert.True(UndoManager.Instance.CanUndo);

            // Clicking a member of the working group takes it out again.
            Click(second.gameObject);
            PlayerLoop.RunFrame();
            Assert.Null(second.GetComponent<GroupedComponent>());
            Assert.Equal(1, _grouping.GetGroupedCollectionCount(0));
            _behaviour.DisableGrouping();
            Assert.False(_grouping.GroupingIndicatorsVisible);

            // A fresh session starts a new group on the first ungrouped component, in the next colour.
            _behaviour.EnableGrouping();
            Click(second.gameObject);
            Assert.Equal(1, second.GetComponent<GroupedComponent>().GroupedIndex);
            Assert.Equal(Color.green, second.GetComponent<GroupedComponent>().GetCurrentMaterialColour());
            _behaviour.DisableGrouping();
            PlayerLoop.RunFrame();

            // Copy mode: clicking a grouped component copies its group; the paste indicator takes the group's size.
            var indicator = new GameObject("PasteIndicator");
            CopyPasteManager copyPaste = Create<CopyPasteManager>("CopyPaste", "_pastePlacementIndicator", indicator);
            PlayerLoop.RunFrame();
            first.gameObject.layer = LayerMask.NameToLayer("CADModel");
            copyPaste.SetCopyPasteState(true);
            Click(first.gameObject);
            Assert.Equal(Vector3.one, indicator.transform.localScale);
            PlayerLoop.RunFrame();
            Assert.True(indicator.activeSelf);
            copyPaste.SetCopyPasteState(false);
            PlayerLoop.RunFrame();
            Assert.False(indicator.activeSelf);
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
