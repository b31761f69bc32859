/*
 * Provides a base component for a model that has to reach an ordered chain of transparent ghost
 * copies of itself during a guide step. CreateGhost duplicates the model and attaches a
 * GuidesGhost to the copy. The ghosts for the step are kept in list order, and TargetGhost marks
 * the next one to reach. The model reaches its target in one of two ways: it is released inside
 * the target's bounds at a close rotation (checked one frame after release, outside author mode),
 * or it plays an animated auto move. Both paths end in SnapToGhost, which advances TargetGhost to
 * the next ghost in the list or, at the last ghost, sets FinalPositionReached.
 */
using Tallafen.Guides.AutoPlayback;
using Tallafen.Guides.UI;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Solrelia.GraphicsSettings;
using UnityEngine;
using XR.CADLoad;
using XR.Utility;

namespace Tallafen.Guides
{
    public abstract class GhostParent : GuidesObject
    {
        /// <summary>
        /// MoveTo maps the travel distance between these two distance bounds onto a duration
        /// between these two travel times, and clamps the result to the 2 to 5 second range.
        /// </summary>
        [Header("Parent Properties")]
        private float MIN_AUTOMOVE_TRAVEL_TIME = 2.0f;
        private float MAX_AUTOMOVE_TRAVEL_TIME = 5.0f;
        private float DISTANCE_FOR_MIN_TIME = 0.01f;
        private float DISTANCE_FOR_MAX_TIME = 5f;

        /// <summary>
        /// List order is the sequence the model passes through, because SnapToGhost takes the ghost
        /// at the target's index plus one as the next target.
        /// </summary>
        public ReadOnlyCollection<GuidesGhost> GhostsThisStep => _ghostsThisStep.AsReadOnly();
        protected List<GuidesGhost> _ghostsThisStep = new List<GuidesGhost>();

        /// <summary>
        /// The mesh node for the parent's actual model
        /// </summary>
        public MeshNodeViewModel MeshNode { get; protected set; }

        /// <summary>
        /// The ghost that the parent needs to head towards.
        /// </summary>
        public GuidesGhost TargetGhost { get; private set; }

        /// <summary>
        /// Just gets the last ghost in the list of ghosts to make work easier elsewhere. If there isn't
        /// one, it'll just return null.
        /// </summary>
        public GuidesGhost LastGhost
        {
            get
            {
                if (GhostsThisStep.Count > 0)
                {
                    return GhostsThisStep[GhostsThisStep.Count - 1];
                }
                else return null;
            }
        }

        public bool CanBeActivated { get; protected set; }
        public bool HasGhost => GhostsThisStep.Count > 0;
        public bool FinalPositionReached { get; private set; }

        #region Delete

        /// <summary>
        /// Ghosts are destroyed before the base deletion so that no duplicated ghost objects
        /// outlive the model they were copied from.
        /// </summary>
        public override void Delete()
        {
            ClearGhosts();
            base.Delete();
        }

        #endregion Delete

        #region Ghost

        /// <summary>
        /// Copies the ghost position of this model.
        /// </summary>
        public void CopyGhostPosition()
        {
            DataManager.CopyGhostPosition(this);
        }

        public void CreateGhostOnPreviousStep()
        {
            DataManager.AddGhostOnPreviousStep(this);
        }

        #endregion Ghost

        #region Delegate Methods

        /// <summary>
        /// Every subscribed parent receives each grab event, so the parent check limits the
        /// reaction to this model, and nothing happens without a target ghost. Grabbing hides the
        /// target's visuals. Releasing shows them again and starts the deferred snap check.
        /// </summary>
        public void OnGrabStateChanged(bool isGrabbed, GhostParent parent)
        {
            if (parent == this)
            {
                if (TargetGhost)
                {
                    if (!isGrabbed)
                    {
                        StartCoroutine(CheckBoundsForSnap());
                        TargetGhost.SetVisualsActive(true);
                    }
                    else
                    {
                        TargetGhost.SetVisualsActive(false);
                    }
                }
            }
        }

        #endregion Delegate Methods

        #region Ghost and Activation

        /// <summary>
        /// Increments the guide's model count, then duplicates the active object with its colliders
        /// and a transparent material, and places the copy as a sibling of this model.
        /// </summary>
        public virtual GuidesGhost CreateGhost(bool newGhost)
        {
            GuideModelsManager.Instance.IncreaseModelCount();
            var material = GraphicsSettingsManager.Instance.ModelMaterials.TransparentMaterial;
            GameObject ghost = ObjectDuplicator.DuplicateObject(ActiveTransform.gameObject, includeColliders: true, matOverride: material);
            ghost.transform.parent = transform.parent;
            // Sets the ghost to the CADModel layer, passing the component instance's bounding box
            // transform to the layer call.
            ghost.SetLayerRecursively(
                (LayerMask)LayerMask.NameToLayer("CADModel"),
                new List<Transform>() { CompInstance.BoundingBox.transform }
                );
            ghost.name = string.Format("GHOST: ({0})", gameObject.name);
            ActiveOutlineEffects.KillOutlinesOnObject(ghost.transform);
            GuidesGhost newGuidesGhost = ghost.AddComponent<GuidesGhost>();
            newGuidesGhost.Initialise(this);
            if (newGhost) newGuidesGhost.ShowAsNew();
            // A new ghost of a top assembly node is pushed forward by half a unit plus two thirds
            // of the bounds diagonal, scaled by the x scale, with a floor of 1. For example, a
            // diagonal of 1.5 at scale 1 gives 0.5 + 1.0 = 1.5, while a diagonal of 0.3 gives 0.7,
            // which is raised to 1.
            if (IsAssemblyNode && AsAssemblyNode.IsTopNode && newGhost)
            {
                float diag = Vector3.Distance(CompInstance.BoundingBoxMeshBounds.min, CompInstance.BoundingBoxMeshBounds.max);
                float offsetDistance = (0.5f + diag / 1.5f) * transform.localScale.x;
                if (offsetDistance < 1f) offsetDistance = 1f;
                ghost.transform.position = transform.position + transform.forward * offsetDistance;
            }
            // When constraints are already stored for this model, the live constraints are reset
            // and saved again.
            if (DataManager.GetConstraints(this) != null)
            {
                CompInstance.Constraints.ResetConstraints();
                DataManager.SaveConstraints(this);
            }
            return newGuidesGhost;
        }

        /// <summary>
        /// Adds the ghost to the list of ghosts this step.
        /// </summary>
        public void AddToGhostsThisStep(GuidesGhost ghost)
        {
            // Appending puts the new ghost last, so it becomes LastGhost and the final position in
            // the chain.
            _ghostsThisStep.Add(ghost);
        }

        public void RemoveFromGhostsThisStep(GuidesGhost ghost)
        {
            _ghostsThisStep.Remove(ghost);
        }

        public void SetTargetGhost(GuidesGhost target)
        {
            TargetGhost = target;
        }

        /// <summary>
        /// Tags every child mesh renderer by the flag, and in either case allows the next auto
        /// move.
        /// </summary>
        public void SetAsAutoMover(bool isAutoMover)
        {
            foreach (MeshRenderer renderer in GetComponentsInChildren<MeshRenderer>())
            {
                renderer.tag = isAutoMover ? "AutoMover" : "Untagged";
            }
            CanBeActivated = true;
        }

        /// <summary>
        /// In auto playback mode the move runs regardless of CanBeActivated. Otherwise it needs
        /// CanBeActivated, which MoveTo clears on start, so repeated activation during a move is
        /// ignored. A target ghost must be set in both branches.
        /// </summary>
        public void ActivateAutoMove(bool triggerOthers)
        {
            Transform[] transforms = new Transform[] { ActiveTransform };
            bool doesModelLink = false;
            if (AutoPlaybackManager.Instance.IsAutoPlaybackMode)
            {
                StartCoroutine(MoveTo(transforms, TargetGhost.ActiveTransform.position, TargetGhost.ActiveTransform.eulerAngles));
            }
            else
            {
                if (CanBeActivated)
                {
                    StartCoroutine(MoveTo(transforms, TargetGhost.ActiveTransform.position, TargetGhost.ActiveTransform.eulerAngles));
                    // Linked automovers in the same assembly have their activators switched off
                    // and are moved with triggerOthers false, so the chain runs one level deep and
                    // does not recurse back here.
                    if (triggerOthers)
                    {
                        GuideAssembly assembly = null;
                        if (IsAssemblyNode || IsGroup)
                        {
                            if (IsAssemblyNode)
                            {
                                doesModelLink = AsAssemblyNode.ParentAssembly.TopNode.LinkAutomovers;
                                assembly = AsAssemblyNode.ParentAssembly;
                            }
                            else if (IsGroup)
                            {
                                doesModelLink = AsGroup.ParentAssembly.TopNode.LinkAutomovers;
                                assembly = AsGroup.ParentAssembly;

                            }

                            if (doesModelLink)
                            {
                                foreach (GuidesGhost automover in _guidesManager.ProgressTracker.GetOtherAutomoversInAssembly(assembly))
                                {
                                    automover.PairedActivator.SetActiveState(false);
                                    automover.PairedActivator.Activate(activateAutoMove: false);
                                    automover.Parent.ActivateAutoMove(false);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clockwise and anticlockwise screwdriver ghosts accept the same screwdriver. Any ghost
        /// type not listed returns false for every tool.
        /// </summary>
        public bool CanBeActivatedBy(GuidesTool tool)
        {
            switch (TargetGhost.GhostType)
            {
                case GhostType.FlatScrewdriverClockwise:
                case GhostType.FlatScrewdriverAntiClockwise:
                    return tool == GuidesTool.FlatScrewdriver;
                case GhostType.PhillipsScrewdriverClockwise:
                case GhostType.PhillipsScrewdriverAntiClockwise:
                    return tool == GuidesTool.PhillipsScrewdriver;
                case GhostType.PistolGun:
                    return tool == GuidesTool.PistolGun;
                case GhostType.AdjustableWrench:
                    return tool == GuidesTool.AdjustableWrench;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The paired activator is deleted and the ghost deactivated first. The ghost is then
        /// removed through the progress tracker and destroyed, and any remaining ghosts are
        /// reactivated before the panel is refreshed.
        /// </summary>
        public void DeleteGhost(GuidesGhost ghost)
        {
            // Delete paired objects first
            if (ghost.PairedActivator) ghost.PairedActivator.Delete();
            ghost.SetActiveState(false);

            // Then delete the ghost component
            _guidesManager.ProgressTracker.RemoveFromGhostsThisStep(ghost);
            Destroy(ghost.gameObject);

            foreach (GuidesGhost remainingGhost in GhostsThisStep)
            {
                remainingGhost.SetActiveState(true);
            }
            AuthorMenuInfoPanel.Instance.Refresh(false);
        }

        /// <summary>
        /// The reached ghost is held separately because TargetGhost changes below, while
        /// OnSnapToGhost still needs the ghost that was reached.
        /// </summary>
        protected virtual void SnapToGhost()
        {
            GuidesGhost reachedGhost = TargetGhost;
            ActiveTransform.position = TargetGhost.ActiveTransform.position;
            ActiveTransform.rotation = TargetGhost.ActiveTransform.rotation;
            CompInstance.UpdateTransform();

            // Before the last ghost, the target advances one place in the list. For example, with
            // three ghosts and the target at index 0, the next target is index 1. Visuals of the
            // ghosts still active are shown again, and the passed ghost is destroyed.
            if (TargetGhost != LastGhost)
            {
                TargetGhost.SetActiveState(false);
                GuidesGhost oldTarget = TargetGhost;
                SetTargetGhost(GhostsThisStep[GhostsThisStep.IndexOf(TargetGhost) + 1]);
                foreach (GuidesGhost ghost in GhostsThisStep)
                {
                    if (ghost.IsCurrentlyActive) ghost.SetVisualsActive(true);
                }
                Destroy(oldTarget.gameObject);
            }
            else
            {
                // At the last ghost there is nothing to advance to, so the ghost is destroyed and
                // the final position is flagged. An assembly node is also moved back under its
                // assembly parent.
                TargetGhost.SetActiveState(false);
                Destroy(TargetGhost.gameObject);
                FinalPositionReached = true;
                if (IsAssemblyNode) transform.parent = AsAssemblyNode.Parent;
            }

            // Feedback runs after both branches: a tap sound at the camera, a rewritten actions
            // panel, and the reached ghost's snap comment, if it has one.
            AudioFeedbackManager.Instance.Tap(Camera.main.transform.position);
            GuidesUI.StepPanel.WriteActionsRequiredPanel();
            OnSnapToGhost(reachedGhost);
        }
        #endregion Ghost and Activation

        /// <summary>
        /// Iterates over a copy of the list. The Unity null check skips ghosts whose objects have
        /// already been destroyed, and the list is emptied afterwards in every case.
        /// </summary>
        protected void ClearGhosts()
        {
            if (_ghostsThisStep.Count > 0)
            {
                foreach (GuidesGhost ghost in _ghostsThisStep.ToArray())
                {
                    if (ghost)
                    {
                        Destroy(ghost.gameObject);
                    }
                }
            }
            _ghostsThisStep.Clear();
        }

        #region Activation Methods

        /// <summary>
        /// Resumes after the current frame has finished, so the bounds test sees the released
        /// model's settled transform. Every ghost recalculates its position whether or not a snap
        /// happened.
        /// </summary>
        IEnumerator CheckBoundsForSnap()
        {
            yield return new WaitForEndOfFrame();

            if (!_guidesManager.IsAuthorMode)
            {
                if (WithinTargetGhostBounds()) SnapToGhost();
            }

            foreach (var ghost in GhostsThisStep)
            {
                ghost.RecalculatePosition();
            }
        }

        /// <summary>
        /// The distance is normalised between the two distance bounds and mapped through a curve
        /// onto the travel times. For example, a 2.51 unit move gives (2.51 - 0.01) / 4.99 ≈ 0.5
        /// before the curve is applied.
        /// </summary>
        IEnumerator MoveTo(Transform[] transformsToMove, Vector3 desiredPosition, Vector3 desiredRotation)
        {
            CanBeActivated = false;
            Transform transformToMove = transformsToMove[0];

            float distance = (Vector3.Distance(transformToMove.position, desiredPosition) - DISTANCE_FOR_MIN_TIME) / (DISTANCE_FOR_MAX_TIME - DISTANCE_FOR_MIN_TIME);
            float timeToReachDestination = Mathf.Lerp(MIN_AUTOMOVE_TRAVEL_TIME, MAX_AUTOMOVE_TRAVEL_TIME, AnimationCurves.Instance.LinearFlat.Evaluate(distance));
            timeToReachDestination = Mathf.Clamp(timeToReachDestination, MIN_AUTOMOVE_TRAVEL_TIME, MAX_AUTOMOVE_TRAVEL_TIME);

            float elapsedTime = 0.0f;
            Vector3 startPos = transformToMove.position;
            Vector3 startRot = transformToMove.eulerAngles;
            TargetGhost.SetVisualsActive(false);
            // The loop ends only when the first transform is within 0.001 of the destination.
            // Every transform is interpolated from the first transform's start position and
            // angles. Euler angles are lerped per component, and SnapToGhost then sets the exact
            // rotation.
            while (Vector3.Distance(transformToMove.position, desiredPosition) > 0.001f)
            {
                elapsedTime += Time.deltaTime;
                foreach (Transform transform in transformsToMove)
                {
                    transform.position = Vector3.Lerp(startPos, desiredPosition, AnimationCurves.Instance.FlatNegativeQuadratic.Evaluate(elapsedTime / timeToReachDestination));
                    transform.eulerAngles = Vector3.Lerp(startRot, desiredRotation, AnimationCurves.Instance.FlatNegativeQuadratic.Evaluate(elapsedTime / timeToReachDestination));
                }
                yield return null;
            }
            SnapToGhost();
        }

        /// <summary>
        /// From Level3 difficulty upward, the target's colliders, including those on inactive
        /// children, are enabled for this query and disabled afterwards.
        /// </summary>
        bool WithinTargetGhostBounds()
        {
            bool hitTarget = false;
            var collidersToEnable = new List<Collider>();
            if (DifficultyManager.Instance.Difficulty >= GuideDifficulty.Level3)
            {
                foreach (var collider in TargetGhost.GetComponentsInChildren<Collider>(true))
                {
                    collider.enabled = true;
                    collidersToEnable.Add(collider);
                }
            }
            // The box uses this model's bounds centre, half its size, and its current rotation. A
            // hit counts only when the collider belongs to the target ghost's hierarchy.
            var hits = Physics.OverlapBox(Bounds.center, Bounds.size / 2f, ActiveTransform.rotation);
            if (hits.Length > 0)
            {
                foreach (var hit in hits)
                {
                    GuidesGhost ghost = hit.GetComponentInParent<GuidesGhost>();
                    if (ghost && ghost == TargetGhost) hitTarget = true;
                }
            }
            if (collidersToEnable.Count > 0)
            {
                foreach (var collider in collidersToEnable)
                {
                    collider.enabled = false;
                }
            }
            // Overlap alone is not enough to snap: the rotation must also be within 30 degrees of
            // the target's rotation.
            return hitTarget && Quaternion.Angle(ActiveTransform.rotation, TargetGhost.ActiveTransform.rotation) < 30f;
        }

        void OnSnapToGhost(GuidesGhost reachedGhost)
        {
            // Nothing is shown when the reached ghost has no snap comment.
            var text = reachedGhost.SnapCommentText;
            if (!string.IsNullOrEmpty(text))
            {
                GuideSnapCommentManager.Instance.SnapEventPanel.ShowError("Success", text, true);
            }
        }

        #endregion Activation Methods

        #region Unity Methods

        /// <summary>
        /// Caches the first mesh node view model found in the children and subscribes to grab
        /// events. OnDestroy removes the subscription again.
        /// </summary>
        void Start()
        {
            MeshNode = GetComponentInChildren<MeshNodeViewModel>();

            GuidesGrabBehaviour.Instance.OnGhostParentGrabStateChanged += OnGrabStateChanged;
        }
        private void OnDestroy()
        {
            GuidesGrabBehaviour.Instance.OnGhostParentGrabStateChanged -= OnGrabStateChanged;
        }

        #endregion Unity Methods
    }
}
