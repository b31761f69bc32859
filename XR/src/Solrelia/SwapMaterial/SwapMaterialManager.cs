/*
 * Tracks which materials the renderers of loaded CAD models started with and swaps them, either
 * from local paintbrush taps or from serialized remote commands. AddModelReferences fills lookup
 * maps from each mesh node's CADModel-layer children. The selection methods then pick a set of
 * renderers from those maps by selection mode, and SwapMaterial or ResetMaterial act on that set
 * while keeping undo entries and per-component change lists. When this client is the presenter,
 * each local change is forwarded to an action listener. Peers replay it through the string-based
 * ChangeMaterial, ResetMaterial and ChangeConfiguration methods. Remote commands that arrive
 * before the layout, swap components or part references are ready are queued and replayed in
 * arrival order by a coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tallafen.ProductionLayout;
using TMPro;
using Solrelia.Minimap;
using Solrelia.SwapComponent;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using XR.CADLoad;
using XR.External;
using XR.General;
using XR.UI;
using CT_Swap;

namespace Solrelia.SwapMaterial
{
    /// <summary>
    /// Unity component that owns one shared selection state. The local tap path and the queued
    /// network path both write the same selection fields before calling SwapMaterial or
    /// ResetMaterial.
    /// </summary>
    public class SwapMaterialManager : SwapManagerBase, ISwapMaterialActionHandler
    {
        /// <summary>
        /// Assigned in Start and cleared in OnDestroy, so it is null before the first Start and
        /// after destruction.
        /// </summary>
        public static SwapMaterialManager Instance { get; private set; }

        /// <summary>
        /// Returns the opaque material reference
        /// </summary>
        public Material GetOpaqueMaterial => _opaqueMaterial;

        /// <summary>
        /// Returns transparent material reference
        /// </summary>
        public Material GetTransparentMaterial => _transparentMaterial;

        /// <summary>
        /// Returns the ID for the currently loaded model
        /// </summary>
        public Guid GetModelID => _modelId;

        /// <summary>
        /// True once a selection method has put at least one renderer into the working selection;
        /// selecting an unknown part key empties it.
        /// </summary>
        public bool IsCurrentlySelecting => _currentSelectedRenderers.Count > 0;

        /// <summary>
        /// Reports the remote replay as finished only when no queued command is left and
        /// ProcessedLateJoinState has been called since the last Reset that cleared the flag.
        /// </summary>
        public bool NetworkedLateJoinProcessed => _delayedMaterialSwapCommands.Count == 0 && _lateJoinStateProcessed;
        
        public override void CloseSwapUI()
        {
        }

        /// <summary>
        /// Applies given material to current focus
        /// </summary>
        /// <param name="newMaterial">Given material to apply to current focus</param>
        public override void SwapMaterial(Material newMaterial)
        {
            // Skips the swap when nothing differs from the previous one: same mode pair, same
            // selected and active transforms, same material reference, and no ResetAllMaterials
            // since. Example: tapping part A twice in Selected mode with one paintbrush material
            // leaves the previous and current transforms both A and both modes Selected, so the
            // second call returns here. Materials are compared by reference, so a material freshly
            // built by InterpretMaterial always passes.
            if (!(_hasResetAllMaterials || _previousSelectionModeUsed != _selectionModeUsed || _previousSelectedMaterialTransform != _selectedMaterialTransform || _previousActiveMaterialTransform != _activeMaterialTransform || _previousMaterial != newMaterial))
                return;
            
            // Both maps are keyed by renderer and captured for the SwapMaterialAction pushed
            // below.
            Dictionary<Renderer, Material> oldMaterials = new Dictionary<Renderer, Material>();
            Dictionary<Renderer, Material> newMaterials = new Dictionary<Renderer, Material>();
            // The value -1 groups changes on parts that sit under no ComponentInstance, including
            // when no active transform is set.
            int componentID = -1;
            var componentInstance = _activeMaterialTransform?.GetComponentInParent<ComponentInstance>();
            if (componentInstance != null)
            {
                componentID = componentInstance.InstanceId;
            }
            
            // Creates the per-component bucket before the loop so every selected renderer can be
            // recorded under it.
            if (!_componentChangedRendererEntries.ContainsKey(componentID))
            {
                _componentChangedRendererEntries.Add(componentID, new Dictionary<Renderer, string>());
            }
            
            foreach (Renderer renderer in _currentSelectedRenderers)
            {
                // The old shared material is captured before it is overwritten, so the undo entry
                // holds both sides.
                oldMaterials.Add(renderer, renderer.sharedMaterial);
                renderer.sharedMaterial = newMaterial;
                newMaterials.Add(renderer, newMaterial);

                _previousMaterial = newMaterial;

                // Kept free of duplicates, so the list names each renderer currently showing a
                // swapped material once.
                if (!_changedRenderers.Contains(renderer))
                {
                    _changedRenderers.Add(renderer);
                }
                
                // Stores the renderer's part key, which uses the same
                // instance-name-plus-child-name format as _referenceDictionary, or an empty string
                // when the parent has no MeshNodeViewModel.
                if (!_componentChangedRendererEntries[componentID].ContainsKey(renderer))
                {
                    _componentChangedRendererEntries[componentID].Add(renderer, GetRendererString(renderer));
                }
            }

            // A new action discards any redo history, as usual for undo/redo stacks.
            _swapMaterialStack.Push(new SwapMaterialAction(oldMaterials, newMaterials));
            if (_redoMaterialStack.Count > 0)
            {
                _redoMaterialStack.Clear();
            }

            // Only the presenter broadcasts. Remote commands replayed on other clients also reach
            // this point, but they send nothing when _isPresenter is false.
            if (_actionListener != null && _isPresenter)
            {
                _actionListener.ChangeMaterial(componentID, _currentSelectedPartName, _selectionModeUsed, newMaterial);
            }

            // Clearing the flag re-arms the early-return guard at the top.
            _hasResetAllMaterials = false;
            
            // Refreshes the minimap so it reflects the new materials.
            MinimapManager.Instance.UpdateMapRender();
        }
        
        /// <summary>
        /// Resets material back to original material on current focus
        /// </summary>
        public override void ResetMaterial()
        {
            int componentID = -1;
            // As in SwapMaterial, an empty selection leaves the ID at -1.
            var componentInstance = _activeMaterialTransform?.GetComponentInParent<ComponentInstance>();
            if (componentInstance != null)
            {
                componentID = componentInstance.InstanceId;
            }
            // Checked once before the loop because the bucket may be removed below after its last
            // renderer goes.
            bool containsID = _componentChangedRendererEntries.ContainsKey(componentID);
            
            Material material = null;
            foreach (Renderer renderer in _currentSelectedRenderers)
            {
                // Index 0 of the registered material list is treated as the original; a renderer
                // that AddModelReferences never registered makes this lookup throw
                // KeyNotFoundException. Unlike SwapMaterial, this path records no undo entry and
                // sends nothing to the listener.
                material = _materialsDictionary[renderer.transform][0];

                renderer.sharedMaterial = material;

                if (_changedRenderers.Contains(renderer))
                {
                    _changedRenderers.Remove(renderer);
                }
                
                if (containsID && _componentChangedRendererEntries[componentID].ContainsKey(renderer))
                {
                    _componentChangedRendererEntries[componentID].Remove(renderer);
                }
            }

            // Dropping the emptied bucket keeps GetChangedRenderersDictionary from reporting
            // components that have no changes left.
            if (containsID && _componentChangedRendererEntries[componentID].Count == 0)
            {
                _componentChangedRendererEntries.Remove(componentID);
            }

            if (_selectedMaterialTransform != null)
            {
                // Shows the selected part's original material in the swap UI after the reset.
                materialSwapVM.UpdateMaterial(_materialsDictionary[_selectedMaterialTransform][0]);
            }
        }
        
        /// <summary>
        /// Resets all models materials to original
        /// </summary>
        public override void ResetAllMaterials()
        {
            // Setting the flag lets the next SwapMaterial pass its guard even if it repeats the
            // last swap.
            _hasResetAllMaterials = true;
            
            foreach (Transform part in _materialsDictionary.Keys)
            {
                // Restores every registered child, not just the selection, from its
                // distinct-material list; the undo stacks are left as they are.
                part.GetComponent<Renderer>().sharedMaterials = _materialsDictionary[part].ToArray();
            }

            // Both change trackers are emptied because every registered renderer now shows its
            // original materials.
            _changedRenderers.Clear();
            _componentChangedRendererEntries.Clear();

            if (_actionListener != null && _isPresenter)
            {
                _actionListener.ResetMaterials();
            }

            MinimapManager.Instance.UpdateMapRender();
        }

        /// <summary>
        /// Removes all material changes for a specific component on the model
        /// </summary>
        /// <param name="instanceId">Instance ID of the component whose material changes need to be removed</param>
        public override void RemoveMaterialChanges(int instanceId)
        {
            // Only forgets the tracking entries for that component; renderer materials are left
            // unchanged here.
            if (_componentChangedRendererEntries.ContainsKey(instanceId))
            {
                _componentChangedRendererEntries.Remove(instanceId);
            }

            if (_actionListener != null && _isPresenter)
            {
                _actionListener.RemoveMaterialChanges(instanceId);
            }
        }
        
        public void SetActiveState(bool isActive)
        {
            // The listener is fetched on the first call; after that, calls only toggle whether
            // this client broadcasts its local changes.
            if (_actionListener == null)
            {
                _actionListener = ApplicationManager.Instance.SwapMaterialActionListener;
            }

            _isPresenter = isActive;
        }

        /// <summary>
        /// Reset all model materials
        /// </summary>
        public void ResetMaterials()
        {
            ResetAllMaterials();
            
            // Queued remote commands are dropped, so they are not replayed on top of the reset,
            // and a waiting ProcessDelayedRequests exits its wait loop.
            _delayedMaterialSwapCommands.Clear();
        }

        /// <summary>
        /// Reset material of given material and selection mode
        /// </summary>
        /// <param name="pathName">Name of model from CAD Model node</param>
        /// <param name="mode">Which selection state to use</param>
        public void ResetMaterial(string pathName, int mode)
        {
            // A remote reset may apply immediately only when nothing is queued, which keeps
            // commands in arrival order. The part must be registered and, with a layout manager
            // present, the layout and the component swap state must be loaded.
            bool isReady = false;
            
            if (_delayedMaterialSwapCommands.Count == 0)
            {
                if (ProductionLayoutManager.Instance!= null)
                {
                    if (ProductionLayoutManager.Instance.HasLayoutLoaded && _referenceDictionary.ContainsKey(pathName) && SwapComponentLoaded())
                    {
                        isReady = true;
                    }
                }
                else if (_referenceDictionary.ContainsKey(pathName))
                {
                    isReady = true;
                }
            }

            if (isReady)
            {
                SelectComponent(pathName, mode);
                ResetMaterial();
                return;
            }

            // Otherwise the command joins the back of the queue, even when only this part is
            // missing, so later commands cannot overtake it.
            MaterialSwapCommand command = new MaterialSwapCommand() { SwapMaterialType = SwapMaterialType.ResetMaterial, Part = pathName, SelectionMode = mode};

            _delayedMaterialSwapCommands.Add(command);

            // The flag keeps a single coroutine draining the queue at a time.
            if (_isProcessingRequests == false)
            {
                StartCoroutine(ProcessDelayedRequests());
            }
        }

        /// <summary>
        /// Change the material of the given part with given material properties
        /// </summary>
        /// <param name="pathName">Name of model from CAD Model node</param>
        /// <param name="mode">Which selection state to use</param>
        /// <param name="materialProperties">String representing the material properties i.e color, metallic, smoothness</param>
        public void ChangeMaterial(string pathName, int mode, string materialProperties)
        {
            // Uses the same readiness rule as the remote ResetMaterial: an empty queue, a
            // registered part and, when a layout manager exists, a loaded layout and loaded swap
            // components.
            bool isReady = false;
            
            if (_delayedMaterialSwapCommands.Count == 0)
            {
                if (ProductionLayoutManager.Instance != null)
                {
                    if (ProductionLayoutManager.Instance.HasLayoutLoaded && _referenceDictionary.ContainsKey(pathName) && SwapComponentLoaded())
                    {
                        isReady = true;
                    }
                }
                else if (_referenceDictionary.ContainsKey(pathName))
                {
                    isReady = true;
                }
            }

            if (isReady)
            {
                SelectComponent(pathName, mode);
                // InterpretMaterial builds a new Material per call, so repeated identical commands
                // still pass SwapMaterial's guard.
                SwapMaterial(InterpretMaterial(materialProperties));
                return;
            }

            // The serialized properties are kept as text and parsed only when the command is
            // replayed.
            MaterialSwapCommand command = new MaterialSwapCommand()
            {
                SwapMaterialType = SwapMaterialType.ChangeMaterial, Part = pathName, SelectionMode = mode,
                AdditionalProperties = materialProperties
            };

            _delayedMaterialSwapCommands.Add(command);

            if (_isProcessingRequests == false)
            {
                StartCoroutine(ProcessDelayedRequests());
            }
        }
        
        /// <summary>
        /// Changes model configuration based on given defined material configuration
        /// </summary>
        /// <param name="index">Given index based on the defined configuration</param>
        public void ChangeConfiguration(int index)
        {
            // Needs no part name. With a layout manager it waits for the layout and the swap
            // components; without one it only needs some part to be registered.
            bool isReady = false;
            
            if (_delayedMaterialSwapCommands.Count == 0)
            {
                if (ProductionLayoutManager.Instance != null)
                {
                    if (ProductionLayoutManager.Instance.HasLayoutLoaded && SwapComponentLoaded())
                    {
                        isReady = true;
                    }
                }
                else if (_referenceDictionary.Count > 0)
                {
                    isReady = true;
                }
            }

            if (isReady)
            {
                _customConfigurationBehaviour.ApplyConfiguration(index);
                return;
            }

            // For this command type, SelectionMode carries the configuration index.
            MaterialSwapCommand command = new MaterialSwapCommand()
                { SwapMaterialType = SwapMaterialType.ChangeConfiguration, SelectionMode = index };

            _delayedMaterialSwapCommands.Add(command);

            if (_isProcessingRequests == false)
            {
                StartCoroutine(ProcessDelayedRequests());
            }
        }

        /// <summary>
        /// Called once the late-join state has been applied; together with an empty queue it makes
        /// NetworkedLateJoinProcessed true.
        /// </summary>
        public void ProcessedLateJoinState()
        {
            _lateJoinStateProcessed = true;
        }

        /// <summary>
        /// Hide selection tooltip when not focused on any node
        /// </summary>
        public void GazeExit()
        {
            tooltipVM.HideTooltip();
        }
        
        /// <summary>
        /// Selects component for swapping material
        /// </summary>
        /// <param name="model">Transform of in game focus of model</param>
        /// <param name="focusOverride">Override of in game focus</param>
        public void SelectComponent(Transform model, Transform focusOverride = null)
        {
            // Local tap path. Success decides which audio cue plays, and only in Selected mode is
            // the paintbrush material applied here immediately; Default and Siblings only set the
            // selection.
            bool success = false;
            // Unity's Material bool conversion is false for a missing or destroyed material, so an
            // empty paintbrush always ends in the failure cue.
            if (materialSwapVM.GetCurrentPaintbrushMaterial)
            {
                GameObject focus = null;
                MeshNodeViewModel nodeModel = null;
                // A tapped renderer becomes the focus and its parent the node. A tapped node
                // leaves the focus to the override or to the gazed object.
                if (model.GetComponent<Renderer>())
                {
                    focus = model.gameObject;
                    model = model.parent;
                    nodeModel = model.GetComponent<MeshNodeViewModel>();
                }
                
                // Only registered mesh nodes can be selected; anything else falls through to the
                // failure cue.
                if (_meshNodeProperties.ContainsKey(model))
                {
                    if (focus == null)
                    {
                        focus = (focusOverride != null) ? focusOverride.gameObject : _gazeManager.FocusedObject;
                        nodeModel = focus.GetComponentInParent<MeshNodeViewModel>();
                    }

                    // Builds a key in the same format as _referenceDictionary; SwapMaterial sends
                    // this key to the listener.
                    _currentSelectedPartName = nodeModel.InstanceName + focus.name;
                    
                    switch (materialSwapVM.GetMaterialSelectionMode)
                    {
                        case SwapMaterialsViewModel.MaterialSelectionMode.Selected:
                        {
                            // Selected mode needs the focused child to have exactly one distinct
                            // material, so multi-material parts are refused.
                            if (_materialsDictionary.ContainsKey(focus.transform) && _materialsDictionary[focus.transform].Count == 1)
                            {
                                _currentSelectedRenderers.Clear();
                                UpdateSelectionUnderstanding(model, focus.transform);
                                _currentSelectedRenderers.Add(focus.GetComponent<Renderer>());
                                _originalMaterial = _materialsDictionary[focus.transform][0];
                                // The current mode is exposed to SwapMaterial's guard and listener
                                // call only for this swap. It is then restored so the shared
                                // success block below can shift the previous/current pair again.
                                _previousSelectionModeUsed = _selectionModeUsed;
                                _selectionModeUsed = (int)materialSwapVM.GetMaterialSelectionMode;
                                SwapMaterial(materialSwapVM.GetCurrentPaintbrushMaterial);
                                _selectionModeUsed = _previousSelectionModeUsed;
                                success = true;
                            }
                            break;
                        }
                        case SwapMaterialsViewModel.MaterialSelectionMode.Default:
                        {
                            // Default mode requires the node's children to share one distinct
                            // material. The selection then becomes every renderer that had that
                            // material at registration, across all loaded models. Example: if that
                            // material was on 40 renderers, all 40 are selected; nothing is
                            // swapped here.
                            if (_meshNodeProperties[model].Materials.Count == 1 && _renderers.ContainsKey(_meshNodeProperties[model].Materials[0]))
                            {
                                UpdateSelectionUnderstanding(model, focus.transform);
                                _originalMaterial = _materialsDictionary[_selectedMaterialTransform][0];
                                _currentSelectedRenderers = new List<Renderer>(_renderers[_materialsDictionary[_selectedMaterialTransform][0]]);
                                success = true;
                            }
                            break;
                        }
                        case SwapMaterialsViewModel.MaterialSelectionMode.Siblings:
                        {
                            // Siblings mode checks the focused child as Selected does, then takes
                            // all renderers under the node's parent via GetRenderers. That parent
                            // must itself be a registered mesh node, or the lookup throws.
                            if (_materialsDictionary.ContainsKey(focus.transform) && _materialsDictionary[focus.transform].Count == 1)
                            {
                                UpdateSelectionUnderstanding(model, focus.transform);
                                _currentSelectedRenderers.Clear();
                                _currentSelectedRenderers = _meshNodeProperties[model.transform.parent].GetRenderers();
                                success = true;
                            }
                            break;
                        }
                    }
                }
            }

            if (success)
            {
                AudioFeedbackManager.Instance.Tap(model.position);

                _previousSelectionModeUsed = _selectionModeUsed;
                _selectionModeUsed = (int)materialSwapVM.GetMaterialSelectionMode;

                // Snapshots each selected renderer's current material only when both the selected
                // transform and the mode differ from the previous selection.
                if (_previousSelectedMaterialTransform != _selectedMaterialTransform 
                    && _previousSelectionModeUsed != _selectionModeUsed)
                {
                    _currentSelectedSelectionState.Clear();
                    foreach (Renderer renderer in _currentSelectedRenderers)
                    {
                        _currentSelectedSelectionState.Add(renderer, renderer.sharedMaterial);
                    }
                }
            }
            else
            {
                // When a renderer was tapped, model here is its parent node because of the
                // reassignment above.
                AudioFeedbackManager.Instance.Fail(model.position);
            }
        }
        
        /// <summary>
        /// Forgets every registry, the selection and the undo history without touching renderer
        /// materials. The late-join flag is cleared only when no listener exists or when forced.
        /// </summary>
        public void Reset(bool forceRefreshLateJoinStateProcessed = false)
        {
            _changedRenderers.Clear();
            _componentChangedRendererEntries.Clear();
            _currentSelectedRenderers.Clear();
            _currentSelectedSelectionState.Clear();
            
            _renderers.Clear();
            _materialsDictionary.Clear();
            _referenceDictionary.Clear();
            _meshNodeProperties.Clear();

            _customConfigurationBehaviour.ClearConfigurations();
            
            materialSwapVM.ResetUI();

            _hasResetAllMaterials = false;
            
            _previousActiveMaterialTransform = null;
            _activeMaterialTransform = null;
            _previousSelectedMaterialTransform = null;
            _selectedMaterialTransform = null;
            
            _swapMaterialStack.Clear();
            _redoMaterialStack.Clear();

            if (_actionListener == null || forceRefreshLateJoinStateProcessed)
            {
                _lateJoinStateProcessed = false;
            }
        }

        public void AddModelReferences(Transform modelRoot, Guid modelID)
        {
            // The model ID is taken only when the maps are empty, so models added alongside keep
            // the first ID.
            if (_materialsDictionary.Count == 0)
            {
                _modelId = modelID;
            }
            
            // Inactive nodes are skipped here, while RemoveModelReferences also visits inactive
            // ones.
            List<MeshNodeViewModel> parts = new List<MeshNodeViewModel>(modelRoot.GetComponentsInChildren<MeshNodeViewModel>());

            MeshRenderer meshRenderer;
            Transform part;

            foreach (MeshNodeViewModel meshNode in parts)
            {
                part = meshNode.transform;

                // Dictionary.Add throws if this node is already registered, so a model root must
                // not be added twice without being removed in between.
                _meshNodeProperties.Add(part, new MeshNodeProperties() { ChildMeshNodeProperties = new List<MeshNodeProperties>(), Renderers = new List<Renderer>(), Materials = new List<Material>() });

                foreach (Transform child in part)
                {
                    // Only children on the CADModel layer count as parts, and each such child gets
                    // a material list even when it has no MeshRenderer.
                    if (child.gameObject.layer == _cadModelLayer)
                    {
                        _materialsDictionary.Add(child, new List<Material>());

                        meshRenderer = child.GetComponent<MeshRenderer>();
                        if (meshRenderer != null)
                        {
                            _meshNodeProperties[part].Renderers.Add(meshRenderer);
                            // Indexes every material of the renderer both ways: material to
                            // renderers in _renderers, and child to its distinct materials. Index
                            // 0 of the child's list later serves as the reset target.
                            foreach (Material material in meshRenderer.sharedMaterials)
                            {
                                if (_renderers.ContainsKey(material) == false)
                                {
                                    _renderers.Add(material, new List<Renderer>());
                                }

                                _renderers[material].Add(meshRenderer);

                                if (_materialsDictionary[child].Contains(material) == false)
                                {
                                    // A second distinct material marks the child as
                                    // multi-material, which the Selected and Siblings modes
                                    // refuse.
                                    if (_materialsDictionary[child].Count > 0)
                                    {
                                        Debug.Log("Multiple materials for " + child.name);
                                    }
                                    _materialsDictionary[child].Add(material);
                                }
                                
                                if (!_meshNodeProperties[part].Materials.Contains(material))
                                {
                                    _meshNodeProperties[part].Materials.Add(material);
                                }
                            }

                            // The reference key is the node's instance name followed by the child
                            // name; on a collision the first child keeps the key.
                            string name = meshNode.InstanceName + child.name;
                            if (_referenceDictionary.ContainsKey(name) == false)
                            {
                                _referenceDictionary.Add(name, child);
                            }
                            else
                            {
                                Debug.LogError("Part reference already exists within dictionary");
                            }
                        }
                    }
                }

                // Links the node into its parent's child list when the parent is already
                // registered. MeshNodeProperties is a struct, but its lists are shared references,
                // so adding through the indexer's copy still reaches the stored entry.
                if (_meshNodeProperties.ContainsKey(part.parent))
                {
                    _meshNodeProperties[part.parent].ChildMeshNodeProperties.Add(_meshNodeProperties[part]);
                }
            }
        }

        public void RemoveModelReferences(Transform modelRoot)
        {
            // Includes inactive nodes so that parts hidden since registration are still removed.
            List<MeshNodeViewModel> parts = new List<MeshNodeViewModel>(modelRoot.GetComponentsInChildren<MeshNodeViewModel>(true));

            MeshRenderer meshRenderer;
            Transform part;

            foreach (MeshNodeViewModel meshNode in parts)
            {
                part = meshNode.transform;

                if (_meshNodeProperties.ContainsKey(part))
                {
                    _meshNodeProperties.Remove(part);
                }

                foreach (Transform child in part)
                {
                    if (child.gameObject.layer == _cadModelLayer)
                    {
                        // Dictionary.Remove returns false for a missing key, so an unregistered
                        // child changes nothing here.
                        _materialsDictionary.Remove(child);
                        meshRenderer = child.GetComponent<MeshRenderer>();
                        if (meshRenderer != null)
                        {
                            foreach (Material material in meshRenderer.sharedMaterials)
                            {
                                // Only this renderer is removed. The material entry is dropped once
                                // no renderers from any model use it.
                                if (_renderers.ContainsKey(material))
                                {
                                    _renderers[material].Remove(meshRenderer);
                                    if (_renderers[material].Count == 0)
                                    {
                                        _renderers.Remove(material);
                                    }
                                }
                            }
                        }

                        // Same key format as in AddModelReferences; a missing key only logs a
                        // warning.
                        string name = meshNode.InstanceName + child.name;
                        if (_referenceDictionary.ContainsKey(name))
                        {
                            _referenceDictionary.Remove(name);
                        }
                        else
                        {
                            Debug.LogWarning("Unable to find part reference in dictionary");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the live list, not a copy, so callers see later changes and their edits alter
        /// the tracking itself.
        /// </summary>
        public List<Renderer> GetChangedRenderers()
        {
            return _changedRenderers;
        }

        /// <summary>
        /// Also live. Keys are ComponentInstance IDs, with -1 for parts outside any component, and
        /// each value maps a renderer to its part key.
        /// </summary>
        public Dictionary<int,Dictionary<Renderer, string>> GetChangedRenderersDictionary()
        {
            return _componentChangedRendererEntries;
        }
        
        /// <summary>
        /// Applies a material to a part by key with selection mode value 0; an unknown key only
        /// logs an error.
        /// </summary>
        public void ChangeMaterial(string partName, Material newMaterial)
        {
            if (_referenceDictionary.ContainsKey(partName))
            {
                SelectComponent(partName, 0);
                SwapMaterial(newMaterial);
                return;
            }
            
            Debug.LogError("Unable to find reference to part in dictionary, unable to swap material currently");
        }
        
        public void ChangeComponentMaterial(int componentInstanceID, string partName, Material newMaterial)
        {
            ComponentInstance component = BaseComponentManager.Instance.GetComponentForInstance(componentInstanceID);

            if (component != null)
            {
                // The key is the component's InstanceId in decimal followed by the part name, e.g.
                // instance 12 and part Bolt give 12Bolt; nothing happens when no component has
                // that ID.
                string fullPartName = component.InstanceId.ToString() + partName;

                if (_referenceDictionary.ContainsKey(fullPartName))
                {
                    SelectComponent(fullPartName, 0);
                    SwapMaterial(newMaterial);
                    return;
                }

                Debug.LogError("Unable to find reference to part in dictionary, unable to swap material currently");
            }
        }
        
        public void MaterialConfigurationSelected(int index)
        {
            // Only forwards the index to the listener when presenting; this method does not apply
            // the configuration locally.
            if (_actionListener != null && _isPresenter)
            {
                _actionListener.ChangeConfiguration(index);
            }
        }

        public void ManageMaterialConfigurationExperiences(Guid modelId, List<Experience> materialConfigurationExperiences, DateTime dateTime)
        {
            _modelId = modelId;
            _materialConfigurationLoader = new LoadMaterialConfigurationFile();
            // Starts the load; Update polls it each frame and, once complete, passes the parsed
            // configurations to the configuration behaviour.
            _loader = new ExperienceFileLoaded(_materialConfigurationLoader, modelId, materialConfigurationExperiences, dateTime, false);
            _loader.LoadInBackground();
        }

        public void Undo()
        {
            // Stack.Pop throws InvalidOperationException when there is nothing to undo; the popped
            // action moves onto the redo stack.
            SwapMaterialAction undo = _swapMaterialStack.Pop();
            undo.Undo();
            _redoMaterialStack.Push(undo);
        }

        public void Redo()
        {
            // Mirror of Undo: Pop throws on an empty redo stack, and the action returns to the
            // undo stack.
            SwapMaterialAction redo = _redoMaterialStack.Pop();
            redo.Redo();
            _swapMaterialStack.Push(redo);
        }

        /// <summary>
        /// Output has seven fields followed by a trailing comma, giving eight split parts.
        /// InterpretMaterial reads only indices 0 to 6. Numbers use the invariant culture, and the
        /// name must not contain commas.
        /// </summary>
        public string CreateStringFromMaterial(Material material)
        {
            // name,
            // r,
            // g,
            // b,
            // a,
            // metallic,
            // glossiness,
            string materialString = String.Empty;
            // Example: a material named Steel with color (1, 0.5, 0, 1), metallic 0.2 and
            // glossiness 0.8 gives Steel,1,0.5,0,1,0.2,0.8, with the trailing comma.
            materialString += material.name + ",";
            materialString += material.color.r.ToString(CultureInfo.InvariantCulture) + ",";
            materialString += material.color.g.ToString(CultureInfo.InvariantCulture) + ",";
            materialString += material.color.b.ToString(CultureInfo.InvariantCulture) + ",";
            materialString += material.color.a.ToString(CultureInfo.InvariantCulture) + ",";
            materialString += material.GetFloat("_Metallic").ToString(CultureInfo.InvariantCulture) + ",";
            materialString += material.GetFloat("_Glossiness").ToString(CultureInfo.InvariantCulture) + ",";

            return materialString;
        }

        /// <summary>
        /// Interprets the string of material properties and converts to material 
        /// </summary>
        /// <param name="materialPropertiesString">String representing the material properties i.e color, metallic, smoothness</param>
        /// <returns>Material representation of given string</returns>
        public Material InterpretMaterial(string materialPropertiesString)
        {
            // Expects at least seven comma-separated fields. float.Parse uses the invariant culture,
            // matching the formatting in CreateStringFromMaterial.
            string[] properties = materialPropertiesString.Split(',');

            string name = properties[0];
            // Fields 1 to 4 become RGBA. A missing field raises IndexOutOfRangeException, and
            // non-numeric text raises FormatException.
            Color color = new Color(float.Parse(properties[1], CultureInfo.InvariantCulture), float.Parse(properties[2], CultureInfo.InvariantCulture), float.Parse(properties[3], CultureInfo.InvariantCulture), float.Parse(properties[4], CultureInfo.InvariantCulture));
            float metallic = float.Parse(properties[5], CultureInfo.InvariantCulture);
            float glossiness = float.Parse(properties[6], CultureInfo.InvariantCulture);

            // Alpha exactly 1 picks the opaque template and any other alpha the transparent one;
            // e.g. alpha 0.4 gives a transparent copy.
            Material material = new Material(color.a == 1 ? _opaqueMaterial : _transparentMaterial);
            material.name = name;
            material.color = color;
            material.SetFloat("_Metallic", metallic);
            // Glossiness is written to whichever of the two smoothness property names the
            // template's shader exposes, or to both.
            if (material.HasFloat("_Glossiness"))
            {
                material.SetFloat("_Glossiness", glossiness);
            }
            if (material.HasFloat("_Smoothness"))
            {
                material.SetFloat("_Smoothness", glossiness);
            }

            return material;
        }

        #region Private Functions
        
        /// <summary>
        /// Hooked as the gaze-enter callback while swap mode is on. Its tooltip text mirrors the
        /// eligibility checks SelectComponent makes for each mode, with the gazed object as the
        /// focus.
        /// </summary>
        private void GazeEnter(MeshNodeViewModel node)
        {
            if (_meshNodeProperties.ContainsKey(node.transform))
            {
                // An empty paintbrush is reported before any mode is checked.
                if (materialSwapVM.GetCurrentPaintbrushMaterial == false)
                {
                    tooltipVM.ShowTooltip(string.Format("{0}: No material stored in paintbrush", node.name));
                    return;
                }

                switch (materialSwapVM.GetMaterialSelectionMode)
                {
                    case SwapMaterialsViewModel.MaterialSelectionMode.Selected:
                    {
                        GameObject focus = _gazeManager.FocusedObject;
                        if (_materialsDictionary.ContainsKey(focus.transform) && _materialsDictionary[focus.transform].Count == 1)
                        {
                            tooltipVM.ShowTooltip(string.Format("{0}: Select to swap material", node.name));
                        }
                        else
                        {
                            tooltipVM.ShowTooltip(string.Format("{0}: complex materials - swap unavailable",
                                node.name));
                        }
                        break;
                    }
                    case SwapMaterialsViewModel.MaterialSelectionMode.Default:
                    {
                        if (_meshNodeProperties[node.transform].Materials.Count == 1 && _renderers.ContainsKey(_meshNodeProperties[node.transform].Materials[0]))
                        {
                            tooltipVM.ShowTooltip(string.Format("{0}: Select to swap material", node.name));
                        }
                        else
                        {
                            tooltipVM.ShowTooltip(string.Format("{0}: complex materials - swap unavailable", node.name));
                        }
                        break;
                    }
                    case SwapMaterialsViewModel.MaterialSelectionMode.Siblings:
                    {
                        GameObject focus = _gazeManager.FocusedObject;
                        if (_materialsDictionary.ContainsKey(focus.transform) && _materialsDictionary[focus.transform].Count == 1)
                        {
                            tooltipVM.ShowTooltip(string.Format("{0}: Select to swap material", node.name));
                        }
                        else
                        {
                            tooltipVM.ShowTooltip(string.Format("{0}: complex materials - swap unavailable",
                                node.name));
                        }
                        break;
                    }
                }
            }
        }
        
        /// <summary>
        /// Network counterpart of the tap selection. It sets the same selection fields for a part
        /// key, but plays no audio, makes no paintbrush check and leaves the previous-transform
        /// fields untouched.
        /// </summary>
        private void SelectComponent(string part, int selectionMode)
        {
            // Stored even when the key is unknown, so SwapMaterial passes it on to the listener as
            // given.
            _currentSelectedPartName = part;
            
            if (_referenceDictionary.ContainsKey(part))
            {
                Transform focus = _referenceDictionary[part];
                Transform model = focus.parent;
                
                // The int is cast straight to the enum; a value that matches no case leaves the
                // previous selection in place.
                switch ((SwapMaterialsViewModel.MaterialSelectionMode)selectionMode)
                {
                    case SwapMaterialsViewModel.MaterialSelectionMode.Selected:
                    {
                        if (_materialsDictionary.ContainsKey(focus.transform) && _materialsDictionary[focus.transform].Count == 1)
                        {
                            _currentSelectedRenderers.Clear();
                            _activeMaterialTransform = model;
                            _selectedMaterialTransform = focus.transform;
                            _currentSelectedRenderers.Add(focus.GetComponent<Renderer>());
                            _originalMaterial = _materialsDictionary[focus.transform][0];
                        }
                        break;
                    }
                    case SwapMaterialsViewModel.MaterialSelectionMode.Default:
                    {
                        // Indexes _meshNodeProperties by the focus's parent, which
                        // AddModelReferences registers for every child it puts into the reference
                        // map.
                        if (_meshNodeProperties[model].Materials.Count == 1 && _renderers.ContainsKey(_meshNodeProperties[model].Materials[0]))
                        {
                            _activeMaterialTransform = model;
                            _selectedMaterialTransform = focus;
                            _originalMaterial = _materialsDictionary[_selectedMaterialTransform][0];
                            _currentSelectedRenderers = new List<Renderer>(_renderers[_materialsDictionary[_selectedMaterialTransform][0]]);
                        }
                        break;
                    }
                    case SwapMaterialsViewModel.MaterialSelectionMode.Siblings:
                    {
                        if (_materialsDictionary.ContainsKey(focus.transform) && _materialsDictionary[focus.transform].Count == 1)
                        {
                            _activeMaterialTransform = model;
                            _selectedMaterialTransform = focus.transform;
                            _currentSelectedRenderers.Clear();
                            _currentSelectedRenderers = _meshNodeProperties[model.transform.parent].GetRenderers();
                        }
                        break;
                    }
                }
            }
            else
            {
                // An unknown key empties the selection, so the following swap or reset changes no
                // renderer.
                _currentSelectedRenderers.Clear();
            }
        }
        
        /// <summary>
        /// Entering swap mode hooks GazeEnter and sets save availability: material saving needs a
        /// signed-in user, and configuration saving also needs a layout manager. Leaving swap mode
        /// only unhooks the gaze callback.
        /// </summary>
        private void UpdateSwapMode(bool isSwapping)
        {
            if (isSwapping)
            {
                ApplicationManager.Instance.OnGazeEnterMeshNode = GazeEnter;
                if (WebClientManager.Instance.IsSignedIn)
                {
                    _materialCreationBehaviour.SetSaveStatus(true);
                    if (ProductionLayoutManager.Instance != null)
                    {   
                        _customConfigurationBehaviour.SetSaveStatus(true);
                    }
                    else
                    {
                        _customConfigurationBehaviour.SetSaveStatus(false);
                    }
                }
                else
                {
                    _materialCreationBehaviour.SetSaveStatus(false);
                    _customConfigurationBehaviour.SetSaveStatus(false);
                }
            }
            else
            {
                ApplicationManager.Instance.OnGazeEnterMeshNode = null;
            }
        }
        
        private void UpdateSelectionUnderstanding(Transform model, Transform currentFocus)
        {
            // Shifts the current active and selected transforms into the previous slots before
            // storing the new ones; SwapMaterial's guard compares these pairs.
            _previousActiveMaterialTransform = _activeMaterialTransform;
            _activeMaterialTransform = model;
            _previousSelectedMaterialTransform = _selectedMaterialTransform;
            _selectedMaterialTransform = currentFocus;
        }

        /// <summary>
        /// If defined component logic is being used, check if swap component has completed loading.
        /// </summary>
        /// <returns>Status of if defined component has loaded</returns>
        private bool SwapComponentLoaded()
        {
            bool swapComponentIsLoaded = false;
            
            // With no swap component manager in the scene there is nothing to wait for, so it
            // counts as loaded.
            if (SwapComponentManager.Instance != null)
            {
                if (SwapComponentManager.Instance.NetworkedLateJoinProcessed)
                {
                    swapComponentIsLoaded = true;
                }
            }
            else
            {
                swapComponentIsLoaded = true;
            }

            return swapComponentIsLoaded;
        }

        /// <summary>
        /// Drain loop for queued remote commands; _isProcessingRequests stops a second copy from
        /// starting while this one waits.
        /// </summary>
        private IEnumerator ProcessDelayedRequests()
        {
            _isProcessingRequests = true;
            
            // Polls every half second until the layout, if there is one, is loaded and not
            // loading, the swap components are loaded and at least one part is registered.
            while ((ProductionLayoutManager.Instance != null && 
                    (!ProductionLayoutManager.Instance.HasLayoutLoaded || ProductionLayoutManager.Instance.IsLoading)) || 
                   !SwapComponentLoaded() || 
                   _referenceDictionary.Count == 0)
            {
                // Leaves early when the queue is emptied meanwhile, for example by ResetMaterials.
                if (_delayedMaterialSwapCommands.Count == 0)
                {
                    break;
                }
                
                yield return new WaitForSeconds(0.5f);
            }

            // Runs commands first in, first out within one frame. Each is removed only after it
            // has run, so the queue, and with it NetworkedLateJoinProcessed, reports pending work
            // until the last one finishes.
            while (_delayedMaterialSwapCommands.Count > 0)
            {
                MaterialSwapCommand command = _delayedMaterialSwapCommands[0];
                switch (command.SwapMaterialType)
                {
                    case SwapMaterialType.ResetMaterial:
                        SelectComponent(command.Part, command.SelectionMode);
                        ResetMaterial();
                        break;
                    
                    case SwapMaterialType.ChangeMaterial:
                        SelectComponent(command.Part, command.SelectionMode);
                        SwapMaterial(InterpretMaterial(command.AdditionalProperties));
                        break;
                    
                    case SwapMaterialType.ChangeConfiguration:
                        _customConfigurationBehaviour.ApplyConfiguration(command.SelectionMode);
                        break;
                }
                
                _delayedMaterialSwapCommands.RemoveAt(0);
            }

            _isProcessingRequests = false;
        }
        
        private string GetRendererString(Renderer renderer)
        {
            // Yields the part key for a renderer: its parent node's instance name plus the
            // renderer name, or an empty string when the parent has no MeshNodeViewModel.
            string objectReference = "";
            var refObj = renderer.transform
                .parent.GetComponent<MeshNodeViewModel>();

            if (refObj != null)
            {
                objectReference = refObj.InstanceName;

                objectReference += renderer.name;
            }

            return objectReference;
        }
        
        /// <summary>
        /// Registers the singleton and the swap-mode callback. The CADModel layer index is looked
        /// up once; NameToLayer returns -1 for an undefined layer, in which case no child matches.
        /// </summary>
        private void Start()
        {
            Instance = this;
            
            ApplicationManager.Instance.OnChangeSwapMaterialMode = UpdateSwapMode;

            tooltipVM = ApplicationManager.Instance.PointerTooltip;

            _cadModelLayer = LayerMask.NameToLayer("CADModel");

            _gazeManager = BaseGazeManager.Instance;
        }

        private void OnDestroy()
        {
            // Unhooks the swap-mode callback so ApplicationManager stops calling into the
            // destroyed component.
            ApplicationManager.Instance.OnChangeSwapMaterialMode = null;
            Instance = null;
        }

        private void Update()
        {
            // Handles a finished configuration load once. Cancelled or failed loads are dropped,
            // otherwise the configurations are processed, and the finally block clears _loader in
            // every case, including the early return.
            if (_loader != null && _loader.IsComplete)
            {
                try
                {
                    if (!_loader.WasCancelled)
                    {
                        if (_loader.IsError)
                        {
                            return;
                        }

                        _customConfigurationBehaviour.ProcessConfigurations(_materialConfigurationLoader.MaterialConfigurations);
                    }
                }
                finally 
                { 
                    _loader = null;
                }
            }
        }

        #endregion

        #region Private Struct

        /// <summary>
        /// Per mesh node: its own CAD renderers, its distinct materials and its child nodes. As a
        /// struct it is copied on lookup, but the lists are shared references, so edits made
        /// through a copy reach the stored value.
        /// </summary>
        private struct MeshNodeProperties
        {
            public List<MeshNodeProperties> ChildMeshNodeProperties;
            public List<Renderer> Renderers;
            public List<Material> Materials;

            /// <summary>
            /// Returns the node's own renderers when it has any; otherwise it gathers its child
            /// nodes' renderers recursively, stopping at the first level that has renderers.
            /// Example: a group node with no renderers and two child parts of 3 and 5 renderers
            /// returns 8.
            /// </summary>
            public List<Renderer> GetRenderers()
            {
                List<Renderer> renderers = new List<Renderer>();

                if (Renderers.Count > 0)
                {
                    renderers.AddRange(Renderers);
                }
                else
                {
                    foreach (MeshNodeProperties meshNodeProperty in ChildMeshNodeProperties)
                    {
                        renderers.AddRange(meshNodeProperty.GetRenderers());
                    }
                }
                
                return renderers;
            }
        }

        /// <summary>
        /// Queued remote command. SelectionMode doubles as the configuration index for
        /// ChangeConfiguration, and AdditionalProperties holds the serialized material only for
        /// ChangeMaterial.
        /// </summary>
        private struct MaterialSwapCommand
        {
            public SwapMaterialType SwapMaterialType;
            public string Part;
            public int SelectionMode;
            public string AdditionalProperties;
        }
        
        #endregion
        
        #region Private Variables

        /// <summary>
        /// Templates that InterpretMaterial copies, chosen by alpha.
        /// </summary>
        [Header("Material References")]
        [SerializeField] private Material _opaqueMaterial = null;
        [SerializeField] private Material _transparentMaterial = null;
        [SerializeField] private SwapMaterialsViewModel materialSwapVM = null;
        [SerializeField] private MaterialCreationBehaviour _materialCreationBehaviour = null;
        [SerializeField] private CustomConfigurationBehaviour _customConfigurationBehaviour = null;

        /// <summary>
        /// Maps each material to every renderer that had it at registration. Swaps do not update
        /// it, so Default mode keeps finding renderers by their original material.
        /// </summary>
        private Dictionary<Material, List<Renderer>> _renderers = new Dictionary<Material, List<Renderer>>();
        /// <summary>
        /// Maps each CADModel child transform to its distinct registered materials; index 0 is what
        /// ResetMaterial restores.
        /// </summary>
        private Dictionary<Transform, List<Material>> _materialsDictionary = new Dictionary<Transform, List<Material>>();
        /// <summary>
        /// Maps a part key, node instance name plus child name, to the child transform; network
        /// commands address parts through it.
        /// </summary>
        private Dictionary<string, Transform> _referenceDictionary = new Dictionary<string, Transform>();
        /// <summary>
        /// Per mesh node transform, the properties that the Default and Siblings modes read.
        /// </summary>
        private Dictionary<Transform, MeshNodeProperties> _meshNodeProperties = new Dictionary<Transform, MeshNodeProperties>();
        
        private TooltipViewModel tooltipVM = null;

        /// <summary>
        /// Mesh node of the current selection; SwapMaterial looks up its ComponentInstance to pick
        /// the change bucket.
        /// </summary>
        private Transform _activeMaterialTransform = null;
        private Transform _previousActiveMaterialTransform = null;
        
        private int _cadModelLayer = 0;
        private GazeManagerDesktop _gazeManager;

        /// <summary>
        /// Renderers that the next SwapMaterial or ResetMaterial act on.
        /// </summary>
        private List<Renderer> _currentSelectedRenderers = new List<Renderer>();
        /// <summary>
        /// Renderers currently showing a swapped material; they leave the list when reset.
        /// </summary>
        private List<Renderer> _changedRenderers = new List<Renderer>();
        private Dictionary<int, List<Renderer>> _componentChangedRenderers = new Dictionary<int, List<Renderer>>();
        /// <summary>
        /// Component instance ID, or -1 when there is none, to renderer to part key, for changes
        /// not yet reset.
        /// </summary>
        private Dictionary<int, Dictionary<Renderer, string>> _componentChangedRendererEntries = new Dictionary<int, Dictionary<Renderer, string>>();
        
        private Material _originalMaterial = null;

        private Guid _modelId = new Guid();

        private Transform _selectedMaterialTransform = null;
        private Transform _previousSelectedMaterialTransform = null;

        /// <summary>
        /// The mode enum as an int, kept together with its previous value for SwapMaterial's guard.
        /// </summary>
        private int _selectionModeUsed = 0;
        private int _previousSelectionModeUsed = 0;

        /// <summary>
        /// Set by ResetAllMaterials so the next swap is not skipped as a repeat.
        /// </summary>
        private bool _hasResetAllMaterials = false;
        /// <summary>
        /// Last material applied by SwapMaterial, compared by reference in the guard.
        /// </summary>
        private Material _previousMaterial = null;
        
        /// <summary>
        /// Part key sent to the listener with each change.
        /// </summary>
        private string _currentSelectedPartName = string.Empty;
        /// <summary>
        /// Snapshot of renderer to material taken when both the selected transform and the mode
        /// change on a tap.
        /// </summary>
        private Dictionary<Renderer, Material> _currentSelectedSelectionState = new Dictionary<Renderer, Material>();

        private ISwapMaterialActionListener _actionListener = null;
        
        /// <summary>
        /// Remote commands that arrived before the scene was ready, in arrival order.
        /// </summary>
        private List<MaterialSwapCommand> _delayedMaterialSwapCommands = new List<MaterialSwapCommand>();
        private bool _isProcessingRequests = false;

        private LoadMaterialConfigurationFile _materialConfigurationLoader = null;
        
        private ExperienceFileLoaded _loader = null;

        /// <summary>
        /// Undo history of swaps; the reset methods push nothing here, and Reset clears both
        /// stacks.
        /// </summary>
        private Stack<SwapMaterialAction> _swapMaterialStack = new Stack<SwapMaterialAction>();
        private Stack<SwapMaterialAction> _redoMaterialStack = new Stack<SwapMaterialAction>();

        /// <summary>
        /// True while this client presents; only then are local changes sent to the listener.
        /// </summary>
        private bool _isPresenter = false;

        /// <summary>
        /// Set by ProcessedLateJoinState and cleared by Reset when there is no listener or when
        /// forced.
        /// </summary>
        private bool _lateJoinStateProcessed = false;

        #endregion
    }
}
