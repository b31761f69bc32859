using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;
using XR.Utility;

namespace Solrelia.Waypoints
{
    /// <summary>
    /// A named place to teleport to, as kept in "WaypointsDefinition.xml": its position is stored
    /// as text ("x,y,z") and read into WaypointPosition by Initialise.
    /// </summary>
    public class Waypoint
    {
        public string Name;
        public string Description;
        public WaypointType Type = WaypointType.Undefined;
        public string Position;
        public float ViewRotation;

        [XmlIgnore]
        public Vector3 WaypointPosition { get; private set; }

        [XmlIgnore]
        public WaypointIndicator LinkedIndicator { get; set; }

        [XmlIgnore]
        public WaypointIdentifierRow LinkedRow { get; set; }

        public Waypoint()
        {
        }

        public Waypoint(string name, string description, WaypointType type, Vector3 position, float rotation)
        {
            Name = name;
            Description = description;
            Type = type;
            Position = position.ToFullString();
            ViewRotation = rotation;
            Initialise();
        }

        /// <summary>
        /// Reads the stored position text into WaypointPosition.
        /// </summary>
        public void Initialise()
        {
            WaypointPosition = string.IsNullOrEmpty(Position) ? Vector3.zero : Position.ToVector3();
        }
    }

    /// <summary>
    /// The waypoints of an experience, the root of "WaypointsDefinition.xml". Serializable, so the
    /// scene gives the waypoints manager an empty one before any is loaded.
    /// </summary>
    [System.Serializable]
    public class WaypointsDefinition
    {
        public List<Waypoint> Waypoints = new List<Waypoint>();

        public WaypointsDefinition()
        {
        }

        /// <summary>
        /// Reads every waypoint's stored position.
        /// </summary>
        public void Initialise()
        {
            foreach (Waypoint waypoint in Waypoints)
            {
                waypoint.Initialise();
            }
        }

        /// <summary>
        /// A copy whose waypoints are new objects, so editing one definition leaves the other.
        /// </summary>
        public WaypointsDefinition(WaypointsDefinition other)
        {
            foreach (Waypoint waypoint in other.Waypoints)
            {
                var copy = new Waypoint { Name = waypoint.Name, Description = waypoint.Description, Type = waypoint.Type, Position = waypoint.Position, ViewRotation = waypoint.ViewRotation };
                copy.Initialise();
                Waypoints.Add(copy);
            }
        }
    }
}
