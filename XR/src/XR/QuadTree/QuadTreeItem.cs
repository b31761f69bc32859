using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace XR.QuadTree
{
    /// <summary>
    /// Logic class to handle hiding, showing, and distributing with Quad Tree message
    /// </summary>
    public class QuadTreeItem : MonoBehaviour
    {
        [FormerlySerializedAs("QuadTreeParentCollection")]
        [SerializeField]
        List<QuadTree> _quadTreeParentCollection = new List<QuadTree>();

        Renderer _meshRenderer;

        Action<QuadTree> _quadTreeParentFound;
        Action<QuadTree> _quadTreeParentLost;

        public bool RendererDisabled { get; private set; }
        public Transform RootParent { get; private set; }

        public void SetRootParent(Transform transform)
        {
            RootParent = transform;
        }

        public void SetMeshRenderer(Renderer meshRenderer)
        {
            _meshRenderer = meshRenderer;
        }

        /// <summary>
        /// Add method as a listener for the Found Quad Tree parent event
        /// </summary>
        public void ParentFoundListener(Action<QuadTree> listener) => _quadTreeParentFound += listener;

        /// <summary>
        /// Add method as a listener for the Lost Quad Tree parent event
        /// </summary>
        public void ParentLostListener(Action<QuadTree> listener) => _quadTreeParentLost += listener;

        public void RemoveListeners(Action<QuadTree> quadTreeParentFoundListener, Action<QuadTree> quadTreeParentLostListener)
        {
            _quadTreeParentFound -= quadTreeParentFoundListener;
            _quadTreeParentLost -= quadTreeParentLostListener;
        }

        /// <summary>
        /// Register a Quad Tree as a parent
        /// </summary>
        public void AddParent(QuadTree parent)
        {
            if (!_quadTreeParentCollection.Contains(parent))
            {
                _quadTreeParentCollection.Add(parent);
                // The found event fires only on the first add for this cell, so container counts
                // rise once per item per cell.
                _quadTreeParentFound?.Invoke(parent);
            }
        }

        /// <summary>
        /// Remove a Quad Tree from being a registered parent
        /// </summary>
        public void ForgetParent(QuadTree parent)
        {
            if (_quadTreeParentCollection.Contains(parent))
            {
                _quadTreeParentCollection.Remove(parent);
                // The lost event fires only when the cell was actually held, which keeps the
                // container counts balanced.
                _quadTreeParentLost?.Invoke(parent);
            }

            // An item with no cells is shown unless a HiddenItem component marks it hidden by the
            // user.
            if (_quadTreeParentCollection.Count == 0)
            {
                if (GetComponent<HiddenItem>() == null)
                    _meshRenderer.enabled = true;
                RendererDisabled = false;
            }
        }

        /// <summary>
        /// Get collection of parented Quad Trees
        /// </summary>
        public List<QuadTree> GetCurrentQuadTreeParentCollection()
        {
            // This is the live list, not a copy, so changes made by callers affect this item.
            return _quadTreeParentCollection;
        }


        //****************************************************
        //BEWARE
        //FUNCTIONS BELOW EXIST AS CHECKS OPPOSED TO ON OR OFF SWITCHING
        //IT IS IMPORTANT THAT THE ENABLE CHECK DETERMINES IF, BASED ON THE INFORMATION BEING INPUT, IS OFF OR ON
        //INVERSELY, THE DISABLE SHOULD DETERMINE IF IT SHOULD BE THE OPPOSITE OF THE INFORMATION BEING INPUT
        //THE RENDERER ENABLE/DISABLE STATE SHOULD NOT BE SET BLIND
        //****************************************************

        /// <summary>
        /// Determine if Mesh Renderer should be enabled
        /// </summary>
        public void EnableCheck()
        {
            // This only turns the renderer on; it does not check the parent cells.
            if (!_meshRenderer.enabled)
            {
                if (GetComponent<HiddenItem>() == null)
                    _meshRenderer.enabled = true;
                RendererDisabled = false;
            }
        }

        /// <summary>
        /// Determine if Mesh Renderer should be disabled
        /// </summary>
        public void DisableCheck()
        {
            if (_quadTreeParentCollection.Count == 0)
            {
                if (GetComponent<HiddenItem>() == null)
                    _meshRenderer.enabled = true;
                RendererDisabled = false;
                return;
            }

            // Any parent cell that still shows meshes keeps this item visible.
            foreach (var parent in _quadTreeParentCollection)
            {
                if (parent.MeshRenderingActive)
                    return;
            }

            _meshRenderer.enabled = false;
            RendererDisabled = true;
        }

        /// <summary>
        /// Determine if Quad Tree bounds rendering should be continued or ended
        /// </summary>
        public void DisableBoxBoundsCheck()
        {
            // This assumes the item is a direct child of its container; otherwise there is nothing
            // to update.
            var QTBC = transform.parent.GetComponent<QuadTreeBoxContainer>();
            if (QTBC == null)
                return;

            if (_quadTreeParentCollection.Count == 0)
            {
                // With no cells, the box is only re-checked for items that are neither user-hidden
                // nor culled.
                if (GetComponent<HiddenItem>() == null && !RendererDisabled)
                    QTBC.EnableCheck();
                return;
            }

            // A single mesh-rendering cell overrides any box-rendering cells.
            var mixed = false;
            foreach (var parent in _quadTreeParentCollection)
            {
                if (parent.MeshRenderingActive)
                {
                    mixed = false;
                    break;
                }
                if (parent.BoxRenderingActive)
                    mixed = true;
            }

            if (mixed)
            {
                QTBC.EnableCheck();
            }
            else
            {
                QTBC.DisableCheck();
            }
        }


        /// <summary>
        /// Clear all parenting for collected Quad Trees as well as re-enabling rendering
        /// </summary>
        public void ForceReset(QuadTree quadTree = null)
        {
            _quadTreeParentCollection.Clear();
            if (_meshRenderer != null)
            {
                if (GetComponent<HiddenItem>() == null)
                    _meshRenderer.enabled = true;
                RendererDisabled = false;
            }
        }

        void OnDisable()
        {
            foreach (var parent in _quadTreeParentCollection)
            {
                // Inactive cells are skipped, because their OnDisable has already cleared their
                // contents.
                if (parent != null && parent.gameObject.activeInHierarchy)
                    parent.ForgetChild(this);
            }
            _quadTreeParentCollection.Clear();
            if (_meshRenderer != null)
            {
                if (GetComponent<HiddenItem>() == null)
                    _meshRenderer.enabled = true;
                RendererDisabled = false;
            }
                
        }

        void OnDestroy()
        {
            foreach (var parent in _quadTreeParentCollection)
            {
                if (parent != null && parent.gameObject.activeInHierarchy)
                    parent.ForgetChild(this);
            }
        }
    }
}
