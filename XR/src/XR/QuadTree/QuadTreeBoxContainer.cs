using System.Collections.Generic;
using UnityEngine;
using XR.CADLoad;

namespace XR.QuadTree
{
    /// <summary>
    /// Logic class to handle boxing Quad Tree indicator renderer and Quad Tree Item physical sizes
    /// </summary>
    public class QuadTreeBoxContainer : MonoBehaviour
    {
        GameObject _boxObject;
        Renderer _meshRenderer;
        /// <summary>
        /// These are the world bounds around every collider-bearing renderer under the model; they
        /// give the box's size and centre.
        /// </summary>
        Bounds _newMeshBounds;

        //Only store Quad Tree parents and how many times a reference has to placed in a Quad Tree parent
        Dictionary<QuadTree, int> _quadTreeParentDictionary = new Dictionary<QuadTree, int>();

        /// <summary>
        /// Determines the size of the Quad Tree Box Renderer indicator from the size of a CAD Models meshes at setup and 
        /// instantiates it as a child of this container
        /// </summary>
        /// <param name="MNVM">Reference to a MeshNodeViewModel</param>
        /// <param name="rootParent">Reference to parent root parent</param>
        public void DetermineBoxSize(MeshNodeViewModel MNVM, Transform rootParent)
        {
            // The box renderer starts disabled and is only turned on through EnableCheck.
            _boxObject = Instantiate(Resources.Load("QuadTreeBox") as GameObject);
            _meshRenderer = _boxObject.GetComponent<MeshRenderer>();
            _meshRenderer.enabled = false;

            MeshRenderer[] meshRenderers = MNVM.gameObject.GetComponentsInChildren<MeshRenderer>();
            bool firstLoop = true;
            foreach (var meshRenderer in meshRenderers)
            {
                // Renderers without a collider cannot raise trigger events, so they are left out
                // of both the bounds and the culling.
                if (meshRenderer.GetComponent<Collider>() == null)
                    continue;

                // The bounds are seeded from the first counted renderer, so they do not include
                // the default origin.
                if(firstLoop)
                    _newMeshBounds = meshRenderer.bounds;

                _newMeshBounds.Encapsulate(meshRenderer.bounds);
                var QTI = meshRenderer.gameObject.AddComponent<QuadTreeItem>();
                //On table top there are issues with the render bounds
                if(Tallafen.ProductionLayout.LayoutBehaviour.Instance != null)
                {
                    if(!Tallafen.ProductionLayout.LayoutBehaviour.Instance.IsTableTop)
                    {
                        // Outside table-top mode the real mesh starts hidden until a cell shows
                        // it.
                        meshRenderer.enabled = false;
                    }

                }
                QTI.SetMeshRenderer(meshRenderer);
                QTI.SetRootParent(rootParent);
                firstLoop = false;
            }

            // The box takes its scale and position from the world-space bounds before it is
            // parented, which assumes the unit box prefab.
            _boxObject.transform.localScale = new Vector3(_newMeshBounds.size.x, _newMeshBounds.size.y, _newMeshBounds.size.z);
            _boxObject.transform.localPosition = _newMeshBounds.center;
            // SetParent keeps world position by default, so the box stays over the meshes.
            _boxObject.transform.SetParent(transform);

            DetermineChildQuads();
        }

        /// <summary>
        /// Register information with children Quad Tree Item components.
        /// </summary>
        void DetermineChildQuads()
        {
            foreach (var QTD in GetComponentsInChildren<QuadTreeItem>())
            {
                // Every item under this container reports to the same pair of counters, which is
                // what makes the reference count above work.
                QTD.ParentFoundListener(FoundParent);
                QTD.ParentLostListener(LostParent);
            }
        }

        /// <summary>
        /// Determines the size of the Quad Tree Box Renderer indicator from the size of a CAD Models mesh at setup and 
        /// instantiates it as a child of this container
        /// </summary>
        /// <param name="MR">Reference to the renderer of a CAD Model mesh</param>
        /// <param name="rootParent">Reference to parent root parent</param>
        public void DetermineBoxSize(Renderer MR, Transform rootParent)
        {
            // Without a collider the renderer gets no item or box, and no listener is registered.
            if (MR.GetComponent<Collider>() == null)
                return;

            _boxObject = Instantiate(Resources.Load("QuadTreeBox") as GameObject);
            _meshRenderer = _boxObject.GetComponent<Renderer>();
            _meshRenderer.enabled = false;

            _newMeshBounds = MR.bounds;
            var QTI = MR.gameObject.AddComponent<QuadTreeItem>();
            if (Tallafen.ProductionLayout.LayoutBehaviour.Instance != null)
            {
                if (!Tallafen.ProductionLayout.LayoutBehaviour.Instance.IsTableTop)
                {
                    MR.enabled = false;
                }

            }
            QTI.SetMeshRenderer(MR);
            QTI.SetRootParent(rootParent);

            _boxObject.transform.localScale = new Vector3(_newMeshBounds.size.x, _newMeshBounds.size.y, _newMeshBounds.size.z);
            _boxObject.transform.localPosition = _newMeshBounds.center;
            _boxObject.transform.SetParent(transform);

            DetermineParentQuads();
        }

        /// <summary>
        /// Register information with parent Quad Tree Item component
        /// </summary>
        void DetermineParentQuads()
        {
            // This overload adds the item to the renderer's own object, so it is only found here
            // when this container sits on that same object.
            var QTD = GetComponent<QuadTreeItem>();
            QTD.ParentFoundListener(FoundParent);
            QTD.ParentLostListener(LostParent);
        }

        /// <summary>
        /// Clear reference to listeners in Quad Tree Item
        /// </summary>
        void RemoveListeners()
        {
            //Clear if single Quad Tree references exist
            var QTD = GetComponent<QuadTreeItem>();
            if (QTD)
            {
                QTD.RemoveListeners(FoundParent, LostParent);
            }
        }

        /// <summary>
        /// Actions when Quad Tree Item has found a Quad Tree associated with this Container
        /// </summary>
        /// <param name="parent">Reference to Quad Tree object this Container has found</param>
        void FoundParent(QuadTree parent)
        {
            // The first item to enter a cell registers this container with it; later items only
            // raise the count.
            if (!_quadTreeParentDictionary.ContainsKey(parent))
            {
                _quadTreeParentDictionary.Add(parent, 1);
                parent.AddQuadTreeBox(this);
            }
            else
                _quadTreeParentDictionary[parent]++;
        }

        /// <summary>
        /// Actions when Quad Tree Item has exited a Quad Tree associated with this Container
        /// </summary>
        /// <param name="parent">Reference to Quad Tree object this Container has exited</param>
        void LostParent(QuadTree parent)
        {
            if (_quadTreeParentDictionary.ContainsKey(parent))
            {
                _quadTreeParentDictionary[parent]--;
                // The container leaves the cell only when the count reaches zero.
                if (_quadTreeParentDictionary[parent] == 0)
                {
                    _quadTreeParentDictionary.Remove(parent);
                    parent.RemoveQuadTreeBox(this);
                }
            }

            // With no cells left, the box may be hidden.
            if (_quadTreeParentDictionary.Count == 0)
            {
                DisableCheck();
            }
        }

        /// <summary>
        /// Clear all references in collection of Quad Tree objects Container associated with
        /// </summary>
        public void ForceReset()
        {
            _quadTreeParentDictionary.Clear();
            DisableCheck();
        }

        //****************************************************
        //BEWARE
        //FUNCTIONS BELOW EXIST AS CHECKS OPPOSED TO ON OR OFF SWITCHING
        //IT IS IMPORTANT THAT THE ENABLE CHECK DETERMINES IF, BASED ON THE INFORMATION BEING INPUT, IS OFF OR ON
        //INVERSELY, THE DISABLE SHOULD DETERMINE IF IT SHOULD BE THE OPPOSITE OF THE INFORMATION BEING INPUT
        //THE RENDERER ENABLE/DISABLE STATE SHOULD NOT BE SET BLIND
        //****************************************************


        /// <summary>
        /// Enable Mesh Renderer component if criteria has been met 
        /// </summary>
        public void EnableCheck()
        {
            // A container in no cell never shows its box.
            if (_quadTreeParentDictionary.Count == 0)
            {
                _meshRenderer.enabled = false;
                return;
            }

            // A copy of the keys is iterated, so destroyed cells can be removed during the loop.
            foreach (var parent in new List<QuadTree>(_quadTreeParentDictionary.Keys))
            {
                if (parent == null)
                {
                    _quadTreeParentDictionary.Remove(parent);
                    continue;
                }

                // A cell showing full meshes hides the box even if other cells want boxes.
                if (parent.MeshRenderingActive)
                {
                    _meshRenderer.enabled = false;
                    return;
                }
            }

            if (!_meshRenderer.enabled)
            {
                _meshRenderer.enabled = true;
            }
        }

        /// <summary>
        /// Disable Mesh Renderer component if criteria has been met 
        /// </summary>
        public void DisableCheck()
        {
            // The box stays on only when no cell shows meshes and at least one shows boxes; the
            // check only turns it off, never on.
            var enabled = false;
            foreach (var parentQuadTree in _quadTreeParentDictionary.Keys)
            {
                if (parentQuadTree.MeshRenderingActive)
                {
                    enabled = false;
                    break;
                }
                if (parentQuadTree.BoxRenderingActive)
                {
                    enabled = true;
                    continue;
                }
            }

            if (_meshRenderer != null)
            {
                if (_meshRenderer.enabled && !enabled)
                    _meshRenderer.enabled = false;
            }
        }

        void OnDestroy()
        {
            RemoveListeners();
        }
    }
}
