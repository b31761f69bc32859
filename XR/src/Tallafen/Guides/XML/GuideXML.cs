/*
 * Defines the XML shape of a guide package, read and written by XmlSerializer under a root element
 * named Guide. GuideXML holds the guide's name, pass rate and version plus collections of tasks,
 * models, point clouds, media, shapes, tools, comments and playback positions. Nested types carry
 * the details, such as task steps, model components and assemblies, and per-step positions with
 * optional ghost positions. Most positions, rotations, scales and flags are kept as strings, while
 * ids are Guids. Per-step records carry a StepId, plus a StepRef on most of them.
 */
using static Tallafen.Guides.GuideData.Data;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using UnityEngine;

namespace Tallafen.Guides.XML
{
    /// <summary>
    /// XmlSerializer needs public fields and a public parameterless constructor here and on every
    /// nested type. The constructors that take arguments are for code that builds a guide in
    /// memory, not for loading.
    /// </summary>
    [Serializable, XmlRoot("Guide")]
    public class GuideXML
    {

        [XmlElement] public GuideVersion Version;
        [XmlElement] public string Name;
        [XmlElement] public string Description;
        [XmlElement] public string ProtectGuide;
        [XmlElement] public int PassRate; // passrate percentage 
        /// <summary>
        /// These collections get no value from the constructor, so each stays null when its wrapper
        /// element is absent from the file. Check for null before iterating.
        /// </summary>
        [XmlArray("Tasks"), XmlArrayItem("Task", typeof(Task))] public Task[] Tasks;
        [XmlArray("Models"), XmlArrayItem("Model", typeof(Model))] public Model[] Models;
        [XmlArray("Point Clouds"), XmlArrayItem("Point Cloud", typeof(PointCloud))] public List<PointCloud> PointClouds;
        [XmlArray("Media"), XmlArrayItem("MediaItem", typeof(MediaItem))] public List<MediaItem> Media;
        [XmlArray("Shapes"), XmlArrayItem("Shape", typeof(Shape))] public List<Shape> Shapes;
        [XmlArray("Tools"), XmlArrayItem("Tool", typeof(Tool))] public List<Tool> Tools;

        [XmlArray("Comments"), XmlArrayItem("Comment", typeof(Comment))] public List<Comment> Comments;
        /// <summary>
        /// One record per step, keyed by StepId.
        /// </summary>
        [XmlArray("PlaybackPositions"), XmlArrayItem("PlaybackPos", typeof(PlaybackPosition))] public List<PlaybackPosition> PlaybackPositions;


        /// <summary>
        /// Pairs a version string with the time of the last save; the empty constructor is the one
        /// used when loading.
        /// </summary>
        public class GuideVersion
        {
            [XmlElement] public String VersionNumber;
            [XmlElement] public DateTime LastSaved;

            public GuideVersion()
            {

            }

            public GuideVersion(string versionNumber, DateTime lastSaved)
            {
                VersionNumber = versionNumber;
                LastSaved = lastSaved;
            }
        }


        /// <summary>
        /// Task(string) leaves TaskID as Guid.Empty, unlike Step, which creates its own id. A task
        /// built this way keeps an empty id until one is assigned.
        /// </summary>
        public class Task
        {
            [XmlElement] public String Description;
            [XmlElement] public Guid TaskID;
            /// <summary>
            /// Steps are nested inside their task, and each Step also repeats the TaskID.
            /// </summary>
            [XmlArray("Steps"), XmlArrayItem("Step", typeof(Step))] public Step[] Steps;

            public Task(string description)
            {
                Description = description;
                TaskID = Guid.Empty;
            }

            public Task() { }
        }

        public class Step
        {
            [XmlElement] public string Description;
            [XmlElement] public string TetherPosition;
            [XmlElement] public Guid TaskID;
            [XmlElement] public Guid StepID;
            [XmlElement] public string Alignment;
            [XmlElement] public bool IsCritical;

            /// <summary>
            /// Each call makes a new random StepID. Loading uses the parameterless constructor
            /// instead, so StepID is whatever the file holds, or Guid.Empty if the element is
            /// missing.
            /// </summary>
            public Step(Guid taskId, string description)
            {
                Description = description;
                TaskID = taskId;
                StepID = Guid.NewGuid();
            }

            public Step() { }
        } 

        public class PointCloud
        {
            [XmlElement] public string Name;
            [XmlElement] public Guid Id;
            [XmlElement] public float RoundColorToNearest;
            [XmlElement] public uint ReadOneLineInEvery;


            public PointCloud()
            {
            }

        } 

        public class Model
        {
            [XmlElement] public Guid Id;
            [XmlElement] public string Name;
            /// <summary>
            /// Not written to the file, so after loading it is null until assigned at runtime.
            /// </summary>
            [XmlIgnore] public Sprite Thumbnail;
            [XmlArray("Components"), XmlArrayItem("Component", typeof(Component))] public List<Component> Components;
            [XmlArray("Assemblies"), XmlArrayItem("Assembly", typeof(Assembly))] public List<Assembly> Assemblies;
            [XmlArray("AnimatedModels"), XmlArrayItem("AnimatedModel", typeof(AnimatedModel))] public List<AnimatedModel> AnimatedModels;

            public Model()
            {
            }
        } 

        public class Component
        {
            [XmlElement] public string InstanceID;
            [XmlElement] public string Name;
            [XmlElement] public string CADPosition;
            [XmlElement] public string CADRotation;
            [XmlElement] public Constraints Constraints;

            [XmlArray("ComponentPositions"), XmlArrayItem("Position", typeof(Position))] public List<Position> ComponentPositions;
            /// <summary>
            /// The default is the text "false", which stays in place when the file has no
            /// RequiresGlove element.
            /// </summary>
            [XmlElement] public string RequiresGlove = "false";

            public Component()
            {

            }
        }
        /// <summary>
        /// Shared by Component.ComponentPositions and ShapeInstance.ShapePositions.
        /// </summary>
        public class Position
        {
            [XmlElement] public Guid StepId; // step that this position is associated with
            /// <summary>
            /// Each name in this declaration becomes its own element with the same attribute.
            /// </summary>
            [XmlElement] public string StartPos, StartRot, Scale;
            [XmlElement] public string Visible;
            [XmlElement] public string IsLocked;
            [XmlElement] public string SelectionRequirement;
            [XmlElement] public string StepRef; //Temporary. Need for refering to root step, before first saving. After that will build Current positions based on SetupSteps and StepIDs.
            [XmlElement] public string EndPos, EndRot;

            /// <summary>
            /// With no name given, XmlArray uses the field name, GhostPositions, for the wrapper
            /// element.
            /// </summary>
            [XmlArray, XmlArrayItem("GhostPos", typeof(GhostPos))] public List<GhostPos> GhostPositions;

            public Position()
            {
            }
        }

        /// <summary>
        /// The constructor creates empty lists, so Nodes and NodeGroups are non-null even when a
        /// loaded file omits them.
        /// </summary>
        public class Assembly
        {
            /// <summary>
            /// Runtime-only link that is never serialized, so it is null after loading.
            /// </summary>
            [XmlIgnore] public GuideAssembly AssemblyComponent;
            [XmlArray, XmlArrayItem("Node", typeof(AssemblyNode))] public List<AssemblyNode> Nodes;
            [XmlArray, XmlArrayItem("NodeGroup", typeof(NodeGroup))] public List<NodeGroup> NodeGroups;
            [XmlElement] public string Position;
            [XmlElement] public string Rotation;
            [XmlElement] public string StartStepRef;
            [XmlElement] public string EndStepRef;

            public Assembly()
            {
                Nodes = new List<AssemblyNode>();
                NodeGroups = new List<NodeGroup>();
            }
        }

        public class NodeGroup
        {
            /// <summary>
            /// This field has no attribute, but as a public field it is still written as an element
            /// named GroupName.
            /// </summary>
            public string GroupName;
            /// <summary>
            /// Each string becomes an element named "Nodes" inside a wrapper also named Nodes, e.g.
            /// &lt;Nodes&gt;&lt;Nodes&gt;a&lt;/Nodes&gt;&lt;/Nodes&gt;.
            /// </summary>
            [XmlArray, XmlArrayItem("Nodes", typeof(String))]
            public List<String> Nodes;
            [XmlArray, XmlArrayItem("Position", typeof(NodePosition))]
            public List<NodePosition> Positions;
            public NodeGroup()
            {
                Nodes = new List<String>();
                Positions = new List<NodePosition>();
            }
        }
        public class AssemblyNode
        {
            [XmlElement] public string ChildRef;
            [XmlElement] public string Name;
            [XmlElement] public string OriginalPosition;
            [XmlElement] public string OriginalRotation;
            [XmlElement] public Guid AssembleStepId;
            [XmlElement] public string Group;
            [XmlElement] public Constraints Constraints;

            [XmlArray, XmlArrayItem("Position", typeof(NodePosition))]
            public List<NodePosition> Positions;

            [XmlElement] public string AssembleStepRef;
            /// <summary>
            /// Defaults to the text "false" when the file has no such element.
            /// </summary>
            [XmlElement] public string RequiresGlove = "false";

            public AssemblyNode()
            {
                Positions = new List<NodePosition>();
            }
        }
        public class NodePosition
        {
            [XmlElement] public Guid StepId;
            [XmlElement] public string IsHidden;
            [XmlElement] public string Position;
            [XmlElement] public string Rotation;
            [XmlElement] public string SelectionRequirement;
            /// <summary>
            /// Unlike IsHidden, these are real bools, written as true or false and read as false
            /// when absent.
            /// </summary>
            [XmlElement] public bool IsAssembled;
            [XmlElement] public bool LinkAutomovers;

            [XmlArray, XmlArrayItem("GhostPos", typeof(GhostPos))] public List<GhostPos> GhostPositions;

            [XmlElement] public string StepRef; //Temporary. Need for refering to root step, before first saving. After that will build Current positions based on SetupSteps and StepIDs.

            public NodePosition()
            { 
            }
        }

        /// <summary>
        /// The constructor runs before loaded values are applied. Type therefore starts as the text
        /// of GhostType.Normal and Required as "True" (bool.TrueString), and elements present in
        /// the file overwrite them. Pos, Rot and SnapEvent start null, and null strings are left
        /// out when the object is written.
        /// </summary>
        public class GhostPos
        {
            [XmlElement] public string Pos, Rot;
            [XmlElement] public string Type;
            [XmlElement] public string SnapEvent;
            [XmlElement] public string Required;
            /// <summary>
            /// Guid.Empty when the file has no such element.
            /// </summary>
            [XmlElement] public Guid LinkedToolActivatorId;
            public GhostPos()
            {
                Pos = null;
                Rot = null;
                Type = GhostType.Normal.ToString();
                SnapEvent = null;
                Required = bool.TrueString;
            }
        }

        public class MediaItem
        {
            [XmlElement] public Guid Id;
            [XmlElement] public string Name;
            [XmlArray("Instances"), XmlArrayItem("Instance", typeof(MediaInstance))] public List<MediaInstance> MediaInstances;

            public MediaItem()
            {
            }
        } 

        public class MediaInstance
        {
            [XmlArray, XmlArrayItem("Position", typeof(MediaPosition))] public List<MediaPosition> Positions;
            [XmlElement] public string StepRef;
            [XmlElement] public string Position;
            [XmlElement] public string Scale;

            public MediaInstance()
            {
                Positions = new List<MediaPosition>(); 
            }

            /// <summary>
            /// Stores the given list reference as is, without copying it, so passing null leaves
            /// Positions null.
            /// </summary>
            public MediaInstance(List<MediaPosition> positions)
            {
                Positions = positions; 
            }
        }

        public class MediaPosition
        {
            [XmlElement] public Guid StepId;
            [XmlElement] public string Position;
            [XmlElement] public string Scale;
            [XmlElement] public string Visible;
            [XmlElement] public string StepRef;


            public MediaPosition()
            {

            }
        } 

        /// <summary>
        /// Name starts as an empty string rather than null, so it is written as an empty element
        /// instead of being left out.
        /// </summary>
        public class Shape
        {
            [XmlElement] public string Name;
            [XmlElement] public string Type;
            [XmlIgnore] public Sprite Thumbnail;
            [XmlArray("Instances"), XmlArrayItem("ShapeInstance", typeof(ShapeInstance))] public List<ShapeInstance> ShapeInstances;

            public Shape()
            {
                Name = string.Empty;
                ShapeInstances = new List<ShapeInstance>();
            }
        }

        public class ShapeInstance
        {
            [XmlElement] public string InstanceID;
            [XmlElement] public string AnimationType;
            [XmlElement] public string BlendState;
            [XmlElement] public string Color;
            [XmlElement] public string Label;
            [XmlArray, XmlArrayItem("Position", typeof(Position))] public List<Position> ShapePositions;
            /// <summary>
            /// Runtime-only link, not serialized and null after loading.
            /// </summary>
            [XmlIgnore] public GuideShape PairedShape;

            public ShapeInstance()
            {
            }
        }

        public class Comment
        {
            [XmlElement] public Guid CommentId;
            [XmlElement] public Guid StepId;
            [XmlElement] public string Author;
            [XmlElement] public string Type;
            /// <summary>
            /// Written in xs:dateTime form, so the time of day is kept along with the date.
            /// </summary>
            [XmlElement(DataType = "dateTime")] public DateTime Date;
            /// <summary>
            /// XmlSerializer writes a byte array as base64 text. A null picture produces no
            /// element.
            /// </summary>
            [XmlElement] public byte[] CommentPicture;
            [XmlElement] public string CommentText;

            public Comment()
            {
            }
        } 

        public class Tool
        {
            [XmlElement] public string Name;
            /// <summary>
            /// Each ToolPosition is written as an element named ToolInstance.
            /// </summary>
            [XmlArray, XmlArrayItem("ToolInstance", typeof(ToolPosition))] public List<ToolPosition> ToolInstances;

            public Tool()
            {
            }
        } 

        public class ToolPosition
        {
            [XmlElement] public Guid Id;
            [XmlElement] public Guid StepId;
            [XmlElement] public string Position;
            [XmlElement] public string Rotation;
            [XmlElement] public string StepRef;

            /// <summary>
            /// This constructor also runs on load. A stored Id overwrites the generated one, but if
            /// the file has no Id, each load produces a different value.
            /// </summary>
            public ToolPosition()
            {
                Id = Guid.NewGuid();
            }
        } 

        public class AnimatedModel
        {
            [XmlElement] public string Name;
            [XmlArray, XmlArrayItem("Position", typeof(AMPosition))] public List<AMPosition> Positions;
            public AnimatedModel()
            {
                Positions = new List<AMPosition>();
            }

            /// <summary>
            /// Nested inside AnimatedModel, so outside code names it
            /// GuideXML.AnimatedModel.AMPosition.
            /// </summary>
            public class AMPosition
            {
                [XmlElement] public Guid StepId; 
                [XmlElement] public string Pos, Rot; 
                [XmlElement] public string HideScenery; 
                [XmlElement] public string IsActive; 
                [XmlElement] public string StepRef; 

                public AMPosition()
                {

                }
            }
        }

        public class PlaybackPosition
        {
            [XmlElement] public Guid StepId; 
            [XmlElement] public string Position;
            [XmlElement] public string Rotation;

            public PlaybackPosition()
            {

            }
        }
        public class Constraints
        {
            [XmlElement] public string OriginalPosition;
            [XmlElement] public string OriginalRotation;
            [XmlElement] public string OriginalLocalPosition; // component only - local to parent
            [XmlElement] public string OriginalLocalRotation; // component only - local to parent

            /// <summary>
            /// Written as attributes of the Constraints element, e.g. &lt;Constraints lockmX="true"
            /// lockrY="false" ...&gt;.
            /// </summary>
            [XmlAttribute] public bool lockmX;
            [XmlAttribute] public bool lockmY;
            [XmlAttribute] public bool lockmZ;
            [XmlAttribute] public bool lockrX;
            [XmlAttribute] public bool lockrY;
            [XmlAttribute] public bool lockrZ;

            /// <summary>
            /// The rotation limits are stored as text produced by ToString on the values from the
            /// data layer.
            /// </summary>
            [XmlAttribute] public string limRxMin;
            [XmlAttribute] public string limRxMax;
            [XmlAttribute] public string limRyMin;
            [XmlAttribute] public string limRyMax;
            [XmlAttribute] public string limRzMin;
            [XmlAttribute] public string limRzMax;


            public Constraints()
            {
            }

            /// <summary>
            /// The parameter type is fully qualified because, inside GuideXML, the nested
            /// Constraints class hides the Data.Constraints imported by the using static directive.
            /// </summary>
            public Constraints(Tallafen.Guides.GuideData.Data.Constraints dataConstraints)
            {
                // Reads the TransformConstraints once and copies each value. Vector values go
                // through GuidesHelpers.GetString, and the limits go through ToString.
                TransformConstraints con = dataConstraints.GetConstraints();
                OriginalPosition = GuidesHelpers.GetString(con.OriginalPosition);
                OriginalRotation = GuidesHelpers.GetString(con.OriginalRotation);
                OriginalLocalPosition = GuidesHelpers.GetString(con.LocalOriginalPosition);
                OriginalLocalRotation = GuidesHelpers.GetString(con.LocalOriginalRotation);

                lockmX = con.LockManipulationInX;
                lockmY = con.LockManipulationInY;
                lockmZ = con.LockManipulationInZ;
                lockrX = con.LockRotationInX;
                lockrY = con.LockRotationInY;
                lockrZ = con.LockRotationInZ;
                limRxMin = con.LocalMinXRotation.ToString();
                limRxMax = con.LocalMaxXRotation.ToString();
                limRyMin = con.LocalMinYRotation.ToString();
                limRyMax = con.LocalMaxYRotation.ToString();
                limRzMin = con.LocalMinZRotation.ToString();
                limRzMax = con.LocalMaxZRotation.ToString();

            }
        }
    }
}
