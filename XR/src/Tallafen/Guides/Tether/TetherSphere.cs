using Tallafen.Guides.UI;
using Tallafen.Guides.Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XR.CADLoad;
using XR.General;

namespace Tallafen.Guides.Tether
{
    /// <summary>
    /// Marker that authors grab and place for each step; one instance only, and its position is
    /// stored per step, with Vector3.zero meaning "no marker".
    /// </summary>
    public class TetherSphere : MonoBehaviour, IStepMonitor
    {
        [SerializeField] private TetherLineBehaviour _tetherLine;
        [SerializeField] private Transform _tetherSphereObj;
        [SerializeField] private GameObject _tetherPoint;
        [SerializeField] private int _speedOfTetherMovement = 60;

        private GuidesManager _guidesManager;
        private GameObject _hitObject;
        private Vector3 _rayForward;
        private Vector3 _rayOrigin;
        private bool _hasBeenPositioned;
        private bool _pointerTriggerHeld;
        private bool _isHolding;
        private float _tetherDistance;
        private Coroutine _monitorRoutine;
        private const string TETHER_TAG = "Tether";

        public static TetherSphere Instance { get; private set; }

        public Transform TetherPoint { get { return _tetherPoint.transform; } }

        #region Step Methods
        /// <summary>
        /// Loading a step restores that step's saved marker position, or hides the marker if none
        /// was saved.
        /// </summary>
        public void LoadAStep(Guid stepId)
        {
            PositionSphere();
        }

        /// <summary>
        /// In viewing mode nothing is saved, so a viewer can never change stored positions.
        /// </summary>
        public void UnloadAStep(Guid stepId)
        {
            /// Only save the Tether position if it's active, otherwise default back to Vector3.zero
            if (_guidesManager.IsAuthorMode && _tetherSphereObj.gameObject.activeSelf)
                SaveStepTetherPosition();
        }
        #endregion

        /// <summary>
        /// Showing the marker starts a new monitoring coroutine each time it is called, replacing any
        /// earlier one, so the line and grab handling run only while the marker is visible.
        /// </summary>
        public void SetTetherSphereActiveState(bool active)
        {
            _tetherSphereObj.gameObject.SetActive(active);
            if (active) // When set to active we want to display 'Remove Tether' button in step panel, inverse for disable
            {
                SetResetTetherButtonActiveState(_guidesManager.IsAuthorMode);
                SetGenerateTetherButtonActiveState(false);

                // We want to start a coroutine that runs that will show tether lines in VR panel while we have an active tether sphere
                if (_monitorRoutine != null)
                    StopCoroutine(_monitorRoutine);
                _monitorRoutine = StartCoroutine(MonitorActiveTether());
            }
            else // When removing we want to display the 'Add Tether' button
            {
                SetResetTetherButtonActiveState(false);
                SetGenerateTetherButtonActiveState(_guidesManager.IsAuthorMode);

                _tetherLine.gameObject.SetActive(false);
                // Clearing this also ends any running MonitorActiveTether loop on its next frame.
                _hasBeenPositioned = false;
            }
        }

        /// <summary>
        /// Writing Vector3.zero marks the step as having no marker; the next Update then hides the
        /// sphere because _hasBeenPositioned is false.
        /// </summary>
        public void ResetTether()
        {
            _hasBeenPositioned = false;
            _guidesManager.DataManager.SetTetherPosition(StepTracker.Instance.CurrentStep, Vector3.zero);
            SetGenerateTetherButtonActiveState(true);
        }

        /// <summary>
        /// Tether sphere is displayed 1 metre in front of user
        /// </summary>
        public void GenerateTether()
        {
            // Camera forward is a unit vector, so this places the sphere 1 metre ahead of the
            // camera.
            _tetherSphereObj.position = Camera.main.transform.position + Camera.main.transform.forward;
            _hasBeenPositioned = true;
            SetTetherSphereActiveState(true);
            SetResetTetherButtonActiveState(true);
        }

        /// <summary>
        /// Saves tether position for showcasing and safeguarding of data.
        /// </summary>
        public void SaveStepTetherPosition()
        {
            // A hidden marker saves as Vector3.zero, which PositionSphere reads back as "no
            // marker".
            var tetherPosition = _tetherSphereObj.gameObject.activeSelf ? _tetherSphereObj.position : Vector3.zero;
            _guidesManager.DataManager.SetTetherPosition(StepTracker.Instance.CurrentStep, tetherPosition);
        }

        /// <summary>
        /// This and SetGenerateTetherButtonActiveState call each other only when turning a button
        /// on, so at most one of the two buttons is ever shown and the recursion stops after one
        /// step.
        /// </summary>
        private void SetResetTetherButtonActiveState(bool active)
        {
            GuidesUI.StepPanel.SetResetTetherButtonActive(active);
            if (active)
                SetGenerateTetherButtonActiveState(false);
        }

        private void SetGenerateTetherButtonActiveState(bool active)
        {
            GuidesUI.StepPanel.SetGenerateTetherButtonActive(active);
            if (active)
                SetResetTetherButtonActiveState(false);
        }

        /// <summary>
        /// The distance stored here stays fixed while held, so the sphere keeps its depth along the
        /// pointer ray until the pad changes it.
        /// </summary>
        private void GrabTether(RaycastHit hitInfo)
        {
            /// Ensure object can not 'disappear' if it's not positioned correctly while we move it.
            _hasBeenPositioned = true;
            _isHolding = true;
            _hitObject = hitInfo.collider.gameObject;

            Vector3 origin = PlatformHandler.IsVR ? GazeManager.Instance.Origin : BaseGazeManager.Instance.Origin;
            /// Calculate position i.e. the grab distance from the camera to the tetherball
            _tetherDistance = (_tetherSphereObj.transform.position - origin).magnitude;

            /// Disable hacked in navigation mechanic to avoid all 'titles' being read out.
           if(PlatformHandler.IsVR) GestureManager.Instance.SetNavigationEnabled(false);
        }

        private void ReleaseTether()
        {
            // The position is read and written back so the sphere stays where it was on release
            // instead of following the ray.
            Vector3 hitObjectLockPosition = _hitObject.transform.position;
            _isHolding = false;
            _hitObject.transform.position = hitObjectLockPosition;
            _hitObject = null;
            if (PlatformHandler.IsVR) GestureManager.Instance.SetNavigationEnabled(true);
        }
        private void GestureManagerTriggerUpdate(bool triggerIsDown)
        {
            _pointerTriggerHeld = triggerIsDown;
        }

        /// <summary>
        /// A saved position of exactly Vector3.zero cannot be stored as a real placement, because
        /// it is read as "unset" and the sphere falls back to _tetherPoint.
        /// </summary>
        private void PositionSphere()
        {
            _hasBeenPositioned = false;
            var tetherPos = _guidesManager.DataManager.GetTetherPosition(StepTracker.Instance.CurrentStep);
            _tetherSphereObj.transform.position = tetherPos == Vector3.zero ? _tetherPoint.transform.position : tetherPos;
            _hasBeenPositioned = tetherPos != Vector3.zero;

            /// If Tether sphere is not positioned manually then we want to display 'Add Tether'
            /// We also want to define to display a 'Remove' button to the user if they are authoring
            if (!_hasBeenPositioned || !_guidesManager.IsAuthorMode)
                SetResetTetherButtonActiveState(false);
            else if (_guidesManager.IsAuthorMode)
                SetResetTetherButtonActiveState(true);

            // This runs after the button setup, so showing the sphere shows the reset button only
            // in author mode.
            SetTetherSphereActiveState(tetherPos != Vector3.zero);
        }

        /// <summary>
        /// Define where the currently held object should move to in respect to the controller raycast hit
        /// </summary>
        private void MoveGrabbedTether()
        {
            // Example: origin (0,1,0), forward (0,0,1), distance 2 gives position (0,1,2).
            _tetherSphereObj.position = _rayOrigin + (_rayForward * _tetherDistance);
            Vector2 pointerMove = PlatformHandler.IsVR ? GestureManager.Instance.PointerTouchPadValue : BaseGestureManager.Instance.ArrowPadValue;
            if (pointerMove != Vector2.zero)
            {
                /// Allows the user to move the Tether back or away from them, this is useful to users with limited limb mobility.
                /// _speedOfTetherMovement determines the speed of the pulling or retracting movement.
                /// If the user tries to pull the Tether to far towards their position we define the limit _tetherDistance can be since using
                /// the controller as a FPS we want the user to be able to close the distance while a Tether sphere is close to them
                _tetherDistance += pointerMove.y / _speedOfTetherMovement;
                // The distance is clamped at 0 so the sphere cannot pass behind the ray origin.
                if (_tetherDistance < 0)
                    _tetherDistance = 0;
            }
        }

        /// <summary>
        /// Runs while Tether sphere is active and positioned.
        /// </summary>
        private IEnumerator MonitorActiveTether()
        {
            _tetherLine.gameObject.SetActive(true);
            do
            {
                /// Update ensuring that our line and RayOrigin are always at same position on controller 
                _rayForward = PlatformHandler.IsVR ? CustomCUIRaycaster.Instance.RayOrigin.forward : BaseGazeManager.Instance.FPSPointerManagerTransform.forward;
                _rayOrigin = PlatformHandler.IsVR ? CustomCUIRaycaster.Instance.RayOrigin.position : BaseGazeManager.Instance.FPSPointerManagerTransform.position;

                bool hit = PlatformHandler.IsVR ? CustomCUIRaycaster.Instance.IsHit : BaseGazeManager.Instance.IsHit;
                var hitInfo = PlatformHandler.IsVR ? CustomCUIRaycaster.Instance.HitInfo : BaseGazeManager.Instance.Hit;

                _tetherLine.DrawLine();

                bool hittingObject = hit && hitInfo.collider != null && hitInfo.collider.tag == TETHER_TAG;

                // Grabbing needs the pointer over a collider tagged "Tether" and the trigger down
                // while nothing is already held.
                if (_guidesManager.IsAuthorMode && hittingObject && !_isHolding && _pointerTriggerHeld)
                {
                    /// We want to grab the tether if trigger is held for longer than quick select/touch
                    GrabTether(hitInfo);
                }

                /// Holding the tether
                if (_guidesManager.IsAuthorMode && _isHolding && _pointerTriggerHeld)
                {
                    /// If a hit has been recorded and is holding (after click trigger is held) then achieve the below
                    /// otherwise return to null.
                    /// This allows users to hold the trigger and move the controller from the sphere and still grab
                    MoveGrabbedTether();
                }

                // Release happens on the first frame the trigger is up, through the event flag set
                // by GestureManagerTriggerUpdate.
                if (_guidesManager.IsAuthorMode && _isHolding && !_pointerTriggerHeld)
                {
                    /// Disable the function of grabbing the tether and display the current position as the position
                    ReleaseTether();
                }
                yield return null;
            }
            while (_tetherPoint != null && _hasBeenPositioned && _tetherSphereObj.gameObject.activeSelf);
            _tetherLine.gameObject.SetActive(false);
        }

        #region - Unity Methods -
        private void Awake()
        {
            // A second instance removes only this component, and the first instance stays the one
            // that is used.
            if (Instance != null)
            {
                Destroy(this);
                return;
            }

            Instance = this;
        }

        private void Start()
        {
            _guidesManager = GuidesManager.Instance;
            StepTracker.Instance.StartMonitoring(this);

            // Only the trigger event for the current platform is subscribed, and OnDestroy removes
            // the same one.
            if (PlatformHandler.IsVR)
                GestureManager.Instance.CustomCUIPointerTriggerStateChanged += GestureManagerTriggerUpdate;
            else
                BaseGestureManager.Instance.PointerTriggerDownStateChanged += GestureManagerTriggerUpdate;
            SetTetherSphereActiveState(false);
        }

        private void Update()
        {
            /// We want to ensure if we have not position the tether sphere that it is not displayed
            if (!_hasBeenPositioned && _tetherPoint != null && _tetherSphereObj.gameObject.activeSelf)
                SetTetherSphereActiveState(false);
        }

        private void OnDestroy()
        {
            if (PlatformHandler.IsVR)
                GestureManager.Instance.CustomCUIPointerTriggerStateChanged -= GestureManagerTriggerUpdate;
            else
                BaseGestureManager.Instance.PointerTriggerDownStateChanged -= GestureManagerTriggerUpdate;
            StepTracker.Instance.StopMonitoring(this);
        }
        #endregion
    }
}
