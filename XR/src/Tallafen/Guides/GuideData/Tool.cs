using System;
using System.Collections.Generic;
using Tallafen.Guides.XML;
using UnityEngine;

namespace Tallafen.Guides.GuideData
{
    public partial class Data
    {
        /// <summary>
        /// This class represents a tool; if it represents tool guidance, then it also stores tool guidance data.
        /// </summary>
        public class Tool
        {
            #region Public Properties

            /// <summary> Returns the name of the tool.</summary>
            public string Name
            {
                get { return _name; }
            }

            /// <summary> Returns the list of tool guidance data associated with this tool.</summary>
            public System.Collections.ObjectModel.ReadOnlyCollection<ToolInstance> Instances
            {
                get
                {
                    return _instances.AsReadOnly();
                }
            }

            #endregion

            #region Private Variables

            /// <summary> This explicitly defines the tool being discussed; eg. "Impact wrench"</summary>
            private string _name;


            // We need to store the effects for each step
            private List<ToolInstance> _instances = new List<ToolInstance>();

            #endregion

            #region Constructors

            /// <summary>  
            /// 
            /// This constructor loads data from a GuideXML tool.
            /// The data is loaded into a Data.Tool strurecture.
            /// 
            /// </summary>
            /// <param name="dataTool"></param>
            public Tool(XML.GuideXML.Tool dataTool)
            {
                _name = dataTool.Name;
                // Old screwdriver names are mapped to their clockwise variants, so any file saved
                // afterwards uses the new names.
                if (_name == "FlatScrewdriver") _name = "FlatScrewdriverClockwise";
                if (_name == "PhillipsScrewdriver") _name = "PhillipsScrewdriverClockwise";

                foreach (var positionData in dataTool.ToolInstances)
                {
                    // Each ToolPosition becomes one instance that holds exactly one StepData.
                    _instances.Add(new ToolInstance(this, positionData));
                }
            }

            /// <summary>
            /// Creates a tool with no instances, and takes the name without the old-name mapping
            /// above.
            /// </summary>
            public Tool(string name)
            {
                _name = name;
            }

            #endregion

            #region Public Methods

            /// <summary> Given a tool activator and a step ID, creates a toolInstance ('Tool guidance') with default position and associates it. Then, assigns the ToolActivator object to its Activator member.</summary>
            /// <param name="toolActivator">The activator object to assign.</param>
            /// <param name="stepId">The ID of the step the new instance belongs to.</param>
            /// <returns></returns>
            public ToolInstance CreateNewToolInstance(ToolActivator toolActivator, Guid stepId)
            {
                // The new instance gets a fresh Guid and a StepData that is hidden and at the
                // origin for stepId.
                _instances.Add(new ToolInstance(this, stepId));
                _instances[_instances.Count - 1].SetActivator(toolActivator);
                return _instances[_instances.Count - 1];

            }

            /// <summary>
            /// Does nothing beyond logging an error.
            /// </summary>
            public void ConvertOldToolPositions()
            {
                Debug.LogError("this isn't handled!");
            }

            /// <summary> Remove a given tool instance from the _instances.Instances list.</summary>
            /// <param name="instance">The instance to remove.</param>
            public void RemoveToolInstance(ToolInstance instance)
            {
                // Removing an instance that is not in the list does nothing.
                if (_instances.Contains(instance))
                {
                    _instances.Remove(instance);
                }
            }

            #endregion

        }
    }
}
