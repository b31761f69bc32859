using System.Collections;
using UnityEngine;
using XR.CADLoad;
using XR.External;
using XR.General;

namespace Tallafen.ProductionLayout
{
    /// <summary>
    /// When activated, clicking on an object will delete it from the layout.
    /// </summary>
    public class DeleteBehaviour : MonoBehaviour
    {
        #region Private Fields
        [SerializeField] private Material boxDeleteMaterial;
        private ComponentManager _compManager;
        private System.Action _deleteAction;
        private GazeManagerDesktop _gazeManager;
        private GestureManagerDesktop _gestureManager;
        private bool _hasEvents;
        private bool _isDeleting;
        private LayoutComponent _layoutData;
        #endregion Private Fields

        #region Public Methods   
        public void DisableDelete()
        {
            if (_hasEvents == true)
            {
                _hasEvents = false;
                _gestureManager.PointerTriggerPressed -= _deleteAction;
            }

            if (_isDeleting == true)
            {
                StopDeleting();
            }
        }

        public void EnableDelete(System.Action deleteAction)
        {
            if (_hasEvents == false)
            {
                _hasEvents = true;
                // Only one handler is held at a time; further calls are ignored until
                // DisableDelete, and the hover coroutine runs only while _hasEvents is true.
                _gestureManager.PointerTriggerPressed += deleteAction;
                _deleteAction = deleteAction;
                StartCoroutine(MonitorDeleteHover());
            }
        }

        /// <summary>
        /// Sets if the delete behaviour is active. 
        /// Stops an deletion if attempting to make the behaviour inactive.
        /// </summary>
        /// <param name="isActive"></param>
        public void SetActiveState(bool isActive)
        {
            if (isActive == false)
            {
                if (_isDeleting == true)
                {
                    StopDeleting();
                }
            }
        }
        #endregion Public Methods

        #region Private Methods
        /// <summary>
        /// Monitors the gaze manager's focused object to highlight the one to be deleted
        /// </summary>
        private IEnumerator MonitorDeleteHover()
        {
            GameObject focusedObject;
            ComponentInstance compInstance = null;
            GameObject previousFocusedObject = null;

            while (_hasEvents == true)
            {
                if (_isDeleting == false)
                {
                    // Retreive what we have focused on this frame from the gaze manager
                    focusedObject = _gazeManager.FocusedObject;

                    // Check if the object is different from the previous frame, using != because this is a Unity Object
                    if (focusedObject != previousFocusedObject)
                    {
                        // Hide the older bounding box
                        if (compInstance != null)
                        {
                            // Hide the mesh
                            compInstance.HideBoundingBox();
                        }

                        // Evaluate if we are focusing on a component that we can delete
                        if (focusedObject != null)
                        {
                            // Filter out any scenery models
                            SceneryAssembly sceneryAssembly = focusedObject.GetComponentInParent<SceneryAssembly>();
                            if (sceneryAssembly != null)
                            {
                                // Allow the floor to be removed, but not the main model
                                if (sceneryAssembly.CadFile != AssemblyManager.Instance.CadFile)
                                {
                                    compInstance = ComponentInstance.EnsureComponentInstance(focusedObject, sceneryAssembly.transform);
                                }
                                else
                                {
                                    compInstance = null;
                                    // Display warning tooltip to indicate that the model can't be deleted
                                    ApplicationManager.Instance.PointerTooltip.ShowTooltip("The main layout model cannot be deleted!");
                                }
                            }
                            else
                            {
                                compInstance = focusedObject.GetComponentInParent<ComponentInstance>();
                            }

                            // Ensure that there is a one to delete
                            if (compInstance != null)
                            {
                                // Check if the component is allowed to be deleted based on its component layout data
                                _layoutData = _compManager.GetLayoutData(compInstance.gameObject);
                                // Components with no layout data count as deletable; any type
                                // other than Movable only shows its type name as a warning.
                                if (_layoutData == null || _layoutData.Type == LayoutComponent.ComponentType.Movable)
                                {
                                    // The model is deletable so we can turn on its bounding box
                                    compInstance.ShowBoundingBox(boxDeleteMaterial);
                                }
                                else
                                {
                                    // Warn the user that they shouldn't interact with this part of the model by displaying the tooltip
                                    ApplicationManager.Instance.PointerTooltip.ShowTooltip(_layoutData.Type.ToString());
                                }
                            }
                        }
                        else
                        {
                            compInstance = null;
                        }
                    }

                    // Not updated while a deletion is in progress, so the next check after it
                    // compares against the object from before.
                    previousFocusedObject = focusedObject;
                }

                yield return null;
            }

            // Hide the last bounding box once delete mode ends
            if (compInstance != null)
            {
                compInstance.HideBoundingBox();
            }
        }

        private void StopDeleting()
        {
            if (_isDeleting == true)
            {
                _isDeleting = false;
            }
        }

        #region Built-in methods
        private void OnDestroy()
        {
            if (_hasEvents == true)
            {
                // The handler is removed on destroy so the gesture manager does not call into a
                // destroyed object.
                _gestureManager.PointerTriggerPressed -= _deleteAction;
            }
        }

        private void Start()
        {
            _gazeManager = BaseGazeManager.Instance;
            _gestureManager = BaseGestureManager.Instance;
            _compManager = BaseComponentManager.Instance;
        }
        #endregion Built-in methods
        #endregion Private Methods
    }
}
