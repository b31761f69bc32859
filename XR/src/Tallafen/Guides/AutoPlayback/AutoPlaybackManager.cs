/*
 * Drives auto playback of guide steps. As a step monitor it is told when steps load and unload,
 * collects the actions registered for the step, sorts them by type, and moves through them one
 * press at a time by rebinding the step panel's next button. Each step can store a camera position
 * and rotation in the guides data manager. When a step loads in playback mode, the player is
 * teleported there and the action list starts 0.1 seconds later. In any mode, a secondary camera
 * moves to the same pose to render a preview for the playback panel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Tallafen.Guides.UI;
using XR.External;
using UnityEngine;

namespace Tallafen.Guides.AutoPlayback
{
    /// <summary>
    /// Actions enter only through the AddToActionsThisStep overloads. A null _currentAction means
    /// the sequence for the step has not started.
    /// </summary>
    public class AutoPlaybackManager : MonoBehaviour, IStepMonitor
    {
        [Header("Playback Camera")]
        [SerializeField]
        private Camera _autoPlaybackCamera;

        [Header("Playback Panel")]
        [SerializeField]
        private AutoPlaybackPanel _playbackPanel;

        public static AutoPlaybackManager Instance { get; private set; }

        /// <summary>
        /// This wraps the live list. LoadStep replaces the list when it sorts, so a wrapper taken
        /// before that still shows the old, unsorted list.
        /// </summary>
        public ReadOnlyCollection<AutoPlaybackAction> ActionsThisStep => _actionsThisStep.AsReadOnly();
        
        public bool IsAutoPlaybackMode => _isAutoPlayback;

        public bool PlaybackAvailable => _guidesManager.DataManager.IsPlaybackAvailable;
        
        /// <summary>
        /// Checks the step StepTracker reports as current, not the id passed to LoadAStep.
        /// </summary>
        public bool PositionSetThisStep => _guidesManager.DataManager.PlaybackPositionSet(StepTracker.Instance.CurrentStep);

        private GuidesManager _guidesManager;
        private List<AutoPlaybackAction> _actionsThisStep = new List<AutoPlaybackAction>();
        private AutoPlaybackAction _currentAction;
        private Camera _mainCam;
        private RenderTexture _cameraRenderTexture;

        private bool _isAutoPlayback;

        private Vector3 _defaultCameraPosition;

        /// <summary>
        /// Does nothing unless the current step has a stored position. In playback mode it
        /// teleports the player and then starts LoadStep after a delay; the preview camera moves in
        /// either mode.
        /// </summary>
        public void LoadAStep(Guid stepId)
        {
            if(PositionSetThisStep)
            {
                var pos = _guidesManager.DataManager.GetPlaybackPosition(stepId);
                var rot = _guidesManager.DataManager.GetPlaybackRotation(stepId);

                if (IsAutoPlaybackMode)
                {
                    PositionMainCameraForStep(pos, rot);
                    // this little delay allows the ghosts to reset their transforms just before loading 
                    StartCoroutine(StepDelay(stepId));
                }

                SetCameraPreviewPosition(pos, rot);
            }
        }

        /// <summary>
        /// Clearing the list here lets the next step start empty; otherwise the old step's actions
        /// would be replayed.
        /// </summary>
        public void UnloadAStep(Guid stepId)
        {
            _currentAction = null;
            _actionsThisStep.Clear();
        }

        /// <summary>
        /// Playback mode hides the world cursor. Only switching the mode off resets the main
        /// camera's local position, to the value saved in Awake.
        /// </summary>
        public void SetAutoPlaybackModeOn(bool isOn)
        {
            _isAutoPlayback = isOn;
            
            //prevent the user from being able to move ghosts during autoplayback
            ApplicationManager.Instance.WorldCursor.gameObject.SetActive(!isOn);
            
            if(!isOn)
                Camera.main.transform.localPosition = _defaultCameraPosition;
        }

        /// <summary>
        /// Saves the pose against the current step, then moves the preview camera so the panel
        /// shows the new position.
        /// </summary>
        public void SaveAutoPlaybackPosition(Vector3 pos, Vector3 rot)
        {
            var stepId = StepTracker.Instance.CurrentStep;
            _guidesManager.DataManager.SetPlaybackPosition(stepId, pos, rot);

            SetCameraPreviewPosition(pos, rot);
        }

        public void RenderAutoPlaybackCam()
        {
            _autoPlaybackCamera.Render();
        }

        /// <summary>
        /// Runs the current action, then moves to the next one and relabels the next button for its
        /// type. Example with the sorted list [Media, Tool]: the first press shows the media and
        /// sets the button to Use Tool. The second press uses the tool and, since it is the last
        /// action, sets the button to Next Step, or End Guide on the final step.
        /// </summary>
        public void NextAction()
        {
            // Falls back to the first action when LoadStep has not set one.
            if (_currentAction == null)
                _currentAction = _actionsThisStep[0];

            _currentAction.DoAction();

            var actionIndex = _actionsThisStep.IndexOf(_currentAction);

            if (actionIndex < _actionsThisStep.Count - 1)
            {
                _currentAction = _actionsThisStep[actionIndex + 1];

                switch (_currentAction.ActionType)
                {
                    case AutoPlaybackActionType.Media:
                        GuidesUI.StepPanel.SetNextStepButtonFunction(NextAction, "View Media", true);
                        break;

                    case AutoPlaybackActionType.Selection:
                        GuidesUI.StepPanel.SetNextStepButtonFunction(NextAction, "Select Part", true);
                        break;

                    case AutoPlaybackActionType.Tool:
                        GuidesUI.StepPanel.SetNextStepButtonFunction(NextAction, "Use Tool", true);
                        break;

                    case AutoPlaybackActionType.Ghost:
                        GuidesUI.StepPanel.SetNextStepButtonFunction(NextAction, "Move Part", true);
                        break;
                }
            }
            else
            {
                if(StepTracker.Instance.IsFinalStep)
                    GuidesUI.StepPanel.SetNextStepButtonFunction(GuidesUI.Instance.ShowGuideCompletePanel, "End Guide", true);
                else
                    GuidesUI.StepPanel.SetNextStepButtonFunction(StepTracker.Instance.NextStep, "Next Step", true);
            }
        }

        /// <summary>
        /// Each overload wraps its argument in the matching action type; for a ghost, the action
        /// moves the ghost's Parent rather than the ghost itself.
        /// </summary>
        public void AddToActionsThisStep(GuidesMediaItem media)
        {
            _actionsThisStep.Add(new ShowMedia(media));
        }

        public void AddToActionsThisStep(ToolActivator tool)
        {
            _actionsThisStep.Add(new UseTool(tool));
        }

        public void AddToActionsThisStep(IGuideSelectable selectable)
        {
            _actionsThisStep.Add(new SelectPart(selectable));
        }

        public void AddToActionsThisStep(GuidesGhost ghost)
        {
            _actionsThisStep.Add(new MovePart(ghost.Parent));
        }
        
        public void SetAutoPlaybackPanelActiveState(bool active)
        {
            _playbackPanel.SetPanelIsShowing(active);
        }
        
        /// <summary>
        /// Waits 0.1 seconds of scaled time after the teleport before the action list is started.
        /// </summary>
        private IEnumerator StepDelay(Guid stepId)
        {
            yield return new WaitForSeconds(0.1f);
            LoadStep(stepId);
        }

        /// <summary>
        /// The first action's type chooses the button label. With no actions, the button goes
        /// straight to the next step or, on the final step, to the guide-complete panel.
        /// </summary>
        private void LoadStep(Guid stepId)
        {
            if (_actionsThisStep.Count > 0)
            {
                // order actions by priority
                _actionsThisStep = _actionsThisStep.OrderBy(x => (int)x.ActionType).ToList();

                switch (_actionsThisStep[0].ActionType)
                {
                    case AutoPlaybackActionType.Media:
                        GuidesUI.StepPanel.SetNextStepButtonFunction(NextAction, "View Media", true);
                        break;

                    case AutoPlaybackActionType.Selection:
                        GuidesUI.StepPanel.SetNextStepButtonFunction(NextAction, "Select Part", true);
                        break;

                    case AutoPlaybackActionType.Tool:
                        GuidesUI.StepPanel.SetNextStepButtonFunction(NextAction, "Use Tool", true);
                        break;

                    case AutoPlaybackActionType.Ghost:
                        GuidesUI.StepPanel.SetNextStepButtonFunction(NextAction, "Move Part", true);
                        break;
                }
                
                _currentAction = _actionsThisStep[0];
            }
            else
            {
                if (StepTracker.Instance.IsFinalStep)
                    GuidesUI.StepPanel.SetNextStepButtonFunction(GuidesUI.Instance.ShowGuideCompletePanel, "End Guide", true);
                else
                    GuidesUI.StepPanel.SetNextStepButtonFunction(StepTracker.Instance.NextStep, "Next Step", true);
            }
        }

        /// <summary>
        /// Converts the stored Euler angles to a quaternion for the teleport.
        /// </summary>
        private void PositionMainCameraForStep(Vector3 pos, Vector3 rot)
        {
            PlayerManager.Instance.TeleportToPoint(pos, Quaternion.Euler(rot), PlayerPositioningType.HeadPosition, true);
        }

        /// <summary>
        /// Moves the preview camera to the stored pose and binds the shared render texture to both
        /// the camera and the panel's preview image.
        /// </summary>
        private void SetCameraPreviewPosition(Vector3 pos, Vector3 rot)
        {
            _autoPlaybackCamera.transform.position = pos;
            _autoPlaybackCamera.transform.eulerAngles = rot;
            // A 384x216 texture with a 24-bit depth buffer is allocated only when none exists yet;
            // later calls reuse it.
            if (_cameraRenderTexture == null)
                _cameraRenderTexture = new RenderTexture(384, 216, 24);
            _autoPlaybackCamera.targetTexture = _cameraRenderTexture;
            _playbackPanel.PlaybackCameraPreviewImage.texture = _cameraRenderTexture;
        }
        
        /// <summary>
        /// Keeps the first instance as Instance. The main camera's local position is recorded here,
        /// before any playback teleport, as the value SetAutoPlaybackModeOn restores.
        /// </summary>
        private void Awake()
        {
            if (Instance == null)
                Instance = this;

            _defaultCameraPosition = Camera.main.transform.localPosition;
        }

        /// <summary>
        /// The other singletons are looked up in Start, after every object's Awake has run.
        /// </summary>
        private void Start()
        {
            _guidesManager = GuidesManager.Instance;
            StepTracker.Instance.StartMonitoring(this);
            
            _cameraRenderTexture = new RenderTexture(384, 216, 24);
            _autoPlaybackCamera.targetTexture = _cameraRenderTexture;
            _playbackPanel.PlaybackCameraPreviewImage.texture = _cameraRenderTexture;

            _mainCam = Camera.main;
        }

        /// <summary>
        /// Unregisters from StepTracker so this object stops getting step load and unload calls.
        /// </summary>
        private void OnDestroy()
        {
            StepTracker.Instance.StopMonitoring(this);
        }
    }

    /// <summary>
    /// Base for one step action. Each subclass constructor sets ActionType, which decides both the
    /// action's place in the sorted list and the button label shown before it.
    /// </summary>
    public abstract class AutoPlaybackAction
    {
        public AutoPlaybackActionType ActionType { get; protected set; }
        
        public int CompareTo(object obj)
        {
            return ActionType.CompareTo(obj);
        }
        
        public abstract void DoAction();
    }

    public class ShowMedia : AutoPlaybackAction
    {
        private GuidesMediaItem MediaToShow { get; }

        public ShowMedia(GuidesMediaItem mediaToShow)
        {
            ActionType = AutoPlaybackActionType.Media;
            MediaToShow = mediaToShow;
        }
        
        public override void DoAction()
        {
            MediaToShow.Maximise();
        }
    }
    
    public class UseTool : AutoPlaybackAction
    {
        private ToolActivator Activator { get; }
        
        public UseTool(ToolActivator activatorToTrigger)
        {
            ActionType = AutoPlaybackActionType.Tool;
            Activator = activatorToTrigger;
        }

        public override void DoAction()
        {
            Toolbox.Instance.UseToolForAutoPlayback(Activator);
        }
    }

    public class SelectPart : AutoPlaybackAction
    {
        private IGuideSelectable Selectable { get; }

        public SelectPart(IGuideSelectable selectable)
        {
            ActionType = AutoPlaybackActionType.Selection;
            Selectable = selectable;
        }
        
        public override void DoAction()
        {
            Selectable.Select();
        }
    }
    
    public class MovePart : AutoPlaybackAction
    {
        private GhostParent PartToMove { get; }
        
        public MovePart(GhostParent part)
        {
            ActionType = AutoPlaybackActionType.Ghost;
            PartToMove = part;
        }
        
        /// <summary>
        /// Starts the ghost parent's automatic move with the argument false.
        /// </summary>
        public override void DoAction()
        {
            PartToMove.ActivateAutoMove(false);
        }
    }
}
