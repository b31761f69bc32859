/*
 * Represents a place in a guide step where a given tool must be used. It can be linked to a ghost
 * whose parent starts moving automatically when the activator is used. It is set up once by
 * InitialiseFromData or InitialiseAsNew, which pair it with the data manager and start step
 * tracking. After that it follows the step cycle: LoadAStep reads the active state and pose for a
 * step, and UnloadAStep saves and hides it. Visibility depends on platform, mode and difficulty.
 * While it is active in author mode with a linked ghost, a two-point line from the activator to
 * the ghost parent's bounding box is redrawn every frame.
 */
using System;
using System.Collections;
using Tallafen.ProductionLayout;
using Tallafen.Guides.UI;
using DalvoNia;
using UnityEngine;

namespace Tallafen.Guides
{
    public class ToolActivator : GuidesObject
    {
        [SerializeField] private GameObject _toolObject;
        [SerializeField] private ActivatorType _activatorType;
        [SerializeField] private Sprite _toolSprite;
        [SerializeField] private Transform _toolTransform;
        [SerializeField] private LineRenderer _automoverLineRenderer;
        [Header("RE Only"), SerializeField] private GameObject _hiddenToolIndicator;
        
        private OutlineExt _outline;
        private GuidesGhost _linkedGhost;

        public Guid Id => DataManager.GetToolId(this); // Load from data
        public ActivatorType Type => _activatorType;
        public Sprite ToolSprite => _toolSprite;
        public bool HasBeenActivated { get; private set; }
        public bool HasLinkedGhost => _linkedGhost != null;
        public GuidesGhost LinkedGhost => _linkedGhost;
        /// <summary>
        /// Created lazily: the first read adds an OutlineExt to the active transform's GameObject,
        /// and later reads return that same component. Before an active transform exists it returns
        /// null.
        /// </summary>
        public OutlineExt Outline
        {
            get
            {
                if (_outline == null && ActiveTransform != null)
                {
                    _outline = ActiveTransform.gameObject.AddComponent<OutlineExt>();
                }
                return _outline;
            }
        }


        public override void SetActiveState(bool active)
        {
            // IsCurrentlyActive is set first because SetLineRendererActiveState and
            // MonitorLineRenderer both test it.
            IsCurrentlyActive = active;
            SetToolObjectVisibility(active);
            if (active)
            {
                // The line is requested only when a ghost is linked and the guide is in author
                // mode.
                SetLineRendererActiveState(_linkedGhost && _guidesManager.IsAuthorMode);
                GuidesUI.StepPanel.SetToolPanelButtonActive(true);
            }
            else
            {
                _automoverLineRenderer.enabled = false;
            }
            // The actions panel is rewritten on both activation and deactivation.
            GuidesUI.StepPanel.WriteActionsRequiredPanel();
        }

        public override void Delete()
        {
            if (_linkedGhost)
            {
                // Before the base deletion runs, the linked ghost is returned to the normal ghost
                // type so it is no longer marked as tied to this activator.
                _linkedGhost.SetType(GhostType.Normal, false);
            }
            base.Delete();
        }

        public override void SaveData(Guid stepId)
        {
            // Only author mode writes the step's position and Euler angles. In other modes the
            // stored data stays unchanged.
            if (_guidesManager.IsAuthorMode)
            {
                DataManager.SaveGuideObjectDataOnStep(this, stepId, ActiveTransform.position, ActiveTransform.eulerAngles);
            }
        }

        public override void SetName(string name)
        {
        }
        
        public override void LoadAStep(Guid stepId)
        {
            // The active state is applied before the pose is read. HasBeenActivated is reset on
            // every load, so activation from an earlier step does not carry over.
            SetActiveState(DataManager.GetActiveState(this, stepId));
            ActiveTransform.position = DataManager.GetPosition(this, stepId);
            ActiveTransform.eulerAngles = DataManager.GetRotation(this, stepId);
            HasBeenActivated = false;
            if (IsCurrentlyActive)
            {
                // Only activators that are active in this step are handed to the progress tracker.
                _guidesManager.ProgressTracker.AddToToolActivatorsThisStep(this);
            }
        }
        public override void UnloadAStep(Guid stepId)
        {
            // Saving comes before hiding because SaveData reads the current transform.
            SaveData(stepId);
            SetActiveState(false);
        }

        public void InitialiseFromData(ActivatorType type, int instanceIndex)
        {
            ObjectType = GuideObjectType.ToolActivator;
            // Here pairing happens before the type is assigned. InitialiseAsNew sets the type
            // first because CreateNewToolData takes it.
            DataManager.PairWithData(this, instanceIndex);
            _activatorType = type;
            SetActiveTransform(_toolTransform);
            OriginalRotation = ActiveTransform.rotation;
            Name = _activatorType.ToString();
            Thumbnail = Toolbox.Instance.ToolSprite(_activatorType);
            HasBeenActivated = false;
                    
            CompInstance = ComponentInstance.EnsureComponentInstance(ActiveTransform.gameObject, ActiveTransform);
            // Bounds.size is converted into the active transform's local space. For example, with
            // a uniform scale of 2, a world size of 0.2 becomes 0.1.
            CompInstance.SetBoundingBox(Bounds.center, ActiveTransform.InverseTransformVector(Bounds.size));
            
            _stepTracker.StartMonitoring(this);
            // Activators loaded from data start hidden until a step switches them on.
            SetActiveState(false);
        }
        public void InitialiseAsNew(ActivatorType type)
        {
            ObjectType = GuideObjectType.ToolActivator;
            _activatorType = type;
            DataManager.CreateNewToolData(this, type);
            SetActiveTransform(_toolTransform);
            OriginalRotation = ActiveTransform.rotation;
            Name = _activatorType.ToString();
            Thumbnail = Toolbox.Instance.ToolSprite(_activatorType);
            HasBeenActivated = false;
            CompInstance = ComponentInstance.EnsureComponentInstance(ActiveTransform.gameObject, ActiveTransform);
            CompInstance.SetBoundingBox(Bounds.center, ActiveTransform.InverseTransformVector(Bounds.size));
            // New activators are placed 0.3 units in front of the main camera and start active.
            ActiveTransform.position = Camera.main.transform.position + Camera.main.transform.forward * 0.3f;
            
            _stepTracker.StartMonitoring(this);
            SetActiveState(true);
        }

        public void LinkAutomover(GuidesGhost ghost)
        {
            _linkedGhost = ghost;
            foreach (var rend in GetComponentsInChildren<Renderer>())
            {
                // Reading renderer.material returns a per-renderer instance, which is why the
                // compared name carries the " (Instance)" suffix. Renderers with that material
                // keep it, and all others get the linked-activator material.
                if (rend.material.name != "ShapeMat-Orange (Instance)")
                {
                    rend.material = Toolbox.Instance.LinkedToolActivatorMat;
                }
            }

            // The line appears only if the activator is currently active, because
            // SetLineRendererActiveState checks that first.
            SetLineRendererActiveState(true);
        }

        public bool CanBeActivatedBy(GuidesTool tool)
        {
            // The clockwise and anticlockwise variants accept the same screwdriver. Any activator
            // type not listed here accepts no tool.
            switch (_activatorType)
            {
                case ActivatorType.FlatScrewdriverClockwise:
                case ActivatorType.FlatScrewdriverAntiClockwise:
                    return tool == GuidesTool.FlatScrewdriver;
                case ActivatorType.PhillipsScrewdriverClockwise:
                case ActivatorType.PhillipsScrewdriverAntiClockwise:
                    return tool == GuidesTool.PhillipsScrewdriver;
                case ActivatorType.Combiwrench:
                    return tool == GuidesTool.Combiwrench;
                case ActivatorType.Cloth:
                    return tool == GuidesTool.Cloth;
                case ActivatorType.Pliers:
                    return tool == GuidesTool.Pliers;
                case ActivatorType.PistolGun:
                    return tool == GuidesTool.PistolGun;
                case ActivatorType.AdjustableWrench:
                    return tool == GuidesTool.AdjustableWrench;
                default:
                    return false;
            }
        }
        
        public void Activate(bool activateAutoMove = true)
        {
            HasBeenActivated = true;
            // Passing false marks the activator as used without starting the linked ghost's
            // automatic move.
            if (_linkedGhost && activateAutoMove)
            {
                _linkedGhost.Parent.ActivateAutoMove(true);
            }
            GuidesUI.StepPanel.WriteActionsRequiredPanel();
        }

        private void SetLineRendererActiveState(bool active)
        {
            // With no linked ghost, or while inactive, this does nothing and leaves the renderer's
            // enabled state as it was.
            if (_linkedGhost && IsCurrentlyActive)
            {
                _automoverLineRenderer.startWidth = 0.01f;
                _automoverLineRenderer.endWidth = 0.01f;
                _automoverLineRenderer.SetPosition(0, ActiveTransform.position);
                // The second end point follows the bounding box of the ghost's parent component
                // instance, the object whose automatic move Activate starts.
                _automoverLineRenderer.SetPosition(1, _linkedGhost.Parent.CompInstance.BoundingBox.position);
                _automoverLineRenderer.enabled = active;
                if (active)
                {
                    StartCoroutine(MonitorLineRenderer());
                }
            }
        }

        private IEnumerator MonitorLineRenderer()
        {
            // The loop ends as soon as the link is gone, the activator is deactivated or author
            // mode is left, and the line is then hidden.
            while (_linkedGhost && IsCurrentlyActive && _guidesManager.IsAuthorMode)
            {
                _automoverLineRenderer.SetPosition(0, ActiveTransform.position);
                _automoverLineRenderer.SetPosition(1, _linkedGhost.Parent.CompInstance.BoundingBox.position);
                yield return null;
            }
            _automoverLineRenderer.enabled = false;
        }

        private void SetToolObjectVisibility(bool isVisible)
        {
            if (isVisible)
            {
                if (PlatformHandler.IsVR)
                {
                    foreach (var rend in _toolObject.GetComponentsInChildren<Renderer>())
                    {
                        // In VR only the tool model's renderers depend on mode and difficulty:
                        // they show in author mode or at Level1. The mesh colliders under the
                        // whole activator are enabled in every case.
                        rend.enabled = _guidesManager.CurrentMode == GuidesManager.Mode.Author || DifficultyManager.Instance.Difficulty == GuideDifficulty.Level1;
                    }
                    foreach (var col in GetComponentsInChildren<MeshCollider>())
                    {
                        col.enabled = true;
                    }
                }
                else
                {
                    // Outside VR the tool model and the hidden-tool indicator exclude each other:
                    // Level1 shows the model, and any other difficulty shows the indicator.
                    _toolObject.SetActive(DifficultyManager.Instance.Difficulty == GuideDifficulty.Level1);
                    _hiddenToolIndicator.SetActive(DifficultyManager.Instance.Difficulty != GuideDifficulty.Level1);
                }
            }
            else
            {
                if (PlatformHandler.IsVR)
                {
                    // Hiding in VR disables renderers and mesh colliders under the whole
                    // activator, not only those of the tool model.
                    foreach (var rend in GetComponentsInChildren<Renderer>())
                    {
                        rend.enabled = false;
                    }
                    foreach (var col in GetComponentsInChildren<MeshCollider>())
                    {
                        col.enabled = false;
                    }
                }
                else
                {
                    _toolObject.SetActive(false);
                    _hiddenToolIndicator.SetActive(false);
                }
            }
        }

        private void OnDestroy()
        {
            // Stops the step tracking that both initialisers start.
            _stepTracker.StopMonitoring(this);
        }
    }
}
