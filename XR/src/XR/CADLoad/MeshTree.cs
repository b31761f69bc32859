/*
 * Mirrors a hierarchy of model parts as a tree. Each node records its local position, rotation and
 * scale at construction, so that moved parts can later be put back. Construction recurses through
 * the children, builds colon-separated instance names and hands each name to the node's
 * MeshNodeViewModel. GetNodes flattens the tree into a dictionary keyed by those names for lookup,
 * and Clear asks every view model to free its meshes and materials. The reset and rotation methods
 * reapply stored or view-model transform values to the children.
 */
namespace XR.CADLoad
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// The MeshTree class represents the tree structure of models
    /// loaded into the application and allows for quick indexing
    /// by multiple search types.
    /// </summary>
    public class MeshTree
    {
        public const string BASE_ROOT_MESH_NAME = "0:";

        private readonly MeshTree _parent;
        private readonly GameObject _mesh;
        private readonly MeshTree[] _children;
        private readonly Vector3 _position;
        private readonly Quaternion _rotation;
        private readonly Vector3 _scale;
        private readonly MeshNodeViewModel _nodeVM;
        private readonly string _instanceName;

        public GameObject Mesh
        {
            get { return _mesh; }
        }
        public MeshNodeViewModel NodeVM
        {
            get { return _nodeVM; }
        }
        public MeshTree Parent
        {
            get { return _parent; }
        }
        public string InstanceName
        {
            get { return _instanceName; }
        }
        public MeshTree[] Children
        {
            get { return _children; }
        }
        public bool HasChildren
        {
            get { return _children != null; }
        }
        public int ChildCount
        {
            get
            {
                if (_children == null)
                {
                    return 0;
                }
                return _children.Length;
            }
        }

        public MeshTree(MeshTree parent, GameObject mesh)
        {
            _parent = parent;
            _mesh = mesh;
            _position = mesh.transform.localPosition;
            _rotation = mesh.transform.localRotation;
            _scale = mesh.transform.localScale;
            // The root is named "0:" whatever its GameObject is called, and names chain below it,
            // for example "0:" → "0:Frame:" → "0:Frame:Bolt:".
            _instanceName = parent == null ? BASE_ROOT_MESH_NAME : parent.InstanceName + _mesh.name + ":";
            _nodeVM = _mesh.GetComponent<MeshNodeViewModel>();
            if (_nodeVM != null)
            {
                _nodeVM.SetInstanceName(_instanceName);
            }
            int count = mesh.transform.childCount;
            // Children are wrapped only when the first child has a MeshNodeViewModel, and then
            // every child is wrapped; otherwise _children stays null and HasChildren is false.
            if (count > 0 && mesh.transform.GetChild(0).GetComponent<MeshNodeViewModel>() != null)
            {
                _children = new MeshTree[count];
                for (int i = 0; i < count; i++)
                {
                    _children[i] = new MeshTree(this, mesh.transform.GetChild(i).gameObject);
                }
            }
        }

        /// <summary>
        /// Frees meshes and materials through each view model in the subtree, while the GameObjects
        /// and this tree stay in place.
        /// </summary>
        public void Clear()
        {
            if (_mesh != null)
            {
                if (_nodeVM != null)
                {
                    _nodeVM.Clear();
                }
            }

            if (_children != null)
            {
                for (int i = 0; i < _children.Length; i++)
                {
                    _children[i].Clear();
                }
            }
        }
        /// <summary>
        /// Matches by GameObject reference among the direct children and returns null when none
        /// matches.
        /// </summary>
        public MeshTree GetChild(GameObject child)
        {
            for (int i = 0; i < _children.Length; i++)
            {
                if (_children[i]._mesh == child)
                {
                    return _children[i];
                }
            }
            return null;
        }
        /// <summary>
        /// Restores only the direct children's transforms; ResetAll does the same for every level
        /// below.
        /// </summary>
        public void ResetChildTransforms()
        {
            if (_children != null)
            {
                foreach (MeshTree child in _children)
                {
                    child.Reset();
                }
            }
        }
        public void ResetAll()
        {
            if (_children != null)
            {
                foreach (MeshTree child in _children)
                {
                    child.Reset(true);
                }
            }
        }
        public void NormaliseRotations()
        {
            foreach (MeshTree child in _children)
            {
                child.NormaliseRotation();
            }
        }
        /// <summary>
        /// Adds this node and its descendants, keyed by instance name. A node without a view model
        /// adds nothing and stops the descent there. A duplicate name logs a warning and skips that
        /// node along with its whole subtree.
        /// </summary>
        public void GetNodes(Dictionary<string, MeshTree> nodes, string parent = "")
        {
            if (NodeVM != null)
            {
                if (nodes.ContainsKey(_instanceName))
                {
                    Debug.LogWarning("Duplicate instance name: " + _instanceName);
                    return;
                }
                nodes.Add(_instanceName, this);
                if (_children != null)
                {
                    for (int i = 0; i < _children.Length; i++)
                    {
                        _children[i].GetNodes(nodes, _instanceName);
                    }
                }
            }
        }

        /// <summary>
        /// Reattaches the mesh under its recorded parent's mesh and restores the local values
        /// captured when the tree was built; with the flag set, the same happens for the whole
        /// subtree below.
        /// </summary>
        private void Reset(bool isRursive = false)
        {
            _mesh.transform.SetParent(_parent._mesh.transform);
            _mesh.transform.localPosition = _position;
            _mesh.transform.localRotation = _rotation;
            _mesh.transform.localScale = _scale;
            if (isRursive)
            {
                ResetAll();
            }
        }
        /// <summary>
        /// Sets the world rotation from the view model's ViewRotation Euler angles, so every child
        /// reached here needs a MeshNodeViewModel.
        /// </summary>
        private void NormaliseRotation()
        {
            _mesh.transform.rotation = Quaternion.Euler(_nodeVM.ViewRotation);
        }
    }
}
