using UnityEngine;
using System;
using Tallafen.Guides.XML;

namespace Tallafen.Guides.GuideData
{
    public partial class Data
    {
        /// <summary>
        /// This is where ghost data is stored.  
        /// 
        /// Ghost data is comprised of a 
        /// transform (position and rotation), a type (defined as an enum) describing what tool/widget should be used,
        /// and a bool indicating whether the item represented by the ghost is required or not.
        /// </summary>
        public class GhostData
        {
            #region Public Gettable Properties


            /// <summary> Returns the position of the ghost data.</summary>
            public Vector3 Position
            {
                get { return _position; }
            }

            /// <summary>Returns the rotation of the ghost data.</summary>
            public Vector3 Rotation
            {
                get { return _rotation; }
            }

            /// <summary>Returns the type of the ghost data.</summary>
            public GhostType Type
            {
                get { return _type; }
            }

            /// <summary>Returns the snap event text associated with the ghost data.</summary>
            public string SnapEvent
            {
                get { return _snapEventText; }
            }

            /// <summary>Returns whether or not the ghost data marks an item as required.</summary>
            public bool IsRequired
            {
                get { return _isRequired; }
            }

            /// <summary>Returns whether or not the ghost has a linked activator to return to.</summary>
            public bool HasLinkedActivator
            {
                get
                {
                   // Guid.Empty is the value that means "no activator".
                   return LinkedToolActivatorId != Guid.Empty;
                }
            }

            /// <summary>Returns the linked Tool ID, if it has a linked tool activator.</summary>
            public Guid LinkedToolActivatorId
            {
                get { return _linkedToolActivatorId; }
            }
            #endregion

            #region Private Variables

            /// <summary> Holds the position of the ghost data.</summary>
            private Vector3 _position;
            /// <summary>Holds the rotation of the ghost data.</summary>
            private Vector3 _rotation;
            /// <summary>Holds the type of the ghost data.</summary>
            private GhostType _type;
            /// <summary>Holds the snap event text as a string.</summary>
            private string _snapEventText;
            /// <summary>Holds whether the item represented by this ghost is required or not.</summary>
            private bool _isRequired;
            /// <summary>Holds the linked tool activator ID, if it has a linked tool activator.</summary>
            private Guid _linkedToolActivatorId;

            #endregion

            #region Constructors

            /// <summary>  
            /// 
            /// This constructor loads data from a GuideXML ghost position.
            /// The data is loaded into a Data.GhostData strurecture.
            /// 
            /// </summary>
            /// <param name="ghostData"></param>
            public GhostData(XML.GuideXML.GhostPos ghostData)
            {
                // An unknown type string falls back to Normal and no error is logged.
                _linkedToolActivatorId = ghostData.LinkedToolActivatorId;
                _position = GuidesHelpers.GetV3(ghostData.Pos);
                _rotation = GuidesHelpers.GetV3(ghostData.Rot);
                _type = GetTypeFromString(ghostData.Type);
                _snapEventText = ghostData.SnapEvent;
                _isRequired = GuidesHelpers.GetBool(ghostData.Required);
            }

            public GhostData(Vector3 position, Vector3 rotation, GhostType type, bool required, Guid activatorId = new Guid(), string snapComment = "")
            {
                _position = position;
                _rotation = rotation;
                _type = type;
                _isRequired = required;
                _linkedToolActivatorId = activatorId;
                _snapEventText = snapComment;
            }

            /// <summary>  
            /// 
            /// This constructor loads data from a GuidesGhost.
            /// The data is loaded into a Data.GhostData strurecture.
            /// 
            /// </summary>
            /// <param name="ghost"></param>
            public GhostData(GuidesGhost ghost)
            {
                // Stores only the activator's Id, so this data holds no reference to the scene
                // object.
                _linkedToolActivatorId = ghost.PairedActivator != null ? ghost.PairedActivator.Id : Guid.Empty;
                // Saves world position and rotation.
                _position = ghost.ActiveTransform.position;
                _rotation = ghost.ActiveTransform.eulerAngles;
                _type = ghost.GhostType;
                _snapEventText = ghost.SnapCommentText;
                _isRequired = ghost.IsRequired;
            }

            #endregion


            #region Public Internal Saving/setting Methods

            /// <summary>    Updates ghost data based on given Position and Rotation inputs.</summary>
            /// <param name="position"></param> The position we want to save.
            /// <param name="rotation"></param> The rotation we want to save.
            public void SavePosition(Vector3 position, Vector3 rotation)
            {
                _position = position;
                _rotation = rotation;
            }

            /// <summary>    Internal set private method.</summary>
            /// <param name="type"></param>     The type we want to save to the ghost data.
            public void SetType(GhostType type)
            {
                _type = type;
                
            }

            /// <summary>    Sets whether the item the ghost represented is required or not.</summary>
            /// <param name="isRequired"></param>   The required state.
            public void SetRequired(bool isRequired)
            {
                _isRequired = isRequired;
            }

            /// <summary>    Sets the linked tool ID to a GUID.</summary>
            /// <param name="id"></param>       The Guid of an activator we want to link this ghost data to.
            public void SetLinkedToolId(Guid id)
            {
                _linkedToolActivatorId = id;
            }
            #endregion

            #region Private methods

            /// <summary>   Returns the type of the given string by attempting a TryParse. Deprecated screwdriver names are mapped to their current clockwise types first.</summary>
            /// <param name="type"></param>     The string we want to convert to a ghost type enum value.
            /// <returns></returns>
            private GhostType GetTypeFromString(string type)
            {
                // These are deprecated, but this should maintain backwards compatibility
                if (type == "Screwdriver") type = "PhillipsScrewdriver";
                // The order matters: "Screwdriver" is mapped to Phillips first and then changed
                // again on the next line, so it ends up as PhillipsScrewdriverClockwise.
                if (type == "FlatScrewdriver") type = "FlatScrewdriverClockwise";
                if (type == "PhillipsScrewdriver") type = "PhillipsScrewdriverClockwise";
                // Anything that can't be parsed, including null, becomes Normal.
                if (GhostType.TryParse(type, out GhostType g))
                    return g;
                return GhostType.Normal;
            }
            #endregion
        }
    }
}
