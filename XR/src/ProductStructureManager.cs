using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Tallafen.ProductionLayout;
using Solrelia.SwapComponent;
using XR.Utility;

/// <summary>
/// Manages the operations generating and responding to commands in the model listing.
/// </summary>
public class ProductStructureManager : MonoBehaviour, IProductStructureActionHandler
{
    /// <summary>Public access to the product structure.</summary>
    public static ProductStructureManager Instance { get; private set; }

    [SerializeField]
    private ProductStructurePanel _productStructurePanel;

    private IProductStructureActionListener _actionListener;
    /// <summary>
    /// Remote outline commands held while loading; run in arrival order so a later state or colour
    /// wins.
    /// </summary>
    private List<Action> _delayedProductStructureCommands = new List<Action>();
    private ApplicationManager _applicationManager;
    private bool _isProcessingRequests = false;
    private bool _lateJoinStateProcessed = false;

    /// <summary>
    /// Networks the outline effect states between clients.
    /// </summary>
    /// <param name="cadNode">The node holding the effect.</param>
    /// <param name="activeState">The applied state of the outline effect.</param>
    public void NetworkOutlineStateChange(CADNode cadNode, bool activeState)
    {
        if (_actionListener != null)
        {
            int instanceId = cadNode.Assembly.InstanceId;
            string path = cadNode.NodeRefString;
            _actionListener.SetOutlineState(instanceId, path, activeState);

            // Ensure new clients have the right colour.
            NetworkOutlineColourChange(cadNode, cadNode.GetOutlineEffectColor(false));
        }
    }

    /// <summary>
    /// Networks the colour of the outline effects between clients.
    /// </summary>
    /// <param name="cadNode">The node holding the effect.</param>
    /// <param name="colour">The applied colour of the outline effect.</param>
    public void NetworkOutlineColourChange(CADNode cadNode, Color colour)
    {
        if (_actionListener != null)
        {
            int instanceId = cadNode.Assembly.InstanceId;
            string path = cadNode.NodeRefString;
            _actionListener.SetOutlineColour(instanceId, path, colour);
        }
    }

    /// <summary>
    /// Networks the removal of a model's outline changes between clients.
    /// </summary>
    /// <param name="instanceId">The instance of the model.</param>
    public void NetworkRemoveOutlineChanges(int instanceId)
    {
        if (_actionListener != null)
        {
            _actionListener.RemoveOutlineChanges(instanceId);
        }
    }


    public void SetActiveState(bool isActive)
    {
        _productStructurePanel.HostStateChanged(isActive);
        if (isActive)
        {
            if (_actionListener == null)
            {
                _actionListener = ApplicationManager.Instance.ProductStructureActionListener;
            }
            return;
        }
        _actionListener = null;
    }

    public void ProcessedLateJoinState()
    {
        _lateJoinStateProcessed = true;
    }

    #region ProductStructureActionHandler

    /// <summary>
    /// Responds to the outline effect state being changed to a remote state.
    /// </summary>
    /// <param name="instanceId">The id of the model's root object.</param>
    /// <param name="path">The path the node containing the mesh.</param>
    /// <param name="visibility">Determines if the outline is active on the node.</param>
    public void SetOutlineState(int instanceId, string path, bool visibility)
    {
        bool canPerformOperation = false;

        // While earlier commands are queued, new ones are queued too so they cannot run ahead of
        // them.
        if (_delayedProductStructureCommands.Count == 0)
        {
            // With a layout manager present, the layout must be loaded, not loading and the swap
            // late join done; otherwise only the application load state counts.
            if (ProductionLayoutManager.Instance != null)
            { 
                if (ProductionLayoutManager.Instance.HasLayoutLoaded &&
                    !ProductionLayoutManager.Instance.IsLoading &&
                    SwapComponentLoaded())
                {
                    canPerformOperation = true;
                }
            }
            else if (_applicationManager.IsEverythingLoaded)
            {
                canPerformOperation = true;
            }
        }

        if (canPerformOperation)
        {
            PerformOutlineStateChanged(instanceId, path, visibility);
        }
        else
        {
            _delayedProductStructureCommands.Add(() =>
            {
                PerformOutlineStateChanged(instanceId, path, visibility);
            });

            if (!_isProcessingRequests)
            {
                // Only one processing coroutine runs; the flag stops a second from starting.
                StartCoroutine(ProcessDelayedRequests());
            }
        }
    }

    /// <summary>
    /// Responds to a change in the colour of the outline effect to a remote colour.
    /// </summary>
    /// <param name="instanceId">The id of the model's root object.</param>
    /// <param name="path">The path the node containing the mesh.</param>
    /// <param name="colourProperties">The change in colour to the current outline effect.</param>
    public void SetOutlineColour(int instanceId, string path, string colourProperties)
    {
        bool canPerformOperation = false;

        if (_delayedProductStructureCommands.Count == 0)
        {
            if (ProductionLayoutManager.Instance != null)
            {
                if (ProductionLayoutManager.Instance.HasLayoutLoaded &&
                    !ProductionLayoutManager.Instance.IsLoading &&
                    SwapComponentLoaded())
                {
                    canPerformOperation = true;
                }
            }
            else if (_applicationManager.IsEverythingLoaded)
            {
                canPerformOperation = true;
            }
        }

        if (canPerformOperation)
        {
            PerformOutlineColourChange(instanceId, path, colourProperties);
        }
        else
        {
            _delayedProductStructureCommands.Add(() =>
            {
                PerformOutlineColourChange(instanceId, path, colourProperties);
            });
            if (!_isProcessingRequests)
            {
                StartCoroutine(ProcessDelayedRequests());
            }
        }
    }

    #endregion

    /// <summary>
    /// Process the requests relating to the Product Structure that were delayed due to loading.
    /// </summary>
    private IEnumerator ProcessDelayedRequests()
    {
        _isProcessingRequests = true;

        // Polls every half second until loading is done; the count check ends the wait if the
        // queue is emptied elsewhere.
        while (
            ((ProductionLayoutManager.Instance != null &&
              (!ProductionLayoutManager.Instance.HasLayoutLoaded ||
               ProductionLayoutManager.Instance.IsLoading)) ||
             !SwapComponentLoaded() ||
             !_applicationManager.IsEverythingLoaded) &&
             _delayedProductStructureCommands.Count > 0)
        {
            yield return new WaitForSeconds(0.5f);
        }

        while(_delayedProductStructureCommands.Count > 0)
        {
            // Runs one command per frame and removes it only after it runs, so commands queued
            // meanwhile join the end.
            try
            {
                _delayedProductStructureCommands[0]();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            _delayedProductStructureCommands.RemoveAt(0);
            yield return null;
        }

        _isProcessingRequests = false;
    }

    private bool SwapComponentLoaded()
    {
        bool loadedState = false;

        // Without a swap component manager, nothing needs waiting for.
        if (SwapComponentManager.Instance != null)
        {
            if (SwapComponentManager.Instance.NetworkedLateJoinProcessed)
            {
                loadedState = true;
            }
        }
        else
        {
            loadedState = true;
        }

        return loadedState;
    }

    /// <summary>
    /// Performs the task of running the outline change.
    /// </summary>
    /// <param name="instanceId">The assembly id.</param>
    /// <param name="path">The node ancestry.</param>
    /// <param name="visibility">The state of the outline effect.</param>
    private void PerformOutlineStateChanged(int instanceId, string path, bool visibility)
    {
        CADNode cadNode = GetCADNode(instanceId, path);
        cadNode.SetOutlineEffectActive(visibility);
    }

    /// <summary>
    /// Performs the task of running the colour change.
    /// </summary>
    /// <param name="instanceId">The assembly id.</param>
    /// <param name="path">The node ancestry.</param>
    /// <param name="colourProperties">Text formatted colour properties.</param>
    private void PerformOutlineColourChange(int instanceId, string path, string colourProperties)
    {
        CADNode cadNode = GetCADNode(instanceId, path);
        Vector3 colourValues = colourProperties.ToVector3();
        // Colour text holds only red, green and blue, so alpha falls back to 1.
        Color color = new Color(colourValues.x, colourValues.y, colourValues.z);
        cadNode.SetOutlineEffectColor(color, true);
    }

    private CADNode GetCADNode(int instanceId, string path)
    {
        return AssemblyDictionary.Instance.GetAssembly(instanceId).GetNode(path);
    }

    private void Start()
    {
        // Instance stays null until Start; calls through Instance before then fail.
        Instance = this;
        _applicationManager = ApplicationManager.Instance;
    }
}
