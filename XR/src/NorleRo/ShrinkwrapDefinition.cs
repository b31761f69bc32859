using XR.External;
using System.Xml.Serialization;
using UnityEngine;

namespace NorleRo
{
    /// <summary>
    /// A class which defines an Shrinkwrap experience that's deserialised from an Shrinkwrap XML definition file.
    /// </summary>
    [XmlRoot("Shrinkwrap")]
    public class ShrinkwrapDefinition
    {
        [XmlElement("ArrayOfInternalObject")]
        public  ShrinkwrapInternals           ShrinkwrapInternals;

        /// <summary>
        /// Visibility starts as shown, so the first toggle hides the internal objects.
        /// </summary>
        private bool _currentVisibility = true;

        public void InitializeReferences()
        {
            ShrinkwrapInternals.InitializeReferences();
        }
        /// <summary>
        /// Flips the stored state and applies it to every matched internal object. Repeated calls
        /// alternate hidden and shown.
        /// </summary>
        public void ToggleInternalObjectsVisibility()
        {
            _currentVisibility = !_currentVisibility;

            ShrinkwrapInternals.ToggleInternalObjectsVisibility(_currentVisibility);
        }
    }
}
