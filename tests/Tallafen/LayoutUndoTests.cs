using System;
using Solrelia.Minimap;
using Tallafen.ProductionLayout;
using Tests.Root;
using Tests.SolreliaJobs;
using UnityEngine;
using Xunit;

namespace Tests.TallafenJobs
{
    /// <summary>P2: layout edits are recorded in the undo manager and undone and redone through the component manager.</summary>
    public class LayoutUndoTests : RootScene, IDisposable
    {
        public new void Dispose()
        {
            UndoManager.Instance.SetIsIgnoringMoveActions(false);
            UndoManager.Instance.Deactivate();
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

        [Fact]
        public void P2_EditWithUndo()
        {
            ComponentInstance part = PlaceComponent(7);
            Assert.Same(part, BaseComponentManager.Instance.GetComponentForInstance(7));
            UndoManager undo = UndoManager.Instance;
            undo.Activate();

            // A move is recorded with the pose before it; the pose after is read on the first undo.
            undo.Add(new MoveAction(7, part.transform.localPosition, part.transform.localRotation));
            part.transform.localPosition = new Vector3(1f, 0f, 2f);
            part.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
            Assert.True(undo.CanUndo);

            undo.Undo();
            Assert.Equal(Vector3.zero, part.transform.localPosition);
            Assert.False(undo.CanUndo);
            Assert.True(undo.CanRedo);

            undo.Redo();
            Assert.Equal(new Vector3(1f, 0f, 2f), part.transform.localPosition);
            Assert.Equal(90f, part.transform.localRotation.eulerAngles.y, 3);

            // A new edit drops the redo branch.
            undo.Undo();
            undo.Add(new MoveAction(7, part.transform.localPosition, part.transform.localRotation));
            Assert.False(undo.CanRedo);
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
