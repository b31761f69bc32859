using UnityEngine;
using System.Collections.Generic;
using Tallafen.Guides.AssemblyGroups;

namespace Tallafen.Guides.GuideData
{
    public partial class Data
    {
        /// <summary>
        /// This class stores information on individual assemblies.
        /// </summary>
        public class Assembly
        {
            #region Public Properties

            /// <summary> The assembly in the Scene whereunder our data has been assembled.</summary>
            public GuideAssembly LinkedAssembly
            {
                get { return _linkedAssembly; }
            }

            /// <summary> Read-only list of nodes. </summary>
            public System.Collections.ObjectModel.ReadOnlyCollection<AssemblyNode> Nodes
            {
                // Node and group order follow the XML or the order of creation.
                get
                {
                    return _nodes.AsReadOnly();
                }
            }

            /// <summary> Read-only list of node groups. </summary>
            public System.Collections.ObjectModel.ReadOnlyCollection<NodeGroup> NodeGroups
            {
                get
                {
                    return _nodeGroups.AsReadOnly();
                }
            }

            #endregion


            #region Private Variables

            /// <summary> Data.Model object to which this assembly is assigned. Eg. /Bolt/BoltBlade.</summary>
            private Model _model;
            /// <summary> The assembly in the Scene whereunder our data has been assembled.</summary>
            private GuideAssembly _linkedAssembly;

            /// <summary> A List<Data.AssemblyNode> containing all the assembly nodes under the parent assembly.</summary>
            private List<AssemblyNode> _nodes;

            /// <summary> A List<Data.NodeGroup> containing all the node groups under the parent assembly.</summary>
            private List<NodeGroup> _nodeGroups;

            #endregion

            #region Constructors

            /// <summary>  
            /// 
            /// This constructor loads data from a GuideXML assembly.
            /// The data is loaded into a Data.Assembly strurecture.
            /// 
            /// </summary>
            /// <param name="assembly"></param>
            public Assembly(XML.GuideXML.Assembly assembly)
            {
                // The AssemblyComponent reference is taken straight from the XML object. _model is
                // never set on this path.
                _linkedAssembly = assembly.AssemblyComponent;
                _nodes = new List<AssemblyNode>();
                _nodeGroups = new List<NodeGroup>();
                foreach (var node in assembly.Nodes)
                {
                    // Each node is given this assembly as its parent. Its step data needs
                    // GuidesManager.Instance to exist if the node holds old step references.
                    _nodes.Add(new AssemblyNode(node, this));
                }
                foreach (var group in assembly.NodeGroups)
                {
                    // Node groups read from XML have no linked scene group until SetLinkedGroup is
                    // called.
                    _nodeGroups.Add(new NodeGroup(group));
                }
            }

            /// <summary>  
            /// 
            /// This constructor loads data from a GuideAssembly and its related model.
            /// The data is loaded into a Data.Assembly strurecture.
            /// 
            /// </summary>
            /// <param name="guideAssembly"></param> GuideAssembly object, a component which has a list of all nodes in itself.
            /// <param name="model"></param>
            public Assembly(GuideAssembly guideAssembly, Model model)
            {
                _linkedAssembly = guideAssembly;
                _model = model;
                _nodes = new List<AssemblyNode>();
                _nodeGroups = new List<NodeGroup>();
            }

            #endregion

            #region Public Methods

            /// <summary> Sets _linkedAssembly with the object from GuideAssembly.</summary>
            /// <param name="assembly"></param>
            public void SetLinkedAssembly(GuideAssembly assembly)
            {
                _linkedAssembly = assembly;
            }

            /// <summary>    Given an assembly node, creates new node data for it and stores it in _nodes.</summary>
            /// <param name="node"></param>
            /// <returns></returns>
            public AssemblyNode CreateNewNodeData(GuideAssemblyNode node)
            {
                _nodes.Add(new AssemblyNode(node, this));
                return _nodes[_nodes.Count - 1];
            }

            /// <summary> This takes an assembly node and attempts to retrieve its data</summary>
            /// <param name="node"></param>
            /// <returns></returns>
            public AssemblyNode GetNodeData(GuideAssemblyNode node)
            {
                // Matches on an exact, case-sensitive comparison with the CAD node's ref string.
                // The first match wins, so duplicate child refs hide the later ones.
                foreach (var nodeDatum in _nodes)
                {
                    if (nodeDatum.ChildRef == node.CADNode.NodeRefString)
                    {
                        return nodeDatum;
                    }
                }
                // If LinkedAssembly is null, reading its Name in this message throws instead of
                // returning null.
                Debug.LogWarningFormat("Noderef {0} not found in Nodes for assembly {1}", node.CADNode.NodeRefString, LinkedAssembly.Name);
                return null;
            }
            /// <summary> Given an assembly node group, creates a new NodeGroup and stores it in _nodeGroups.NodeGroups</summary>
            /// <param name="group"></param>
            /// <returns></returns>
            public NodeGroup CreateNewGroupData(AssemblyNodeGroup group)
            {
                // The group name and nodes are snapshotted when this runs. Nodes added to the
                // scene group later do not appear here.
                _nodeGroups.Add(new NodeGroup(group, group.Name, new List<GuideAssemblyNode>(group.NodesInGroup)));
                return _nodeGroups[_nodeGroups.Count - 1];
            }


            /// <summary>
            /// 
            /// We tend to remove nodes rather than adding them; so this ensures that the node being
            /// removed actually exists in our nodes list.
            ///
            /// </summary>
            /// <param name="node"></param>
            public void RemoveNodeData(AssemblyNode node)
            {
                if (_nodes.Contains(node))
                {
                    _nodes.Remove(node);
                }
                else Debug.LogError("The node wasn't in the data!");
            }

            /// <summary>
            /// 
            /// We tend to remove nodes rather than adding them; so this ensures that the node being
            /// removed actually exists in our node group list.
            ///
            /// </summary>
            /// <param name="group"></param>
            public void RemoveGroupData(NodeGroup group)
            {
                if (_nodeGroups.Contains(group))
                {
                    _nodeGroups.Remove(group);
                }
                else Debug.LogError("The group wasn't in the data!");
            }

            /// <summary>    Tries to get a given group from the node group data.</summary>
            /// <param name="name"></param> The name of the node group we're trying to retrieve.
            /// <returns></returns>
            public NodeGroup GetGroup(string name)
            {
                foreach (var group in _nodeGroups)
                {
                    // Uses exact string equality. Names loaded from XML have their whitespace
                    // removed, so a lookup with the name as it was typed can miss.
                    if (group.GroupName == name)
                    {
                        return group;
                    }
                }
                Debug.LogWarningFormat("Group '{0}' not found!", name);
                return null;
            }
            #endregion
        }
    }
}
