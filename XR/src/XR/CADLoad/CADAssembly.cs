/*
 * Mirrors a CAD assembly as a tree of CADNode objects, each addressed by a node ref. A node ref is
 * the path of child indices from the top: the top is [0], its third child's second child is
 * [0,2,1], and that ref is stored as the string "0,2,1". The constructor builds the Part nodes
 * from an IAssemblyDefinition. One of the AssignMonobehaviours overloads must then run to bind
 * scene MeshNodeViewModel components to those nodes, add Leaf nodes for the mesh children of
 * childless parts, set HasInitialised and register with AssemblyDictionary. After that, nodes and
 * their neighbours can be looked up by node ref or by Transform through two dictionaries kept
 * alongside the ordered node list.
 */
using System.Collections.Generic;
using UnityEngine;
using XR.ModelLoad;
using System.Collections.ObjectModel;
using XR.External;
using XR;



namespace XR.CADLoad
{
    public class CADAssembly
    {
        public CADNode TopNode { get; }

        public GameObject TopNodeObject
        {
            get { return TopNode.Transform.gameObject; }
        }

        public Sprite Thumbnail
        {
            get { return _thumbnail; }
        }

        public CADFile CADFile { get; private set; }

        public Tallafen.Guides.GuideAssembly GuideAssembly { get; private set; }
        /// <summary>
        /// Read-only view over the live node list, which holds nodes in depth-first order with each
        /// part's leaves placed right after it.
        /// </summary>
        public ReadOnlyCollection<CADNode> Nodes { get { return _allNodes.AsReadOnly(); } }

        public int InstanceId
        {
            get { return _instanceId; }
        }

        //Used to decide when the assembly is ready to be interrogated in order to prevent null reference exceptions
        public bool HasInitialised { get; private set; }

        // collect for initalisation
        private Dictionary<Transform, CADNode> _nodesFromTransforms = new Dictionary<Transform, CADNode>();
        /// <summary>
        /// Keyed by comma-joined node ref. Part nodes are added once CreateNodes finishes the top
        /// node, and Leaf nodes are added later.
        /// </summary>
        private Dictionary<string, CADNode> _nodesFromNodeRefs = new Dictionary<string, CADNode>();
        private List<CADNode> _allNodes = new List<CADNode>();
        /// <summary>
        /// Part nodes whose definition has no children; CreateLeafNodes later gives them Leaf
        /// children taken from their transforms.
        /// </summary>
        private List<CADNode> _leafNodeParents = new List<CADNode>();

        private Sprite _thumbnail;
        private int _instanceId;

        IAssemblyDefinition _assemblyDefinition;
        

        /// <summary>
        /// The top node gets node ref [0] and Part type, and CreateNodes then builds every
        /// descendant part recursively. Nothing is bound to the scene yet.
        /// </summary>
        public CADAssembly(IAssemblyDefinition assemblyDefinition)
        {
            HasInitialised = false;
            _assemblyDefinition = assemblyDefinition;

            TopNode = new CADNode(assemblyDefinition.RootName, 
                assemblyDefinition.GetInstanceName(assemblyDefinition.RootName), new int[1], null, this, CADNode.NodeType.Part);
            _allNodes.Add(TopNode);
            CreateNodes(TopNode, TopNode.CADName, assemblyDefinition);
        }

        /// <summary>
        /// Takes the first MeshNodeViewModel in root's hierarchy as the top, gives it ref [0] and
        /// maps its transform. It then assigns refs to the descendant view models by name matching
        /// and binds each one to the node with that ref. Binding must come before CreateLeafNodes,
        /// which needs each leaf parent's Transform. A view model whose ref has no node is logged
        /// and skipped, and a transform mapped twice makes Dictionary.Add throw.
        /// </summary>
        public void AssignMonobehaviours(GameObject root, CADFile cadFile, int instanceId)
        {
            MeshNodeViewModel mnvm = root.GetComponentInChildren<MeshNodeViewModel>();
            TopNode.SetNodeVM(mnvm);
            TopNode.MeshNode.SetAssembly(this);
            TopNode.MeshNode.SetNodeRef(new int[1]);
            _nodesFromTransforms.Add(TopNode.Transform, TopNode);
            AssignMNVMNodeRefs(TopNode.MeshNode);

            foreach (var v in mnvm.gameObject.GetComponentsInChildren<MeshNodeViewModel>())
            {
                if (v != mnvm)
                {
                    if (_nodesFromNodeRefs.ContainsKey(GetStringFromNodeRef(v.NodeRef)))
                    {
                        _nodesFromNodeRefs[GetStringFromNodeRef(v.NodeRef)].SetNodeVM(v);
                        _nodesFromTransforms.Add(v.transform, _nodesFromNodeRefs[GetStringFromNodeRef(v.NodeRef)]);
                    }
                    else
                    {
                        Debug.LogError("Noderef " + GetStringFromNodeRef(v.NodeRef) + " not found!");
                    }
                }
            }

            CreateLeafNodes(_assemblyDefinition);

            CADFile = cadFile;
            _instanceId = instanceId;
            _thumbnail = cadFile.ImageSprite;
            HasInitialised = true;

            AssemblyDictionary.Instance.AddAssembly(this);
        }

        /// <summary>
        /// Finds the top by the InstanceName "0:" and, when none exists, logs an error and stops
        /// with HasInitialised still false. The top's own entry in allComponents is bound in the
        /// loop like any other. Unlike the other overload, it prunes unbound nodes with
        /// OptimiseNodes before leaves are made, and it leaves InstanceId unchanged.
        /// </summary>
        public void AssignMonobehaviours(Dictionary<string, MeshNodeViewModel> allComponents, CADFile cadFile)
        {
            MeshNodeViewModel mnvm = null;
            
            foreach(var v in allComponents)
            {
                if(v.Value.InstanceName == "0:")
                {
                    mnvm = v.Value;
                    break;
                }
            }

            if(mnvm == null)
            {
                Debug.LogError("Top MNVM not found!");
                return;
            }
            TopNode.SetNodeVM(mnvm);
            TopNode.MeshNode.SetAssembly(this);
            TopNode.MeshNode.SetNodeRef(new int[1]);


            AssignMNVMNodeRefs(mnvm);

            foreach (var v in allComponents)
            {
                if (_nodesFromNodeRefs.ContainsKey(GetStringFromNodeRef(v.Value.NodeRef)))
                {
                    _nodesFromNodeRefs[GetStringFromNodeRef(v.Value.NodeRef)].SetNodeVM(v.Value);
                    _nodesFromTransforms.Add(v.Value.transform, _nodesFromNodeRefs[GetStringFromNodeRef(v.Value.NodeRef)]);
                }
                else
                {
                    Debug.LogError("Noderef " + GetStringFromNodeRef(v.Value.NodeRef) + " not found for " + v.Key);
                }
            }

            OptimiseNodes();
            CreateLeafNodes(_assemblyDefinition);

            CADFile = cadFile;
            _thumbnail = cadFile.ImageSprite;
            HasInitialised = true;


            AssemblyDictionary.Instance.AddAssembly(this);
        }

        /// <summary>
        /// Passes deletion on to every node, leaves included.
        /// </summary>
        public void AssemblyDeleted()
        {
            foreach (CADNode node in Nodes)
            {
                node.OnAssemblyDeleted();
            }
        }

        public CADNode GetNode(string nodeRef)
        {
            if (_nodesFromNodeRefs.ContainsKey(nodeRef))
                return _nodesFromNodeRefs[nodeRef];

            return null;
        }

        public CADNode GetNode(Transform transform)
        {
            if (_nodesFromTransforms.ContainsKey(transform))
                return _nodesFromTransforms[transform];

            return null;
        }

        /// <summary>
        /// Null for the top node or for a transform that belongs to no node.
        /// </summary>
        public Transform GetParentTransform(Transform transform)
        {
            var node = GetNode(transform);
            if (node != null && node != TopNode)
                return GetNode(transform).Parent.Transform;

            return null;
        }

        /// <summary>
        /// Siblings wrap round, so the last child's next sibling is the first. Any exception while
        /// reading the sibling, such as for a leaf with no sibling set, yields null.
        /// </summary>
        public Transform GetNextSiblingTransform(Transform transform)
        {
            var node = GetNode(transform);

            if (node != null)
            {
                try
                {
                    return node.NextSibling.Transform;
                }
                catch
                {
                    // Shouldn't error that much
                }
            }

            return null;
        }

        public Transform GetPreviousSiblingTransform(Transform transform)
        {
            var node = GetNode(transform);

            if (node != null)
            {
                try
                {
                    return node.PreviousSibling.Transform;
                }
                catch
                {
                    // Shouldn't error that much
                }
            }

            return null;
        }

        /// <summary>
        /// First child's transform, or null when the node has no children, because the out-of-range
        /// access is caught.
        /// </summary>
        public Transform GetChildTransform(Transform transform)
        {
            var node = GetNode(transform);

            if (node != null)
            {
                try
                {
                    return node.Children[0].Transform;
                }
                catch
                {
                    // Shouldn't error that much
                }
            }

            return null;
        }

        /// <summary>
        /// Null when the ref is unknown or maps to a null entry.
        /// </summary>
        public Transform GetNodeTransform(string nodeRef)
        {
            CADNode node;
            if (_nodesFromNodeRefs.TryGetValue(nodeRef, out node) && node != null)
            {
                return node.Transform;
            }
            else
            {
                return null;
            }
        }

        public void SetGuideAssembly(Tallafen.Guides.GuideAssembly guideAssembly)
        {
            GuideAssembly = guideAssembly;
        }

        /// <summary>
        /// Each child's ref extends the parent's ref by the child's position among the definition's
        /// instances, so the second instance under [0,2] gets [0,2,1]. A node joins _allNodes
        /// before its own children, which gives depth-first order.
        /// </summary>
        private void CreateNodes(CADNode parentNode, string instanceObjectName, IAssemblyDefinition definition)
        {
            int childIndex = -1;
            if (definition.HasChildren(instanceObjectName)) // If we have children
            {
                foreach (string cadObjectName in definition.GetInstances(instanceObjectName)) // For each instance name we have
                {
                    childIndex++;

                    int[] newNodeRef = new int[parentNode.NodeRef.Length + 1]; // The new node ref is the old one with another tacked on the end
                    System.Array.Copy(parentNode.NodeRef, newNodeRef, parentNode.NodeRef.Length); // Copy the old values
                    newNodeRef[newNodeRef.Length - 1] = childIndex; // Add the new value

                    CADNode newNode = new CADNode(cadObjectName, definition.GetInstanceName(cadObjectName), newNodeRef, parentNode, this, CADNode.NodeType.Part);

                    _allNodes.Add(newNode);
                    // Recursively move through the assembly definition
                    CreateNodes(newNode, definition.GetInstanceName(cadObjectName), definition);
                    
                }

                // Create siblings 
                // Doing here so we know th fianl length of the children array
                for (int i = 0; i < parentNode.Children.Length; i++)
                {
                    // Links form a ring: with children A, B and C, C's next is A and A's previous
                    // is C, and a single child links to itself both ways.
                    parentNode.Children[i].SetNextSibling(parentNode.Children.Length > i + 1 ? parentNode.Children[i + 1] : parentNode.Children[0]);
                    parentNode.Children[i].SetPreviousSibling(i > 0 ? parentNode.Children[i - 1] : parentNode.Children[parentNode.Children.Length - 1]);
                }

                // If the top object
                if (parentNode == TopNode)
                {
                    // Hash our nodes
                    foreach (CADNode node in Nodes)
                    {
                        // Runs only when the top has children, after every descendant part exists.
                        // A top with no children leaves this map empty and becomes a leaf parent
                        // instead.
                        _nodesFromNodeRefs.Add(node.NodeRefString, node);
                    }
                }
            }
            else
            {
                // Recorded so that CreateLeafNodes can add this part's mesh children once
                // transforms are bound.
                _leafNodeParents.Add(parentNode);
            }
        }

        /// <summary>
        /// Only children on the CADModel layer whose names do not end in "reversed" count.
        /// leafIndex counts only those, so skipped children leave no gaps in the refs.
        /// </summary>
        private void CreateLeafNodes(IAssemblyDefinition assemblyDefinition)
        {
            foreach (CADNode node in _leafNodeParents)
            {
                // Parts that were never bound to a transform get no leaves.
                if (node.Transform != null)
                {
                    int leafIndex = -1;
                    
                    

                    List<CADNode> nodesList = new List<CADNode>();
                    for(int i = 0;i < node.Transform.childCount;i++)
                    {
                        Transform child = node.Transform.GetChild(i);


                        if (child.gameObject.layer == LayerMask.NameToLayer("CADModel") && !child.name.EndsWith("reversed"))
                        {
                            leafIndex++;

                            int[] parentNodeRef = node.NodeRef; // Add another child ref to this nr as is a leaf node
                            int[] newNodeRef = new int[node.NodeRef.Length + 1]; // The new node ref is the old one with another tacked on the end
                            System.Array.Copy(parentNodeRef, newNodeRef, parentNodeRef.Length); // Copy the old values
                            newNodeRef[newNodeRef.Length - 1] = leafIndex; // Add the new value

                            CADNode newNode = new CADNode(child.name, assemblyDefinition.GetInstanceName(child.name), newNodeRef, node, this, CADNode.NodeType.Leaf);
                            newNode.SetTransform(child);
                            nodesList.Add(newNode);

                            // Insert at the correct index so our order is always correct. 
                            // This is important in case we want to check parent sibling arrays for certain transforms
                            int index = _allNodes.IndexOf(node);
                            // Places each leaf right after its parent and the earlier leaves: with
                            // the parent at index 5, the leaves go to 6, 7 and 8.
                            _allNodes.Insert(index + leafIndex + 1, newNode);

                            // Dictionary.Add throws if this transform or ref is already mapped.
                            _nodesFromTransforms.Add(newNode.Transform, newNode);
                            _nodesFromNodeRefs.Add(newNode.NodeRefString, newNode);
                        }
                    }

                    // Create siblings           
                    if(nodesList.Count > 1)
                    {
                        // Runs only for two or more leaves, so a single leaf gets no sibling
                        // links, unlike a single Part child, which links to itself.
                        for (int i = 0; i < nodesList.Count; i++)
                        {
                            if (i == 0) // First in list
                            {
                                nodesList[i].SetPreviousSibling(nodesList[nodesList.Count - 1]);
                                nodesList[i].SetNextSibling(nodesList[i + 1]);
                            }
                            else if (i == nodesList.Count - 1) // Last in the list
                            {
                                nodesList[nodesList.Count - 1].SetPreviousSibling(nodesList[i - 1]);
                                nodesList[nodesList.Count - 1].SetNextSibling(nodesList[0]);
                            }
                            else
                            {
                                nodesList[i].SetPreviousSibling(nodesList[i - 1]);
                                nodesList[i].SetNextSibling(nodesList[i + 1]);
                            }
                        }
                    }
               
                }
            }
        }

        /// <summary>
        /// Walks direct child transforms recursively and gives each MeshNodeViewModel the parent's
        /// ref plus an index, found by matching its GameObject name against CADName in
        /// _nodesFromNodeRefs. childIndex rises for every child transform, even one without a view
        /// model, and keeps any advance made during a match search, so later children never reuse
        /// an index.
        /// </summary>
        private void AssignMNVMNodeRefs(MeshNodeViewModel parent)
        {
            int childIndex = -1; // Because these instances can overlap when extra child is loaded at runtime.
            foreach (var v in parent.transform)
            {
                childIndex++;

                MeshNodeViewModel mnvm = ((Transform)v).GetComponent<MeshNodeViewModel>(); // Get our MNVM component.
                if (mnvm == null)
                {
                    continue;
                }

                int[] newNodeRef = new int[parent.NodeRef.Length + 1]; // The new node ref is the old one with another tacked on the end
                System.Array.Copy(parent.NodeRef, newNodeRef, parent.NodeRef.Length); // Copy the old values

                bool match = false;
                // Example: the definition has children A, B and C at 0, 1 and 2, and the scene has
                // A then C. A matches at index 0; C tries 1, finds B, moves on and matches at 2.
                do 
                {
                    newNodeRef[newNodeRef.Length - 1] = childIndex; // Add the new value 

                    CADNode nodeTest;
                    if(!_nodesFromNodeRefs.TryGetValue(GetStringFromNodeRef(newNodeRef), out nodeTest))
                    {
                        // Without a node at this index the search ends unmatched, the warning
                        // below is logged, and the view model still receives this ref.
                        break;
                    }

                    if(nodeTest.CADName == mnvm.name)
                    {
                        match = true;
                    }
                    else
                    {
                        childIndex++;
                    }
                   
                } while (match == false);

                if(!match)
                {
                    Debug.LogWarning("[Assign Nodes] Failed to match assembly node " + mnvm.name);
                }

                // Set the data in our MNVM
                mnvm.SetAssembly(this);
                mnvm.SetNodeRef(newNodeRef);

                // The recursion uses the ref just assigned as the new parent ref.
                AssignMNVMNodeRefs(mnvm);
            }
        }

        /// <summary>
        /// Drops ref entries whose node has no Transform after binding, so lookups by ref return
        /// only nodes present in the scene; _allNodes keeps those nodes.
        /// </summary>
        private void OptimiseNodes()
        {
            //Reliant on the way we've loaded the file, but this prevents exceptions from being thrown if we split an assembly into
            //multiple CADFiles, as some of the node refs will be out of range.
            List<string> keysToRemove = new List<string>();
            foreach (var kvp in _nodesFromNodeRefs)
            {
                if (kvp.Value.Transform == null)
                {
                    keysToRemove.Add(kvp.Key);
                }
            }

            if(keysToRemove.Count > 0)
            {
                Debug.Log(string.Format("[CADAssembly] Removing {0} unreferenced nodes", keysToRemove.Count));

                foreach(var key in keysToRemove)
                {
                    _nodesFromNodeRefs.Remove(key);
                }
            }
        }

        /// <summary>
        /// Appends each value with a comma and trims the final one, so [0,2,1] becomes "0,2,1".
        /// Null or empty input gives an empty string and a warning.
        /// </summary>
        private string GetStringFromNodeRef(int[] noderef)
        {
            string ret = "";
            if (noderef != null && noderef.Length > 0)
            {
                foreach (var v in noderef)
                {
                    ret += v.ToString() + ",";
                }
                ret = ret.Remove(ret.Length - 1, 1);
            }
            else
            {
                Debug.LogWarning("[CADAssembly] GetStringFromNodeRef argument has no reference values");
            }

            return ret;
        }

        /// <summary>
        /// Inverse of GetStringFromNodeRef: "0,2,1" gives [0,2,1]. int.Parse throws on any part
        /// that is not an integer.
        /// </summary>
        private int[] GetNodeRefFromString(string nodeRef)
        {
            string[] nodes = nodeRef.Split(new char[] { ',' }, System.StringSplitOptions.None);
            int[] numNodes = new int[nodes.Length];

            for (int i = 0; i < nodes.Length; i++)
            {
                numNodes[i] = int.Parse(nodes[i]);
            }

            return numNodes;
        }

        /// <summary>
        /// Writes a text dump of every node, in list order, to a file on the user's desktop,
        /// replacing any earlier contents.
        /// </summary>
        private void WriteToFile()
        {
            string filepath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop) + "\\AssemblyNavigatorOutput.txt";

            string str = "";

            foreach (var v in Nodes)
            {
                str += "=========================================================== \n";
                str += "Name: " + v.CADName + "\n";
                str += "NodeRef: " + GetStringFromNodeRef(v.NodeRef) + "\n";
                str += "Type: " + v.Type.ToString() + "\n";


                if (v.Parent != null)
                    str += "Parent: " + v.Parent.CADName + "\n";
                else
                    str += "Parent: null \n";

                if (v.MeshNode != null)
                    str += "MeshNodeViewModel name: " + v.MeshNode.gameObject.name + "\n";
                else
                    str += "No MeshNodeViewModel + \n";

                if (v.PreviousSibling != null)
                    str += "Previous sibling: " + v.PreviousSibling.CADName + "\n";

                if (v.NextSibling != null)
                    str += "Next sibling: " + v.NextSibling.CADName + "\n";

                string childList = "Children:  ";
                foreach (var cV in v.Children)
                {
                    childList += cV.CADName + ", ";
                }
                // Trims the trailing ", ". For a node with no children, it removes the two spaces
                // after "Children:" instead.
                childList = childList.Remove(childList.Length - 2, 2);
                str += childList + "\n";

                str += "=========================================================== \n\n";
            }

            using (System.IO.StreamWriter outputFile = new System.IO.StreamWriter(filepath))
            {
                outputFile.Write(str);
            }
        }
    }
}
