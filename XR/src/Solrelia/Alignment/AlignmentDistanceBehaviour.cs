/*
 * Lets the user show or hide the distance rulers of a gazed model with the pointer trigger.
 * EnableAlignmentDistance subscribes TriggerPressed and starts a coroutine that records the gazed
 * object every frame. A press looks for a ModelRulerManager in the gazed object's parents.
 * Pressing on a different model switches the shown rulers to it, while pressing on the same model,
 * on something without rulers, or on nothing hides the current set. The class also exposes itself
 * as a singleton that hands out the ruler prefab and the layer mask.
 */
using Tallafen.ProductionLayout;
using UnityEngine;
using XR.General;
using System.Collections;
using Tallafen;

namespace Solrelia.Alignment
{
    public class AlignmentDistanceBehaviour : MonoBehaviour
    {
        //-- Properties --//
        public static AlignmentDistanceBehaviour Instance { get; private set; }

        //-- Fields --//
        [SerializeField]
        private LayerMask alignmentLayerMask;
        [SerializeField]
        private AlignmentDistanceRuler AlignmentDistanceRuler;

        private GazeManagerDesktop _gazeManager;
        private GestureManagerDesktop _gestureManager;

        /// <summary>
        /// Updated every frame by MonitorAlignDistHover and read on each trigger press.
        /// </summary>
        private GameObject _focusedObject;

        /// <summary>
        /// The manager whose rulers are currently shown, or null when none are.
        /// </summary>
        private ModelRulerManager _currentModelRulerManager;
        private bool _hasEvents;
        /// <summary>
        /// While true, a trigger press only flips this back to false instead of selecting a model.
        /// </summary>
        private bool _editingDimension;

        private ComponentInstance _grabbedInstance;

        //-- Methods --//

        public void EnableAlignmentDistance()
        {
            if (_hasEvents == false)
            {
                _hasEvents = true;
                // Rulers left from an earlier session are hidden before input is enabled.
                if (_currentModelRulerManager)
                {
                    _currentModelRulerManager.DisableRulers();
                    _currentModelRulerManager = null;
                }

                _gestureManager.PointerTriggerPressed += TriggerPressed;

                StartCoroutine(MonitorAlignDistHover());
            }
        }

        public void DisableAlignmentDistance()
        {
            if (_hasEvents)
            {
                _hasEvents = false;
                _gestureManager.PointerTriggerPressed -= TriggerPressed;

                // Passing the current manager hides its rulers and clears it; the assignment below
                // covers the same end state.
                if (_currentModelRulerManager != null)
                {
                    ToggleModelRulerManager(_currentModelRulerManager);
                    _currentModelRulerManager = null;
                }
            }
        }

        public AlignmentDistanceRuler GetDistanceRulerPrefab()
        {
            if (AlignmentDistanceRuler != null)
            {
                return AlignmentDistanceRuler;
            }
            return null;
        }

        public LayerMask GetAlignmentLayerMask()
        {
            return alignmentLayerMask;
        }

        private IEnumerator MonitorAlignDistHover()
        {
            do
            {
                // Runs at least once and stops on the first frame after _hasEvents is cleared.
                GameObject gazedObject = _gazeManager.FocusedObject;
                if (gazedObject != _focusedObject)
                {
                    _focusedObject = gazedObject;
                }
                yield return null;
            }

            while (_hasEvents);
        }

        private void TriggerPressed()
        {
            if (_editingDimension == false)
            {
                if (_focusedObject != null)
                {
                    ModelRulerManager modelRulerManager = _focusedObject.GetComponentInParent<ModelRulerManager>();
                    if (modelRulerManager != null)
                    {
                        // The ComponentInstance must be set before toggling, because
                        // ToggleModelRulerManager turns its tracking on and off.
                        _grabbedInstance = _focusedObject.GetComponentInParent<ComponentInstance>();
                        ToggleModelRulerManager(modelRulerManager);
                    }
                    else if (_currentModelRulerManager != null)
                    {
                        ToggleModelRulerManager(_currentModelRulerManager);
                    }
                }
                else if (_currentModelRulerManager != null)
                {
                    ToggleModelRulerManager(_currentModelRulerManager);
                }
            }
            else
            {
                _editingDimension = !_editingDimension;
            }
        }

        /// <summary>
        /// Sets the currentModelRulerManager or disables it if needed.
        /// </summary>
        private void ToggleModelRulerManager(ModelRulerManager modelRulerManager)
        {
            // Hiding the shown rulers is wrapped in network tracking on and off.
            if (_currentModelRulerManager != null)
            {
                _grabbedInstance.SetTracking(true);
                _currentModelRulerManager.DisableRulers();
                _grabbedInstance.SetTracking(false);
            }

            // Passing the manager that was already shown toggles it off.
            if (_currentModelRulerManager == modelRulerManager)
            {
                _currentModelRulerManager = null;
                return;
            }

            _grabbedInstance.SetTracking(true);
            // Snapping alignment is enabled on the model only around EnableRulers and disabled
            // straight after.
            AlignmentSnappingManager.Instance.EnableAlignment(modelRulerManager.gameObject);
            _currentModelRulerManager = modelRulerManager;
            _currentModelRulerManager.EnableRulers();
            AlignmentSnappingManager.Instance.DisableAlignment();
            _grabbedInstance.SetTracking(false);
        }

        private void BeginEditingDimension()
        {
            // Pairs with EndEditingDimension: trigger selection stops and tracking stays on until
            // editing ends.
            _gestureManager.PointerTriggerPressed -= TriggerPressed;
            _editingDimension = true;
            _grabbedInstance.SetTracking(true);
        }

        private void EndEditingDimension(ModelRulerManager modelRulerManager)
        {
            // Clearing the field first makes ToggleModelRulerManager treat the given manager as
            // new, so its rulers are shown again.
            _currentModelRulerManager = null;
            ToggleModelRulerManager(modelRulerManager);
            _focusedObject = null;
            _grabbedInstance.SetTracking(false);
            _gestureManager.PointerTriggerPressed += TriggerPressed;
        }

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            // The manager references are only set here, so EnableAlignmentDistance must not be
            // called before Start.
            _gazeManager = XR.General.BaseGazeManager.Instance;
            _gestureManager = XR.General.BaseGestureManager.Instance;
        }

        private void LateUpdate()
        {
        }
    }
}
