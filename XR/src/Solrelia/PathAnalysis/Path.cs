using System.Collections.Generic;
using System.Xml.Serialization;
using Tallafen.ProductionLayout;
using UnityEngine;

namespace Solrelia.PathAnalysis
{
    /// <summary>
    /// This model stitches together several Nodes to form a continuous timeline of activity and path information
    /// You can start at the first node and follow along the path by iterating though nodes
    /// </summary>
    public class Path
    {
        //The type of object we are using - "User" or "Component"
        [XmlElement]
        public TrackedObjectType TrackedObjectType;
        
        //The name of the object we are tracking(either the user, or the component <see name="InstanceId"/>)
        [XmlElement]
        public string ObjectName;

        //All nodes that make up the path, alongside their timestamps and other data
        [XmlArray("Nodes"), XmlArrayItem("Node")]
        public List<PathNode> Nodes;
        
        //The colour for this path
        [XmlElement]
        public string Color;

        //Compiled from Nodes data
        [XmlIgnore]
        private PathNode _startNode;
        /// <summary>
        /// Null until InitialiseFromXML or SetStartNode runs; StartTime, EndTime, LastNode and the
        /// node searches all read through it and fail while it is null.
        /// </summary>
        public PathNode StartNode => _startNode;
        
        //Dynamically calculated
        public PathNode LastNode
        {
            get
            {
                PathNode curNode = _startNode;
                // Walks the linked chain rather than Nodes, so nodes joined by AttemptMergePath
                // count even if Nodes was not updated the same way.
                while (curNode.Next != null)
                {
                    curNode = curNode.Next;
                }

                return curNode;
            }
        }

        public double StartTime => StartNode.TimeSinceStart;
        public double EndTime => LastNode.TimeSinceStart;

        public float TotalDistance => LastNode.TotalDistanceToThisNode;

        //Helper stuff
        public string DisplayName
        {
            get
            {
                string displayName = ObjectName;
                switch (TrackedObjectType)
                {
                    case TrackedObjectType.User:
                        displayName = "User Position";
                        break;
                    case TrackedObjectType.Component:
                        // The lookup is a fresh parse and search on each read, logging a warning
                        // or error when the name is not a valid instance id.
                        if (LinkedComponentInstance == null)
                        {
                            displayName = "Unknown Component";
                        }
                        else
                        {
                            displayName = LinkedComponentInstance.name;
                        }

                        break;
                }

                return displayName;
            }
        }
        
        //Helper stuff
        public ComponentInstance LinkedComponentInstance
        {
            get
            {
                // For components, ObjectName holds the instance id as text, for example "42".
                if (int.TryParse(ObjectName, out int id))
                {
                    ComponentInstance comp = BaseComponentManager.Instance.GetComponentForInstance(id);
                    if (comp != null)
                    {
                        return comp;
                    }
                    else
                    {
                        Debug.LogWarning($"Couldn't find component for InstanceID {id}, returning null");
                    }
                }
                else
                {
                    Debug.LogError($"Couldn't parse Path Name as InstanceID int");
                }

                return null;
            }
        }
        
        //Used for editor options in sandbox scene
        [XmlIgnore]
        private PathDisplay _currentPathDisplay;
        [XmlIgnore]
        public PathDisplay CurrentPathDisplay
        {
            get => _currentPathDisplay;
            set => _currentPathDisplay = value;
        }

        /// <summary>
        /// Must run after XML deserialisation, since the node links are not serialised and are
        /// rebuilt here from list order.
        /// </summary>
        public void InitialiseFromXML()
        {
            if (Nodes.Count > 0)
            {
                SetStartNode(Nodes[0]);
            }

            PathNode prevNode = null;
            foreach (var node in Nodes)
            {
                node.InitialiseFromXML(prevNode);
                prevNode = node;
            }
        }

        public void SetStartNode(PathNode node)
        {
            _startNode = node;
        }
        
        public void AddPathNode(PathNode node)
        {
            if (Nodes == null)
            {
                Nodes = new List<PathNode>();
            }
            Nodes.Add(node);
        }

        public void AddPathNodes(List<PathNode> nodes)
        {
            foreach (var node in nodes)
            {
                AddPathNode(node);
            }
        }

        public void SetObjectName(string name)
        {
            ObjectName = name;
        }

        public void SetType(TrackedObjectType trackedObjectType)
        {
            TrackedObjectType = trackedObjectType;
        }

        /// <summary>
        /// Sometimes, we can get a slight discontinuation between the last node of path 1 and the first node of path 2
        /// This method merges the two paths into one
        /// </summary>
        /// <param name="otherPath"></param>
        /// <returns></returns>
        public bool AttemptMergePath(Path otherPath)
        {
            double selfEndTime = this.EndTime;
            Debug.LogWarning($"Merging {ObjectName}, original end time {selfEndTime}, with {otherPath.ObjectName}, start time {otherPath.StartTime}");
            
            // Merging needs this path to end strictly before the other starts; equal times are
            // refused.
            if (this.EndTime < otherPath.StartTime)
            {
                // Links the chain first so LastNode then reaches the other path's end; the nodes
                // are copied into a new list so later changes to the other path's list do not
                // affect this one.
                this.LastNode.SetNextPathNode(otherPath.StartNode);
                this.AddPathNodes(new List<PathNode>(otherPath.Nodes));
                return true;
            }
            else
            {
                Debug.LogError($"Couldn't merge paths, as this end time was later than other start time");
                return false;
            }
        }

        //For user input, progress can be calculated as a 0 - 1 value
        public PathNode GetFirstNodeAfterProgress(float progress01)
        {
            //Get absolute time
            float time = (float)this.EndTime * progress01;
            // Progress scales EndTime, not the span from StartTime, so 0.5 on a path ending at 100
            // gives time 50.
            return GetFirstNodeAfterTime(time);
        }

        public PathNode GetFirstNodeAfterTime(double time)
        {
            //Edge cases
            if (time < 0d)
            {
                Debug.LogError($"Time was less than zero, returning null");
                return null;
            }
            
            // Past the end always returns the last node, so progress values above 1 clamp rather
            // than fail.
            if (time > this.LastNode.TimeSinceStart)
            {
                return this.LastNode;
            }
            
            //Else, search
            PathNode curNode = _startNode;
            // Stops at the first node strictly later than time; with nodes at 0, 10 and 20, time
            // 10 returns the node at 20.
            while (curNode.TimeSinceStart <= time)
            {
                if (curNode.Next != null)
                {
                    curNode = curNode.Next;
                }
                else
                {
                    break;
                }
            }
            
            return curNode;
        }
    }
}
