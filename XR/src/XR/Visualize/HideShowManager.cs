/*
 * Tracks loaded model parts by instance name and hides or shows them. It either switches off their
 * model-layer renderers and colliders or, in transparent mode, swaps their materials. Hidden parts
 * are kept in an ordered list that Show() pops like an undo stack. A cache of the exact renderers,
 * colliders and group nodes disabled for each part lets a later show re-enable the same set. Every
 * change is passed to the matching CADNode and the minimap, and a presenter broadcasts it through
 * the hide/show action listener; incoming requests for parts not yet loaded are queued and retried
 * by the ProcessRequests coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Solrelia.Minimap;
using XR.CADLoad;
using XR.QuadTree;
using XR.Utility;
using UnityEngine;
using Object = UnityEngine.Object;

namespace XR.Visualize
{
    public class HideShowManager : MonoBehaviour, IHideShowActionHandler
    {
        /// <summary>
        /// Records what one hide disabled, so that showing restores exactly those components.
        /// GetHiddenStruct builds it, and it is cached in _hiddenStructs only in the opaque mode.
        /// </summary>
        private struct HiddenStruct
        {
            public List<MeshNodeViewModel> ChildNodes;
            public List<MeshRenderer> MeshRenderers;
            public List<MeshCollider> Colliders;
        }

        /// <summary>
        /// Keyed by MeshNodeViewModel.InstanceName. Network requests and GetInstanceObject look
        /// parts up here, so a part missing from this dictionary cannot be hidden or shown by name.
        /// </summary>
        private readonly Dictionary<string, MeshNodeViewModel> _instances = new Dictionary<string, MeshNodeViewModel>();
        /// <summary>
        /// Order of hiding, newest last, which Show() reads as a stack. Hide always appends, so the
        /// same object can appear more than once.
        /// </summary>
        private readonly List<GameObject> _hiddenComponents = new List<GameObject>();
        /// <summary>
        /// Holds entries only for parts hidden in the opaque mode; hides in transparent mode never
        /// add here.
        /// </summary>
        private readonly Dictionary<GameObject,HiddenStruct> _hiddenStructs = new Dictionary<GameObject, HiddenStruct>();
        /// <summary>
        /// Requests whose part name was not in _instances when SetInstanceVisibility received them.
        /// </summary>
        private readonly List<NetworkedHideShowRequest> _delayedRequests = new List<NetworkedHideShowRequest>();

        private MinimapManager _minimapManager;
        /// <summary>
        /// Chooses between swapping materials and disabling renderers and colliders. It changes
        /// only through SetHideMode, which also converts parts that are already hidden.
        /// </summary>
        private bool _isTransparent;
        private bool _isProcessingRequests;
        private IHideShowActionListener _actionListener;

        public static HideShowManager Instance { get; private set; }
        /// <summary>
        /// True while at least one hide can still be undone by Show().
        /// </summary>
        public bool CanShow => _hiddenComponents.Count > 0;

        //used by the AVPartManager so that it can refresh the initial list of instances
        public void SetIntialInstances(Dictionary<string, MeshNodeViewModel> instances)
        {
            // Parts hidden from the old set are shown again before the instances are replaced.
            ShowAll();
            _hiddenComponents.Clear();
            // Entries are copied one by one, so later changes to the caller's dictionary do not
            // reach this one.
            _instances.Clear();
            foreach (KeyValuePair<string, MeshNodeViewModel> instance in instances)
            {
                _instances.Add(instance.Key, instance.Value);
            }
        }
        /// <summary>
        /// Registers each active MeshNodeViewModel under the root. When two nodes share an instance
        /// name, the one registered first is kept.
        /// </summary>
        public void AddToInstances(Transform modelRoot)
        {
            List<MeshNodeViewModel> nodes = new List<MeshNodeViewModel>(modelRoot.GetComponentsInChildren<MeshNodeViewModel>());
            foreach (MeshNodeViewModel node in nodes)
            {
                if (!_instances.ContainsKey(node.InstanceName))
                {
                    _instances.Add(node.InstanceName, node);
                }
            }
        }

        /// <summary>
        /// Unregisters each named node under the root. A node still tracked as hidden is dropped
        /// from both hidden collections without re-enabling its renderers, and a presenter tells
        /// other clients that it is visible again.
        /// </summary>
        public void RemoveFromInstances(Transform modelRoot)
        {
            List<MeshNodeViewModel> nodes = new List<MeshNodeViewModel>(modelRoot.GetComponentsInChildren<MeshNodeViewModel>());
            foreach (MeshNodeViewModel node in nodes)
            {
                if (!String.IsNullOrEmpty(node.InstanceName))
                {
                    if (_instances.ContainsKey(node.InstanceName))
                    {
                        if (_hiddenComponents.Contains(_instances[node.InstanceName].gameObject))
                        {
                            _hiddenComponents.Remove(_instances[node.InstanceName].gameObject);
                            _hiddenStructs.Remove(_instances[node.InstanceName].gameObject);
                            
                            if (BaseNetworkClientMain.Instance != null && BaseNetworkClientMain.Instance.IsPresenter)
                            {
                                ApplicationManager.Instance.HideShowActionListener.SetInstanceVisibility(0, true, node.InstanceName);
                            }
                        }

                        _instances.Remove(node.InstanceName);
                    }
                }
            }
        }

        /// <summary>
        /// Hide a given component.
        /// </summary>
        /// <param name="component"></param>
        public void Hide(GameObject component, bool updateParents = true)
        {
            // In transparent mode only the part's materials change and nothing is cached.
            // Otherwise its model-layer colliders and renderers are disabled, and the CADNode of
            // each group node beneath it, then of the part itself, is marked hidden.
            MeshNodeViewModel meshNode = component.GetComponent<MeshNodeViewModel>();
            // The part is pushed before the early return below. A part that already has a cache
            // entry is therefore listed again, but it sends no network message and no minimap
            // update.
            _hiddenComponents.Add(component);
            if (_isTransparent && meshNode != null)
            {
                meshNode.ChangeMaterials(true);
            }
            else
            {
                // Skip this part if it has already been hidden from a parent.
                if (_hiddenStructs.ContainsKey(component)) return;

                HiddenStruct hidden = GetHiddenStruct(component);

                // Disable colliders.
                foreach (MeshCollider collider in hidden.Colliders) collider.enabled = false;

                // Disable mesh renderers.
                //This should disable all mesh renderers that contain relevant meshes
                foreach (MeshRenderer meshRenderer in hidden.MeshRenderers)
                {
                    meshRenderer.enabled = false;
                }

                // Disable child nodes which only have CADNode components.
                foreach (MeshNodeViewModel node in hidden.ChildNodes)
                {
                    // Group nodes always update their parents; only the part itself honours
                    // updateParents.
                    AnnounceComponentHideShowStateChanged(node.gameObject, true, true);
                }

                // The cache entry lets Show re-enable exactly these components, and it is what the
                // early-return check above looks for.
                _hiddenStructs.Add(component, hidden);
                AnnounceComponentHideShowStateChanged(component, true, updateParents);
            }

            // Sent in both modes, but it only acts when this client is presenting.
            NetworkVisibilityStateChange(false, meshNode.InstanceName);
            UpdateMinimapRender();
        }

        public GameObject Show()  
        {
            // Undoes the most recent hide: after hiding A then B, the first call returns B and the
            // next returns A. Returns null when nothing is hidden.
            if (_hiddenComponents.Count == 0) return null;
            GameObject component = _hiddenComponents[_hiddenComponents.Count - 1];
            _hiddenComponents.Remove(component);

            MeshNodeViewModel meshNode = component.GetComponent<MeshNodeViewModel>();
            string meshInstanceName = String.Empty;
            if (_isTransparent && meshNode != null)
            {
                meshNode.ChangeMaterials(false);
                meshInstanceName = meshNode.InstanceName;
            }
            else
            {
                meshInstanceName = meshNode.InstanceName;
                // Enable colliders and renderers.
                HiddenStruct hidden = GetHiddenStruct(component);
                foreach (MeshCollider collider in hidden.Colliders) { collider.enabled = true; }
                // In transition mode, a renderer that the quad tree currently has switched off
                // stays off, so showing does not override culling. In either case the HiddenItem
                // marker added by GetHiddenStruct is removed.
                if(ApplicationManager.Instance.IsTransitionMode)
                {
                    foreach (MeshRenderer meshRenderer in hidden.MeshRenderers)
                    {
                        QuadTreeItem quadTreeItem = meshRenderer.GetComponent<QuadTreeItem>();
                        if (quadTreeItem == null || quadTreeItem.RendererDisabled == false)
                        {
                            meshRenderer.enabled = true;
                        }
                        Destroy(meshRenderer.GetComponent<HiddenItem>());
                    }
                }
                else
                {
                    foreach (MeshRenderer meshRenderer in hidden.MeshRenderers)
                    {
                        meshRenderer.enabled = true;
                        Destroy(meshRenderer.GetComponent<HiddenItem>());
                    }
                }
                foreach (MeshNodeViewModel node in hidden.ChildNodes) { AnnounceComponentHideShowStateChanged(node.gameObject, false, true); }
                // Removing the cache entry makes a later Hide of this part build a fresh snapshot.
                _hiddenStructs.Remove(component);
            }
            AnnounceComponentHideShowStateChanged(component, false, true);
            NetworkVisibilityStateChange(true, meshNode.InstanceName);
            UpdateMinimapRender();
            return component;
        }

        /// <summary>
        /// Show a given component.
        /// </summary>
        /// <param name="component"></param>
        public void Show(GameObject component, bool updateParents = true)
        {
            // Shows a specific part wherever it sits in the hidden list; List.Remove takes out
            // only its first occurrence.
            MeshNodeViewModel meshNode = component.GetComponent<MeshNodeViewModel>();
            var children = component.GetComponentsInDirectChildren<MeshNodeViewModel>();
            if (_hiddenComponents.Contains(component)) _hiddenComponents.Remove(component);
            // Transparent mode restores the materials of this part only, not those of parts hidden
            // beneath it.
            if (_isTransparent)
            {
                meshNode.ChangeMaterials(false);
            }
            else
            {
                // Enable colliders and renderers.
                HiddenStruct hidden = GetHiddenStruct(component);
                foreach (MeshCollider collider in hidden.Colliders) { collider.enabled = true; }
                if(ApplicationManager.Instance.IsTransitionMode)
                {
                    foreach (MeshRenderer meshRenderer in hidden.MeshRenderers)
                    {
                        QuadTreeItem quadTreeItem = meshRenderer.GetComponent<QuadTreeItem>();
                        if (quadTreeItem == null || quadTreeItem.RendererDisabled == false)
                        {
                            meshRenderer.enabled = true;
                        }
                        Destroy(meshRenderer.GetComponent<HiddenItem>());
                    }
                }
                else
                {
                    foreach (MeshRenderer meshRenderer in hidden.MeshRenderers)
                    {
                        meshRenderer.enabled = true;
                        Destroy(meshRenderer.GetComponent<HiddenItem>());
                    }
                }
                // The part is announced before the group nodes so that it honours updateParents,
                // while each group node below it always updates its parents.
                AnnounceComponentHideShowStateChanged(component, false, updateParents);

                // Also un-hide any child components that were hidden along with this component.
                foreach (MeshNodeViewModel node in hidden.ChildNodes)
                {
                    GameObject childComponent = node.gameObject;
                    AnnounceComponentHideShowStateChanged(childComponent, false, true);
                    // Group nodes that were hidden on their own are cleared here as well, so a
                    // later Show() will not pop them.
                    if (_hiddenComponents.Contains(childComponent)) _hiddenComponents.Remove(childComponent);
                    if (_hiddenStructs.ContainsKey(childComponent)) _hiddenStructs.Remove(childComponent);
                }
                _hiddenStructs.Remove(component);
            }
            NetworkVisibilityStateChange(true,meshNode.InstanceName);
            UpdateMinimapRender();
        }

        #region Network
        //isVisible = true -> parts were made visible
        //isVisible = false -> parts were made hidden
        private void NetworkVisibilityStateChange(bool isVisible, string meshInstanceName)
        {
            // The listener is cached on first use. Messages go out only from the presenter and
            // always carry instance id 0, so the name alone identifies the part.
            if (_actionListener == null)
            {
                _actionListener = ApplicationManager.Instance.HideShowActionListener;
            }
            if (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter && _actionListener != null)
            {
                _actionListener.SetInstanceVisibility(0, isVisible, meshInstanceName);
            }
        }
        #endregion

        /// <summary>
        /// Show all components that are currently hidden.
        /// </summary>
        /// <returns></returns>
        public bool ShowAll()
        {
            // Returns false and sends nothing when no part is hidden. Otherwise it restores every
            // listed part, clears both collections and, for a presenter, broadcasts one show-all
            // message instead of one per part.
            if (_hiddenComponents.Count == 0) return false;

            foreach (GameObject component in _hiddenComponents)
            {
                // In transparent mode only the materials are restored.
                if (_isTransparent)
                {
                    component.GetComponent<MeshNodeViewModel>().ChangeMaterials(false);
                }
                else
                {
                    // Enable colliders and renderers.
                    HiddenStruct hidden = GetHiddenStruct(component);
                    foreach (MeshCollider collider in hidden.Colliders) { collider.enabled = true; }
                    if(ApplicationManager.Instance.IsTransitionMode)
                    {
                        foreach (MeshRenderer meshRenderer in hidden.MeshRenderers)
                        {
                            QuadTreeItem quadTreeItem = meshRenderer.GetComponent<QuadTreeItem>();
                            if (quadTreeItem == null || quadTreeItem.RendererDisabled == false)
                            {
                                meshRenderer.enabled = true;
                            }
                            Destroy(meshRenderer.GetComponent<HiddenItem>());
                        }
                    }
                    else
                    {
                        foreach (MeshRenderer meshRenderer in hidden.MeshRenderers)
                        {
                            meshRenderer.enabled = true;
                            Destroy(meshRenderer.GetComponent<HiddenItem>());
                        }
                    }

                    foreach (MeshNodeViewModel node in hidden.ChildNodes) { AnnounceComponentHideShowStateChanged(node.gameObject, false, true); }
                }
                AnnounceComponentHideShowStateChanged(component, false, true);
            }
            _hiddenComponents.Clear();
            _hiddenStructs.Clear();

            if (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter)
            {
                IHideShowActionListener actionListener = ApplicationManager.Instance.HideShowActionListener;
                if(actionListener != null)
                {
                    actionListener.ShowAllInstances();
                }
            }

            UpdateMinimapRender();
            return true;
        }

        public void SetHideMode(bool useTransparency)
        {
            // Converts parts that are already hidden so they stay hidden in the new mode.
            // Switching to transparent re-enables their colliders and eligible renderers, swaps in
            // transparent materials and drops the cache entries. Switching back restores the
            // materials, disables renderers and colliders, and caches the snapshot so Show can
            // undo it.
            if (_isTransparent != useTransparency)
            {
                if (_hiddenComponents.Count > 0)
                {
                    foreach (GameObject part in _hiddenComponents)
                    {
                        if (!useTransparency) part.GetComponent<MeshNodeViewModel>().ChangeMaterials(false);
                        // Each hidden part is made active whichever direction the mode changes.
                        part.SetActive(true);
                        HiddenStruct hidden = GetHiddenStruct(part);
                        foreach (MeshCollider collider in hidden.Colliders) { collider.enabled = useTransparency; }
                        foreach (MeshRenderer meshRenderer in hidden.MeshRenderers)
                        {
                            QuadTreeItem quadTreeItem = meshRenderer.GetComponent<QuadTreeItem>();
                            // Example: when switching to transparent in transition mode, a
                            // renderer whose QuadTreeItem reports RendererDisabled stays off. When
                            // switching to opaque, every renderer is turned off.
                            meshRenderer.enabled = useTransparency && (!ApplicationManager.Instance.IsTransitionMode || quadTreeItem == null || quadTreeItem.RendererDisabled == false);
                            if (useTransparency) Destroy(meshRenderer.GetComponent<HiddenItem>());
                        }
                        // Materials go transparent after the parts are back on, so their colliders stay off.
                        if (useTransparency) part.GetComponent<MeshNodeViewModel>().ChangeMaterials(true);
                        if (useTransparency) _hiddenStructs.Remove(part);
                        else _hiddenStructs[part] = hidden;
                    }
                }
                _isTransparent = useTransparency;
            }
        }

        //used for transitions to ensure visibility groups are correct per level
        public void Reset()
        {
            // Only the tracking is cleared: renderers, colliders and materials keep their current
            // state, and no network or minimap update is sent.
            _hiddenComponents.Clear();
            _hiddenStructs.Clear();
        }

        #region Networking
        /// <summary>
        /// Coroutine that first waits until ApplicationManager reports everything loaded. Then,
        /// every half second, it applies each queued request whose part is now in _instances and
        /// counts a failure for each of the others. A request is dropped after its 241st failed
        /// pass, roughly 120 seconds of retries at 0.5 s each. The loop ends once the queue is
        /// empty.
        /// </summary>
        public IEnumerator ProcessRequests()
        {
            // Returns at once while _isProcessingRequests is set; the flag is cleared when the
            // queue has drained.
            if (_isProcessingRequests)
            {
                yield break;
            }
            List<NetworkedHideShowRequest> processedRequests = new List<NetworkedHideShowRequest>();
            //mark a request as failed if trying to access the item again while another fails
            Dictionary<NetworkedHideShowRequest, int> failCounts = new Dictionary<NetworkedHideShowRequest, int>();

            if (!ApplicationManager.Instance.IsEverythingLoaded)
            {
                yield return new WaitUntil(() =>
                {
                    return ApplicationManager.Instance.IsEverythingLoaded;
                });
            }

            while (_delayedRequests.Count > 0)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                processedRequests.Clear();
                foreach (NetworkedHideShowRequest request in _delayedRequests)
                {
                    if (_instances.ContainsKey(request.PartName))
                    {
                        // The part is known now, so this runs Show or Hide directly and does not
                        // queue the request again.
                        SetInstanceVisibility(0, request.Show, request.PartName);
                        processedRequests.Add(request);
                    }
                    else
                    {
                        if (failCounts.ContainsKey(request))
                        {
                            failCounts[request]++;
                        }
                        else
                        {
                            failCounts.Add(request, 1);
                        }
                    }
                }
                foreach (NetworkedHideShowRequest request in failCounts.Keys)
                {
                    if (failCounts[request] > 240)
                    {
                        //we tried for two minutes, this hidden part is not available on this client
                        processedRequests.Add(request);
                    }
                }
                // Removal waits until here because neither _delayedRequests nor failCounts may
                // change while it is being enumerated above.
                foreach (NetworkedHideShowRequest request in processedRequests)
                {
                    _delayedRequests.Remove(request);
                    if (failCounts.ContainsKey(request))
                    {
                        failCounts.Remove(request);
                    }
                }
            }
            _isProcessingRequests = false;
        }

        /// <summary>
        /// Example: for "A:B:C", which is not registered directly, parentName becomes "A:B:" with a
        /// trailing colon. If that key exists, its direct child named "C" is returned; deeper
        /// descendants are not searched. A name with no colon looks up the empty key.
        /// </summary>
        public GameObject GetInstanceObject(string instanceName)
        {
            if (_instances.ContainsKey(instanceName))
            {
                return _instances[instanceName].gameObject;
            }
            //The instance might be a child of an instance we are aware of?
            //children are denoted with a <parent name> : <child name>
            //we already tried <parent name>:<child name>, try just the parent
            string[] nameParts = instanceName.Split(':');
            string parentName = "";
            for(int i = 0; i < nameParts.Length - 1; i++)
            {
                parentName += nameParts[i] + ":";
            }
            //check if this parent instance is loaded
            if (_instances.ContainsKey(parentName))
            {
                GameObject parentGameObject = _instances[parentName].gameObject;
                //is the name of the other instance valid
                for (int i = 0; i < parentGameObject.transform.childCount; i++)
                {
                    if (parentGameObject.transform.GetChild(i).name == nameParts[nameParts.Length - 1])
                    {
                        return parentGameObject.transform.GetChild(i).gameObject;
                    }
                }

            }
            return null;
        }

        /// <summary>
        /// Drops the cached snapshot, if there is one, so the next Hide of that object rebuilds it
        /// from its current children.
        /// </summary>
        public void RemoveFromHiddenStructsIfPresent(GameObject objectToRemove)
        {
            if(_hiddenStructs.ContainsKey(objectToRemove))
            {
                _hiddenStructs.Remove(objectToRemove);
            }
        }

        #region IHideShowActionHandler
        public void SetActiveState(bool isActive)
        {
            // Only refreshes the cached listener used by NetworkVisibilityStateChange.
            _actionListener = ApplicationManager.Instance.HideShowActionListener;
        }

        /// <summary>
        /// Known names are applied at once, which for a presenter also rebroadcasts through
        /// NetworkVisibilityStateChange. Unknown names are queued for ProcessRequests; this method
        /// does not start that coroutine.
        /// </summary>
        public void SetInstanceVisibility(int instanceId, bool visibility, string instanceName)
        {
            if (_instances.ContainsKey(instanceName))
            {
                if (visibility)
                {
                    Show(_instances[instanceName].gameObject, true);
                }
                else
                {
                    Hide(_instances[instanceName].gameObject, true);
                }
            }
            else
            {
                _delayedRequests.Add(new NetworkedHideShowRequest(visibility, instanceName));
            }
            
        }

        public void ShowAllInstances()
        {
            ShowAll();
        }
        #endregion
        #endregion

        #region Helpers
        /// <summary>
        /// Returns the cached snapshot when one exists. Otherwise it builds a new one from all
        /// descendants, including inactive ones, and keeps only colliders and renderers on the
        /// "CADModel" layer. As a side effect it adds a HiddenItem to each such renderer's object,
        /// which the show paths destroy.
        /// </summary>
        private HiddenStruct GetHiddenStruct(GameObject gameObject)
        {
            if (_hiddenStructs.ContainsKey(gameObject)) return _hiddenStructs[gameObject];
            HiddenStruct studioStruct = new HiddenStruct();
            List<MeshCollider> meshCollidersAll = new List<MeshCollider>(gameObject.GetComponentsInChildren<MeshCollider>(true));
            List<MeshRenderer> meshRendererssAll = new List<MeshRenderer>(gameObject.GetComponentsInChildren<MeshRenderer>(true));
            List<MeshNodeViewModel> meshNodeViewModelsAll = new List<MeshNodeViewModel>(gameObject.GetComponentsInChildren<MeshNodeViewModel>(true));

            //only components on the model layer are collected
            List<MeshCollider> meshColliders = new List<MeshCollider>();
            List<MeshRenderer> meshRendererss = new List<MeshRenderer>();
            List<MeshNodeViewModel> meshNodeViewModels = new List<MeshNodeViewModel>();
            int cadLayer = LayerMask.NameToLayer("CADModel");
            foreach (MeshCollider meshCollider in meshCollidersAll)
            {
                if (meshCollider.gameObject.layer == cadLayer)
                {
                    meshColliders.Add(meshCollider);
                }
            }
            foreach (MeshRenderer meshRenderer in meshRendererssAll)
            {
                if (meshRenderer.gameObject.layer == cadLayer)
                {
                    meshRendererss.Add(meshRenderer);
                    //for transition mode
                    if (meshRenderer.gameObject.GetComponent<HiddenItem>() == null)
                    {
                        meshRenderer.gameObject.AddComponent<HiddenItem>();
                    }
                }
            }
            // GetComponentsInChildren includes the object itself, so a part without its own
            // MeshRenderer lists itself among its group nodes.
            foreach (MeshNodeViewModel meshNodeViewModel in meshNodeViewModelsAll)
            {
                //remove parent groups, these are denoted by no mesh renderer, a true instanced object has a mesh renderer and might have mesh filters
                //for sub groups like rails this caused the parent group rail root to be in the list as it was not processed
                if (!meshNodeViewModel.GetComponent<MeshRenderer>())
                {
                    meshNodeViewModels.Add(meshNodeViewModel);
                }
            }
            studioStruct.Colliders = meshColliders;
            studioStruct.MeshRenderers = meshRendererss;
            studioStruct.ChildNodes = meshNodeViewModels;

            return studioStruct;
        }

        /// <summary>
        /// Hide state lives on the CADNode found through AssemblyDictionary. A missing node is only
        /// logged, so the renderers change while the node keeps its old state.
        /// </summary>
        private void AnnounceComponentHideShowStateChanged(GameObject changedObject, bool isHidden, bool updateParents)
        {
            CADNode component = AssemblyDictionary.Instance.GetNode(changedObject.transform);
            if (component == null)
            {
                Debug.LogError("In AnnounceComponentHideShowStateChanged, failed to locate CADNode for gameObject with name = " + changedObject.name);
            }
            else
            {
                component.SetComponentHideState(isHidden, updateParents);
            }
        }

        /// <summary>
        /// The minimap manager is cached on first success; until one exists, the call does nothing.
        /// </summary>
        private void UpdateMinimapRender()
        {
            if (_minimapManager == null)
            {
                _minimapManager = MinimapManager.Instance;
            }
            if (_minimapManager == null)
            {
                //must occur before minimap is ran
                return;
            }
            _minimapManager.UpdateMapRender();
        }
        #endregion


        #region Startup
        /// <summary>
        /// The first instance becomes Instance. Any later one only logs an error and stays alive
        /// without replacing it.
        /// </summary>
        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
            }
            else
            {
                Debug.LogError("multiple hideShowManagers found?");
            }
        }
        #endregion
    }
}
