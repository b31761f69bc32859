using System;
using System.Collections;
using System.Threading.Tasks;

using DalvoNia;

using UnityEngine;

using Tallafen.Guides.UI;
using Tallafen.Guides.Labels;
using Tallafen.Guides.AutoPlayback;
using Tallafen.ProductionLayout;

using XR.General;
using XR.CADLoad;
using XR.QuadTree;

namespace Tallafen.Guides
{
    /// <summary>
    /// Base class for components used in Guides Mode
    /// Intended to be represntative of a component from a manual or the Bill of Materials, but is flexible
    /// On initialisation, this class locates (or creates) the components that we can either show or hide on a step to guide a user on what to do
    /// </summary>
    public class GuidesComponent : GhostParent, IGuideSelectable
    {
        private QuadTree[] _quadTrees;
        private QuadTreeBoxContainer[] _quadTreeBoxes;
        private OutlineExt _outline;

        public OutlineExt Outline
        {
            get
            {
                if (_outline == null)
                {
                    _outline = ActiveTransform.gameObject.AddComponent<OutlineExt>();
                }

                return _outline;
            }
        }

        public bool SelectionRequired { get; private set; }
        public bool LoadedInCADPosition => DataManager.IsLoadedInCADPosition(this);

        public bool CanBeSelected { get; private set; }

        /// <summary>
        /// Automatically Called from Step Manager
        /// Controls whether or not the GuidesComponent is being shown and which state the component is being interacted with
        /// </summary>
        /// <param name="active">is the node being shown or hidden</param>
        public override void SetActiveState(bool active)
        {
            // Set Mesh Renderer States
            foreach (var meshRenderer in GetComponentsInChildren<MeshRenderer>(true))
            {
                // Unlike GuideAssemblyNode, only the CADModel layer is switched here.
                if (meshRenderer.gameObject.layer == LayerMask.NameToLayer("CADModel"))
                {
                    meshRenderer.enabled = GuidesSettings.Instance.HiddenObjectsVisible ? true : active;
                    meshRenderer.GetComponent<MeshCollider>().enabled = GuidesSettings.Instance.HiddenObjectsVisible ? true : active;
                }
            }

            if (!MeshNode)
            {
                MeshNode = GetComponent<MeshNodeViewModel>();
            }

            // The hidden state is set before IsCurrentlyActive, but SetMaterialState below still
            // sees the new value.
            MeshNode.SetHiddenState(!active, true);

            IsCurrentlyActive = active;

            // Set which material should be shown on veiw
            SetMaterialState();
        }

        /// <summary>
        /// Automatically called from Step Manager when author mode is active
        /// Saves information about where and how the component is currently being interacted with
        /// Ghost information is hanlded seperately, as each individual ghost creates the save call
        /// </summary>
        /// <param name="stepId">The id of the step</param>
        public override void SaveData(Guid stepId)
        {
            if (_guidesManager.IsAuthorMode)
            {
                // World pose, saved only in author mode.
                DataManager.SaveGuideObjectDataOnStep(this, stepId, ActiveTransform.position, ActiveTransform.eulerAngles);
            }
        }

        /// <summary>
        /// Automatically called from Step Manager when the current step is changed
        /// Gets information for when current step is changed - applies all transformations, states and ghost information to the node
        /// </summary>
        /// <param name="stepId">The id of the step</param>
        public override void LoadAStep(Guid stepId)
        {
            // Set Active State
            SetActiveState(DataManager.GetActiveState(this, stepId));

            // Get Position and Orientation
            ActiveTransform.position = DataManager.GetPosition(this, stepId);
            // Unlike assembly nodes, a stored zero position is applied, so the component moves to
            // the world origin.
            ActiveTransform.eulerAngles = DataManager.GetRotation(this, stepId);

            // Set Selection Requirement
            SetSelectionRequirement(DataManager.GetSelectionRequiredValue(this, stepId));

            // Load Ghosts
            int numGhosts = DataManager.GetNumberOfGhosts(this, stepId);
            for (int n = 0; n < numGhosts; n++)
            {
                GuidesGhost newGhost = CreateGhost(false);
                DataManager.SendGhostData(this, newGhost, stepId, n);
            }

            // Ghosts on this step force the component visible.
            if (numGhosts > 0 && !IsCurrentlyActive)
            {
                SetActiveState(true);
            }

            if (SelectionRequired)
            {
                _guidesManager.ProgressTracker.AddToSelectionRequirementsThisStep(this);
                CanBeSelected = true;
            }
            // Spawn a Label if there is no selection required, the label should show, is not currently playing an 
            // autoplayback, and no label has been generated for this node yet
            else if (!_guidesManager.IsAuthorMode && !AutoPlaybackManager.Instance.IsAutoPlaybackMode && DataManager.LabelShouldBeShowing(this, stepId) && !LabelManager.Instance.LabelAlreadyGenerated(MeshNode))
            {
                LabelManager.Instance.GenerateLabelOnSelection(true, MeshNode, Name);
            }

            // Set Menu Info
            if (AuthorMenuInfoPanel.Instance.CurrentlyDisplayedObject == this)
            {
                AuthorMenuInfoPanel.Instance.Refresh(false);
            }

            CanBeActivated = true;

            SetMaterialState();
        }

        /// <summary>
        /// Automatically called from Step Manager when the current step is changed
        /// Gets rid of ghosts if there are any
        /// </summary>
        /// <param name="stepId">The id of the step</param>
        public override void UnloadAStep(Guid stepId)
        {
            SaveData(stepId);

            // Destroy Ghosts
            foreach (GuidesGhost ghost in _ghostsThisStep.ToArray())
            {
                // Ghosts can already be destroyed elsewhere, so null entries are skipped before
                // the list is cleared.
                if (ghost != null)
                {
                    ghost.SetActiveState(false);
                    Destroy(ghost.gameObject);
                }
            }
            _ghostsThisStep.Clear();

            SetTargetGhost(null);
        }

        /// <summary>
        /// Used by the selectable interface to generate a label when selection is required
        /// </summary>
        public void Select()
        {
            if (SelectionRequired && CanBeSelected)
            {
                CanBeSelected = false;
                // Labels the first MeshNodeViewModel found under the transform, not the cached
                // MeshNode.
                LabelManager.Instance.GenerateLabelOnSelection(true, ActiveTransform.GetComponentInChildren<MeshNodeViewModel>(), Name);
            }
        }

        /// <summary>
        /// Sets selection requirement for author mode
        /// </summary>
        /// <param name="required">a bool determining if selection is required or not required</param>
        /// <param name="updateData">determines if data should be updated now</param>
        public void SetSelectionRequirement(bool required, bool updateData = false)
        {
            SelectionRequired = required;

            if (updateData)
            {
                DataManager.SetSelectionRequired(this, _stepTracker.CurrentStep, required);
            }
        }

        /// <summary>
        /// Owned by StepManager - is responsible for creating/finding these nodes upon loading a Guide
        /// As a guide can be in 3 possible states, this is responsible for assigning those states - as well as initialising the components with information
        /// 1) If this is the first time seeing the guide - the CAD Nodes are already in the system, therefore, this looks at them and assigns them to guides nodes
        /// 2) If the guide is being loaded from existing data - the CAD nodes are already in the scene, and this function assigns the node to the guide node comnponent
        /// 3) If the guide has been created from scratch - there is no data in the scene, so this function creates empty objects and initialises them, after their creation
        /// </summary>
        /// <param name="modelsIndex">manuals index from dataManager</param>
        /// <param name="componentsIndex">components index from dataManager</param>
        public Task InitialiseFromData(int modelsIndex, int componentsIndex)
        {
            ObjectType = GuideObjectType.Component;

            DataManager.PairWithData(this, modelsIndex, componentsIndex);

            Name = DataManager.GetName(this);
            Thumbnail = DataManager.GetSprite(this);

            SetActiveTransform(transform);

            //Tracking information
            OriginalRotation = ActiveTransform.rotation;
            GetMaxTreeLevel(ActiveTransform);

            //Component Instance
            CompInstance = ActiveTransform.GetComponent<ComponentInstance>();
            // Needs a ComponentInstance on the same object; without one this throws.
            MeshNode = CompInstance.GetComponentInChildren<MeshNodeViewModel>();

            // Original materials are recorded before the first material change, so they can be
            // restored later.
            ReportMaterials();
            SetActiveState(false);

            _stepTracker.StartMonitoring(this);
            GuidesSettings.Instance.OnShowHiddenChanged += SetMaterialState;

            // Cached including inactive children, so disabled trees can still be toggled.
            _quadTrees = GetComponentsInChildren<QuadTree>(true);
            _quadTreeBoxes = GetComponentsInChildren<QuadTreeBoxContainer>(true);

            // Transform constraints
            if (DataManager.GetConstraints(this) != null)
            {
                CompInstance.SetTransformConstraints(DataManager.GetConstraints(this));
                CompInstance.Constraints.SetParent(transform.parent);
                CompInstance.Constraints.SetSectioningAllowed(false);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Owned by StepManager - is responsible for creating/finding these nodes upon loading a Guide
        /// As a guide can be in 3 possible states, this is responsible for assigning those states - as well as initialising the components with information
        /// 1) If this is the first time seeing the guide - the CAD Nodes are already in the system, therefore, this looks at them and assigns them to guides nodes
        /// 2) If the guide is being loaded from existing data - the CAD nodes are already in the scene, and this function assigns the node to the guide node comnponent
        /// 3) If the guide has been created from scratch - there is no data in the scene, so this function creates empty objects and initialises them, after their creation
        /// </summary>
        /// <param name="name">the name of the component instance forming</param>
        /// <param name="modelsIndex">The index position within the data manager</param>
        /// <param name="cadPosition">Determines if instance takes on cad position or not</param>
        public Task InitialiseAsNew(string name, int modelsIndex, bool cadPosition)
        {
            // Data is created first because the following getters read from it.
            DataManager.CreateNewComponentData(this, modelsIndex);

            ObjectType = GuideObjectType.Component;
            SetActiveTransform(transform);


            Thumbnail = DataManager.GetSprite(this);

            //Tracking information
            OriginalRotation = ActiveTransform.rotation;
            GetMaxTreeLevel(ActiveTransform);

            //Component Instance
            CompInstance = ActiveTransform.GetComponent<ComponentInstance>();
            MeshNode = CompInstance.GetComponentInChildren<MeshNodeViewModel>();


            ReportMaterials();

            // Destroy Components that calculate QuadTrees
            // Doing this because the CAD only has one level of quadtrees
            // Because we may be thrusting this instance into dense areas, quadtree generation times could go up significantly, unlike the CAD model
            // This means for now that the current item that has been placed will render at every level - there are two ways to fix this

            // Option 1 - actually calculate quads on the fly
            // Option 2 - Use the CAD quad tree behaviour which if they lie on the same boundaries will mirror the CAD rendering levels

            // Currently Option 2 is used, this way on creation, they will reflect the CAD model levels, but be mirrored on the CAD quad tree levels

            if (GetComponentInChildren<QuadTreeManager>())
            {
                // All quad tree parts are removed, so later quad tree calls find none.
                Destroy(GetComponentInChildren<QuadTreeManager>());
                foreach (QuadTreeItem item in GetComponentsInChildren<QuadTreeItem>())
                {
                    Destroy(item);
                }
                foreach (QuadTreeBoxContainer item in GetComponentsInChildren<QuadTreeBoxContainer>())
                {
                    Destroy(item);
                }
            }

            if (!cadPosition)
            {
                // Distance in front of the camera grows with the bounds diagonal; e.g. diagonal 3
                // at scale 1 gives 0.5 + 3/1.5 = 2.5 units.
                float size = Vector3.Distance(CompInstance.BoundingBoxMeshBounds.min, CompInstance.BoundingBoxMeshBounds.max);
                float distFromCam = (0.5f + (size / 1.5f)) * ActiveTransform.localScale.x;

                ActiveTransform.position = Camera.main.transform.position + (Camera.main.transform.forward * distFromCam);
            }
            else
            {
                // The CAD pose is saved before the component is moved by the scenery offset.
                DataManager.SaveCADPositionValues(this, ActiveTransform.position, ActiveTransform.eulerAngles);

                ActiveTransform.position = BaseComponentManager.Instance.SceneryOffset - ActiveTransform.TransformPoint(MeshNode.transform.localPosition);
            }

            SetName(name);

            _stepTracker.StartMonitoring(this);

            GuidesSettings.Instance.OnShowHiddenChanged += SetMaterialState;

            SetActiveState(true);

            return Task.CompletedTask;
        }

        /// <summary>
        /// If the manual component is currently being shown, Quad Trees are disables - and enabled once all quads have been shown 
        /// Reason: This removed the delay when activation to display in dense areas
        /// </summary>
        /// <param name="active"></param>
        /// <returns></returns>
        private IEnumerator HandleQuadTrees(bool active)
        {
            // Both arrays are refilled if either is missing.
            if (_quadTrees == null || _quadTreeBoxes == null)
            {
                _quadTrees = GetComponentsInChildren<QuadTree>(true);
                _quadTreeBoxes = GetComponentsInChildren<QuadTreeBoxContainer>(true);
            }

            // Raised 100 units for one frame while renderers switch, then put back.
            ActiveTransform.position += Vector3.up * 100;
            yield return new WaitForEndOfFrame();

            // Disable / Set enabled state of QuadTrees - Part of Visibility Control
            if (!active)
            {
                SetQuadTreesEnabledState(false);
            }

            // Set Mesh Renderer States
            foreach (var meshRenderer in GetComponentsInChildren<MeshRenderer>(true))
            {
                if (meshRenderer.gameObject.layer == LayerMask.NameToLayer("CADModel"))
                {
                    meshRenderer.enabled = GuidesSettings.Instance.HiddenObjectsVisible ? true : active;
                    meshRenderer.GetComponent<MeshCollider>().enabled = GuidesSettings.Instance.HiddenObjectsVisible ? true : active;
                }
            }
            ActiveTransform.position -= Vector3.up * 100;

            // If active, Enable QuadTrees
            if (active || (!active && GuidesSettings.Instance.HiddenObjectsVisible))
            {
                // Enable quad trees
                SetQuadTreesEnabledState(true);

                foreach (QuadTree quad in _quadTrees)
                {
                    quad.ReestablishRenderingMode();
                }
            }
        }

        // May not be needed / and also being controlled by QuadTreeManager
        private void SetQuadTreesEnabledState(bool enabled)
        {
            // Update Quadtrees
            if (_quadTrees == null || _quadTreeBoxes == null)
            {
                return;
            }

            foreach (QuadTree quad in _quadTrees)
            {
                // Each QuadTree must carry a Collider, or this throws.
                quad.GetComponent<Collider>().enabled = enabled;
                quad.enabled = enabled;
            }
            foreach (QuadTreeBoxContainer quad in _quadTreeBoxes)
            {
                quad.enabled = enabled;
            }
        }

        // Preps the materials for being changed to the hidden material if need be
        private void ReportMaterials()
        {
            foreach (var meshRenderer in GetComponentsInChildren<MeshRenderer>(true))
            {
                if (meshRenderer.gameObject.layer == LayerMask.NameToLayer("CADModel"))
                {
                    GuidesSettings.Instance.AddMaterialToDictionary(meshRenderer);
                }
            }
        }

        private void SetMaterialState(bool onShowHidden = false)
        {
            // Set Renderer Materials
            foreach (var meshRenderer in GetComponentsInChildren<MeshRenderer>(true))
            {
                if (meshRenderer.gameObject.layer == LayerMask.NameToLayer("CADModel"))
                {
                    // Inactive components use the hidden material only while hidden objects are
                    // shown; otherwise they get the material saved by ReportMaterials.
                    meshRenderer.material = !IsCurrentlyActive && GuidesSettings.Instance.HiddenObjectsVisible ? BaseGlobalMaterialsManager.Instance.HiddenMat : GuidesSettings.Instance.GetMaterialForRenderer(meshRenderer);
                }
            }

            if(onShowHidden && !IsCurrentlyActive)
            {
                SetActiveState(false);
            }
        }

        protected override void OnDestroy()
        {
            // A component that never finished initialising may have no tracker.
            if(_stepTracker != null)
            {
                _stepTracker.StopMonitoring(this);
            }

            GuidesSettings.Instance.OnShowHiddenChanged -= SetMaterialState;

            base.OnDestroy();
        }
    }
}
