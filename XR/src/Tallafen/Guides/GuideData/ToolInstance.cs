using System;
using UnityEngine;

namespace Tallafen.Guides.GuideData
{
    public partial class Data
    {
        /// <summary> This class stores information on individual tool instances</summary>
        public class ToolInstance
        {
            #region Public Gettable Properties

            /// <summary>Gets the Tool object with which the guidance is associated.</summary>
            public Tool Tool
            {
                get { return _tool; }
            }

            /// <summary>Gets the ID which is associated with the guidance.</summary>
            public Guid Id
            {
                get { return _id; }
            }

            /// <summary>Gets the toolactivator in the scene associated to this data.</summary>
            public ToolActivator Activator
            {
                get { return _activator; }
            }

            /// <summary> Gets the data related to this object.</summary>
            public StepData StepData
            {
                get { return _stepData; }
            }
            #endregion


            #region Private Variables

            /// <summary>Holds the tool to which this guidance belongs.</summary>
            private Tool _tool;

            /// <summary>Holds the id to which this guidance belongs.</summary>
            private Guid _id;

            /// <summary>
            /// Holds the ToolActivator which this data returns information about.
            /// </summary>
            private ToolActivator _activator;

            /// <summary> Holds X-Y-Z information for the position of the guidance, as well as a step it applies to.</summary>
            private StepData _stepData;

            #endregion

            #region Constructors

            /// <summary>  
            /// 
            /// This constructor loads data from a GuideXML Tool position.
            /// The data is loaded into a Data.ToolInstance strurecture.
            /// 
            /// </summary>
            /// <param name="tool"></param>
            /// <param name="data"></param>
            public ToolInstance(Tool tool, XML.GuideXML.ToolPosition data)
            {
                _tool = tool;
                // The XML Id is used as-is, even if it is empty. The activator stays null until
                // SetActivator is called.
                _id = data.Id;
                _stepData = new StepData(data);
            }

            public ToolInstance(Tool tool, Guid stepId)
            {
                _tool = tool;
                _id = Guid.NewGuid();
                // Each instance covers exactly one step. This data does not stop two instances
                // from sharing a step.
                _stepData = new StepData(stepId);
            }

            #endregion

            #region Public Methods

            /// <summary>    Given a ToolActivator, set it as this object's activator.</summary>
            public void SetActivator(ToolActivator toolActivator)
            {
                _activator = toolActivator;
            }

            #endregion

        }
    }
}
