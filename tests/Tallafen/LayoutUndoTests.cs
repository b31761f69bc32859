using System;
using System.IO;
using Solrelia.Minimap;
using Tallafen.ProductionLayout;
using Tests.Root;
using Tests.SolreliaJobs;
using Tests.XR;
using UnityEngine;
using XR.External;
using XR.General;
using Xunit;

namespace Tests.TallafenJobs
{
    /// <summary>
    /// P2 from the layout behaviour's handlers in the layout scene: a component deleted, locked and grabbed, each
    /// undone (and the delete redone) from the undo buttons; then the undo manager's rules for moves and its inactive state.
    /// </summary>
    public class LayoutUndoTests : RootScene, IDisposable
    {
        public new void Dispose()
        {
            UndoManager.Instance.SetIsIgnoringMoveActions(false);
            UndoManager.Instance.Deactivate();
            GroupingManager.Instance = null;
            base.Dispose();
        }

        private static ComponentInstance PlaceComponent(int instanceId)
        {
            MinimapTests.CreateMinimap(out MinimapManager _, out Camera _);
            var components = Create<ComponentManager>("Components",
                "_resetManager", new GameObject("Reset").AddComponent<ResetComponentManager>());
            var part = new GameObject("Part");
            part.transform.SetParent(components.transform, false);
            ComponentInstance instance = part.AddComponent<ComponentInstance>();
            instance.SetReferences(instanceId, Guid.NewGuid(), null);
            return instance;
        }

        /// <summary>The user looks at the part for a frame, then presses (and holds) the trigger.</summary>
        private static void Click(Component part)
        {
            CoreUIScene.LookAt(part.gameObject);
            Raise(BaseGestureManager.Instance, "PointerTriggerPressed");
            PlayerLoop.RunFrame();
        }

        private static ComponentInstance Placed(int instanceId)
        {
            ComponentInstance placed = null;
            XRTestServer.RunUntil(() => (placed = BaseComponentManager.Instance.GetComponentForInstance(instanceId)) != null);
            return placed;
        }

        [Fact]
        public void P2_EditWithUndo()
        {
            using (var scene = new LayoutSceneTests())
            {
                // The layout scene opened on the server's layout; its second component stands at (2, 0, 0).
                scene.OpenLayout();
                ComponentInstance cloud = Placed(2);
                BaseGestureManager gestures = BaseGestureManager.Instance;

                // Delete mode: the part under the pointer is removed when the trigger is pressed.
                scene.Behaviour.DeleteMode(true);
                Click(cloud);
                Assert.Null(BaseComponentManager.Instance.GetComponentForInstance(2));
                scene.Behaviour.DeleteMode(false);

                // Undo loads it again where it stood; redo removes it again, and undo brings it back.
                Raise(gestures, "HideButtonPressed");
                Assert.Equal(new Vector3(2f, 0f, 0f), Placed(2).transform.localPosition);
                Raise(gestures, "ShowButtonPressed");
                PlayerLoop.RunFrame();
                Assert.Null(BaseComponentManager.Instance.GetComponentForInstance(2));
                Raise(gestures, "HideButtonPressed");
                cloud = Placed(2);

                // Lock mode: the part clicked is locked, and undo unlocks it.
                scene.Behaviour.LockMode(true);
                Click(cloud);
                Assert.Equal(LayoutComponent.ComponentType.Locked, BaseComponentManager.Instance.GetLayoutDataById(2).Type);
                Raise(gestures, "HideButtonPressed");
                Assert.Equal(LayoutComponent.ComponentType.Movable, BaseComponentManager.Instance.GetLayoutDataById(2).Type);
                scene.Behaviour.LockMode(false);

                // Grab mode (the scene's grouping manager and the behaviour's grab behaviour): the part held by the
                // trigger follows the pointer 3 m forward; undo puts it back.
                Create<GroupingManager>("Grouping", "_groupingIndicator", GameObject.CreatePrimitive(PrimitiveType.Cube));
                SceneWiring.Set(scene.Behaviour, "grabBehaviour", CoreUIScene.Wired<GrabBehaviour>("Grab", 1));
                PlayerLoop.RunFrame();
                scene.Behaviour.GrabMode(true);
                Click(cloud);
                BaseGazeManager.Instance.FPSPointerManagerTransform.position += new Vector3(0f, 0f, 3f);
                PlayerLoop.RunFrame();
                Raise(gestures, "PointerTriggerReleased");
                PlayerLoop.RunFrame();
                Assert.Equal(new Vector3(2f, 0f, 3f), cloud.transform.localPosition);
                Raise(gestures, "HideButtonPressed");
                Assert.Equal(new Vector3(2f, 0f, 0f), cloud.transform.localPosition);
            }
        }

        /// <summary>The layout scene opened with the scene's grouping manager and the behaviour's grab behaviour, in grab mode.</summary>
        private static void GrabMode(LayoutSceneTests scene)
        {
            scene.OpenLayout();
            Create<GroupingManager>("Grouping", "_groupingIndicator", GameObject.CreatePrimitive(PrimitiveType.Cube));
            SceneWiring.Set(scene.Behaviour, "grabBehaviour", CoreUIScene.Wired<GrabBehaviour>("Grab", 1));
            PlayerLoop.RunFrame();
            scene.Behaviour.GrabMode(true);
        }

        /// <summary>The up arrow pressed.</summary>
        private static void PressUp()
        {
            SceneWiring.Set(BaseGestureManager.Instance, "<ArrowPadValue>k__BackingField", new Vector2(0f, 1f));
            Raise(BaseGestureManager.Instance, "ArrowPadPressedDown");
        }

        /// <summary>A part placed while authoring: three pieces, two of them in a sub-assembly.</summary>
        private static void SplitPart(out GameObject alone, out GameObject first, out GameObject second)
        {
            int layer = LayerMask.NameToLayer("CADModel");
            var root = new GameObject("Part");
            var sub = new GameObject("SubAssembly");
            sub.transform.SetParent(root.transform, false);
            GameObject Piece(string name, Transform parent, float x)
            {
                GameObject piece = GameObject.CreatePrimitive(PrimitiveType.Cube);
                piece.name = name;
                piece.layer = layer;
                piece.transform.SetParent(parent, false);
                piece.transform.localPosition = new Vector3(x, 0f, 0f);
                return piece;
            }
            alone = Piece("Alone", root.transform, -2f);
            first = Piece("First", sub.transform, 0f);
            second = Piece("Second", sub.transform, 2f);
            root.transform.SetParent(BaseComponentManager.Instance.transform, false);
            root.transform.localPosition = new Vector3(0f, 0f, 20f);
            root.AddComponent<global::XR.CADLoad.MeshNodeViewModel>();
            root.AddComponent<ComponentInstance>();
        }

        /// <summary>While authoring, a part held by the trigger and let go over it: the up arrow still widens the hovered piece to its sub-assembly.</summary>
        [Fact]
        public void P2_HierarchySelectionAfterGrip()
        {
            using (var scene = new LayoutSceneTests())
            {
                ExperienceData.Experience = null;
                GrabMode(scene);
                SplitPart(out GameObject alone, out GameObject first, out GameObject second);
                BaseGestureManager gestures = BaseGestureManager.Instance;

                Click(alone.transform);
                BaseGazeManager.Instance.FPSPointerManagerTransform.position += new Vector3(0f, 0f, 1f);
                PlayerLoop.RunFrame();
                Raise(gestures, "PointerTriggerReleased");
                PlayerLoop.RunFrame();

                CoreUIScene.LookAt(first);
                PressUp();
                ComponentInstance widened = second.GetComponent<ComponentInstance>();
                Assert.True(widened != null && widened.IsBoundingBoxShowing);
            }
        }

        /// <summary>Multi-select turned on over a scenery piece, then the pointer moved off the scenery: the up arrow there does nothing.</summary>
        [Fact]
        public void P2_MultiSelectTurnedOnOverScenery()
        {
            using (var scene = new LayoutSceneTests())
            {
                GrabMode(scene);
                var scenery = new GameObject("Scenery").AddComponent<SceneryAssembly>();
                scenery.transform.SetParent(BaseComponentManager.Instance.transform, false);
                scenery.transform.localPosition = new Vector3(0f, 0f, 20f);
                GameObject piece = GameObject.CreatePrimitive(PrimitiveType.Cube);
                piece.transform.SetParent(scenery.transform, false);

                CoreUIScene.LookAt(piece);
                scene.Behaviour.MultiSelectMode(true);
                BaseGazeManager.Instance.FPSPointerManagerTransform.rotation = Quaternion.LookRotation(Vector3.up);
                PlayerLoop.RunFrame();
                Assert.Null(Record.Exception(PressUp));
            }
        }

        [Fact]
        public void P2_MoveUndoneRedoneAndDroppedByNewEdit()
        {
            ComponentInstance part = PlaceComponent(7);
            UndoManager undo = UndoManager.Instance;
            undo.Activate();

            // A move is recorded with the pose before it; the pose after is read on the first undo.
            undo.Add(new MoveAction(7, part.transform.localPosition, part.transform.localRotation));
            part.transform.localPosition = new Vector3(1f, 0f, 2f);
            part.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
            undo.Undo();
            Assert.Equal(Vector3.zero, part.transform.localPosition);
            Assert.True(undo.CanRedo);
            undo.Redo();
            Assert.Equal(new Vector3(1f, 0f, 2f), part.transform.localPosition);
            Assert.Equal(90f, part.transform.localRotation.eulerAngles.y, 3);

            // A new edit drops the redo branch.
            undo.Undo();
            undo.Add(new MoveAction(7, part.transform.localPosition, part.transform.localRotation));
            Assert.False(undo.CanRedo);
        }

        /// <summary>A MoveMulti payload of one pose pair, as its sender writes it.</summary>
        private static void WriteMoveMulti(BinaryWriter writer, int instanceId, Vector3 from, Vector3 to)
        {
            writer.Write((short)instanceId);
            writer.Write((short)1);
            foreach (float f in new[] { from.x, from.y, from.z, 0f, 0f, 0f, 1f, to.x, to.y, to.z, 0f, 0f, 0f, 1f }) writer.Write(f);
        }

        [Fact]
        public void P2_PeerHistoryReplayedAndMoveMultiReceived()
        {
            using (var scene = new LayoutSceneTests())
            {
                // The layout scene with the session's networked layout and undo behaviours; its second component stands at (2, 0, 0).
                scene.OpenLayout();
                ComponentInstance part = Placed(2);
                UndoManager undo = UndoManager.Instance;
                Create<NetworkedLayoutBehaviour>("NetworkedLayout");
                var networked = Create<NetworkedUndoBehaviour>("Undo");
                networked.SetActionHandler(undo);

                // A joiner's state: no undo entries, and a redo stack of a point cloud added and the part moved to (2, 0, 3).
                var state = new MemoryStream();
                var writer = new BinaryWriter(state);
                writer.Write((short)0);
                writer.Write((short)2);
                writer.Write((byte)NetworkedUndoBehaviour.UndoActionType.AddPointCloud);
                writer.Write((short)5);
                writer.Write(Guid.NewGuid().ToByteArray());
                writer.Write((short)1);
                writer.Write((byte)NetworkedUndoBehaviour.UndoActionType.MoveMulti);
                WriteMoveMulti(writer, 2, new Vector3(2f, 0f, 0f), new Vector3(2f, 0f, 3f));
                networked.SetState(state.ToArray());
                PlayerLoop.RunFrame();
                Assert.False(undo.CanUndo);
                undo.Redo();
                Assert.Equal(new Vector3(2f, 0f, 3f), part.transform.localPosition);

                // A peer's MoveMulti arriving live back to (2, 0, 0) is undone and redone here.
                state = new MemoryStream();
                WriteMoveMulti(new BinaryWriter(state), 2, new Vector3(2f, 0f, 3f), new Vector3(2f, 0f, 0f));
                networked.PerformByteArrayAction(0, (int)NetworkedUndoBehaviour.UndoActionType.MoveMulti, state.ToArray());
                part.transform.localPosition = new Vector3(2f, 0f, 0f);
                undo.Undo();
                Assert.Equal(new Vector3(2f, 0f, 3f), part.transform.localPosition);
                undo.Redo();
                Assert.Equal(new Vector3(2f, 0f, 0f), part.transform.localPosition);
            }
        }

        [Fact]
        public void P2_IgnoredMovesAndInactiveHistory()
        {
            PlaceComponent(8);
            UndoManager undo = UndoManager.Instance;

            // Component manipulation analysis turns move recording off.
            undo.Activate();
            undo.SetIsIgnoringMoveActions(true);
            undo.Add(new MoveAction(8, Vector3.zero, Quaternion.identity));
            Assert.False(undo.CanUndo);
            undo.SetIsIgnoringMoveActions(false);

            // Deactivating wipes the history; while inactive nothing can be undone.
            undo.Add(new MoveAction(8, Vector3.zero, Quaternion.identity));
            Assert.True(undo.CanUndo);
            undo.Deactivate();
            Assert.False(undo.CanUndo);
            undo.Add(new MoveAction(8, Vector3.zero, Quaternion.identity));
            Assert.False(undo.CanUndo);
        }
    }
}
