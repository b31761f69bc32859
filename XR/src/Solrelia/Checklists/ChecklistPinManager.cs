using System.Collections.Generic;
using UnityEngine;
using XR.General;
using XR.Utility;

namespace Solrelia.Checklists
{
   // Holds the pins that checklist authors place in the layout: they show while the checklist mode is
   // active. While pin placement mode is on, the trigger places the current step's pin where the user
   // points; a step's pin is shown under the container whenever the step's pin transform is set
   // (placed here or received from the host).
   public class ChecklistPinManager : MonoBehaviour
   {
      public static ChecklistPinManager Instance { get; private set; }

      [SerializeField]
      private Transform _pinContainer;
      [SerializeField]
      private GameObject _pinPrefab;

      private ChecklistsManager _checklistsManager;
      private ChecklistStep _currentStep;
      private readonly Dictionary<ChecklistStep, GameObject> _pins = new Dictionary<ChecklistStep, GameObject>();

      public bool PlacementModeActive { get; private set; }

      public void SetPinActiveStates(bool active)
      {
         if (_pinContainer == null) { return; }
         foreach (Transform pin in _pinContainer)
         {
            pin.gameObject.SetActive(active);
         }
         if (!active) { SetPlacementModeActive(false); }
      }

      public void SetPlacementModeActive(bool isActive)
      {
         PlacementModeActive = isActive;
         if (isActive)
            BaseGestureManager.Instance.PointerTriggerPressed += PlacePin;
         else
            BaseGestureManager.Instance.PointerTriggerPressed -= PlacePin;
      }

      // The pin stands on the surface pointed at, its up axis along the surface's normal.
      private void PlacePin()
      {
         BaseGazeManager gaze = BaseGazeManager.Instance;
         if (_currentStep != null && !gaze.IsOnUI && gaze.IsOnHologram)
         {
            _currentStep.SetPinTransform(gaze.Position, Quaternion.FromToRotation(Vector3.up, gaze.Normal).eulerAngles);
            SetPlacementModeActive(false);
         }
      }

      private void OnCurrentStepChanged(ChecklistStep step)
      {
         _currentStep = step;
      }

      private void OnStepEdited(ChecklistStep step)
      {
         if (step.HasPinDefinition())
         {
            if (!_pins.TryGetValue(step, out GameObject pin))
               _pins[step] = pin = Instantiate(_pinPrefab, _pinContainer);
            pin.transform.SetPositionAndRotation(step.PinPosition.ToVector3(), Quaternion.Euler(step.PinRotation.ToVector3()));
         }
      }

      private void Awake()
      {
         Instance = this;
      }

      private void Start()
      {
         _checklistsManager = ChecklistsManager.Instance;
         _checklistsManager.CurrentStepChanged += OnCurrentStepChanged;
         _checklistsManager.StepEdited += OnStepEdited;
      }

      private void OnDestroy()
      {
         _checklistsManager.CurrentStepChanged -= OnCurrentStepChanged;
         _checklistsManager.StepEdited -= OnStepEdited;
      }
   }
}
