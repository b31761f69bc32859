/*
 * Turns the in-memory guide held by a GuideDataManager into a GuideXML object tree in one pass,
 * run entirely inside the constructor. The constructor copies the guide-level fields and then
 * hands each top-level collection to a matching Convert method. Those methods recurse into nested
 * items: models into components, assemblies and animated models, and each of these into its
 * per-step data and ghost positions. Every result is a newly built GuideXML object, and booleans,
 * enums and vectors are turned into strings along the way. No state is shared between calls beyond
 * the GuideXML property being filled.
 */
using System;
using System.Collections.Generic;
using Tallafen.Guides.XML;
using UnityEngine;

namespace Tallafen.Guides.GuideData
{
    /// <summary>
    /// Builds the snapshot only once, at construction, so later edits to the data manager do not
    /// reach an existing instance; create a new saver to capture them.
    /// </summary>
    public class GuideDataSaver
    {
        /// <summary>
        /// Fully populated by the time the constructor returns, and the private setter means only
        /// this class can replace it.
        /// </summary>
        public GuideXML GuideXML { get; private set; }
        

        /// <summary>
        /// Runs the whole conversion. Tasks and models are written as arrays sized from their
        /// counts, while point clouds, media, shapes, tools, playback positions and comments are
        /// written as new lists. Each output keeps the order of its source collection. Any
        /// collection on the manager that is null would make its loop throw, and the object would
        /// not be created.
        /// </summary>
        public GuideDataSaver(GuideDataManager dataManager, string applicationVersion)
        {
            GuideXML = new GuideXML();
            // The version records the caller's application version string, not one read from the
            // manager, along with the local time of this conversion.
            GuideXML.Version = SetVersion(applicationVersion);
            GuideXML.Name = dataManager.GuideName;
            GuideXML.Description = dataManager.GuideDescription;
            // Boolean fields are stored in their ToString form, so true is written as "True" and
            // false as "False"; the same holds for every boolean converted below.
            GuideXML.ProtectGuide = dataManager.GuideProtected.ToString();
            GuideXML.PassRate = dataManager.PassRate;
            
            // Sizes the array to Tasks.Count before the loop fills it, so an empty task list gives
            // an empty array rather than null.
            GuideXML.Tasks = new GuideXML.Task[dataManager.Tasks.Count];
            for (int i = 0; i < dataManager.Tasks.Count; i++)
                GuideXML.Tasks[i] = ConvertTask(dataManager.Tasks[i]);

            GuideXML.Models = new GuideXML.Model[dataManager.Models.Count];
            for (int i = 0; i < dataManager.Models.Count; i++)
                GuideXML.Models[i] = ConvertModel(dataManager.Models[i]);

            // From here on each collection gets a fresh list, even when its source is empty.
            GuideXML.PointClouds = new List<GuideXML.PointCloud>();
            foreach (Data.PointCloud pointCloud in dataManager.PointClouds)
                GuideXML.PointClouds.Add(ConvertPointCloud(pointCloud));
            
            GuideXML.Media = new List<GuideXML.MediaItem>();
            foreach (Data.Media media in dataManager.Media)
                GuideXML.Media.Add(ConvertMedia(media));
            
            GuideXML.Shapes = new List<GuideXML.Shape>();
            foreach (Data.Shape shape in dataManager.Shapes)
                GuideXML.Shapes.Add(ConvertShape(shape));

            GuideXML.Tools = new List<GuideXML.Tool>();
            foreach (Data.Tool tool in dataManager.Tools)
                GuideXML.Tools.Add(ConvertTool(tool));
            
            GuideXML.PlaybackPositions = new List<GuideXML.PlaybackPosition>();
            foreach (Data.PlaybackPosition playbackPos in dataManager.PlaybackPositions)
                GuideXML.PlaybackPositions.Add(ConvertPlaybackPos(playbackPos));
            
            GuideXML.Comments = new List<GuideXML.Comment>();
            foreach (Data.Comment comment in dataManager.Comments)
                GuideXML.Comments.Add(ConvertComment(comment));
        }

        /// <summary>
        /// LastSaved uses DateTime.Now, which is local machine time, not UTC.
        /// </summary>
        private GuideXML.GuideVersion SetVersion(string version)
        {
            return new GuideXML.GuideVersion
            {
                VersionNumber = version,
                LastSaved = DateTime.Now
            };
        }

        /// <summary>
        /// Copies the task's id and description, then converts each step in order into an array
        /// sized to the step count.
        /// </summary>
        private GuideXML.Task ConvertTask(Data.Task task)
        {
            var output = new GuideXML.Task();
            output.Description = task.Description;
            output.TaskID = task.Id;
            output.Steps = new GuideXML.Step[task.Steps.Count];
            for (int i = 0; i < task.Steps.Count; i++)
                output.Steps[i] = ConvertStep(task.Steps[i]);
            return output;
        }

        /// <summary>
        /// Only the tether position needs conversion, through GetString; the ids, alignment and
        /// critical flag are copied as they are.
        /// </summary>
        private GuideXML.Step ConvertStep(Data.Step step)
        {
            return new GuideXML.Step()
            {
                Description = step.Description,
                TetherPosition = GetString(step.TetherPosition),
                TaskID = step.TaskID,
                StepID = step.StepID,
                Alignment = step.Alignment,
                IsCritical = step.IsCritical
            };
        }
        
        /// <summary>
        /// Walks all three child collections of the model, so a model with no components,
        /// assemblies or animated models still gets three empty lists.
        /// </summary>
        private GuideXML.Model ConvertModel(Data.Model model)
        {
            var output = new GuideXML.Model();
            output.Id = model.Id;
            output.Name = model.Name;
            output.Components = new List<GuideXML.Component>();
            foreach (Data.Component component in model.Components)
                output.Components.Add(ConvertComponent(component));
            output.Assemblies = new List<GuideXML.Assembly>();
            foreach (Data.Assembly assembly in model.Assemblies)
                output.Assemblies.Add(ConvertAssembly(assembly));
            output.AnimatedModels = new List<GuideXML.AnimatedModel>();
            foreach (Data.AnimatedModelData animatedModel in model.AnimatedModels)
                output.AnimatedModels.Add(ConvertAnimatedModel(animatedModel));

            return output;
        }

        /// <summary>
        /// Components use the general Position layout from ConvertStepData, which also carries
        /// scale, lock state and visibility.
        /// </summary>
        private GuideXML.Component ConvertComponent(Data.Component component)
        {
            var output = new GuideXML.Component();
            output.Name = component.Name;
            output.RequiresGlove = component.RequiresGlove.ToString();
            output.CADPosition = GetString(component.CADPosition);
            output.CADRotation = GetString(component.CADRotation);
            // When the component has no constraints the output's Constraints is left untouched, so
            // only constrained components get a constraint entry.
            if (component.Constraints != null)
                output.Constraints = new GuideXML.Constraints(component.Constraints);
            output.ComponentPositions = new List<GuideXML.Position>();
            // Reads StepDataOutputForSaving rather than another step-data member, so whatever that
            // property yields is exactly what gets saved.
            foreach (Data.StepData stepData in component.StepDataOutputForSaving)
            {
                output.ComponentPositions.Add(ConvertStepData(stepData));
            }
            return output;
        }

        /// <summary>
        /// Converts the nodes first and then the node groups; the two lists are built independently
        /// of each other.
        /// </summary>
        private GuideXML.Assembly ConvertAssembly(Data.Assembly assembly)
        {
            var output = new GuideXML.Assembly();
            output.Nodes = new List<GuideXML.AssemblyNode>();
            foreach (Data.AssemblyNode node in assembly.Nodes)
                output.Nodes.Add(ConvertAssemblyNode(node));
            output.NodeGroups = new List<GuideXML.NodeGroup>();
            foreach (Data.NodeGroup group in assembly.NodeGroups)
                output.NodeGroups.Add(ConvertNodeGroup(group));
            return output;
        }

        /// <summary>
        /// Each per-step entry for an animated model goes through ConvertAnimatedStepData, which
        /// keeps position, rotation, scenery hiding and the active flag.
        /// </summary>
        private GuideXML.AnimatedModel ConvertAnimatedModel(Data.AnimatedModelData animatedModel)
        {
            var output = new GuideXML.AnimatedModel();
            output.Name = animatedModel.Name;
            output.Positions = new List<GuideXML.AnimatedModel.AMPosition>();
            foreach (Data.StepData stepData in animatedModel.StepDataOutputForSaving)
            {
                output.Positions.Add(ConvertAnimatedStepData(stepData));
            }
            return output;
        }

        /// <summary>
        /// Assembly nodes use the NodePosition layout from ConvertNodeStepData, not the general
        /// Position one used by components.
        /// </summary>
        private GuideXML.AssemblyNode ConvertAssemblyNode(Data.AssemblyNode node)
        {
            var output = new GuideXML.AssemblyNode();
            output.ChildRef = node.ChildRef;
            output.Name = node.Name;
            // The assembled position and rotation are written under the Original field names.
            output.OriginalPosition = GetString(node.AssembledPosition);
            output.OriginalRotation = GetString(node.AssembledRotation);
            output.RequiresGlove = node.RequiresGlove.ToString();
            output.Group = node.Group;
            if(node.Constraints != null)
                output.Constraints = new GuideXML.Constraints(node.Constraints);
            output.Positions = new List<GuideXML.NodePosition>();
            foreach (Data.StepData stepData in node.StepDataOutputForSaving)
                output.Positions.Add(ConvertNodeStepData(stepData));
            return output;
        }

        /// <summary>
        /// Groups share ConvertNodeStepData with assembly nodes, so a group's per-step entries have
        /// the same layout as a node's.
        /// </summary>
        private GuideXML.NodeGroup ConvertNodeGroup(Data.NodeGroup group)
        {
            var output = new GuideXML.NodeGroup();
            output.GroupName = group.GroupName;
            // Builds a new list from the group's node names, so adding to or removing from the
            // output list does not change the group's own list.
            output.Nodes = new List<string>(group.Nodes);
            output.Positions = new List<GuideXML.NodePosition>();
            foreach (Data.StepData stepData in group.StepDataOutputForSaving)
                output.Positions.Add(ConvertNodeStepData(stepData));
            return output;
        }

        /// <summary>
        /// Point clouds carry no per-step data; only their id, name and ReadOneLineInEvery value
        /// are copied.
        /// </summary>
        private GuideXML.PointCloud ConvertPointCloud(Data.PointCloud pointCloud)
        {
            return new GuideXML.PointCloud()
            {
                Id = pointCloud.Id,
                Name = pointCloud.Name,
                ReadOneLineInEvery = pointCloud.ReadOneLineInEvery,
            };
        }

        /// <summary>
        /// A media item is written as its id and name plus one MediaInstance per source instance,
        /// in source order.
        /// </summary>
        private GuideXML.MediaItem ConvertMedia(Data.Media media)
        {
            var output = new GuideXML.MediaItem();
            output.Id = media.Id;
            output.Name = media.Name;
            output.MediaInstances = new List<GuideXML.MediaInstance>();
            foreach (Data.MediaInstance instance in media.Instances)
                output.MediaInstances.Add(ConvertMediaInstance(instance));
            return output;
        }

        /// <summary>
        /// Each instance holds only per-step positions, converted by ConvertMediaStepData.
        /// </summary>
        private GuideXML.MediaInstance ConvertMediaInstance(Data.MediaInstance instance)
        {
            var output = new GuideXML.MediaInstance();
            output.Positions = new List<GuideXML.MediaPosition>();
            foreach (Data.StepData stepData in instance.StepDataOutputForSaving)
                output.Positions.Add(ConvertMediaStepData(stepData));
            return output;
        }

        /// <summary>
        /// The shape type is stored by its enum name. ConvertShapeInstance reads that same type
        /// through ParentShape to decide what to write for each instance.
        /// </summary>
        private GuideXML.Shape ConvertShape(Data.Shape shape)
        {
            var output = new GuideXML.Shape();
            output.Name = shape.Name;
            output.Type = shape.Type.ToString();
            output.ShapeInstances = new List<GuideXML.ShapeInstance>();
            foreach (Data.ShapeInstance instance in shape.ShapeInstances)
                output.ShapeInstances.Add(ConvertShapeInstance(instance));
            return output;
        }

        /// <summary>
        /// Shape instances reuse ConvertStepData, so they get the same Position layout, including
        /// ghost positions, as components.
        /// </summary>
        private GuideXML.ShapeInstance ConvertShapeInstance(Data.ShapeInstance shapeInstance)
        {
            var output = new GuideXML.ShapeInstance();
            // Hand shapes store their HandType name in the AnimationType field, and all other
            // shapes store their AnimationType name; the field's meaning therefore depends on the
            // parent shape's type.
            output.AnimationType = shapeInstance.ParentShape.Type == ShapeType.Hand ? shapeInstance.HandType.ToString() : shapeInstance.AnimationType.ToString();
            output.BlendState = shapeInstance.BlendState.ToString();
            output.Color = shapeInstance.Color.ToString();
            output.Label = shapeInstance.Label;
            output.ShapePositions = new List<GuideXML.Position>();
            foreach (Data.StepData stepData in shapeInstance.StepDataOutputForSaving)
                output.ShapePositions.Add(ConvertStepData(stepData));
            return output;
        }

        /// <summary>
        /// Each tool instance becomes one ToolPosition entry holding that instance's single step.
        /// </summary>
        private GuideXML.Tool ConvertTool(Data.Tool tool)
        {
            var output = new GuideXML.Tool();
            output.Name = tool.Name;
            output.ToolInstances = new List<GuideXML.ToolPosition>();
            foreach (Data.ToolInstance instance in tool.Instances)
                output.ToolInstances.Add(ConvertToolPosition(instance));
            return output;
        }

        /// <summary>
        /// Reads StepId, Position and Rotation from the instance's one StepData, so a tool instance
        /// saves a single step rather than a list.
        /// </summary>
        private GuideXML.ToolPosition ConvertToolPosition(Data.ToolInstance instance)
        {
            return new GuideXML.ToolPosition()
            {
                Id = instance.Id,
                StepId = instance.StepData.StepId,
                Position = GetString(instance.StepData.Position),
                Rotation = GetString(instance.StepData.Rotation)
            };
        }

        /// <summary>
        /// Shared by components and shape instances. It writes start position, rotation and scale
        /// as strings, then converts every ghost entry in order.
        /// </summary>
        private GuideXML.Position ConvertStepData(Data.StepData stepData)
        {
            var output = new GuideXML.Position();
            output.StepId = stepData.StepId;
            output.StartPos = GetString(stepData.Position);
            output.StartRot = GetString(stepData.Rotation);
            output.Scale = GetString(stepData.Scale);
            // Visibility is stored directly here, which is the opposite of ConvertNodeStepData,
            // where it is stored inverted as IsHidden.
            output.Visible = stepData.IsVisible.ToString();
            output.IsLocked = stepData.IsLocked.ToString();
            output.SelectionRequirement = stepData.HasSelectionRequirement.ToString();
            output.GhostPositions = new List<GuideXML.GhostPos>();
            foreach (Data.GhostData ghostData in stepData.GhostData)
                output.GhostPositions.Add(ConvertGhostData(ghostData));
            return output;
        }
        
        /// <summary>
        /// Used for assembly nodes and node groups. IsAssembled and LinkAutomovers are copied as
        /// they are, without string conversion, unlike the other boolean fields.
        /// </summary>
        private GuideXML.NodePosition ConvertNodeStepData(Data.StepData stepData)
        {
            var output = new GuideXML.NodePosition();
            output.StepId = stepData.StepId;
            // Negates before converting, so a visible step is written as IsHidden "False" and a
            // hidden step as "True".
            output.IsHidden = (!stepData.IsVisible).ToString();
            output.Position = GetString(stepData.Position);
            output.Rotation = GetString(stepData.Rotation);
            output.SelectionRequirement = stepData.HasSelectionRequirement.ToString();
            output.IsAssembled = stepData.IsAssembled;
            output.LinkAutomovers = stepData.LinkAutomovers;
            output.GhostPositions = new List<GuideXML.GhostPos>();
            foreach (Data.GhostData ghostData in stepData.GhostData)
                output.GhostPositions.Add(ConvertGhostData(ghostData));
            
            return output;
        }
        
        /// <summary>
        /// IsActive is taken from IsVisible; there is no separate active flag on the step data.
        /// </summary>
        private GuideXML.AnimatedModel.AMPosition ConvertAnimatedStepData(Data.StepData stepData)
        {
            return new GuideXML.AnimatedModel.AMPosition()
            {
                StepId = stepData.StepId,
                Pos = GetString(stepData.Position),
                Rot = GetString(stepData.Rotation), 
                HideScenery = stepData.HideScenery.ToString(),
                IsActive = stepData.IsVisible.ToString()
            };
        }
        
        /// <summary>
        /// Media entries store position and scale but no rotation.
        /// </summary>
        private GuideXML.MediaPosition ConvertMediaStepData(Data.StepData stepData)
        {
            return new GuideXML.MediaPosition()
            {
                StepId = stepData.StepId,
                Position = GetString(stepData.Position),
                Scale = GetString(stepData.Scale),
                Visible = stepData.IsVisible.ToString()
            };
        }
        
        /// <summary>
        /// The ghost type is stored by its enum name, and the required flag as "True" or "False";
        /// the snap event and linked tool activator id are copied as they are.
        /// </summary>
        private GuideXML.GhostPos ConvertGhostData(Data.GhostData ghostData)
        {
            return new GuideXML.GhostPos()
            {
                Pos = GetString(ghostData.Position),
                Rot = GetString(ghostData.Rotation),
                Type = ghostData.Type.ToString(),
                SnapEvent = ghostData.SnapEvent,
                Required = ghostData.IsRequired.ToString(),
                LinkedToolActivatorId = ghostData.LinkedToolActivatorId
            };
        }

        /// <summary>
        /// The comment's date is copied unchanged, unlike the guide's LastSaved time, which is
        /// taken at conversion.
        /// </summary>
        private GuideXML.Comment ConvertComment(Data.Comment comment)
        {
            return new GuideXML.Comment()
            {
                CommentId = comment.CommentId,
                StepId = comment.StepId,
                Date = comment.Date,
                Type = comment.Type.ToString(),
                Author = comment.Author,
                CommentText = comment.CommentText,
                CommentPicture = comment.CommentPicture
            };
        }

        /// <summary>
        /// Playback positions store only the step id, position and rotation.
        /// </summary>
        private GuideXML.PlaybackPosition ConvertPlaybackPos(Data.PlaybackPosition playbackPos)
        {
            return new GuideXML.PlaybackPosition()
            {
                StepId = playbackPos.StepId,
                Position = GetString(playbackPos.Position),
                Rotation = GetString(playbackPos.Rotation)
            };
        }
        
        
        /// <summary>
        /// Every vector in the saved guide passes through this helper, so the XML's vector text
        /// format depends on VectorExtensions.ToFullString alone.
        /// </summary>
        private string GetString(Vector3 vector3) { return XR.Utility.VectorExtensions.ToFullString(vector3); }
    }
}
