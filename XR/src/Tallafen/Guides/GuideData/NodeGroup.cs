using System.Collections.Generic;
using Tallafen.Guides.AssemblyGroups;
using UnityEngine;
using XR.Utility;

namespace Tallafen.Guides.GuideData
{
    public partial class Data
    {
        /// <summary>
        /// This class stores information on individual NodeGroups, which are groups of assembly nodes set by users in the CAD File.
        /// </summary>
        public class NodeGroup
        {
            #region Public Properties

            /// <summary> Gets the name of the group of nodes.</summary>
            public string GroupName
            {
                // Names read from XML have all whitespace removed. Names set through the
                // constructor or SetGroupName are kept as given.
                get { return _groupName; }
            }

            /// <summary> The noderefs this group contains.</summary>
            public System.Collections.ObjectModel.ReadOnlyCollection<string> Nodes
            {
                get
                {
                    return _nodes.AsReadOnly();
                }
            }

            /// <summary> Returns the _stepDataCollection member as a List<StepData> object.</summary>
            public List<StepData> StepDataOutputForSaving
            {
                get
                {
                    var output = new List<StepData>();
                    foreach (var element in _stepDataCollection)
                    {
                        output.Add(element);
                    }
                    return output;
                }
            }

            #endregion

            #region Private Variables

            /// <summary> Name of the group of nodes; it's given by the user.</summary>
            private string _groupName;

            /// <summary> The list of noderefs this group contains.</summary>
            private List<string> _nodes = new List<string>();

            /// <summary> Holds the step data this group has.  Wrapper class.</summary>
            private StepDataCollection _stepDataCollection = new StepDataCollection();

            /// <summary> Object in scene that corresponds with this node group.</summary>
            private AssemblyNodeGroup _linkedGroup;

            #endregion

            #region Constructors

            /// <summary>  
            /// 
            /// This constructor loads data from a GuideXML node group.
            /// The data is loaded into a Data.NodeGroup strurecture.
            /// 
            /// </summary>
            /// <param name="group"></param>
            public NodeGroup(XML.GuideXML.NodeGroup group)
            {
                // Removing whitespace means "Group A" is stored as "GroupA". This fails with a
                // NullReferenceException if GroupName is missing.
                _groupName = group.GroupName.RemoveWhitespace();
                // The XML node list is kept by reference, not copied, so later adds and removes
                // here also change the XML object's list.
                _nodes = group.Nodes;
                foreach (var pos in group.Positions)
                {
                    // Duplicate step IDs in Positions make KeyedCollection throw an
                    // ArgumentException. Entries left with an empty StepId (no ID and no old
                    // StepRef) are skipped, as for assembly nodes.
                    var data = new StepData(pos);
                    if (data.StepId == System.Guid.Empty)
                    {
                        Debug.LogError("Empty StepID! Skipping step...");
                    }
                    else _stepDataCollection.Add(data);
                }
            }

            /// <summary>  
            /// 
            /// This constructor loads data from an AssemblyNodeGroup and its nodes.
            /// The data is loaded into a Data.NodeGroup strurecture.
            /// 
            /// </summary>
            /// <param name="group"></param>
            /// <param name="name"></param>
            /// <param name="nodes"></param>
            public NodeGroup(AssemblyNodeGroup group, string name, List<GuideAssemblyNode> nodes)
            {
                // The name is taken from the argument rather than from the group, so a caller can
                // store a different name.
                _linkedGroup = group;
                _groupName = name;
                foreach (var node in nodes)
                {
                    // Only the ref strings are kept, never the node objects. Duplicates in nodes
                    // are not filtered out here.
                    _nodes.Add(node.CADNode.NodeRefString);
                }
            }
            #endregion

            #region Public Methods

            /// <summary> Given a step ID, returns the step data that matches that ID.</summary>
            /// <param name="stepId"></param>GUID of a step to look the group data up under.
            /// <returns></returns>
            public StepData GetStepData(System.Guid stepId)
            {
                // A missing step gets a new hidden entry at the origin, added permanently.
                if (!_stepDataCollection.Contains(stepId))
                {
                    _stepDataCollection.Add(new StepData(stepId));
                }
                return _stepDataCollection[stepId];
            }
            #endregion

            #region Public Setting Methods

            /// <summary>   Sets the string group name for this node group. </summary>
            /// <param name="name"></param>     The group name.
            public void SetGroupName(string name)
            {
                _groupName = name;
            }

            /// <summary>  Adds a node reference to the list of nodes contained within this node group.</summary>
            /// <param name="nodeRef"></param>  The nodeRef to add to the list.
            public void AddNodeToNodeGroup(string nodeRef)
            {
                // Membership is unique: adding a ref that is already present logs an error and
                // changes nothing.
                if (_nodes.Contains(nodeRef))
                {
                    Debug.LogErrorFormat("'{0}' is already in the group '{1}' - aborting", nodeRef, _groupName);
                    return;
                }
                _nodes.Add(nodeRef);
            }

            /// <summary>    Removes a node from the node group.</summary>
            /// <param name="nodeRef"></param>  The node to remove from the group.
            public void RemoveNodeFromGroup(string nodeRef)
            {
                // Removing a ref that is not in the group does nothing and logs nothing.
                if (!_nodes.Contains(nodeRef)) return;
                _nodes.Remove(nodeRef);
            }

            /// <summary>    Sets the AssemblyNodeGroup in the data for this group.</summary>
            /// <param name="group"></param>    The AssemblyNodeGroup lives in the Scene.
            public void SetLinkedGroup(AssemblyNodeGroup group)
            {
                _linkedGroup = group;
            }
            #endregion
        }
    }
}
