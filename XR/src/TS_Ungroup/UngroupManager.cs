/*
 * A scene-wide coordinator reached through a static Instance that is set in Awake. Enabling
 * ungroup mode subscribes to the pointer trigger and starts a coroutine that highlights the gazed
 * UngroupNode every frame; disabling unsubscribes, and the coroutine then ends. UngroupBehaviours
 * register here, which drives the ungroup toggle, and they listen to UngroupModeChanged. Undo and
 * redo find a node by name under a component instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Tallafen.ProductionLayout;
using Solrelia.InteractionMenu;
using UnityEngine;
using XR.General;

namespace TS_Ungroup
{
    /// <summary>
    /// Handles ungroup mode, hover highlighting of ungroupable nodes and undo/redo of ungrouping
    /// </summary>
    public class UngroupManager : MonoBehaviour
    {
        [SerializeField]
        private Material _boundingBoxMaterial;

        [SerializeField]
        private Material _hoveredMaterial;

        [SerializeField]
        private List<UngroupBehaviour> _ungroupBehaviours = new List<UngroupBehaviour>();

        private bool _isProcessingExperience;

        private GestureManagerDesktop _gestureManager;

        private GazeManagerDesktop _gazeManager;

        private bool _hasEvents;

        private GameObject _focusedObject;

        private UngroupBehaviour _lastFocusedUngroupBehaviour;

        private UngroupNode _focusedUngroupNode;

        public static UngroupManager Instance { get; private set; }

        public event Action<bool> UngroupModeChanged;

        public bool IsProcessing
        {
            get { return _isProcessingExperience; }
        }

        public Material BoundingBoxMaterial
        {
            get { return _boundingBoxMaterial; }
        }

        public Material HoveredMaterial
        {
            get { return _hoveredMaterial; }
        }

        /// <summary>
        /// _hasEvents stops a repeated enable from subscribing twice or starting a second hover
        /// coroutine, while the mode event still fires on every call.
        /// </summary>
        public void EnableUngroup()
        {
            if (!_hasEvents)
            {
                _hasEvents = true;
                _gestureManager.PointerTriggerPressed += UngroupFocusedNode;
                StartCoroutine(MonitorUngroupHover());
            }

            UngroupModeChanged?.Invoke(true);
        }

        public void DisableUngroup()
        {
            if (_hasEvents)
            {
                _hasEvents = false;
                _gestureManager.PointerTriggerPressed -= UngroupFocusedNode;

                // Turns the hovered node back to the plain bounding box material and hides the
                // gazed object's box.
                if (_focusedUngroupNode != null && _focusedObject != null)
                {
                    _focusedUngroupNode.SetBoundsState(false, _focusedObject);
                }
            }

            UngroupModeChanged?.Invoke(false);
        }

        public void UngroupNodeFromName(ComponentInstance instance, string nodeName)
        {
            UngroupNode node = GetChildUngroupNodeByName(instance, nodeName);

            if (node != null)
            {
                Debug.LogWarningFormat("Ungrouping Node with name {0} found in instance {1}", nodeName, instance.name);
                node.RequestNodeUngroup();
                return;
            }

            Debug.LogErrorFormat("No UngroupNode with name {0} found in instance {1}", nodeName, instance.name);
        }

        public void SetIsProcessingState(bool isProcessing)
        {
            Debug.LogWarning("In UngroupManager, setting IsProcessing to " + isProcessing.ToString());
            _isProcessingExperience = isProcessing;
        }

        public void UndoUngroup(int instanceId, string nodeName)
        {
            ComponentInstance instance = BaseComponentManager.Instance.GetComponentForInstance(instanceId);
            GetChildUngroupNodeByName(instance, nodeName).UndoUngroup();

            if (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter)
            {
                ILayoutActionListener listener = ApplicationManager.Instance.LayoutActionListener;
                if (listener != null)
                {
                    listener.UngroupComponentUndo(instanceId, nodeName);
                }
            }
        }

        /// <summary>
        /// Redo repeats the whole ungroup request, so the load callback adds a fresh undo action.
        /// </summary>
        public void RedoUngroup(int instanceId, string nodeName)
        {
            ComponentInstance instance = BaseComponentManager.Instance.GetComponentForInstance(instanceId);
            GetChildUngroupNodeByName(instance, nodeName).RequestNodeUngroup();
        }

        public void AddNewUngroupBehaviour(UngroupBehaviour newUngroupBehaviour)
        {
            _ungroupBehaviours.Add(newUngroupBehaviour);

            // This check is always true after an Add, so every registration turns the toggle on
            // again.
            if (_ungroupBehaviours.Count > 0)
            {
                MenuRowLayoutManipulate.Instance.SetUngroupModeToggleActiveState(true);
            }
        }

        public void RemoveUngroupBehaviour(UngroupBehaviour deletedBehaviour)
        {
            _ungroupBehaviours.Remove(deletedBehaviour);

            if (_ungroupBehaviours.Count < 1)
            {
                MenuRowLayoutManipulate.Instance.SetUngroupModeToggleActiveState(false);
            }
        }

        private UngroupNode GetChildUngroupNodeByName(ComponentInstance instance, string nodeName)
        {
            UngroupNode result = null;

            // Inactive children are included because an ungrouped node is deactivated and undo
            // still has to find it. The first node whose GameObject name matches is returned;
            // otherwise the result is null.
            foreach (UngroupNode node in instance.gameObject.GetComponentsInChildren<UngroupNode>(true))
            {
                if (node.name == nodeName)
                {
                    result = node;
                    break;
                }
            }

            return result;
        }

        private void UngroupFocusedNode()
        {
            if (!_gazeManager.IsOnUI && _focusedUngroupNode != null)
            {
                _focusedUngroupNode.RequestNodeUngroup();
            }
        }

        /// <summary>
        /// Losing focus reverts the previous node's highlight. Moving to a different object reverts
        /// it too, then highlights the UngroupNode on the new object or a parent. As a do-while
        /// loop it runs at least one frame and exits at the first check after _hasEvents turns
        /// false.
        /// </summary>
        private IEnumerator MonitorUngroupHover()
        {
            do
            {
                GameObject focused = _gazeManager.FocusedObject;

                if (focused == null && _focusedUngroupNode != null && _focusedObject != null)
                {
                    _focusedUngroupNode.SetBoundsState(false, _focusedObject);
                    _focusedUngroupNode = null;
                }

                if (focused != null && focused != _focusedObject)
                {
                    UngroupNode node = focused.GetComponentInParent<UngroupNode>();

                    if (_focusedUngroupNode != null && _focusedObject != null)
                    {
                        _focusedUngroupNode.SetBoundsState(false, _focusedObject);
                    }

                    if (node != null)
                    {
                        node.SetBoundsState(true, focused);
                    }

                    _focusedUngroupNode = node;
                }

                // Updated every frame, null included, so looking back at the same object after
                // looking away counts as a change.
                _focusedObject = focused;

                yield return null;
            } while (_hasEvents);
        }

        private void Awake()
        {
            Instance = this;
            _gestureManager = BaseGestureManager.Instance;
            _gazeManager = BaseGazeManager.Instance;
        }

        private void OnDestroy()
        {
            if (_hasEvents)
            {
                _gestureManager.PointerTriggerPressed -= UngroupFocusedNode;
            }
        }
    }
}
