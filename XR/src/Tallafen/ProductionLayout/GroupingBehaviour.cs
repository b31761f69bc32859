/*
 * Lets the user build groups of scene components by looking at a component and pressing the
 * pointer trigger. EnableGrouping shows the grouping visuals and starts a coroutine that runs once
 * per frame. The coroutine tracks the focused object and keeps GroupComponent subscribed to the
 * trigger only while a ComponentInstance outside any SceneryAssembly is focused. The first press
 * picks or creates the current group, and later presses add, move or remove components relative to
 * it. Each change is stored for undo and, when listeners exist, passed on to them.
 */
using System.Collections;
using UnityEngine;
using XR.General;
using TMPro;

namespace Tallafen.ProductionLayout
{
    public class GroupingBehaviour : MonoBehaviour
    {
        private GestureManagerDesktop _gestureManagerDesktop;
        private GazeManagerDesktop _gazeManagerDesktop;
        private GroupingManager _groupedManager;
        private ILayoutActionListener _actionListener;
        private GameObject _groupableObject;
        /// <summary>
        /// Group that later selections join; fixed by the first selection after grouping begins.
        /// </summary>
        private int _currentGroupCollectionIndex;
        /// <summary>
        /// True while the hover coroutine should keep looping; it also stops EnableGrouping from
        /// starting a second coroutine.
        /// </summary>
        private bool _hasEvents = false;
        /// <summary>
        /// Records whether GroupComponent is subscribed to PointerTriggerPressed, so the handler is
        /// added or removed at most once and never doubled.
        /// </summary>
        private bool _actionsCreated = false;
        /// <summary>
        /// False until the first selection of a session; DisableGrouping resets it so the next
        /// session chooses its group afresh.
        /// </summary>
        private bool _groupingBegun = false;

        private void Start()
        {
            _gestureManagerDesktop = BaseGestureManager.Instance;
            _gazeManagerDesktop = BaseGazeManager.Instance;
            _groupedManager = GroupingManager.Instance;

            if (_actionListener == null)
            {
                _actionListener = ApplicationManager.Instance.LayoutActionListener;
            }
        }

        public void EnableGrouping()
        {
            if (!_hasEvents)
            {
                _hasEvents = true;
                _groupedManager.SetGroupingVisibility(true);
                // The loop tests _hasEvents only after each yield, so after DisableGrouping it
                // still runs the rest of the current frame and ends on the next.
                StartCoroutine(MonitorHover());
            }
        }

        public void DisableGrouping()
        {
            if (_hasEvents)
            {
                _hasEvents = false;
                _groupedManager.SetGroupingVisibility(false);
                if (_actionsCreated)
                {
                    _actionsCreated = false;
                    _gestureManagerDesktop.PointerTriggerPressed -= GroupComponent;
                }
            }

            // Reset even when grouping was not enabled, so the next press always starts with a
            // first selection.
            _groupingBegun = false;
        }

        private IEnumerator MonitorHover()
        {
            GameObject previousFocusedObject = null;
            bool previousIsComponent = false;
            GameObject focusedObject;
            bool focusedIsComponent = false;
            bool componentNotFocused;
            do
            {
                componentNotFocused = false;
                focusedObject = _gazeManagerDesktop.FocusedObject;
                if (focusedObject != null)
                {
                    // Focus is only re-examined when it changes; an unchanged focus keeps the
                    // previous frame's subscription and target.
                    if (focusedObject != previousFocusedObject)
                    {
                        // Anything under a SceneryAssembly is excluded, even if a
                        // ComponentInstance is also among its parents.
                        if (focusedObject.GetComponentInParent<SceneryAssembly>() == false)
                        {
                            var comp = focusedObject.GetComponentInParent<ComponentInstance>();
                            if (comp)
                            {
                                focusedIsComponent = true;
                                // The component's own GameObject is stored, so pointing at a child
                                // mesh still targets the whole component.
                                _groupableObject = comp.gameObject;
                                if (!_actionsCreated)
                                {
                                    _actionsCreated = true;
                                    _gestureManagerDesktop.PointerTriggerPressed += GroupComponent;
                                }
                            }
                            else
                            {
                                componentNotFocused = true;
                            }
                        }
                        else
                        {
                            componentNotFocused = true;
                        }
                    }
                    else
                    {
                        focusedIsComponent = previousIsComponent;
                    }
                }
                else
                {
                    componentNotFocused = true;
                }

                // With no valid component focused, the target is cleared and the handler
                // unsubscribed, so a trigger press then does nothing.
                if (componentNotFocused)
                {
                    _groupableObject = null;
                    if (_actionsCreated)
                    {
                        _actionsCreated = false;
                        _gestureManagerDesktop.PointerTriggerPressed -= GroupComponent;
                    }
                }

                previousFocusedObject = focusedObject;
                previousIsComponent = focusedIsComponent;
                focusedIsComponent = false;
                yield return null;
            } while (_hasEvents);
        }

        private void GroupComponent()
        {
            // Presses made while pointing at UI are ignored.
            if (_gazeManagerDesktop.IsOnUI)
            {
                return;
            }

            if (_groupableObject)
            {
                ComponentInstance componentInstance = _groupableObject.GetComponent<ComponentInstance>();
                // A component shown through an alternative model is grouped as its original
                // component's instance.
                if (componentInstance.AlternativeComponentModel != null)
                {
                    componentInstance = componentInstance.AlternativeComponentModel.OriginalComponentModel
                        .ComponentInstance;
                }

                GroupedComponent groupedComp = componentInstance.GetComponent<GroupedComponent>();
                GroupingAction groupAction = null;
                bool removeComponentFromGroup = false;
                
                if (!_groupingBegun) // This is the first selection the user has made
                {
                    // An already grouped component makes its group the current one; this creates
                    // no undo action.
                    if (groupedComp)
                    {
                        _currentGroupCollectionIndex = groupedComp.GroupedIndex;
                    }
                    else
                    {
                        _currentGroupCollectionIndex = _groupedManager.GetNextGroupIndex();
                        _groupedManager.SetupGroupedComponent(_currentGroupCollectionIndex,
                            componentInstance.gameObject, componentInstance.Bounds);
                        groupAction =
                            new GroupingAction(componentInstance, -1, _currentGroupCollectionIndex);
                    }

                    _groupingBegun = true;
                }
                else // Update the grouping based on the selected component
                {
                    if (groupedComp) // Component is already grouped
                    {
                        // If component is in current grouping, remove it from grouping, else add it to current grouping
                        if (groupedComp.GroupedIndex == _currentGroupCollectionIndex)
                        {
                            _groupedManager.RemoveFromCollection(groupedComp);
                            // The old index is captured in the action before the GroupedComponent
                            // is destroyed.
                            groupAction = new GroupingAction(componentInstance, groupedComp.GroupedIndex,
                                -1);
                            Destroy(groupedComp);
                            removeComponentFromGroup = true;
                        }
                        else
                        {
                            groupAction = new GroupingAction(componentInstance, groupedComp.GroupedIndex,
                                _currentGroupCollectionIndex);
                            _groupedManager.ChangeGroupedCollection(groupedComp, _currentGroupCollectionIndex);
                        }
                    }
                    else // Component is not already grouped
                    {
                        _groupedManager.SetupGroupedComponent(_currentGroupCollectionIndex,
                            componentInstance.gameObject, componentInstance.Bounds);
                        groupAction = new GroupingAction(componentInstance, -1, _currentGroupCollectionIndex);
                    }
                }

                // The action is null only when the first selection adopted an existing group.
                if (groupAction != null)
                {
                    if (_actionListener != null)
                    {
                        // The current group's material colour is sent as an RGB vector without
                        // alpha; removals still send it, with -1 as the group index.
                        var color = _groupedManager.GetMaterial(_currentGroupCollectionIndex, null).color;
                        _actionListener.GroupComponent(componentInstance.InstanceId, removeComponentFromGroup ? -1 : _currentGroupCollectionIndex, new Vector3(color.r, color.g, color.b));
                    }
                    
                    // Undo is recorded whether or not the layout listener exists; networking the
                    // undo entry only happens when an undo listener is set.
                    UndoManager.Instance.Add(groupAction);
                    if (ApplicationManager.Instance.UndoActionListener != null)
                    {
                        groupAction.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);
                    }
                }
            }
        }
    }
}
