/*
 * Keeps one process-wide record of the loaded CAD model and a navigation cursor over its mesh
 * hierarchy. ManageAssembly must run first: it takes the first child of the given container as the
 * root, wraps it in a MeshTree and makes that root the active level, and Clear undoes this. The
 * active level is shared state. ExplodeChild, SetActiveItem, Up and Top move it, while
 * GetChildren, Name, CanMoveUp and CanExplode read it, and null means the top state where only the
 * root is offered. AssemblyChanged fires after each load or clear. The lookup methods walk the
 * tree from the root to find instances by name or to gather view models keyed by instance name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using XR.External;
using XR.Utility;







namespace XR.CADLoad
{
    public class AssemblyManager
    {
        /// <summary>
        /// Created eagerly when the type initialises, so Instance never returns null, and the
        /// private constructor keeps it the only instance.
        /// </summary>
        private static AssemblyManager _instance = new AssemblyManager();

        private CADFile _cadFile;
        private MeshTree _meshTree;
        /// <summary>
        /// Current navigation level. Null means the top state; otherwise it is a node inside
        /// _meshTree.
        /// </summary>
        private MeshTree _activeParentMesh;
        private GameObject _meshContainer;
        /// <summary>
        /// First child of _meshContainer, set by ManageAssembly and read by RootBounds.
        /// </summary>
        private GameObject _rootMeshGO;
        
        /// <summary>
        /// Raised at the end of ManageAssembly and of Clear, including a Clear with nothing loaded.
        /// </summary>
        public event Action AssemblyChanged;

        private AssemblyManager()
        {

        }

        public static AssemblyManager Instance 
        {
            get 
            { 
                return _instance;
            }
        }

        public CADFile CadFile
        {
            get { return _cadFile; }
        }

        public Guid Id
        {
            get
            {
                if (_cadFile == null)
                    return Guid.Empty;

                return _cadFile.Id;
            }
        }

        /// <summary>
        /// Prefers the active level's mesh name, falls back to the root's, and gives an empty
        /// string when neither exists.
        /// </summary>
        public string Name
        {
            get
            {
                if (_activeParentMesh != null && _activeParentMesh.Mesh != null)
                {
                    return _activeParentMesh.Mesh.name;
                }
                else if (_meshTree != null && _meshTree.Mesh != null)
                {
                    return _meshTree.Mesh.name;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public GameObject Root
        {
            get
            {
                if (_meshTree != null && _meshTree.Mesh != null)
                {
                    return _meshTree.Mesh.gameObject;
                }
                else
                {
                    return null;
                }
            }
        }

        public MeshNodeViewModel RootNode
        {
            get
            {
                return _meshTree?.NodeVM;
            }
        }

        public Transform ActiveParent
        {
            get
            {
                if (_activeParentMesh == null)
                    return null;
                return _activeParentMesh.Mesh.transform;
            }
        }

        /// <summary>
        /// Reads only the x component of the container's local scale, treating the scale as
        /// uniform; ManageAssembly must have run first.
        /// </summary>
        public float Scale
        {
            get
            {
                return _meshContainer.transform.localScale.x;
            }
        }

        public bool CanMoveUp
        {
            get
            {
                return _activeParentMesh != null;
            }
        }

        /// <summary>
        /// At the top state the root can always be entered; below it, only a level that has
        /// children can be opened further.
        /// </summary>
        public bool CanExplode
        {
            get
            {
                return _activeParentMesh == null || _activeParentMesh.HasChildren;
            }
        }

        public Quaternion AxisRotation
        {
            get { return _cadFile == null ? Quaternion.identity : _cadFile.AxisRotation; }
        }

        /// <summary>
        /// The root is the container's first child, so the container needs at least one child. The
        /// active level starts at the root rather than at the top state.
        /// </summary>
        public void ManageAssembly(GameObject meshContainer, CADFile cadfile)
        {
            _meshContainer = meshContainer;
            _cadFile = cadfile;
            _rootMeshGO = meshContainer.transform.GetChild(0).gameObject;
            _meshTree = new MeshTree(null, _rootMeshGO);
            _activeParentMesh = _meshTree;
            if (AssemblyChanged != null)
            {
                AssemblyChanged();
            }
        }

        /// <summary>
        /// Resets the file and cursor, empties the container and the tree, then notifies listeners;
        /// it also works when nothing is loaded.
        /// </summary>
        public void Clear()
        {
            _cadFile = null;
            _activeParentMesh = null;

            if (_meshContainer != null)
            {
                _meshContainer.transform.RemoveContents();
            }

            if (_meshTree != null)
            {
                _meshTree.Clear();
                _meshTree = null;
            }

            if (AssemblyChanged != null)
            {
                AssemblyChanged();
            }
        }

        /// <summary>
        /// True at the top state. Otherwise the active level must have children, and child must be
        /// either the active mesh itself or one of its children that has children of its own.
        /// </summary>
        public bool CanExplodeChild(GameObject child)
        {
            return (_activeParentMesh == null || (_activeParentMesh.HasChildren && (_activeParentMesh.Mesh == child || _activeParentMesh.GetChild(child).HasChildren))); 
        }
        
        /// <summary>
        /// Picks the node for child the same way ExplodeChild does and counts a leaf as one item: a
        /// part with three children gives 3, one with none gives 1, and an unknown child gives 0.
        /// </summary>
        public int ChildCount(GameObject child)
        {
            MeshTree mesh;
            if (_activeParentMesh == null)
                mesh = _meshTree;     
            else if (_activeParentMesh.Mesh == child)
                mesh = _activeParentMesh;
            else
                mesh = _activeParentMesh.GetChild(child); 
            
                return mesh == null ? 0 : mesh.ChildCount == 0 ? 1 : mesh.ChildCount;
        }
        
        /// <summary>
        /// From the top state any child enters the root. Otherwise child becomes the new level,
        /// unless it already is the active mesh, in which case nothing changes.
        /// </summary>
        public void ExplodeChild(GameObject child)
        {
            if (_activeParentMesh == null)
            {
                _activeParentMesh = _meshTree;
            }
            else if (_activeParentMesh.Mesh != child)
            {
                _activeParentMesh = _activeParentMesh.GetChild(child);
            }
        }

        /// <summary>
        /// Returns to the top state and asks the whole tree to reset.
        /// </summary>
        public void Top()
        {
            _activeParentMesh = null;
            if (_meshTree != null)
            {
                _meshTree.ResetAll();
            }
        }

        /// <summary>
        /// Size of the root's renderer bounds multiplied by the root's local x scale.
        /// </summary>
        public Vector3 RootBounds()
        {
            return _rootMeshGO.GetComponent<MeshNodeViewModel>().RendererBounds.size * _rootMeshGO.transform.localScale.x;
        }

        /// <summary>
        /// Unlike ExplodeChild, this does nothing at the top state.
        /// </summary>
        public void SetActiveItem(GameObject child)
        {
            if (_activeParentMesh != null && _activeParentMesh.Mesh != child)
            {
                _activeParentMesh = _activeParentMesh.GetChild(child);
            }
        }

        /// <summary>
        /// At the top state it returns the root alone, or an empty array before a load. At a level
        /// with children it returns their transforms in stored order, and at a leaf level it
        /// returns the level itself, so callers always get something to lay out.
        /// </summary>
        public Transform[] GetChildren()
        {
            Transform[] children;

            if (_activeParentMesh == null)
            {
                if (_meshTree != null && _meshTree.Mesh != null)
                {
                    children = new Transform[] { _meshTree.Mesh.transform };
                }
                else
                {
                    children = new Transform[0];
                }
            }
            else if (_activeParentMesh.HasChildren)
            {
                children = new Transform[_activeParentMesh.ChildCount];

                for (int i = 0; i < children.Length; i++)
                {
                    children[i] = _activeParentMesh.Children[i].Mesh.transform;
                }
            }
            else
            {
                children = new Transform[] { _activeParentMesh.Mesh.transform };
            }

            return children;
        }

        /// <summary>
        /// Searches only the root's direct children and returns the first whose GameObject name
        /// matches.
        /// </summary>
        public GameObject GetChild(string name)
        {
            for (int i = 0; i < _meshTree.ChildCount; i++)
            {
                if (_meshTree.Children[i].Mesh.name == name)
                {
                    return _meshTree.Children[i].Mesh;
                }
            }

            return null;
        }

        /// <summary>
        /// Restores child transforms before handing back the level; an active level must be set.
        /// </summary>
        public Transform GetActiveParent()
        {
            _activeParentMesh.ResetChildTransforms();
            return _activeParentMesh.Mesh.transform;
        }

        /// <summary>
        /// Resets the current level's child transforms, then moves to its Parent. An active level
        /// must be set, so check CanMoveUp first.
        /// </summary>
        public void Up()
        {
            _activeParentMesh.ResetChildTransforms();
            _activeParentMesh = _activeParentMesh.Parent;
        }

        /// <summary>
        /// Uses only the root's first child: rootName is that child's name plus a colon, and its
        /// descendants are gathered with an empty prefix.
        /// </summary>
        public Dictionary<string, MeshTree> GetAllChildInstances(out string rootName)
        {          
            Dictionary<string, MeshTree> nodes = new Dictionary<string, MeshTree>();
            rootName = _meshTree.Children[0].Mesh.name + ":";
            _meshTree.Children[0].GetNodes(nodes, "");
            return nodes;
        }

        /// <summary>
        /// Collects from every root child into one shared dictionary; the root itself is not
        /// included.
        /// </summary>
        public Dictionary<string, MeshTree> GetAllInstances()
        {
            Dictionary<string, MeshTree> nodes = new Dictionary<string, MeshTree>();

            foreach(var mesh in _meshTree.Children)
            {
                mesh.GetNodes(nodes, "");
            }

            return nodes;
        }

        /// <summary>
        /// Breadth-first search by GameObject name that starts with the root itself, so the
        /// shallowest match wins.
        /// </summary>
        public GameObject GetInstance(string instanceName)
        {
            Queue<MeshTree> trees = new Queue<MeshTree>();
            trees.Enqueue(_meshTree);

            while (trees.Count > 0)
            {
                var tree = trees.Dequeue();

                if (tree.Mesh.name == instanceName)
                {
                    return tree.Mesh;
                }

                if (tree.HasChildren)
                {
                    foreach (var child in tree.Children)
                    {
                        trees.Enqueue(child);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Clears the caller's dictionary, then fills it with the root's view model followed by
        /// every instance's, keyed by InstanceName; Dictionary.Add throws if two share a name. With
        /// nothing loaded the dictionary stays empty.
        /// </summary>
        public void GetAllComponents(Dictionary<string, MeshNodeViewModel> components)
        {
            components.Clear();

            if (_meshTree != null)
            {
                var allInstances = GetAllInstances();

                components.Add(_meshTree.NodeVM.InstanceName, _meshTree.NodeVM);

                foreach (var item in allInstances)
                {
                    components.Add(item.Value.NodeVM.InstanceName, item.Value.NodeVM);
                }
            }
        }

        /// <summary>
        /// Same contents as the overload above, in a new dictionary, but a loaded tree is required.
        /// </summary>
        public Dictionary<string, MeshNodeViewModel> GetAllComponents()
        {
            var ret = new Dictionary<string, MeshNodeViewModel>();

            var allInstances = GetAllInstances();

            ret.Clear();

            ret.Add(_meshTree.NodeVM.InstanceName, _meshTree.NodeVM);


            foreach (var item in allInstances)
            {
                ret.Add(item.Value.NodeVM.InstanceName, item.Value.NodeVM);
            }

            return ret;
        }
    }
}
