using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tallafen.Guides.GuideData
{
    public partial class Data
    {
        /// <summary>
        /// <para>This class stores information on individual Components, which are defined as single CAD objects with a defined transform.</para>
        /// </summary>
        public class Component
        {

            #region Public Calculated and Gettable Properties

            /// <summary>Calculates and returns the component instance ID for this component in Components.Components List from the model associated with this component.</summary>
            public int InstanceID
            {
                // This is worked out again on every read, not stored. It is -1 once the component
                // has been removed from its model, and every read is a linear search.
                get { return _instanceId; }
            }

            /// <summary>Returns the string name for this component type.</summary>
            public string Name
            {
                get { return _name; }
            }

            /// <summary>Returns a bool on whether the glove shoud be visible for this component.</summary>
            public bool RequiresGlove
            {
                get { return _requiresGlove; }
            }

            /// <summary>Returns whether this component is locked according to CAD file.</summary>
            public bool IsLocked
            {
                get { return _isLocked; }
            }

            /// <summary>Returns the component's position in the CAD file.</summary>
            public Vector3 CADPosition
            {
                get { return _cadPosition; }
            }
            /// <summary>Returns the component's rotation in the CAD file.</summary>
            public Vector3 CADRotation
            {
                get { return _cadRotation; }
            }

            /// <summary>Returns the object in the Scene associated with this component.</summary>
            public GuidesComponent PairedComponent
            {
                get { return _pairedComponent; }
            }

            /// <summary>Returns the parent model to which this component belongs.</summary>
            public Model Model
            {
                get { return _model; }
            }

            /// <summary>Returns the constraints component for this Component.</summary>
            public Constraints Constraints
            {
                // Null when the XML had no Constraints element and SaveConstraints has never been
                // called.
                get { return _constraints; }
            }

            /// <summary> Returns the _stepDataCollection member as a List<StepData> object.</summary>
            public List<StepData> StepDataOutputForSaving
            {
                // Each read builds a new list in collection order. Changing the returned list does
                // not change this component.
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

            #region Private Calculated Properties

            /// <summary>Calculates the components instancaid from the component and model passed to the Component on creation.</summary>
            private int _instanceId
            {
                // For example, if the model has components A, B and C and A is removed, C's value
                // drops from 2 to 1.
                get { return _model.Components.IndexOf(this); }
            }

            #endregion

            #region Private Variables

            /// <summary>Holds meta data on the component - name and requiresglove.</summary>
            private string _name;
            /// <summary> True if glove is required.</summary>
            private bool _requiresGlove;
            /// <summary>True if locked.</summary>
            private bool _isLocked;

            /// <summary>Holds the component's position in the CAD File.</summary>
            private Vector3 _cadPosition;
            /// <summary>Holds the component's rotation in the CAD File.</summary>
            private Vector3 _cadRotation;

            /// <summary>Holds the parent model.</summary>
            private Model _model;

            /// <summary>Holds step data.  Wrapper class.</summary>
            private StepDataCollection _stepDataCollection = new StepDataCollection();

            /// <summary>Object in scene that corresponds with this component.</summary>
            private GuidesComponent _pairedComponent;

            /// <summary>
            /// Constraints component for this Component
            /// </summary>
            private Constraints _constraints;

            #endregion

            #region Constructors

            /// <summary>  
            /// 
            /// This constructor loads data from a GuideXML component together with its related model.
            /// The data is loaded into a Data.Component strurecture.
            /// 
            /// </summary>
            /// <param name="component"></param>
            /// <param name="model"></param>
            public Component(XML.GuideXML.Component component, Model model)
            {
                _name = component.Name;
                // RequiresGlove and the CAD transform come from strings in the file, parsed by
                // GuidesHelpers.
                _requiresGlove = GuidesHelpers.GetBool(component.RequiresGlove);

                _cadPosition = GuidesHelpers.GetV3(component.CADPosition);
                _cadRotation = GuidesHelpers.GetV3(component.CADRotation);

                // Handle Constraints if the element exists in the data
                if (component.Constraints != null)
                {
                    // If the Constraints element is missing, _constraints is left null rather than
                    // given defaults.
                    _constraints = new Constraints(component.Constraints);
                }
                // _model has to be set before anything reads InstanceID.
                _model = model;
                foreach (var position in component.ComponentPositions)
                {
                    // StepData is keyed by StepId. A duplicate step ID in the file makes
                    // KeyedCollection throw an ArgumentException, and the model load fails with
                    // it. Positions without a step ID are dropped, so they cannot clash.
                    if (position.StepId == Guid.Empty)
                    {
                        Debug.LogError("Empty StepID! Skipping step...");
                    }
                    else
                    {
                        _stepDataCollection.Add(new StepData(position));
                    }
                }
            }
            /// <summary>  
            /// 
            /// This constructor loads data from a GuidesComponent and its related model.
            /// The data is loaded into a Data.Component strurecture.
            /// 
            /// </summary>
            /// <param name="pairedComponent"></param>
            /// <param name="model"></param>
            public Component(GuidesComponent pairedComponent, Model model)
            {
                // The name comes from the scene object, and the CAD position, rotation and glove
                // flag keep their defaults until set.
                _name = pairedComponent.gameObject.name;
                _model = model;
                _pairedComponent = pairedComponent;
                // Repeats the field initializer, so the result is still a fresh, empty collection.
                _stepDataCollection = new StepDataCollection();
            }

            #endregion

            #region Public Methods

            /// <summary>  Gets the step data off of a given Guid.</summary>
            /// <param name="stepId"></param>Given a GUID, returns the step data that matches that GUID.
            public StepData GetStepData(Guid stepId)
            {
                // A lookup never fails. Any step ID not seen before gets a new entry that is
                // hidden and sits at the origin, and that entry then stays in the saved output.
                // Calling this with Guid.Empty adds an entry under the empty key.
                if (!_stepDataCollection.Contains(stepId))
                {
                    _stepDataCollection.Add(new StepData(stepId));
                }
                return _stepDataCollection[stepId];
            }


            /// <summary> Sets whether the glove shoud be visible for this component.</summary>
            /// <param name="required"></param>
            public void SetGloveRequired(bool required)
            {
                _requiresGlove = required;
            }

            /// <summary> Sets the string name for this component type.</summary>
            /// <param name="name"></param>
            public void SetName(string name)
            {
                _name = name;
            }

            /// <summary> Because the CAD File is imported the same way every time (it's in the same spot), sets the component's CAD position and rotation.</summary>
            /// <param name="pos"></param>a vector3 of the CAD file position
            /// <param name="rot"></param>a vector3 of the CAD file rotation
            public void SetCADPositionValues(Vector3 pos, Vector3 rot)
            {
                _cadPosition = pos;
                _cadRotation = rot;
            }

            /// <summary>   Given a GuidesComponent, sets that object into the member variable for paired component.</summary>
            /// <param name="component"></param>
            public void SetPairedComponent(GuidesComponent component)
            { 
                _pairedComponent = component;
            }

            /// <summary> Sets a bool.  True = is locked in guide player.</summary>
            /// <param name="isLocked"></param>
            public void SetLockValue(bool isLocked)
            {
                _isLocked = isLocked;
            }

            /// <summary> Saves a constraints component to _constraints.Constraints</summary>
            /// <param name="constraints"></param>
            public void SaveConstraints(Constraints constraints)
            {
                _constraints = constraints;
            }
            #endregion
        }
    }
}
