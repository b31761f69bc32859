using UnityEngine;
using System;
using System.Collections.Generic;
using Tallafen.Guides.XML;

namespace Tallafen.Guides.GuideData
{
    public partial class Data
    {
        /// <summary>
        /// This class stores information on individual AssemblyNode objects.
        /// </summary>
        public class AssemblyNode
        {
            #region Private Variables

            /// <summary> The assembly to which this node belongs.</summary>
            private Assembly _parentAssembly;

            /// <summary> The node in the scene to which this object relates.</summary>
            private GuideAssemblyNode _linkedNode;

            /// <summary> 
            /// The constraints this node contains; constraints are a component used to set and lock troublesome transforms.
            ///</summary>
            private Constraints _constraints;

            /// <summary> This node's unique name.</summary>
            private string _name;

            /// <summary> The group name this node has been assigned to.</summary>
            private string _groupName;

            /// <summary> A vector3 object reflecting the world position this node has when it's assembled.</summary>
            private Vector3 _assembledPosition;
            /// <summary> A vector3 object reflecting the world rotation this node has when it's assembled.</summary>
            private Vector3 _assembledRotation;
            /// <summary> Whether this node requires players to wear their glove to manipulate.</summary>
            private bool _gloveRequired;

            /// <summary> Holds the step data this node has.  Wrapper class for unique ID.</summary>
            private StepDataCollection _stepDataCollection = new StepDataCollection();

            #endregion

            #region Getter Properties

            /// <summary> Returns the parent assembly of this node.</summary>
            public Assembly ParentAssembly
            {
                get
                {
                    return _parentAssembly;
                }
            }

            /// <summary> Returns the constraints component on this node.</summary>
            public Constraints Constraints
            {
                get
                {
                    return _constraints;
                }
            }
            
            /// <summary>   Gets the child ref string member.(Gettable, not settable) </summary>
            public string ChildRef { get; private set; }

            /// <summary> Gets the name member.(Gettable, not settable) </summary>
            public string Name
            {
                get { return _name; }
            }

            /// <summary>Gets the resting world position of this node.</summary>
            public Vector3 AssembledPosition
            {
                get
                {
                    return _assembledPosition;
                }
            }

            /// <summary> Gets the resting world rotation of this node.</summary>
            public Vector3 AssembledRotation
            {
                get
                {
                    return _assembledRotation;
                }
            }
            /// <summary> Returns whether this node requires the player to wear a glove to manipulate.</summary>
            public bool RequiresGlove
            {
                get { return _gloveRequired; }
            }


            /// <summary> Gets the group name this node has been assigned to.</summary>
            public string Group
            {
                get { return _groupName; }
            }

            #endregion

            #region Constructors

            /// <summary>   Constructor; takes a GuideXML.AssemblyNode and converts it to data. </summary>
            /// <param name="node">     The node. </param>
            /// <param name="parentAssembly"> The parent model. </param>
            public AssemblyNode(XML.GuideXML.AssemblyNode node, Assembly parentAssembly)
            {
                ChildRef = node.ChildRef;

                _name = node.Name;
                // Assembled transforms from the file are parsed by GuidesHelpers. The scene
                // constructor below uses local coordinates instead.
                _assembledPosition = GuidesHelpers.GetV3(node.OriginalPosition);
                _assembledRotation = GuidesHelpers.GetV3(node.OriginalRotation);
                _parentAssembly = parentAssembly;
                _gloveRequired = GuidesHelpers.GetBool(node.RequiresGlove);
                _groupName = node.Group;

                // Handle Constraints if the element exists in the data
                if (node.Constraints != null)
                {
                    _constraints = new Constraints(node.Constraints);
                }

                // Entries with an empty StepId are skipped. That covers an old StepRef that could
                // not be resolved by the NodePosition StepData constructor.
                foreach (var position in node.Positions)
                {
                    var data = new StepData(position);
                    if (data.StepId == Guid.Empty)
                    {
                        Debug.LogError("Empty StepID! Skipping step...");
                    }
                    else _stepDataCollection.Add(data);
                }

                // Old files name the assembly step by StepRef and newer ones by AssembleStepId.
                // StepRef wins when both are present.
                Guid idToConvert;
                if (!string.IsNullOrEmpty(node.AssembleStepRef))
                {
                    Debug.LogWarning("Old data found (AssembleStepRef); converting...");
                    // This needs GuidesManager.Instance and its DataManager to be ready, with the
                    // steps already loaded, before nodes are built.
                    idToConvert = GuidesManager.Instance.DataManager.StepIdFromStepRef(node.AssembleStepRef);
                }
                else
                {
                    idToConvert = node.AssembleStepId;
                }

                // Marks as assembled every stored step that StepIsAfter counts as following the
                // assembly step. Steps the node has no entry for get no data. If no assembly step
                // was found, the IsAssembled flags from the file are left untouched.
                if (idToConvert != Guid.Empty)
                {
                    foreach (var stepDatum in _stepDataCollection)
                    {
                        if(GuidesManager.Instance.DataManager.StepIsAfter(stepDatum.StepId, idToConvert))
                        {
                            stepDatum.SetAssembledState(true);
                        }
                    }
                }
            }

            /// <summary>   Constructor; takes a node and a parentAssembly.</summary>
            /// <param name="node">          The node. </param>
            /// <param name="parentAssembly"> The parent model. </param>
            public AssemblyNode(GuideAssemblyNode node, Assembly parentAssembly)
            {
                // Uses the node's local position and euler angles, while the XML path reads stored
                // values. Glove, group, constraints and step data all start empty or default.
                ChildRef = node.CADNode.NodeRefString;
                _name = node.CADNode.CADName;
                _assembledPosition = node.ActiveTransform.localPosition;
                _assembledRotation = node.ActiveTransform.localEulerAngles;
                _parentAssembly = parentAssembly;
            }

            #endregion

            #region Public Methods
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

            /// <summary> Given a step guid, returns the data from this node that corresponds with it.</summary>
            /// <param name="stepId"></param>      
            public StepData GetStepData(Guid stepId)
            {
                // A missing step gets a new hidden entry at the origin, which is also saved.
                if (!_stepDataCollection.Contains(stepId))
                {
                    _stepDataCollection.Add(new StepData(stepId));
                }
                return _stepDataCollection[stepId];
            }

            /// <summary>   Returns the earliest step on which this node is visible, starting from the final step.</summary>
            /// <returns></returns>
            public Guid GetFirstActiveStep()
            {
                // Starts from the final step, so a node that is visible on no step, or only on
                // steps StepTracker ranks after it, returns FinalStepID. Needs
                // StepTracker.Instance.
                Guid result = StepTracker.Instance.FinalStepID;
                foreach (var element in _stepDataCollection)
                {
                    // Hidden entries are skipped. Entries added by GetStepData default to hidden,
                    // so they never count here.
                    if (!element.IsVisible) continue;
                    if(StepTracker.Instance.StepIsBefore(element.StepId, result))
                    {
                        result = element.StepId;
                    }
                }
                return result;
            }

            #endregion

            #region Public Setting Methods

            /// <summary> Sets whether this node requires the player to wear a glove to manipulate.</summary>
            /// <param name="required"></param>
            public void SetGloveRequired(bool required)
            {
                _gloveRequired = required;
            }

            /// <summary>   Sets the string name for this node. </summary>
            /// <param name="name"></param>   
            public void SetName(string name)
            {
                _name = name;
            }

            /// <summary>   Sets the string childRef for this node. </summary>
            /// <param name="nodeRef"></param>    String comparison between nodeRef strings should be case-insensitive.
            public void SetNodeRef(string nodeRef)
            {
                ChildRef = nodeRef;
            }


            /// <summary>   Given an assembly, sets that assembly as this node's parent assembly.</summary>
            /// <param name="assembly"></param>    The parent type is expected to be Assembly.
            public void AssignParentAssembly(Assembly assembly)
            {
                _parentAssembly = assembly;
            }

            /// <summary>    Sets the linked assembly node; this is the CAD Node the node in the guide is representing.</summary>
            /// <param name="node"></param> The GuideAssemblyNode (CADNode + extra.) 
            public void SetLinkedNode(GuideAssemblyNode node)
            {
                _linkedNode = node;
            }

            /// <summary> Saves a data constraints component to _constraints.Constraints</summary>
            /// <param name="constraints"></param>
            public void SaveConstraints(Constraints constraints)
            {
                _constraints = constraints;
            }
            #endregion
        }
    }
}
