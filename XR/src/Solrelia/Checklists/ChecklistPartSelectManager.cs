using System.Collections.Generic;

using UnityEngine;

using XR.General;
using XR.CADLoad;
using Tallafen.ProductionLayout;
using System.Linq;

namespace Solrelia.Checklists
{
   // This Manager Monitors Mesh Nodes That Are Selected By Checklist Authors So That They Can Be Linked To The
   // Current Step Object.
   public class ChecklistPartSelectManager : MonoBehaviour
   {
      // public variables
      public static ChecklistPartSelectManager Instance { get; private set; }

      #region Private Fields
      /// <summary>
      /// Tracks which CAD mesh nodes checklist authors link to the current step, and keeps their
      /// outline highlights in sync with that step and its status colour.
      /// </summary>
      private ChecklistsManager _checklistsManager = default;
      private GestureManagerDesktop _gestureManager = default;

      private GazeManagerDesktop _gazeManager = default;
      private BaseAudioFeedbackManager _audioFeedback = default;

      /// <summary>
      /// The current step being viewed/edited. 
      /// </summary>
      private ChecklistStep _currentStep = default;

      private int _cadModelLayer;

      private bool _hasInitialised = false;

      private bool _selectionActive = false;

      [SerializeField]
      private List<MeshNodeViewModel> _currentActiveHighlights = new List<MeshNodeViewModel>();
      #endregion

      #region Startup & Shutdown
      private void Start()
      {
         Initialise();
      }

      private void Initialise()
      {
         if (!_hasInitialised)
         {
            // Instance is assigned in Initialise rather than Awake, so it stays null until Start
            // or SetPartSelectModeActive has run.
            Instance = this;
            _checklistsManager = ChecklistsManager.Instance;
            _gestureManager = BaseGestureManager.Instance;
            _gazeManager = BaseGazeManager.Instance;
            _audioFeedback = AudioFeedbackManager.Instance;

            _checklistsManager.CurrentStepChanged += OnCurrentStepChanged;
            _checklistsManager.StepEdited += OnStepEdited;
            _checklistsManager.InterfaceStateChanged += OnCurrentModeStateChanged;
            // NameToLayer returns -1 if the layer does not exist, in which case no object can
            // match and selection never succeeds.
            _cadModelLayer = LayerMask.NameToLayer("CADModel");

            _hasInitialised = true;
         }

      }

      private void OnDestroy()
      {
         _checklistsManager.CurrentStepChanged -= OnCurrentStepChanged;
         _checklistsManager.StepEdited -= OnStepEdited;
         _checklistsManager.InterfaceStateChanged -= OnCurrentModeStateChanged;
      }
      #endregion

      #region State Control
      /// <summary>
      /// Enables/disables listener for mesh node selection when checklists are active. 
      /// 
      /// This function is not bound to Unity's Start() and OnDestroy() events and gets handled manually
      /// by the ChecklistsInterface to avoid execution order issues. 
      /// </summary>
      public void SetPartSelectModeActive(bool isActive)
      {
         Initialise();

         // Each call with true adds another handler, so repeated activation without deactivation
         // makes a single trigger press toggle the part once per handler.
         _selectionActive = isActive;
         if (isActive)
         {
            _gestureManager.PointerTriggerPressed += SelectPart; //Will only trigger on a cad model if one is visible. 
         }
         else
         {
            _gestureManager.PointerTriggerPressed -= SelectPart;
         }
      }
      #endregion // State Control

      #region Handling Part Selection & Highlight
      /// <summary>
      /// Selects the part if the user is looking at a cad model. 
      /// </summary>
      private void SelectPart()
      {
         // A step must be current, and the gaze must be on a CAD hologram and not on UI, so that a
         // click on a panel does not link a part behind it.
         if (_currentStep != null && !_gazeManager.IsOnUI && _gazeManager.IsOnHologram && _gazeManager.FocusedObject.layer == _cadModelLayer)
         {
            Vector3 focusPosition = _gazeManager.Position;
            var focusedObject = _gazeManager.FocusedObject;

            Debug.LogWarning($"Selected part with name {focusedObject.name}");

            var part = focusedObject.GetComponentInParent<MeshNodeViewModel>();
            var scenery = focusedObject.GetComponentInParent<SceneryAssembly>();
            // Parts under a scenery assembly cannot be linked, and the fail sound tells the user
            // so.
            if (part != null && scenery == null)
            {
               var componentInst = AddComponentInstanceToPart(part.gameObject);
               if (componentInst == null)
               {
                  _audioFeedback.Fail(focusPosition);
                  return;
               }
               // The instance gets an id before the Contains check, since the step's lookup relies
               // on it.
               componentInst.AssignInstanceId();

               Debug.LogWarning($"Highlighted component at {componentInst.FullPath}");

               //Adds/Removes the control highlight. 
               if (_currentStep.LinkedParts.Contains(componentInst))
               {
                  RemovePartFromStep(part, componentInst);
               }
               else
               {
                  AddPartToStep(part, componentInst);
               }

               _audioFeedback.Tap(focusPosition);
            }
            else if (scenery != null)
            {
               _audioFeedback.Fail(focusPosition);
            }
         }
      }

      /// <summary>
      /// Adds a part to the highlighter and the current step based on the focused object. 
      /// </summary>
      private void AddPartToStep(MeshNodeViewModel part, ComponentInstance instance)
      {
         if (_currentStep != null)
         {
            _currentStep.AddLinkedPart(instance); //Have the step handle id locating. 
         }

         ActiveOutlineEffects.Add(part, false);
         // _currentStep is dereferenced here without a null check, so a null step would throw even
         // though the guard above tolerates it.
         ActiveOutlineEffects.UpdateColor(part, GetHighlightColourFromStatus(_currentStep.StepStatus));

         if (!_currentActiveHighlights.Contains(part))
         {
            _currentActiveHighlights.Add(part);
         }
      }

      /// <summary>
      /// Removes a part from the current highlighter and the current step based on the focused object. 
      /// </summary>
      private void RemovePartFromStep(MeshNodeViewModel part, ComponentInstance instance)
      {
         if (_currentStep != null)
         {
            _currentStep.RemoveLinkedPart(instance);
         }

         ActiveOutlineEffects.Remove(part, false);

         if (_currentActiveHighlights.Contains(part))
         {
            _currentActiveHighlights.Remove(part);
         }
      }
      #endregion // Handling Part Selection & Highlight

      #region Assigning Instance Ids

      private ComponentInstance AddComponentInstanceToPart(GameObject focusedObject)
      {
         var sceneryManager = focusedObject.GetComponentInParent<SceneryAssembly>();
         if (sceneryManager != null)
         {
            return ComponentInstance.EnsureComponentInstance(focusedObject, sceneryManager.transform);
         }
         else
         {
            var componentInstance = focusedObject.GetComponentInParent<ComponentInstance>();
            if (componentInstance != null)
            {
               return componentInstance;
            }
         }
         return null;
      }
      #endregion

      #region Hologram & Highlight Handling 
      private void SetAllPartHighlightsActiveForStep(ChecklistStep step, bool active)
      {
         // Null parts, for example from destroyed models, are pruned before highlighting so that
         // MeshNodeVM lookups do not hit removed entries.
         step?.RemoveNullParts();

         // Unhighlight current parts
         if(_currentActiveHighlights.Count > 0)
         {
            foreach(MeshNodeViewModel mesh in _currentActiveHighlights)
            {
               ActiveOutlineEffects.Remove(mesh, false);
            }
         }
         _currentActiveHighlights.Clear();

         // Highlight parts in the step
         if (step != null && step.LinkedParts != null)
         {
            foreach (var componentInst in step.LinkedParts)
            {
               if (componentInst.MeshNodeVM != null)
               {
                  if (active)
                  {
                     ActiveOutlineEffects.Add(componentInst.MeshNodeVM, false);
                     if (!_currentActiveHighlights.Contains(componentInst.MeshNodeVM))
                     {
                        _currentActiveHighlights.Add(componentInst.MeshNodeVM);
                     }
                  }
                  else
                  {
                     ActiveOutlineEffects.Remove(componentInst.MeshNodeVM, false);
                     if (_currentActiveHighlights.Contains(componentInst.MeshNodeVM))
                     {
                        _currentActiveHighlights.Remove(componentInst.MeshNodeVM);
                     }
                  }
               }
            }
         }
      }

      /// <summary>
      /// Handles the highlighting of parts in the step automatically. 
      /// </summary>
      private void OnCurrentStepChanged(ChecklistStep currentStep)
      {
         //Remove old highlights.
         if (_currentStep != null)
         {
            // The old step is unhighlighted before the field changes, because the method relies on
            // _currentActiveHighlights, which describes the old step.
            SetAllPartHighlightsActiveForStep(_currentStep, false);
         }

         _currentStep = currentStep;
         //Apply new highlights. 
         SetAllPartHighlightsActiveForStep(_currentStep, true);
         //Set highlight color. 
         SetCurrentHighlightsColourFromStatus();
      }

      private void OnStepEdited(ChecklistStep editedStep)
      {
         if (editedStep == _currentStep)
         {
            // Edits may add or remove parts, so the whole highlight set is rebuilt rather than
            // patched.
            SetAllPartHighlightsActiveForStep(_currentStep, true);
            SetCurrentHighlightsColourFromStatus();
         }
      }

      /// <summary>
      /// Handles removing highlights when the checklists interface state changes. 
      /// </summary>
      private void OnCurrentModeStateChanged(ChecklistInterfaceState state)
      {
         switch (state)
         {
            // Only the overview hides highlights; other states leave them as they are until the
            // step changes.
            case ChecklistInterfaceState.ChecklistOverview:
               if (_currentStep != null)
               {
                  SetAllPartHighlightsActiveForStep(_currentStep, false);
               }
               break;

            default:
               break;
         }
      }

      /// <summary>
      /// Handles removing the models when they're destroyed from the layout. 
      /// </summary>
      public void OnLayoutsModelRemoved(ComponentInstance component)
      {
         if (_currentStep != null)
         {
            _currentStep.RemoveLinkedPart(component);
         }
      }

      /// <summary>
      /// Handles changing color on status change. 
      /// </summary>
      public void SetCurrentHighlightsColourFromStatus()
      {
         // This needs a current step; with a null _currentStep and any tracked highlights it
         // throws.
         foreach (var mesh in _currentActiveHighlights)
         {
            ActiveOutlineEffects.UpdateColor(mesh, GetHighlightColourFromStatus(_currentStep.StepStatus));
         }
      }

      /// <summary>
      /// Return highlight color from status. 
      /// </summary>
      private Color GetHighlightColourFromStatus(StepStatus status)
      {
         // Undefined has no indicator settings, so magenta is used as a visible fallback.
         if (status == StepStatus.Undefined)
         {
            return Color.magenta;
         }
         else
         {
            // This reads the current step's status instead of the parameter, so callers need to
            // pass that same status to get a consistent colour.
            return _checklistsManager.GetStepIndicatorSettings(_currentStep.StepStatus).Color;
         }
      }
      #endregion // Hologram & Highlight Handling 
   }
}
