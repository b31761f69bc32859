/*
 * Represents one timestamped pose sample of a tracked object. It is stored as XML attributes, with
 * vectors held as strings and rotation held as Euler angles. Nodes form a doubly linked list whose
 * links are not serialized, so after loading they must be relinked in path order through
 * InitialiseFromXML. The distance and time to the previous node come from that link, and the total
 * distance walks back to the first node.
 */
using UnityEngine;
using System.Xml.Serialization;
using XR.Utility;

namespace Solrelia.PathAnalysis
{
    public class PathNode
    {
        [XmlAttribute("Position")]
        public string PositionString;

        [XmlAttribute("GlobalPosition")]
        public string GlobalPositionString;

        [XmlAttribute("Rotation")]
        public string RotationString;

        [XmlAttribute("ElapsedTime")]
        public double TimeSinceStart;

        [XmlIgnore] 
        public Vector3 Position
        {
            // The string is parsed on every read and rewritten on every set, so the string is the
            // only stored form.
            get => PositionString.ToVector3();
            set => PositionString = value.ToFullString();
        }

        [XmlIgnore] 
        public Vector3 GlobalPosition
        {
            get => GlobalPositionString.ToVector3();
            set => GlobalPositionString = value.ToFullString();
        }

        [XmlIgnore] 
        public Quaternion Rotation
        {
            // Rotation is rebuilt from the stored Euler angles on each read, so it always goes
            // through an Euler round trip.
            get => Quaternion.Euler(RotationString.ToVector3());
            set => RotationString = value.eulerAngles.ToFullString();
        }

        [XmlIgnore] 
        private PathNode _previousPathNode = null;

        [XmlIgnore] 
        public PathNode Previous => _previousPathNode;

        [XmlIgnore] 
        private PathNode _nextPathNode = null;

        [XmlIgnore] 
        public PathNode Next => _nextPathNode;

        /// <summary>
        /// The first node, which has no previous node, reports 0.
        /// </summary>
        public float DistanceToPrevious
        {
            get
            {
                if (_previousPathNode == null)
                    return 0.0f;

                return Vector3.Distance(Position, Previous.Position);
            }
        }

        /// <summary>
        /// For example, a node at 3.5 s after one at 3.0 s gives 0.5; the first node gives 0.
        /// </summary>
        public double TimeSincePrevious
        {
            get
            {
                if (_previousPathNode == null)
                    return 0.0d;

                return TimeSinceStart - _previousPathNode.TimeSinceStart;
            }
        }

        /// <summary>
        /// Walks back to the first node on each call, so cost grows with position in the path. For
        /// example, nodes A, B, C with gaps of 1 and 2 give C: 2, then +1 at B, then +0 at A, which
        /// is 3.
        /// </summary>
        public float TotalDistanceToThisNode
        {
            get
            {
                float dist = DistanceToPrevious;
                PathNode currentNode = this;
                while (currentNode.Previous != null)
                {
                    currentNode = currentNode.Previous;
                    dist += currentNode.DistanceToPrevious;
                }

                return dist;
            }
        }

        public void InitialiseAsFirstInPath(Vector3 position, Quaternion facingRotation, double timeSinceStart)
        {
            Initialise(position, facingRotation, timeSinceStart, null);
        }

        /// <summary>
        /// Linking back also sets the previous node's Next, so the list stays consistent in both
        /// directions.
        /// </summary>
        public void Initialise(Vector3 position, Quaternion facingRotation, double timeSinceStart, PathNode previousNode)
        {
            Position = position;
            Rotation = facingRotation;
            TimeSinceStart = timeSinceStart;

            //Try to setup the pathnodes as both forward and back linked
            _previousPathNode = previousNode;
            if (_previousPathNode != null)
            {
                _previousPathNode.SetNextPathNode(this);
            }
        }

        /// <summary>
        /// Only the links are rebuilt here, because the pose and time fields are already filled by
        /// deserialization.
        /// </summary>
        public void InitialiseFromXML(PathNode previousNode)
        {
            //Try to setup the pathnodes as both forward and back linked
            _previousPathNode = previousNode;
            if (_previousPathNode != null)
            {
                _previousPathNode.SetNextPathNode(this);
            }
        }

        /// <summary>
        /// previous must not be null. The two setters call each other only while the other side
        /// does not yet point back, so the recursion stops after one round.
        /// </summary>
        public void SetPreviousPathNode(PathNode previous)
        {
            _previousPathNode = previous;
            if (_previousPathNode.Next != this)
            {
                _previousPathNode.SetNextPathNode(this);
            }
        }

        /// <summary>
        /// next must not be null. The recursion ends the same way as in SetPreviousPathNode.
        /// </summary>
        public void SetNextPathNode(PathNode next)
        {
            _nextPathNode = next;
            if (_nextPathNode.Previous != this)
            {
                _nextPathNode.SetPreviousPathNode(this);
            }
        }
    }
}
