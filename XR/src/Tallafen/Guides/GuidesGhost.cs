/*
 * A ghost is a posed copy of a parent guide object that shows where the parent should go during
 * the current step. It is positioned from CAD data, from saved values, or in front of the camera.
 * When shown, it joins the parent's per-step ghost list, and its position in that list is its
 * index. That index decides the target ghost and where its visual link starts: at the parent for
 * the first ghost, otherwise at the previous ghost. A non-normal type pairs the ghost with a tool
 * activator, and grabbing any ghost hides the visuals of its parent's other ghosts until release.
 */
using Tallafen.Guides.UI;
using Tallafen.ProductionLayout;
using System;
using System.Collections;
using UnityEngine;

namespace Tallafen.Guides
{
    public class GuidesGhost : GuidesObject
    {
        public GhostType GhostType { get; protected set; }
        private Ghosts.GhostVisuals _visuals;
        public GhostParent Parent { get; protected set; }

        /// <summary>
        /// Combines the bounds of all child renderers, then grows the size by 0.1, which adds 0.05
        /// on each side. With no renderers it returns an empty box at the origin and does not
        /// expand it.
        /// </summary>
        public Bounds SnapBounds
        {
            get
            {
                Bounds bounds = new Bounds();

                Renderer[] renderers = GetComponentsInChildren<Renderer>();
                if (renderers.Length < 1) { return bounds; }

                bounds = new Bounds(renderers[0].bounds.center, renderers[0].bounds.size);
                for (int i = 1; i < renderers.Length; i++)
                {
                    bounds.Encapsulate(renderers[i].bounds);
                }

                bounds.Expand(0.1f);

                return bounds;
            }
        }

        public ToolActivator PairedActivator { get; protected set; } = null;
        /// <summary>
        /// IndexOf gives -1 while the ghost isn't in the parent's list for this step.
        /// </summary>
        public int GhostIndex { get { return Parent.GhostsThisStep.IndexOf(this); } }
        public bool IsInAssembledPosition
        {
            get
            {
                // Counts as assembled when it is within 0.01 units and 0.01 degrees of the CAD
                // pose, taken relative to the parent node's own parent transform.
                return Vector3.Distance(transform.position, _assembledGlobalPosition) < 0.01f && Quaternion.Angle(transform.rotation, _assembledGlobalRotation) < 0.01f;
            }
        }

        public bool IsLastGhost
        {
            get
            {
                if (GhostIndex != Parent.GhostsThisStep.Count - 1) { return false; }
                return true;
            }
        }
        public bool IsRequired { get; private set; }
        public string SnapCommentText { get { return _snapEventText; } }

        /// <summary>
        /// Places the parent node's CAD local position and rotation in world space through that
        /// node's parent transform.
        /// </summary>
        private Vector3 _assembledGlobalPosition { get { return Parent.AsAssemblyNode.Parent.TransformPoint(Parent.AsAssemblyNode.CADPosition); } }
        private Quaternion _assembledGlobalRotation { get { return Parent.AsAssemblyNode.Parent.rotation * Parent.AsAssemblyNode.CADRotation; } }
        private string _snapEventText = "";

        public override void SetActiveState(bool active)
        {
            // The name uses the index before a deactivated ghost leaves the list below.
            gameObject.name = String.Format("{0} GHOST {1}", Parent.name, GhostIndex);

            // At Level3 or above, renderers and visuals stay off even while the ghost is active.
            bool isRenderingCanvas = DifficultyManager.Instance.Difficulty >= GuideDifficulty.Level3 ? false : active;

            SetRenderersEnabledState(isRenderingCanvas);
            SetVisualsActive(isRenderingCanvas);

            if (active) { ShowUIRow(); }
            else
            {
                HideUIRow();
                // Deactivation clears the activator reference without deleting it and takes the
                // ghost out of the parent's list for this step.
                PairedActivator = null;
                Parent.RemoveFromGhostsThisStep(this);
            }

            IsCurrentlyActive = active;
        }

        public override void Delete()
        {
            Parent.DeleteGhost(this);
        }

        public override void SaveData(Guid stepId)
        {

        }

        // Its nodes (for an assembly) or its parent (for a ghost) load and unload the step's state.
        public override void LoadAStep(Guid stepId)
        {
        }

        public override void UnloadAStep(Guid stepId)
        {
        }

        /// <summary>
        /// The parent must be set before SetActiveState(false) at the end, because that call
        /// renames the ghost and removes it from the parent's list.
        /// </summary>
        public void Initialise(GhostParent parent)
        {
            ObjectType = GuideObjectType.Ghost;
            SetActiveTransform(transform);
            Parent = parent;

            CompInstance = ComponentInstance.EnsureComponentInstance(gameObject, transform);
            CompInstance.SetBoundingBox(Bounds);

            // Unsubscribed in OnDestroy.
            GuidesGrabBehaviour.Instance.OnGhostGrabStateChanged += GrabStateChanged;

            _visuals = gameObject.AddComponent<Ghosts.GhostVisuals>();
            _visuals.Initialise(parent.ActiveTransform, ActiveTransform, true);

            SetActiveState(false);
        }

        public void ShowAsNew()
        {
            // Joins the parent's list first so that GhostIndex is valid for the target and visuals
            // logic below.
            Parent.AddToGhostsThisStep(this);
            if (Parent.IsGroup)
            {
                // This places the CAD position under the parent's transform, like the node case
                // below, which also uses TransformPoint.
                ActiveTransform.position = Parent.AsGroup.CoreNode.Parent.TransformPoint(Parent.AsGroup.CoreNode.CADPosition);
                ActiveTransform.rotation = Parent.AsGroup.CoreNode.Parent.rotation * Parent.AsGroup.CoreNode.CADRotation;
            }
            else if (Parent.IsAssemblyNode && !Parent.AsAssemblyNode.IsTopNode)
            {
                ActiveTransform.position = _assembledGlobalPosition;
                ActiveTransform.rotation = _assembledGlobalRotation;
            }
            else if (Parent.IsComponent)
            {
                // A component loaded in CAD position uses its saved CAD pose. Otherwise the ghost
                // goes one unit ahead of the camera and 0.1 units below that, and keeps its
                // current rotation.
                ActiveTransform.position = Parent.AsComponent.LoadedInCADPosition ? 
                    DataManager.GetCADPosition(Parent.AsComponent) : 
                    Camera.main.transform.position + (Camera.main.transform.forward) - (Camera.main.transform.up * 0.1f);
                if (Parent.AsComponent.LoadedInCADPosition) { ActiveTransform.eulerAngles = DataManager.GetCADRotation(Parent.AsComponent); }
            }
            GhostType = GhostType.Normal;
            SetRequired(true);

            //If we're on beginner, or if this is the first ghost on this part,
            //set it as the 'target' ghost.
            if (DifficultyManager.Instance.GhostsAreVisible && GhostIndex == 0) 
            {
                Parent.SetTargetGhost(this);
            }
            else if (GhostIndex == 0 || (GhostIndex > 0 && Parent.TargetGhost == null))
            {
                Parent.SetTargetGhost(this);
            }

            // The parent becomes an automover only for a non-normal ghost type.
            Parent.SetAsAutoMover(GhostType != GhostType.Normal);

            GuidesManager.Instance.ProgressTracker.AddToGhostsThisStep(this);
            SetActiveState(true);
        }

        public void ShowFromData(Vector3 pos, Vector3 rot, bool required, GhostType type, string snapText, bool hasLinkedActivator, Guid linkedActivatorId)
        {
            Parent.AddToGhostsThisStep(this);

            ActiveTransform.position = pos;
            ActiveTransform.eulerAngles = rot;
            GhostType = type;
            SetRequired(required);
            _snapEventText = snapText;

            if (hasLinkedActivator)
            {
                // The activator is looked up by id and linked back to this ghost.
                PairedActivator = _guidesManager.DataManager.GetToolActivatorById(linkedActivatorId);
                PairedActivator.LinkAutomover(this);
            }

            if (DifficultyManager.Instance.GhostsAreVisible && GhostIndex == 0)
            {
                Parent.SetTargetGhost(this);
            }
            else if (GhostIndex == 0 || (GhostIndex > 0 && Parent.TargetGhost == null))
            {
                Parent.SetTargetGhost(this);
            }

            Parent.SetAsAutoMover(GhostType != GhostType.Normal);

            // Only required ghosts are counted by the progress tracker.
            if (required) { GuidesManager.Instance.ProgressTracker.AddToGhostsThisStep(this); }
            SetActiveState(true);
        }

        public void SetVisualsActive(bool active)
        {
            if (active)
            {
                // Chains the visuals: the first ghost starts at the parent and each later ghost
                // starts at the ghost before it.
                Transform startTransform = (GhostIndex == 0) ? Parent.ActiveTransform : Parent.GhostsThisStep[GhostIndex - 1].ActiveTransform;
                _visuals.EnableVisuals(startTransform, ActiveTransform);
            }
            else { _visuals.DisableVisuals(); }
        }

        public void SetType(GhostType type, bool deleteActivator = true)
        {
            GhostType = type;

            if (type != GhostType.Normal)
            {
                // Ghost type names must match ActivatorType names; Enum.Parse throws otherwise.
                ActivatorType toolActivator = (ActivatorType)Enum.Parse(typeof(ActivatorType), type.ToString());
                PairedActivator = Toolbox.Instance.CreateNewToolActivator(toolActivator);
                //Start position will be updated if it's updating from previous data.
                PairedActivator.ActiveTransform.position = Camera.main.transform.position + Camera.main.transform.forward;
                PairedActivator.LinkAutomover(this);
            }
            else if (PairedActivator && deleteActivator) 
            {
                PairedActivator.Delete(); 
                PairedActivator = null;
            }

            AuthorMenuInfoPanel.Instance.Refresh(false);
        }

        public void SetRequired(bool isRequired)
        {
            IsRequired = isRequired;
        }

        public void ShowUIRow()
        {
            // The row is shown only while the info panel is displaying this ghost's parent.
            if (AuthorMenuInfoPanel.Instance.CurrentlyDisplayedObject == Parent)
            {
                AuthorMenuInfoPanel.Instance.GhostArea.ShowGhostRow(this);
            }
        }

        public void HideUIRow()
        {
            AuthorMenuInfoPanel.Instance.GhostArea.HideGhostRow(this);
        }

        public void RecalculatePosition()
        {
            if (Parent.IsAssemblyNode) { StartCoroutine(RecalcPosition()); }
        }

        public void SetSnapCommentText(string value)
        {
            _snapEventText = value;
        }

        private void SetRenderersEnabledState(bool enabled)
        {
            foreach (MeshRenderer mesh in GetComponentsInChildren<MeshRenderer>(true))
            {
                // Only renderers on these two layers are toggled. Each of them must also carry a
                // MeshCollider, which is switched along with it.
                if (mesh.gameObject.layer == LayerMask.NameToLayer("IgnoreTransitioning") ||
                    mesh.gameObject.layer == LayerMask.NameToLayer("CADModel"))
                {
                    mesh.enabled = enabled;
                    mesh.GetComponent<MeshCollider>().enabled = enabled;
                }
            }
        }

        private void GrabStateChanged(bool isGrabbed, GuidesGhost grabbedGhost)
        {
            // Reacts only when this ghost is the one grabbed; every ghost of the same parent then
            // hides its visuals while grabbed and shows them on release.
            if (grabbedGhost == this)
            {
                foreach (GuidesGhost ghost in Parent.GhostsThisStep)
                {
                    ghost.SetVisualsActive(!isGrabbed);
                }
            }
        }

        private IEnumerator RecalcPosition()
        {
            yield return new WaitForSeconds(0.1f);
        }

        protected override void OnDestroy()
        {
            // Removes the handler added in Initialise and this ghost's UI row.
            GuidesGrabBehaviour.Instance.OnGhostGrabStateChanged -= GrabStateChanged;
            AuthorMenuInfoPanel.Instance.GhostArea.HideGhostRow(this);
            base.OnDestroy();
        }
    }
}
