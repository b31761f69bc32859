/*
 * Wraps a CAD model held in this object's first child as a guide object whose pose and visibility
 * are stored per step through DataManager. SetActiveState drives everything visible: it updates
 * GuideModelsManager's list of visible animated models and the step panel's animation button,
 * shows or hides the linked preview row, toggles renderers and colliders on two layers, and swaps
 * materials. One of the two Initialise methods has to run first, because they set ActiveTransform
 * and cache the original materials that SetMaterialState restores. SetAnimationExperienceManager
 * links an AnimationController, whose play event can hide scenery; Delete unsubscribes from that
 * controller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DalvoNia;
using UnityEngine;
using XR.Animation;
using System.Linq;
using Tallafen.Guides.UI;
using Tallafen.ProductionLayout;
using static Tallafen.Guides.UI.GuidesUI;
using XR.General;
using OutlineExt = DalvoNia.OutlineExt;

namespace Tallafen.Guides
{
    public class AnimatedModel : GuidesObject, IStepMonitor
    {
        /// <summary>
        /// Holds the materials read from ActiveTransform's renderers during initialisation.
        /// SetMaterialState only changes renderers that have an entry here.
        /// </summary>
        Dictionary<MeshRenderer, Material> OriginalMaterials = new Dictionary<MeshRenderer, Material>();

        private OutlineExt _outline;
        private bool _removedFromAnimPanel;

        public AnimationController AnimExperienceManager { get; private set; }

        /// <summary>
        /// Hides the base Outline. The base switch for the AnimatedModel type also routes here
        /// through AsAnimatedModel. The first read adds an OutlineExt to ActiveTransform's game
        /// object, so ActiveTransform must already be set.
        /// </summary>
        public new OutlineExt Outline
        {
            get
            {
                // this needs to be recalled on awake because the CAD is instantiated from a prefab and not attached in the scene when this script wakes up.
                if (_outline == null)
                {
                    _outline = ActiveTransform.gameObject.AddComponent<DalvoNia.OutlineExt>();
                }
                return _outline;
            }
        }

        public AnimationPreviewRow LinkedPreviewRow { get; private set; }

        public override void SetActiveState(bool active)
        {
            if (active)
            {
                // This check keeps the shared list free of duplicates when the model is activated
                // more than once.
                if (!GuideModelsManager.Instance.VisibleAnimationModels.Contains(this))
                    GuideModelsManager.Instance.VisibleAnimationModels.Add(this);
                GuidesUI.StepPanel.SetAnimationButtonActive(true);
            }
            else
            {
                GuideModelsManager.Instance.VisibleAnimationModels.Remove(this);
                // The animation button stays on as long as any other animated model is still
                // visible.
                GuidesUI.StepPanel.SetAnimationButtonActive(GuideModelsManager.Instance.VisibleAnimationModels.Count>0);
            }

            if (LinkedPreviewRow != null)
                LinkedPreviewRow.gameObject.SetActive(active);

            foreach (var meshRen in GetComponentsInChildren<MeshRenderer>(true))
            {
                // Only renderers on these two layers are toggled. While HiddenObjectsVisible is on
                // they stay enabled even when the model is inactive, and SetMaterialState then
                // gives them the hidden material.
                if (meshRen.gameObject.layer == LayerMask.NameToLayer("IgnoreTransitioning") ||
                    meshRen.gameObject.layer == LayerMask.NameToLayer("CADModel"))
                {
                    meshRen.enabled = GuidesSettings.Instance.HiddenObjectsVisible || active;
                    meshRen.GetComponent<MeshCollider>().enabled = GuidesSettings.Instance.HiddenObjectsVisible || active;
                }
            }

            // This is set before SetMaterialState, which reads it to choose between the original
            // and the hidden material.
            IsCurrentlyActive = active;
            
            SetMaterialState();
        }

        public override void Delete()
        {
            AnimExperienceManager.AnimationPlaybackModeChanged -= PlayStateChanged;
            GuideModelsManager.Instance.AnimationModelDeleted(this);
            // Marks the model as already reported, so OnDestroy, which runs after base.Delete
            // destroys the game object, does not call AnimationModelDeleted a second time.
            _removedFromAnimPanel = true;

            base.Delete();
        }

        public override void SaveData(Guid stepId)
        {
            // Outside author mode nothing is written, so UnloadAStep only hides the model.
            if (_guidesManager.IsAuthorMode)
            {
                DataManager.SaveGuideObjectDataOnStep(this, stepId, ActiveTransform.position, ActiveTransform.eulerAngles);
            }
        }

        public override void LoadAStep(Guid stepId)
        {
            SetActiveState(DataManager.GetActiveState(this, stepId));

            ActiveTransform.position = DataManager.GetPosition(this, stepId);
            ActiveTransform.eulerAngles = DataManager.GetRotation(this, stepId);
        }

        public override void UnloadAStep(Guid stepId)
        {
            // Saving comes before deactivation so the step stores the pose the model had while it
            // was shown.
            SaveData(stepId);

            SetActiveState(false);
        }

        public Task InitialiseFromData(int modelsIndex, int componentsIndex)
        {
            ObjectType = GuideObjectType.AnimatedModel;
            SetActiveTransform(transform.GetChild(0));

            OriginalRotation = ActiveTransform.rotation;
            DataManager.PairWithData(this, modelsIndex, componentsIndex);
            Name = DataManager.GetName(this);
            // Materials are captured before SetActiveState(false) runs below, so the cache holds
            // the real materials and not the hidden one.
            GetOriginalMaterials();
            Thumbnail = DataManager.GetSprite(this);
            GetMaxTreeLevel(ActiveTransform);

            CompInstance = ComponentInstance.EnsureComponentInstance(ActiveTransform.gameObject, ActiveTransform);

            SetActiveState(false);
            _stepTracker.StartMonitoring(this);

            GuidesSettings.Instance.OnShowHiddenChanged += SetMaterialState;
            
            return Task.CompletedTask;
        }

        public Task InitialiseAsNew(string name, int modelsIndex, bool cadPosition)
        {
            ObjectType = GuideObjectType.AnimatedModel;
            SetActiveTransform(transform.GetChild(0));

            OriginalRotation = ActiveTransform.rotation;
            DataManager.CreateNewAnimatedModelData(this, modelsIndex);
            SetName(name);
            GetOriginalMaterials();
            Thumbnail = DataManager.GetSprite(this);
            GetMaxTreeLevel(ActiveTransform);

            CompInstance = ComponentInstance.EnsureComponentInstance(ActiveTransform.gameObject, ActiveTransform);

            float dimension = Vector3.Distance(CompInstance.BoundingBoxMeshBounds.min, CompInstance.BoundingBoxMeshBounds.max);
            // The model is placed in front of the main camera, scaled by its bounding-box
            // diagonal. For example, a diagonal of 3 gives 0.5 + 3 / 1.5 = 2.5, and with
            // localScale.x of 2 that is 5 units forward.
            float distanceForward = (0.5f + (dimension / 1.5f)) * ActiveTransform.localScale.x;
            ActiveTransform.position = Camera.main.transform.position + Camera.main.transform.forward * distanceForward;

            SetActiveState(true);

            // This call omits includeInactive, so only active children are visited. Every renderer
            // that has a MeshCollider is enabled, whatever its layer.
            foreach (var meshRenderer in GetComponentsInChildren<MeshRenderer>())
            {
                if (meshRenderer.gameObject.GetComponent<MeshCollider>() !=null)
                    meshRenderer.enabled = true;
            }
            _stepTracker.StartMonitoring(this);
            
            GuidesSettings.Instance.OnShowHiddenChanged += SetMaterialState;

            return Task.CompletedTask;
        }
        
        public void SetAnimationExperienceManager(AnimationController animTallafenManager)
        {
            AnimExperienceManager = animTallafenManager;

            // A preview row is added only if none exists yet for this controller. The row is then
            // looked up again below so LinkedPreviewRow points at the panel's row.
            if (GuidesUI.AnimInterfacePanel.GetPreviewRowForAnimTallafen(animTallafenManager) == null)
            {
                GuidesUI.AnimInterfacePanel.AddAnimationExperienceManager(AnimExperienceManager);
            }

            AnimExperienceManager.AnimationPlaybackModeChanged += PlayStateChanged;

            LinkedPreviewRow = GuidesUI.AnimInterfacePanel.GetPreviewRowForAnimTallafen(AnimExperienceManager);
        }

        public void SetHideScenerySetting(bool hideScenery)
        {
            DataManager.SetHideScenerySettingForAnimations(this, hideScenery);
        }

        private void PlayStateChanged(AnimationPlaybackMode mode)
        {
            // This handler only turns scenery hiding on; no other playback mode turns it off here.
            if (mode == AnimationPlaybackMode.Play && DataManager.GetHideScenerySettingForAnimations(this))
            {
                AnimationSceneryManager.Instance.SetHideSceneryStateOn(true);
            }
        }

        /// <summary>
        /// Called from SetActiveState with no argument and from OnShowHiddenChanged. When a change
        /// arrives while the model is inactive, SetActiveState(false) re-applies renderer and
        /// collider enabling for the new setting; that call passes false back in, so it does not
        /// recurse further.
        /// </summary>
        private void SetMaterialState(bool onShowHidden = false)
        {
            foreach (var meshRenderer in GetComponentsInChildren<MeshRenderer>(true))
            {
                if ((meshRenderer.gameObject.layer == LayerMask.NameToLayer("IgnoreTransitioning") ||
                    meshRenderer.gameObject.layer == LayerMask.NameToLayer("CADModel")) &&
                    OriginalMaterials.TryGetValue(meshRenderer, out var originalMaterial))
                {
                    meshRenderer.material = !IsCurrentlyActive && GuidesSettings.Instance.HiddenObjectsVisible
                        ? BaseGlobalMaterialsManager.Instance.HiddenMat
                        : originalMaterial;
                }
            }

            if (onShowHidden && !IsCurrentlyActive)
            {
                SetActiveState(false);
            }
        }

        private void GetOriginalMaterials()
        {
            // Each call replaces the cache, so a second call drops entries for renderers that have
            // since been removed.
            OriginalMaterials = new Dictionary<MeshRenderer, Material>();
            foreach (var rend in ActiveTransform.GetComponentsInChildren<MeshRenderer>(true))
            {
                OriginalMaterials.Add(rend, rend.material);
            }
        }

        protected override void OnDestroy()
        {
            // This is skipped when Delete has already reported the removal.
            if(!_removedFromAnimPanel)
                GuideModelsManager.Instance.AnimationModelDeleted(this);
            _stepTracker.StopMonitoring(this);
            
            GuidesSettings.Instance.OnShowHiddenChanged -= SetMaterialState;
            
            base.OnDestroy();
        }
    }
}
