/*
 * Undo entry for moving a component between groups, where -1 means no group. It keeps the instance
 * id, and Redo, Undo and the network step each look the component up again through UndoManager by
 * that id. Redo goes from the previous index to the new one and Undo goes back: both indices set
 * means a move between collections, only the source set means removing the GroupedComponent, only
 * the target set means building a new one through GroupingManager. Each applied change is then
 * reported to the layout action listener with the group colour.
 */
using UnityEngine;

using XR.CADLoad;

namespace Tallafen.ProductionLayout
{
    public class GroupingAction : IUndoAction
    {
        private GroupingManager _groupedManager;
        private ComponentInstance _componentInstance;
        private ILayoutActionListener _actionListener;
        private int _instanceId;

        private int _previousGroupIndex = -1;
        private int _newGroupIndex = -1;

        public GroupingAction(ComponentInstance componentInstance, int previousGroupIndex, int newGroupIndex)
        {
            _groupedManager = GroupingManager.Instance;
            _componentInstance = componentInstance;

            _previousGroupIndex = previousGroupIndex;
            _newGroupIndex = newGroupIndex;
            // A null component instance is stored as id -1.
            _instanceId = componentInstance != null ? componentInstance.InstanceId : -1;

            _actionListener = ApplicationManager.Instance.LayoutActionListener;
        }

        public void Redo()
        {
            // Fetched by id so the action works on whichever object now carries that id, such as
            // one re-created with the same instance id by undoing a delete.
            _componentInstance = UndoManager.Instance.GetTransform(_instanceId).GetComponent<ComponentInstance>();

            if (_previousGroupIndex != -1)
            {
                GroupedComponent groupedComponent = null;

                if (_newGroupIndex != -1)
                {
                    groupedComponent = _componentInstance.GetComponent<GroupedComponent>();
                    _groupedManager.ChangeGroupedCollection(groupedComponent, _newGroupIndex);

                    NetworkAction(_newGroupIndex);
                }
                else
                {
                    groupedComponent = _componentInstance.GetComponent<GroupedComponent>();
                    // Destroying the GroupedComponent fires its OnDestroy callback, which
                    // GroupingManager sets to RemoveFromCollection, so the collection is updated
                    // without a direct call here.
                    UnityEngine.Object.Destroy(groupedComponent);

                    NetworkAction(-1);
                }
            }
            else if (_newGroupIndex != -1)
            {
                // Only the target is set, so a new GroupedComponent and indicator are built and
                // sized to the component's Bounds.
                _groupedManager.SetupGroupedComponent(_newGroupIndex, _componentInstance.gameObject, _componentInstance.Bounds);
                NetworkAction(_newGroupIndex);
            }
        }

        public void Undo()
        {
            _componentInstance = UndoManager.Instance.GetTransform(_instanceId).GetComponent<ComponentInstance>();

            if (_newGroupIndex != -1)
            {
                GroupedComponent groupedComponent = null;

                if (_previousGroupIndex != -1)
                {
                    groupedComponent = _componentInstance.GetComponent<GroupedComponent>();
                    _groupedManager.ChangeGroupedCollection(groupedComponent, _previousGroupIndex);

                    NetworkAction(_previousGroupIndex);
                }
                else
                {
                    groupedComponent = _componentInstance.GetComponent<GroupedComponent>();
                    UnityEngine.Object.Destroy(groupedComponent);

                    NetworkAction(-1);
                }
            }
            else if (_previousGroupIndex != -1)
            {
                _groupedManager.SetupGroupedComponent(_previousGroupIndex, _componentInstance.gameObject, _componentInstance.Bounds);
                NetworkAction(_previousGroupIndex);
            }
        }

        public void NetworkUndoAction(IUndoActionListener undoActionListener)
        {
            // Sends the id and both indices so a listener can replay the same change.
            undoActionListener.Group(_instanceId, _previousGroupIndex, _newGroupIndex);
        }

        private void NetworkAction(int newGroupIndex)
        {
            // With no listener set, nothing is sent and no lookup is made.
            if (_actionListener != null)
            {
                _componentInstance = UndoManager.Instance.GetTransform(_instanceId).GetComponent<ComponentInstance>();
                GroupedComponent groupedComponent = _componentInstance.GetComponent<GroupedComponent>();

                // White is sent when no GroupedComponent is found on the object.
                Color indicatorColour = new Color(1, 1, 1);

                if (groupedComponent != null)
                {
                    indicatorColour = groupedComponent.GetCurrentMaterialColour();
                }

                // The colour travels as a Vector3 of red, green and blue; alpha is not sent.
                _actionListener.GroupComponent(_componentInstance.InstanceId, newGroupIndex, new Vector3(indicatorColour.r, indicatorColour.g, indicatorColour.b));
            }
        }
    }
}
