/*
 * Tracks one placed layout component and the alternative models that can stand in for it, showing
 * either the original mesh or one alternative at a time. SetOriginalComponentModel must run first:
 * it caches the mesh node, the layout and grouping singletons, the lock state and any
 * GroupedComponent, and later methods use these without null checks. Loading or enabling an
 * alternative hides whatever was visible, copies this object's pose onto the alternative, records
 * it through SwapCurrentAlternativeComponentModel and links the two transforms with a
 * ParentConstraint. SwapCurrentAlternativeComponentModel is the shared step that moves bounding
 * box and grouping visuals onto whichever model is current, and lock and group changes call it
 * again to refresh them.
 */
using XR.External;
using UnityEngine;
using UnityEngine.Animations;
using System.Collections.Generic;
using XR.UI;
using TMPro;

namespace Solrelia.SwapComponent
{
    public class OriginalComponentModel : MonoBehaviour
    {
        private SwapComponentManager _swapComponentManager;
        /// <summary>
        /// Null while the original mesh is shown, otherwise the alternative on display;
        /// IsCurrentlySwapped and most branches below test this field.
        /// </summary>
        private AlternativeComponentModel _currentAlternativeComponentModel;
        private Tallafen.ProductionLayout.ComponentInstance _componentInstance;
        private GameObject _originalComponentRenderable;
        /// <summary>
        /// The single ParentConstraint tying the original and the current alternative together; it
        /// sits on this object when host and on the alternative otherwise.
        /// </summary>
        private ParentConstraint _currentConstraint;
        private Tallafen.ProductionLayout.LayoutBehaviour _layoutBehaviour;
        /// <summary>
        /// Read from layout data at setup and replaced only by SetLockedState; it decides whether
        /// alternatives are locked or unlocked and whether the locked bounding box is drawn.
        /// </summary>
        private Tallafen.ProductionLayout.LayoutComponent.ComponentType _componentState;
        private Tallafen.ProductionLayout.GroupingManager _groupingManager;
        private bool _isGroupedComponent;
        private Tallafen.ProductionLayout.GroupedComponent _groupedComponent;

        /// <summary>
        /// Every alternative loaded for this component, hidden ones included; indices from
        /// CheckAlternativeModelAlreadyLoaded point into this list, which is only emptied as a
        /// whole by DestroyAlterativeComponents.
        /// </summary>
        private List<AlternativeComponentModel> _alternativeComponentModels = new List<AlternativeComponentModel>();

        /// <summary>
        /// -1 means the component belongs to no group, the same value SetGroupedState takes to mean
        /// leaving a group.
        /// </summary>
        private int _groupIndex = -1;

        private Tallafen.ProductionLayout.ModelTriangleDefinitionTracker _modelTriangleTracker;
        public Tallafen.ProductionLayout.ComponentInstance ComponentInstance { get => _componentInstance; }

        public bool IsCurrentlySwapped => _currentAlternativeComponentModel != null;
        public AlternativeComponentModel CurrentAlternativeComponentModel => _currentAlternativeComponentModel;

        /// <summary>
        /// Provides reference of original component model
        /// </summary>
        /// <param name="swapComponentManager"></param>
        /// <param name="componentInstance"></param>
        public void SetOriginalComponentModel(SwapComponentManager swapComponentManager, Tallafen.ProductionLayout.ComponentInstance componentInstance)
        {
            _swapComponentManager = swapComponentManager;
            _componentInstance = componentInstance;
            _componentInstance.SetOriginalComponentModelReference(this);

            // This mesh node object is switched off when an alternative is shown and back on in
            // ReturnToOriginalModel.
            _originalComponentRenderable = _componentInstance.MeshNodeVM.gameObject;

            _layoutBehaviour = Tallafen.ProductionLayout.LayoutBehaviour.Instance;
            // The lock state is looked up once by instance id; later changes arrive only through
            // SetLockedState.
            _componentState = Tallafen.ProductionLayout.BaseComponentManager.Instance.GetLayoutDataById(_componentInstance.InstanceId).Type;

            // Later methods switch this tracker's count indicator without a null check, so the
            // object is expected to carry one.
            _modelTriangleTracker = GetComponent<Tallafen.ProductionLayout.ModelTriangleDefinitionTracker>();

            _groupingManager = Tallafen.ProductionLayout.GroupingManager.Instance;
            _groupedComponent = GetComponent<Tallafen.ProductionLayout.GroupedComponent>();
            // Grouping is detected only from a GroupedComponent already present at setup;
            // alternatives loaded later are then joined to the same group index.
            if (_groupedComponent != null)
            {
                _isGroupedComponent = true;
                _groupIndex = _groupedComponent.GroupedIndex;
                _groupedComponent.SetGroupedComponentVisibility(true);
            }
        }

        /// <summary>
        /// Checks for existing alternative models with provided CAD file details.
        /// </summary>
        /// <param name="alternativeCADFile"></param>
        /// <param name="alternativeModelIndex"></param>
        /// <returns></returns>
        public bool CheckAlternativeModelAlreadyLoaded(CADFile alternativeCADFile, out int alternativeModelIndex, out int alternativeModelComponentInstanceID)
        {
            alternativeModelIndex = 0;
            alternativeModelComponentInstanceID = 0;
            alternativeModelIndex = 0;
            // Linear search by CAD file Id that stops at the first match. Example: with
            // alternatives for files A and B loaded, asking for B returns true, index 1 and B's
            // instance ID.
            while (alternativeModelIndex < _alternativeComponentModels.Count)
            {
                if (_alternativeComponentModels[alternativeModelIndex].AlternativeModelCADFile.Id == alternativeCADFile.Id)
                {
                    alternativeModelComponentInstanceID = _alternativeComponentModels[alternativeModelIndex].ComponentInstanceID;
                    return true;
                }
                alternativeModelIndex++;
            }
            // No match: the index becomes -1 while the instance ID stays 0.
            alternativeModelIndex = -1;
            return false;
        }

        /// <summary>
        /// Enables existing alternative model at specified index.
        /// </summary>
        /// <param name="alternativeModelIndex"></param>
        /// <param name="isHost"></param>
        public void EnableExistingAlternativeModel(int alternativeModelIndex, bool isHost)
        {
            // Hide whichever model is visible now, the previous alternative or, when nothing is
            // swapped in, the original mesh.
            if (_currentAlternativeComponentModel != null)
            {
                _currentAlternativeComponentModel.gameObject.SetActive(false);
                _currentAlternativeComponentModel.IsCurrentlyVisible = false;
                _currentAlternativeComponentModel.ModelTriangleDefinitionTracker.ChangeCountIndicatorState(false);
            }
            else
            {
                _originalComponentRenderable.SetActive(false);
                _modelTriangleTracker.ChangeCountIndicatorState(false);
            }

            // Recorded as current before the pose copy and the constraint change, since both read
            // _currentAlternativeComponentModel; an index outside the list makes the indexer
            // throw.
            SwapCurrentAlternativeComponentModel(_alternativeComponentModels[alternativeModelIndex]);
            Transform alternativeModelTransform = _currentAlternativeComponentModel.transform;
            alternativeModelTransform.position = transform.position;
            alternativeModelTransform.rotation = transform.rotation;
            alternativeModelTransform.localScale = transform.localScale;

            _currentAlternativeComponentModel.gameObject.SetActive(true);
            _currentAlternativeComponentModel.IsCurrentlyVisible = true;
            _currentAlternativeComponentModel.ModelTriangleDefinitionTracker.ChangeCountIndicatorState(true);

            // Rebinds the constraint so it links this object with the newly shown alternative.
            ChangeActiveParentConstraint(isHost);
        }

        /// <summary>
        /// Adds loaded alternative component model to list and performs required setup actions.
        /// </summary>
        /// <param name="alternativeComponentModel"></param>
        public void AlternativeComponentModelLoaded(AlternativeComponentModel alternativeComponentModel, bool isHost, bool alternativeModelVisibility)
        {
            // Hidden loads are stored, joined to the group if any, and deactivated; they skip the
            // swap, constraint and lock setup done for visible loads.
            if (!alternativeModelVisibility)
            {
                _alternativeComponentModels.Add(alternativeComponentModel);
                if (_isGroupedComponent)
                {
                    _groupingManager.SetupGroupedComponent(_groupIndex, alternativeComponentModel.gameObject, alternativeComponentModel.ComponentInstance.Bounds);
                    alternativeComponentModel.GroupedComponent = alternativeComponentModel.GetComponent<Tallafen.ProductionLayout.GroupedComponent>();
                    alternativeComponentModel.GroupedComponent.SetGroupingIndicatorVisibility(false);
                    alternativeComponentModel.GroupedComponent.SetGroupedComponentVisibility(false);
                }
                //Instantly hides alternative model if configuration is being loaded to visible set only.
                alternativeComponentModel.gameObject.SetActive(false);
                return;
            }

            // Visible load follows the same hide, store, swap, align and constrain order as
            // EnableExistingAlternativeModel.
            if (_currentAlternativeComponentModel != null)
            {
                _currentAlternativeComponentModel.gameObject.SetActive(false);
                _currentAlternativeComponentModel.IsCurrentlyVisible = false;
                _currentAlternativeComponentModel.ModelTriangleDefinitionTracker.ChangeCountIndicatorState(false);
            }
            else
            {
                _originalComponentRenderable.SetActive(false);
                _modelTriangleTracker.ChangeCountIndicatorState(false);
            }

            _alternativeComponentModels.Add(alternativeComponentModel);

            // Grouped visuals are left on here, because SwapCurrentAlternativeComponentModel below
            // shows them for the new current model.
            if (_isGroupedComponent)
            {
                _groupingManager.SetupGroupedComponent(_groupIndex, alternativeComponentModel.gameObject, alternativeComponentModel.ComponentInstance.Bounds);
                alternativeComponentModel.GroupedComponent = alternativeComponentModel.GetComponent<Tallafen.ProductionLayout.GroupedComponent>();
            }

            SwapCurrentAlternativeComponentModel(alternativeComponentModel);
            Transform alternativeModelTransform = _currentAlternativeComponentModel.transform;
            alternativeModelTransform.position = transform.position;
            alternativeModelTransform.rotation = transform.rotation;
            alternativeModelTransform.localScale = transform.localScale;

            _currentAlternativeComponentModel.gameObject.SetActive(true);
            _currentAlternativeComponentModel.IsCurrentlyVisible = true;

            ChangeActiveParentConstraint(isHost);

            // The new alternative takes the original's lock state; any other state leaves it
            // untouched.
            if (_componentState == Tallafen.ProductionLayout.LayoutComponent.ComponentType.Locked)
            {
                _layoutBehaviour.ComponentLock(alternativeComponentModel.ComponentInstanceID);
            }
            else if (_componentState == Tallafen.ProductionLayout.LayoutComponent.ComponentType.Movable)
            {
                _layoutBehaviour.ComponentUnlock(alternativeComponentModel.ComponentInstanceID);
            }
        }

        /// <summary>
        /// Hides alternative model and reveals original model.
        /// </summary>
        public void ReturnToOriginalModel()
        {
            if (_currentAlternativeComponentModel != null)
            {
                _currentAlternativeComponentModel.gameObject.SetActive(false);
                _currentAlternativeComponentModel.IsCurrentlyVisible = false;
                _currentAlternativeComponentModel.ModelTriangleDefinitionTracker.ChangeCountIndicatorState(false);

                //Destroys constraint attached to current alternative model since it isn't required anymore.
                if (_currentConstraint != null)
                {
                    // Only the constraint is destroyed, so the hidden alternative stays loaded and
                    // can be enabled again later.
                    Destroy(_currentConstraint);
                }

                // Passing null makes the original the current model, so its bounding box and group
                // visuals are restored.
                SwapCurrentAlternativeComponentModel(null);
            }

            // Runs even when nothing was swapped, so calling this on an unswapped component only
            // re-shows the original.
            _originalComponentRenderable.SetActive(true);
            _modelTriangleTracker.ChangeCountIndicatorState(true);
        }

        /// <summary>
        /// Changes model used in parent constraint to original and vice versa depending on state of host.
        /// </summary>
        /// <param name="isHost"></param>
        public void ChangeActiveParentConstraint(bool isHost)
        {
            // With the original showing there is nothing to link, so any existing constraint is
            // left as it is.
            if (_currentAlternativeComponentModel == null)
            {
                return;
            }

            // Tracks whether the constraint was just created and so still has no source: new
            // constraints get AddSource, existing ones have source 0 replaced.
            bool initialConstraint = false;
            ConstraintSource constraintSource = new ConstraintSource();
            constraintSource.weight = 1;

            // Host: the constraint lives on this object and follows the alternative, so moving the
            // alternative drags the original. Non-host: the constraint lives on the alternative
            // and follows this object.
            if (isHost)
            {
                // A constraint left on the other object from the opposite role is replaced by a
                // fresh one here.
                if (_currentConstraint != null && _currentConstraint.gameObject != this.gameObject)
                {
                    Destroy(_currentConstraint);
                    _currentConstraint = null;
                    _currentConstraint = this.gameObject.AddComponent<ParentConstraint>();
                    initialConstraint = true;
                }
                else if (_currentConstraint == null)
                {
                    _currentConstraint = this.gameObject.AddComponent<ParentConstraint>();
                    initialConstraint = true;
                }

                constraintSource.sourceTransform = _currentAlternativeComponentModel.transform;
            }
            else
            {
                if (_currentConstraint != null && _currentConstraint.gameObject != _currentAlternativeComponentModel.gameObject)
                {
                    Destroy(_currentConstraint);
                    _currentConstraint = null;
                    _currentConstraint = _currentAlternativeComponentModel.gameObject.AddComponent<ParentConstraint>();
                    initialConstraint = true;
                }
                else if (_currentConstraint == null)
                {
                    _currentConstraint = _currentAlternativeComponentModel.gameObject.AddComponent<ParentConstraint>();
                    initialConstraint = true;
                }

                constraintSource.sourceTransform = this.transform;
            }

            if (initialConstraint)
            {
                _currentConstraint.AddSource(constraintSource);
            }
            else
            {
                _currentConstraint.SetSource(0, constraintSource);
            }

            // Activated on every path, new or reused, so a reused constraint keeps following after
            // its source is replaced.
            _currentConstraint.constraintActive = true;
        }

        /// <summary>
        /// Repositions alternative component model to match original position, called when original component is moved.
        /// </summary>
        public void RepositionAlternativeComponentModels()
        {
            // Covers hidden alternatives too, so any one enabled later already stands at the
            // original's pose.
            for (int i = 0; i < _alternativeComponentModels.Count; i++)
            {
                Transform modelTransform = _alternativeComponentModels[i].transform;
                modelTransform.position = transform.position;
                modelTransform.rotation = transform.rotation;
                modelTransform.localScale = transform.localScale;
            }
        }

        /// <summary>
        /// Sets locked state of alternative component models.
        /// </summary>
        /// <param name="componentState"></param>
        public void SetLockedState(Tallafen.ProductionLayout.LayoutComponent.ComponentType componentState)
        {
            _componentState = componentState;
            // Every loaded alternative is updated, not only the visible one; states other than
            // Locked and Movable are stored without a lock call.
            for (int i = 0; i < _alternativeComponentModels.Count; i++)
            {
                if (_componentState == Tallafen.ProductionLayout.LayoutComponent.ComponentType.Locked)
                {
                    _layoutBehaviour.ComponentLock(_alternativeComponentModels[i].ComponentInstanceID);
                }
                else if (_componentState == Tallafen.ProductionLayout.LayoutComponent.ComponentType.Movable)
                {
                    _layoutBehaviour.ComponentUnlock(_alternativeComponentModels[i].ComponentInstanceID);
                }
            }
            // Passing the current model again skips the hide block and only redraws the bounding
            // box for the new state.
            SwapCurrentAlternativeComponentModel(_currentAlternativeComponentModel);
        }

        /// <summary>
        /// Sets grouped state of alternative component models.
        /// </summary>
        /// <param name="groupIndex"></param>
        public void SetGroupedState(int groupIndex)
        {
            // Fetched again because grouping may have added or removed this object's
            // GroupedComponent since setup.
            _groupedComponent = GetComponent<Tallafen.ProductionLayout.GroupedComponent>();

            // While swapped, the original's group visuals stay off because the alternative stands
            // in for it in the group.
            if (IsCurrentlySwapped)
            {
                _groupedComponent.SetGroupingIndicatorVisibility(false);
                _groupedComponent.SetGroupedComponentVisibility(false);
            }

            for (int i = 0; i < _alternativeComponentModels.Count; i++)
            {
                // groupIndex -1 removes every alternative from its group; any other value moves or
                // adds them.
                if (groupIndex != -1)
                {
                    // Already grouped: alternatives already carry a GroupedComponent and are just
                    // moved. Not yet grouped: each gets one, and those not on display have its
                    // visuals switched off.
                    if (_isGroupedComponent)
                    {
                        _groupingManager.ChangeGroupedCollection(_alternativeComponentModels[i].GroupedComponent, groupIndex);
                    }
                    else
                    {
                        _groupingManager.SetupGroupedComponent(groupIndex, _alternativeComponentModels[i].gameObject, _alternativeComponentModels[i].ComponentInstance.Bounds);
                        _alternativeComponentModels[i].GroupedComponent = _alternativeComponentModels[i].GetComponent<Tallafen.ProductionLayout.GroupedComponent>();

                        if (!_alternativeComponentModels[i].IsCurrentlyVisible)
                        {
                            _alternativeComponentModels[i].GroupedComponent.SetGroupingIndicatorVisibility(false);
                            _alternativeComponentModels[i].GroupedComponent.SetGroupedComponentVisibility(false);
                        }
                    }
                }
                else
                {
                    // Each alternative's GroupedComponent is unregistered, destroyed and cleared
                    // so a later regroup creates a new one.
                    _groupingManager.RemoveFromCollection(_alternativeComponentModels[i].GroupedComponent);
                    Destroy(_alternativeComponentModels[i].GroupedComponent);
                    _alternativeComponentModels[i].GroupedComponent = null;
                }
            }

            _groupIndex = groupIndex;

            if (groupIndex == -1)
            {
                _isGroupedComponent = false;
            }
            else
            {
                _isGroupedComponent = true;
            }

            // Refreshes group visuals for the current model under the new group state.
            SwapCurrentAlternativeComponentModel(_currentAlternativeComponentModel);
        }

        /// <summary>
        /// Destroys all loaded alternative component models.
        /// </summary>
        public void DestroyAlterativeComponents()
        {
            // Removal from the layout is only attempted when the layout singleton exists; the
            // objects are destroyed either way.
            Tallafen.ProductionLayout.LayoutBehaviour layoutBehaviour = Tallafen.ProductionLayout.LayoutBehaviour.Instance;
            for (int i = 0; i < _alternativeComponentModels.Count; i++)
            {
                // Entries whose object is already destroyed compare equal to null in Unity and are
                // skipped.
                if (_alternativeComponentModels[i] != null)
                {
                    if (layoutBehaviour != null)
                    {
                        Tallafen.ProductionLayout.LayoutBehaviour.Instance.ComponentRemove(_alternativeComponentModels[i].ComponentInstanceID, true);
                    }

                    Destroy(_alternativeComponentModels[i].gameObject);
                }
            }
            // Emptying the list makes CheckAlternativeModelAlreadyLoaded report every CAD file as
            // not loaded.
            _alternativeComponentModels.Clear();
        }

        /// <summary>
        /// Determines if bounding box and grouping indicator visibility are required when alternative component model is changed.
        /// </summary>
        /// <param name="newAlternativeComponentModel"></param>
        private void SwapCurrentAlternativeComponentModel(AlternativeComponentModel newAlternativeComponentModel)
        {
            //Performs hides actions on prior component model when moving to new model.
            if (_currentAlternativeComponentModel != newAlternativeComponentModel)
            {
                if (_layoutBehaviour.LockedComponentBoundsVisibile)
                {
                    if (_currentAlternativeComponentModel != null)
                    {
                        _currentAlternativeComponentModel.ComponentInstance.HideBoundingBox();
                    }
                    else
                    {
                        _componentInstance.HideBoundingBox();
                    }
                }

                if (_isGroupedComponent)
                {
                    if (_currentAlternativeComponentModel != null)
                    {
                        _currentAlternativeComponentModel.GroupedComponent.SetGroupingIndicatorVisibility(false);
                        _currentAlternativeComponentModel.GroupedComponent.SetGroupedComponentVisibility(false);
                    }
                    else
                    {
                        _groupedComponent.SetGroupingIndicatorVisibility(false);
                        _groupedComponent.SetGroupedComponentVisibility(false);
                    }
                }
            }

            _currentAlternativeComponentModel = newAlternativeComponentModel;

            //Shows bounding box if enabled at layout behaviour level or hides otherwise.
            if (_layoutBehaviour.LockedComponentBoundsVisibile && _componentState == Tallafen.ProductionLayout.LayoutComponent.ComponentType.Locked)
            {
                if (_currentAlternativeComponentModel != null)
                {
                    _currentAlternativeComponentModel.ComponentInstance.ShowBoundingBox(_layoutBehaviour.LockedComponentMaterial);
                }
                else
                {
                    _componentInstance.ShowBoundingBox(_layoutBehaviour.LockedComponentMaterial);
                }
            }
            else
            {
                if (_currentAlternativeComponentModel != null)
                {
                    _currentAlternativeComponentModel.ComponentInstance.HideBoundingBox();
                }
                else
                {
                    _componentInstance.HideBoundingBox();
                }
            }

            // Group membership is always made visible for the current model, while the grouping
            // indicator also follows the manager's global flag.
            if (_isGroupedComponent)
            {
                if (_currentAlternativeComponentModel != null)
                {
                    _currentAlternativeComponentModel.GroupedComponent.SetGroupedComponentVisibility(true);

                    if (Tallafen.ProductionLayout.GroupingManager.Instance.GroupingIndicatorsVisible)
                    {
                        _currentAlternativeComponentModel.GroupedComponent.SetGroupingIndicatorVisibility(true);
                    }
                }
                else
                {
                    _groupedComponent.SetGroupedComponentVisibility(true);

                    if (Tallafen.ProductionLayout.GroupingManager.Instance.GroupingIndicatorsVisible)
                    {
                        _groupedComponent.SetGroupingIndicatorVisibility(true);
                    }
                }
            }
        }

        /// <summary>
        /// The manager is told first, then every alternative is removed from the layout and
        /// destroyed so none outlives its original.
        /// </summary>
        private void OnDestroy()
        {
            _swapComponentManager.OriginalComponentRemoved(this);
            DestroyAlterativeComponents();
        }
    }
}
