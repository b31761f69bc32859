using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;
using XR.Utility;

namespace Tallafen.ProductionLayout
{
    /// <summary>
    /// XML root for a saved layout. The element names here are the file format, so renaming fields
    /// changes what old files load into.
    /// </summary>
    [XmlRoot("layout")]
    public class Layout
    {
        private const string UNKNOWN_SOURCE = "unknown_source";
        private const string XR_CLIENT_SAVE = "xr_client_save";
        private const string EXTRACT_TOP_LEVEL_UTILITY = "extract_top_level_utility";

        [XmlElement("source")]
        public string source = string.Empty;

        [XmlIgnore]
        public LayoutSourceType GetLayoutSourceType
        {
            // The match ignores case. Null, empty or unknown text all give UnknownSource.
            get
            {
                if (!string.IsNullOrEmpty(source))
                {
                    return source.ToLower() switch
                    {
                        XR_CLIENT_SAVE => LayoutSourceType.XRClientSave,
                        EXTRACT_TOP_LEVEL_UTILITY => LayoutSourceType.ExtractTopLevelUtility,
                        _ => LayoutSourceType.UnknownSource
                    };
                }
                return LayoutSourceType.UnknownSource;
            }
        }

        public void SetLayoutSourceType(LayoutSourceType sourceType)
        {
            switch (sourceType)
            {
                case LayoutSourceType.UnknownSource:
                    source = UNKNOWN_SOURCE;
                    break;
                case LayoutSourceType.XRClientSave:
                    source = XR_CLIENT_SAVE;
                    break;
                case LayoutSourceType.ExtractTopLevelUtility:
                    source = EXTRACT_TOP_LEVEL_UTILITY;
                    break;
                default:
                    source = UNKNOWN_SOURCE;
                    break;
            }
        }

        public string name;
        public string description;
        public string image;
        public LayoutTeleport teleport;

        public List<DisassembledSceneryStruct> BaseDisassembledParts;

        [XmlElement("Component")]
        public LayoutComponent[] Components;

        [XmlElement("CaldedorComponent")]
        public LayoutCaldedorComponent CaldedorComponent;
    }

    /// <summary>
    /// Holds only the project identifier, stored as a child element of the layout.
    /// </summary>
    public class LayoutCaldedorComponent
    {
        public string CaldedorProjectID;
    }

    /// <summary>
    /// XmlInclude lets the subclasses be written and read as LayoutComponent entries, with their
    /// type given by xsi:type.
    /// </summary>
    [XmlInclude(typeof(LayoutComponentPoseable))]
    [XmlInclude(typeof(LayoutComponentPointCloud))]
    [XmlInclude(typeof(LayoutComponentSliceFile))]
    public class LayoutComponent
    {
        public string Name;
        public int InstanceID;

        public enum ComponentType
        {
            Scenery,
            Movable,
            Locked,
            Rigid
        }
        public ComponentType Type;
        /// <summary>
        /// Statuses are saved by name, so renaming a member breaks older files. Changing their
        /// order does not change the XML.
        /// </summary>
        public enum ComponentStatus   //NS-1883 - Added descriptions to each status for automation; NB-4865 - Rearranged statuses so they're in the correct order and aren't changed automatically
        {
            New,        //The current concept doesn't have this description.
            Moved,      //This component has been nudged around
            Unchanged,  //This component has not been touched since it arrived
            Exisiting,  //Previously existed, but has now gone
            Changed,    //The current concept doesn't have this description set.
            Added,      //The current concept doesn't have this description set.
            Deleted,    //The current concept doesn't have this description set.
        }

        public string Class;
        public string GlobalPosition;
        public string Position;
        public string Orientation;

        public ComponentStatus Status;

        public string Station;

        public Guid GUID;
        
        //Replaces GUID for some additions to the Version 4 Layout XML schema
        public string UniqueOccurrenceID;
        public List<Guid> AdditiveExperiences;
        public List<DisassembledSceneryStruct> DisassembledSceneryParts;

        // Quaternion from orientation string (two Vector3 as string).
        public Quaternion Rotation()
        {
            // Needs nine floats; the last three give the forward direction and the middle three
            // give up. Any other count, or empty text, gives identity.
            if (!string.IsNullOrEmpty(Orientation))
            {
                float[] values = Orientation.ToFloats();
                if (values.Length == 9)
                {
                    return Quaternion.LookRotation(new Vector3(values[6], values[7], values[8]), new Vector3(values[3], values[4], values[5]));
                }
            }
            return Quaternion.identity;
        }
    }
}
