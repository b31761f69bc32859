/*
 * Holds the in-memory model of one guide, built from a parsed GuideXML, and links scene objects to
 * their saved data. The constructor copies the XML into ordered lists of tasks, models, media,
 * tools, shapes and playback positions. It also fills Guid-keyed dictionaries for tasks, steps,
 * comments and playback positions. Scene objects are later bound to their records, either through
 * PairWithData for loaded data or through the CreateNew* methods for new data, and both fill the
 * object-keyed dictionaries. Most other methods then switch on the object's GuideObjectType, find
 * its record in the matching dictionary and read or write its per-step data, so an object must be
 * paired before those calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Tallafen.Guides.AssemblyGroups;
using Tallafen.Guides.Comments;
using static Tallafen.Guides.GuideData.Data;
using Tallafen.Guides.XML;
using TMPro;
using UnityEngine;
using XR.External;
using XR.General;
using Assembly = Tallafen.Guides.GuideData.Data.Assembly;
using Component = Tallafen.Guides.GuideData.Data.Component;
using Model = Tallafen.Guides.GuideData.Data.Model;
using PointCloud = Tallafen.Guides.GuideData.Data.PointCloud;
using Step = Tallafen.Guides.GuideData.Data.Step;
using Tool = Tallafen.Guides.GuideData.Data.Tool;

namespace Tallafen.Guides
{
    /// <summary>
    /// Lookups that take a scene object use the dictionary indexer on the object-keyed dictionaries
    /// below. Calling them for an object that was never paired, or was already removed, therefore
    /// throws KeyNotFoundException instead of returning a default value.
    /// </summary>
    public class GuideDataManager
    {
        //General info.
        private GuideData.Data.GuideVersion _version;

        private string _guideName;
        private string _guideDescription;
        private bool _guideProtected;
        /// <summary>
        /// An XML pass rate of 0 is treated as unset and replaced by 80 in the constructor, so a
        /// freshly loaded guide never holds 0 unless SetPassRate stores it later.
        /// </summary>
        private int _passRate;

        //Collections of data.
        private List<GuideData.Data.Task> _tasks = new List<GuideData.Data.Task>();

        /// <summary>
        /// A model's position in this list is the modelsIndex taken by GetModelCAD,
        /// CreateNewComponentData and the other index-based model methods. Reordering or removing
        /// entries changes what those indices refer to.
        /// </summary>
        private List<Model> _models = new List<Model>();
        private List<PointCloud> _pointClouds = new List<PointCloud>();
        private List<GuideData.Data.Tool> _tools = new List<GuideData.Data.Tool>();
        private List<GuideData.Data.Shape> _shapes = new List<GuideData.Data.Shape>();
        /// <summary>
        /// A media record's position in this list is the mediaIndex taken by CreateNewMediaData,
        /// MediaIsImage(int), GetMediaName(int) and MediaExistsOnServer, and the objectIndex
        /// PairWithData uses for media items.
        /// </summary>
        private List<GuideData.Data.Media> _media = new List<GuideData.Data.Media>();


        /// <summary>
        /// Kept in step with _playbackDictionary: every entry here is also stored there under its
        /// StepId. IsPlaybackAvailable compares this list's count with the number of steps.
        /// </summary>
        private List<GuideData.Data.PlaybackPosition> _playbackPositions = new List<GuideData.Data.PlaybackPosition>();

        //Dictionaries for storing search lookups
        private Dictionary<Guid, GuideData.Data.Task> _taskDictionary = new Dictionary<Guid, GuideData.Data.Task>();
        /// <summary>
        /// Filled from every task's steps in the constructor, this resolves a step Guid to its Step
        /// and, through the step's TaskID, to its task. Dictionary.Add throws on a repeated key, so
        /// step ids must be unique across the whole guide and not just within a task.
        /// </summary>
        private Dictionary<Guid, Step> _stepDictionary = new Dictionary<Guid, Step>();
        private Dictionary<Guid, Comment> _commentDictionary = new Dictionary<Guid, Comment>();
        /// <summary>
        /// Keyed by step id rather than by an id of its own, so there is at most one playback
        /// position per step.
        /// </summary>
        private Dictionary<Guid, PlaybackPosition> _playbackDictionary = new Dictionary<Guid, PlaybackPosition>();

        /// <summary>
        /// Reverse lookups from a data record to the model that owns it. They are filled for loaded
        /// data at the end of the constructor and for new records by CreateNewComponentData and
        /// CreateNewAssemblyData. GetSprite and GetName rely on them to reach a model's thumbnail
        /// and name.
        /// </summary>
        private Dictionary<Component, Model> _modelFromComponent = new Dictionary<Component, Model>();
        private Dictionary<Assembly, Model> _modelFromAssembly = new Dictionary<Assembly, Model>();

        /// <summary>
        /// The object-keyed dictionaries from here down bind each scene object to its data record.
        /// Each stays empty until PairWithData or a CreateNew* method runs for that object, and
        /// RemoveFromData deletes the entry again.
        /// </summary>
        private Dictionary<GuidesComponent, Component> _componentDictionary =
            new Dictionary<GuidesComponent, Component>();

        private Dictionary<GuideAssembly, Assembly> _assemblyDictionary = new Dictionary<GuideAssembly, Assembly>();

        private Dictionary<GuideAssemblyNode, AssemblyNode> _nodesDictionary =
            new Dictionary<GuideAssemblyNode, AssemblyNode>();

        private Dictionary<PointCloudObject, PointCloud> _pointCloudDictionary =
            new Dictionary<PointCloudObject, PointCloud>();

        private Dictionary<AssemblyNodeGroup, GuideData.Data.NodeGroup>
            _groupsDictionary = new Dictionary<AssemblyNodeGroup, GuideData.Data.NodeGroup>();

        private Dictionary<AnimatedModel, AnimatedModelData> _animatedModelDictionary =
            new Dictionary<AnimatedModel, AnimatedModelData>();

        private Dictionary<GuideShape, ShapeInstance> _shapeDictionary =
            new Dictionary<GuideShape, ShapeInstance>();

        private Dictionary<ToolActivator, ToolInstance> _toolDictionary =
            new Dictionary<ToolActivator, ToolInstance>();

        private Dictionary<GuidesMediaItem, MediaInstance> _mediaDictionary =
            new Dictionary<GuidesMediaItem, MediaInstance>();

        public GuideDataManager(global::Tallafen.Guides.XML.GuideXML dataToRead)
        {
            // The instance is handed to GuidesManager before any XML is read, so if a later part
            // of the constructor throws, GuidesManager still holds this partly built instance.
            GuidesManager.Instance.SetDataManager(this);

            // Single item
            _version = dataToRead.Version != null
                ? new GuideData.Data.GuideVersion(dataToRead.Version.VersionNumber, dataToRead.Version.LastSaved)
                : new GuideData.Data.GuideVersion("0", DateTime.Now);
            _guideName = dataToRead.Name;
            _guideDescription = dataToRead.Description;
            _guideProtected = GuidesHelpers.GetBool(dataToRead.ProtectGuide);
            // Example: an XML PassRate of 0 gives 80, while a PassRate of 65 stays 65.
            _passRate = dataToRead.PassRate == 0 ? 80 : dataToRead.PassRate;

            // A guide with no tasks gets one placeholder task called "Task 1". It is written back
            // into the XML object itself, so every loaded guide has at least one task for the
            // navigation methods to index.
            if (dataToRead.Tasks == null || dataToRead.Tasks.Length == 0)
            {
                dataToRead.Tasks = new GuideXML.Task[] { new GuideXML.Task("Task 1") };
            }

            //Tasks
            foreach (var xmlStructure in dataToRead.Tasks)
            {
                // Each task without steps likewise gets a single "Step 1" tied to that task's
                // TaskID. This guarantees that Steps[0] exists, which GetNextStep relies on when
                // it jumps to the first step of the next task.
                if (xmlStructure.Steps == null || xmlStructure.Steps.Length == 0)
                {
                    xmlStructure.Steps = new GuideXML.Step[] { new GuideXML.Step(xmlStructure.TaskID, "Step 1") };
                }

                _tasks.Add(new GuideData.Data.Task(xmlStructure));
                // The task just appended is registered under its Id. A second task with the same
                // Id makes Dictionary.Add throw and stops loading.
                _taskDictionary.Add(_tasks[_tasks.Count - 1].Id, _tasks[_tasks.Count - 1]);
            }

            // Steps. Loop within a loop as tasks are sub-divided to steps
            foreach (var task in _tasks)
            {
                foreach (var step in task.Steps)
                {
                    _stepDictionary.Add(step.StepID, step);
                }
            }

            //Models
            if (dataToRead.Models == null)
            {
                // A missing models element becomes an empty array, so the loop below and
                // InitialiseCADFileLinkages see zero models instead of null.
                dataToRead.Models = new GuideXML.Model[] { };
            }

            foreach (var modelStructure in dataToRead.Models)
            {
                _models.Add(new GuideData.Data.Model(modelStructure));
            }

            // Runs as soon as the model list is complete, attaching to each model the CADFile
            // cached under its Id.
            InitialiseCADFileLinkages();

            //PointClouds
            foreach (var xmlStructure in dataToRead.PointClouds)
            {
                _pointClouds.Add(new PointCloud(xmlStructure));
            }

            // Media
            foreach (var media in dataToRead.Media)
            {
                // Version is the property over _version, which was set at the top of the
                // constructor, so each Media record is built with the guide's version.
                _media.Add(new GuideData.Data.Media(media, Version));
            }
            // Must come after the media loop, because it walks the finished Media list to build
            // sprites for the image items.
            InitialiseMediaImageSprites();

            //Comments
            foreach (var xmlStructure in dataToRead.Comments)
            {
                var comment = new Comment(xmlStructure);
                // Comments are kept only in the dictionary, keyed by their own CommentId. A
                // repeated id in the XML makes Add throw.
                _commentDictionary.Add(comment.CommentId, comment);
            }

            //Playback positions
            foreach (var xmlStructure in dataToRead.PlaybackPositions)
            {
                _playbackPositions.Add(new GuideData.Data.PlaybackPosition(xmlStructure));
            }

            // The lookup is built in a second pass over the finished list. Two XML playback
            // positions with the same StepId make Add throw here.
            foreach (var playbackPosition in _playbackPositions)
            {
                _playbackDictionary.Add(playbackPosition.StepId, playbackPosition);
            }


            //Tools
            foreach (var xmlStructure in dataToRead.Tools)
            {
                _tools.Add(new GuideData.Data.Tool(xmlStructure));
            }

            //Shapes
            foreach (var xmlStructure in dataToRead.Shapes)
            {
                _shapes.Add(new GuideData.Data.Shape(xmlStructure));
            }

            //Add components and assemblies for fast lookup to models
            for (var i = 0; i < _models.Count; i++)
            {
                // Every component and assembly of each model is indexed back to that model. This
                // lets GetSprite, GetName and RemoveFromData reach the owning model from a record
                // in one lookup.
                foreach (var component in _models[i].Components)
                {
                    _modelFromComponent.Add(component, _models[i]);
                }

                foreach (var assembly in _models[i].Assemblies)
                {
                    _modelFromAssembly.Add(assembly, _models[i]);
                }
            }

            // Patch legacy data: assign Guids to tasks/steps if missing
            foreach (var task in Tasks)
            {
                // This pass works on the Task and Step objects themselves. It does not touch the
                // lookup dictionaries filled above, which were keyed with the ids as they were
                // when they were added.
                if (task.Id == Guid.Empty)
                {
                    task.GenerateGuid();
                }

                if (task.Steps.Count == 0 || task.Steps == null)
                {
                    task.GenerateStepArray();
                }

                foreach (var step in task.Steps)
                {
                    if (step.StepID == Guid.Empty)
                    {
                        // A step without an id gets a fresh random Guid, so ids stay unique even
                        // across repeated loads.
                        step.StepID = Guid.NewGuid();
                    }

                    // keep child reference consistent
                    if (step.TaskID != task.Id)
                    {
                        step.TaskID = task.Id;
                    }
                }
            }
        }


        #region Accessors

        public GuideData.Data.GuideVersion Version => _version;
        public string GuideName => _guideName;
        public string GuideDescription => _guideDescription;
        public bool GuideProtected => _guideProtected;
        public int PassRate => _passRate;

        /// <summary>
        /// True only when the number of stored playback positions equals the number of steps.
        /// Example: 5 steps with 5 positions gives true, while 5 steps with 4 positions gives
        /// false.
        /// </summary>
        public bool IsPlaybackAvailable => _playbackPositions.Count == Steps.Count;

        public ReadOnlyCollection<Guid> Steps
        {
            get
            {
                // Builds a new list of the step dictionary's keys on each call. Its order is the
                // dictionary's enumeration order, not a guaranteed task-and-step order; use Tasks
                // or GetStepsInTask when guide order matters.
                var steps = new List<Guid>();
                foreach (var step in _stepDictionary)
                {
                    steps.Add(step.Key);
                }

                return steps.AsReadOnly();
            }
        }

        /// <summary>
        /// Read-only wrappers over the live lists. Callers cannot add or remove entries, but the
        /// wrappers reflect later changes made inside this class, and the records they return can
        /// still be changed.
        /// </summary>
        public ReadOnlyCollection<GuideData.Data.Task> Tasks => _tasks.AsReadOnly();
        public ReadOnlyCollection<Model> Models => _models.AsReadOnly();
        public ReadOnlyCollection<PointCloud> PointClouds => _pointClouds.AsReadOnly();
        public ReadOnlyCollection<GuideData.Data.Tool> Tools => _tools.AsReadOnly();
        public ReadOnlyCollection<GuideData.Data.Shape> Shapes => _shapes.AsReadOnly();
        public ReadOnlyCollection<GuideData.Data.Media> Media => _media.AsReadOnly();
        public ReadOnlyCollection<GuideData.Data.PlaybackPosition> PlaybackPositions => _playbackPositions.AsReadOnly();

        public ReadOnlyCollection<Comment> Comments
        {
            get
            {
                // A fresh snapshot of the comment records on each call, so comments added or
                // deleted afterwards are not reflected in an earlier result.
                var comments = new List<Comment>();
                foreach (var comment in _commentDictionary)
                {
                    comments.Add(comment.Value);
                }

                return comments.AsReadOnly();
            }
        }

        public List<GuidesComponent> ComponentObjects
        {
            get
            {
                // Each *Objects property returns a new List of the paired scene objects. Changing
                // the returned list does not change any pairing.
                var objects = new List<GuidesComponent>();
                foreach (var item in _componentDictionary)
                {
                    objects.Add(item.Key);
                }

                return objects;
            }
        }

        public List<GuideAssemblyNode> NodeObjects
        {
            get
            {
                var objects = new List<GuideAssemblyNode>();
                foreach (var item in _nodesDictionary)
                {
                    objects.Add(item.Key);
                }

                return objects;
            }
        }

        public List<AssemblyNodeGroup> GroupObjects
        {
            get
            {
                var objects = new List<AssemblyNodeGroup>();
                foreach (var item in _groupsDictionary)
                {
                    objects.Add(item.Key);
                }

                return objects;
            }
        }

        public List<AnimatedModel> AnimatedObjects
        {
            get
            {
                var objects = new List<AnimatedModel>();
                foreach (var item in _animatedModelDictionary)
                {
                    objects.Add(item.Key);
                }

                return objects;
            }
        }

        public List<GuideShape> ShapeObjects
        {
            get
            {
                var objects = new List<GuideShape>();
                foreach (var item in _shapeDictionary)
                {
                    objects.Add(item.Key);
                }

                return objects;
            }
        }

        public List<ToolActivator> ToolObjects
        {
            get
            {
                var objects = new List<ToolActivator>();
                foreach (var item in _toolDictionary)
                {
                    objects.Add(item.Key);
                }

                return objects;
            }
        }

        public List<GuidesMediaItem> MediaObjects
        {
            get
            {
                var objects = new List<GuidesMediaItem>();
                foreach (var item in _mediaDictionary)
                {
                    objects.Add(item.Key);
                }

                return objects;
            }
        }

        public List<GuidesObject> AllObjects
        {
            get
            {
                // Concatenates the paired objects in a fixed order: components, nodes, groups,
                // animated models, shapes, tool activators, then media items. Assemblies and point
                // clouds are not included. Each inner property builds its own list, so one call
                // allocates eight lists.
                var objects = new List<GuidesObject>();

                foreach (var component in ComponentObjects)
                {
                    objects.Add(component);
                }

                foreach (var node in NodeObjects)
                {
                    objects.Add(node);
                }

                foreach (var group in GroupObjects)
                {
                    objects.Add(group);
                }

                foreach (var animatedModel in AnimatedObjects)
                {
                    objects.Add(animatedModel);
                }

                foreach (var shape in ShapeObjects)
                {
                    objects.Add(shape);
                }

                foreach (var tool in ToolObjects)
                {
                    objects.Add(tool);
                }

                foreach (var media in MediaObjects)
                {
                    objects.Add(media);
                }

                return objects;
            }
        }

        /// <summary>
        /// Read from the StepTracker singleton on every access, so it follows the tracker's current
        /// step at the moment of the call. CreateNewToolData and SaveAllObjectsOnCurrentStep depend
        /// on this.
        /// </summary>
        private Guid _currentStepId => StepTracker.Instance.CurrentStep;

        #endregion


        #region Data Setters

        public void SetGuideProtected(bool isProtected)
        {
            _guideProtected = isProtected;
        }

        public void SetPassRate(int rate)
        {
            // No range check is made: any int, including 0 or a negative value, is stored as
            // given.
            _passRate = rate;
        }

        #endregion


        #region Task search and functions

        public int GetTaskIndex(Guid taskId)
        {
            // Resolves the id to its Task and returns that task's position in the ordered list. An
            // unknown id throws KeyNotFoundException.
            return Tasks.IndexOf(_taskDictionary[taskId]);
        }

        public int GetStepIndex(Guid stepId)
        {
            var taskId = GetTaskId(stepId);
            // The index is within the step's own task, not across the guide. Example: the second
            // step of the third task gives 1.
            return _taskDictionary[taskId].Steps.IndexOf(_stepDictionary[stepId]);
        }

        public Guid GetTaskId(Guid stepId)
        {
            return _stepDictionary[stepId].TaskID;
        }

        public List<Guid> GetStepsInTask(Guid taskId)
        {
            var steps = new List<Guid>();
            // Ids are returned in the task's stored step order.
            foreach (var step in _taskDictionary[taskId].Steps)
            {
                steps.Add(step.StepID);
            }

            return steps;
        }

        /// <summary>
        /// This returns a list of all steps before the given step, not including the given step, in ascending order
        /// </summary>
        public List<Guid> GetPreviousSteps(Guid stepId)
        {
            var steps = new List<Guid>();
            var taskId = _stepDictionary[stepId].TaskID;
            var taskIndex = _tasks.IndexOf(_taskDictionary[taskId]);

            // Every step of each earlier task is added whole. Within the step's own task, steps
            // are added until the given step is reached. Example: with tasks A [a1, a2] and B [b1,
            // b2, b3], stepId b2 gives a1, a2, b1.
            for (var i = 0; i <= taskIndex; i++)
            {
                if (i < taskIndex)
                {
                    foreach (var previousStep in _tasks[i].Steps)
                    {
                        steps.Add(previousStep.StepID);
                    }
                }
                else
                {
                    for (var x = 0; x < _tasks[i].Steps.Count - 1; x++)
                    {
                        if (_tasks[i].Steps[x].StepID == stepId)
                        {
                            break;
                        }
                        
                        steps.Add(_tasks[i].Steps[x].StepID);
                    }
                }
            }
            
            return steps;
        }

        /// <summary>
        /// This returns a list of all steps after the given step, not including the given step, in descending order
        /// </summary>
        public List<Guid> GetFutureSteps(Guid stepId)
        {
            var steps = new List<Guid>();
            var taskId = _stepDictionary[stepId].TaskID;
            var task = _taskDictionary[taskId];
            var taskIndex = _tasks.IndexOf(task);

            // Walks the tasks from the last one back to the step's own task. Later tasks
            // contribute their steps in forward order, while the step's own task is walked
            // backwards from its last step down to the given step. Example: with tasks A [a1, a2,
            // a3] and B [b1, b2], stepId a1 gives b1, b2, a3, a2.
            for (var i = _tasks.Count - 1; i >= taskIndex; i--)
            {
                if (i != taskIndex)
                {
                    foreach (var nextStep in _tasks[i].Steps)
                    {
                        steps.Add(nextStep.StepID);
                    }
                }
                else
                {
                    for (var x = _tasks[i].Steps.Count - 1; x >= 0; x--)
                    {
                        if (_tasks[i].Steps[x].StepID == stepId)
                        {
                            break;
                        }
                        
                        steps.Add(_tasks[i].Steps[x].StepID);
                    }
                }
            }

            return steps;
        }

        /// <summary>
        /// This returns the Guid for the next Step in the guide's Step Dictionary
        /// </summary>
        public Guid GetNextStep(Guid currentStepId)
        {
            // An unknown step id throws KeyNotFoundException here, before any navigation is
            // attempted.
            var taskId = _stepDictionary[currentStepId].TaskID;
            var taskIndex = _tasks.IndexOf(_taskDictionary[taskId]);
            var stepIndex = _taskDictionary[taskId].Steps.IndexOf(_stepDictionary[currentStepId]);

            // Example: in a task of 3 steps, stepIndex 1 returns Steps[2]. At stepIndex 2 the
            // first step of the following task is returned instead. If no task follows, the call
            // logs an error and returns Guid.Empty, which callers must check for.
            if (stepIndex < _taskDictionary[taskId].Steps.Count - 1)
            {
                return _taskDictionary[taskId].Steps[stepIndex + 1].StepID;
            }
            else if (_tasks.Count > taskIndex + 1)
            {
                return _tasks[taskIndex + 1].Steps[0].StepID;
            }
            else
            {
                Debug.LogError("GetNextStep called on the final step of the guide.");
                return Guid.Empty;
            }
        }

        /// <summary>
        /// This returns the Guid for the previous Step in the guide's Step Dictionary
        /// </summary>
        public Guid GetPreviousStep(Guid currentStepId)
        {
            var taskId = _stepDictionary[currentStepId].TaskID;
            var taskIndex = _tasks.IndexOf(_taskDictionary[taskId]);
            var stepIndex = _taskDictionary[taskId].Steps.IndexOf(_stepDictionary[currentStepId]);

            // Mirror of GetNextStep. Example: stepIndex 2 returns Steps[1] of the same task, while
            // stepIndex 0 returns the last step of the previous task. On the guide's first step a
            // warning is logged and Guid.Empty is returned.
            if (stepIndex > 0)
            {
                return _tasks[taskIndex].Steps[stepIndex - 1].StepID;
            }
            else if (taskIndex > 0)
            {
                return _tasks[taskIndex - 1].Steps[_tasks[taskIndex - 1].Steps.Count - 1].StepID;
            }
            else
            {
                Debug.LogWarning("GetPreviousStep called on the first step of the guide.");
                return Guid.Empty;
            }
        }

        /// <summary>
        /// This function will return a bool based on whether the current Step in the guide is before or after the
        /// target Step.
        /// </summary>
        /// <param name="step1">The current step in the guide, needed to work out if the first guid is before or after
        /// the second Guid</param>
        /// <param name="step2">The Step we are checking against </param>
        /// <returns>Bool - True if the Step in the guide is later than the Step we are checking against</returns>
        public bool StepIsAfter(Guid step1, Guid step2)
        {
            // Checks whether step1 is in step2's future steps. Equal ids therefore give false, and
            // any step in a later task counts as after.
            return GetFutureSteps(step2).Contains(step1);
        }


        public string GetTaskDescription(Guid stepId)
        {
            var taskId = _stepDictionary[stepId].TaskID;
            return _taskDictionary[taskId].Description;
        }

        /// <summary>
        /// Takes a step id, not a task id: the description is written to whichever task owns that
        /// step, so every step of that task shares it.
        /// </summary>
        public void SetTaskDescription(Guid stepId, string description)
        {
            var taskId = _stepDictionary[stepId].TaskID;
            _taskDictionary[taskId].SetDescription(description);
        }

        #endregion

        #region Step Getters/Setters

        public string GetStepDescription(Guid stepId)
        {
            return _stepDictionary[stepId].Description;
        }

        public void SetStepDescription(Guid stepId, string description)
        {
            _stepDictionary[stepId].SetDescription(description);
        }

        public void SetStepCritical(Guid stepId, bool isCritical)
        {
            _stepDictionary[stepId].SetAsCritical(isCritical);
        }

        public bool StepIsCritical(Guid stepId)
        {
            return _stepDictionary[stepId].IsCritical;
        }

        public void SetStepAlignment(Guid stepId, string alignment)
        {
            _stepDictionary[stepId].SetStepAlignment(alignment);
        }

        public TextAlignmentOptions GetStepAlignment(Guid stepId)
        {
            // The stored text is parsed ignoring case. A null, empty or unrecognised value falls
            // back to Center, so a bad value in the XML never throws here.
            if (Enum.TryParse(_stepDictionary[stepId].Alignment, true, out TextAlignmentOptions alignment))
            {
                return alignment;
            }
            else
            {
                return TextAlignmentOptions.Center;
            }
        }

        public void SetTetherPosition(Guid stepId, Vector3 position)
        {
            _stepDictionary[stepId].SetTetherPosition(position);
        }

        public Vector3 GetTetherPosition(Guid stepId)
        {
            return _stepDictionary[stepId].TetherPosition;
        }

        #endregion


        #region Model search and setters

        public CADFile GetModelCAD(int modelsIndex)
        {
            // modelsIndex is a position in Models. An out-of-range value throws
            // ArgumentOutOfRangeException from the collection indexer.
            return Models[modelsIndex].CADFile;
        }

        public string GetModelName(int modelsIndex)
        {
            return Models[modelsIndex].Name;
        }

        public Sprite GetModelThumbnail(int modelsIndex)
        {
            return Models[modelsIndex].Thumbnail;
        }

        public void SetSprite(Model model, Sprite sprite)
        {
            model.SetSprite(sprite);
        }

        #endregion


        #region Build functions

        /// <summary>
        /// This function is core to linking a GuidesObject with its associated data.
        /// </summary>
        /// <param name="guidesObject">The object linking to the dictionary</param>
        /// <param name="objectIndex">The index to it's data class</param>
        /// <param name="instanceIndex">And the instance of that within its list</param>
        public void PairWithData(GuidesObject guidesObject, int objectIndex, int instanceIndex)
        {
            // For components, assemblies and animated models, objectIndex is the model index, and
            // for media items it is the media index. Groups find their assembly through
            // ParentAssembly, shapes through their name, and point clouds by Id. instanceIndex is
            // the position within the chosen record's list. Each case first links the record to
            // the object and then adds the object to its dictionary, so pairing the same object
            // twice throws. Tool activators and assembly nodes are paired through the other
            // overloads.
            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.Component:
                    Models[objectIndex].Components[instanceIndex].SetPairedComponent(guidesObject.AsComponent);
                    _componentDictionary.Add(guidesObject.AsComponent,
                        Models[objectIndex].Components[instanceIndex]);
                    break;
                case GuideObjectType.Assembly:
                    Models[objectIndex].Assemblies[instanceIndex].SetLinkedAssembly(guidesObject.AsAssembly);
                    _assemblyDictionary.Add(guidesObject.AsAssembly,
                        Models[objectIndex].Assemblies[instanceIndex]);
                    break;
                case GuideObjectType.AssemblyNodeGroup:
                    // The group record that gets the link is found by name through GetGroup, but
                    // the dictionary entry takes NodeGroups[instanceIndex]. Callers must pass an
                    // instanceIndex that points at the same group, and the parent assembly must
                    // already be paired.
                    _assemblyDictionary[guidesObject.AsGroup.ParentAssembly].GetGroup(guidesObject.Name)
                        .SetLinkedGroup(guidesObject.AsGroup);
                    _groupsDictionary.Add(guidesObject.AsGroup,
                        _assemblyDictionary[guidesObject.AsGroup.ParentAssembly].NodeGroups[instanceIndex]);
                    break;
                case GuideObjectType.AnimatedModel:
                    Models[objectIndex].AnimatedModels[instanceIndex].SetLinkedModel(guidesObject.AsAnimatedModel);
                    _animatedModelDictionary.Add(guidesObject.AsAnimatedModel,
                        Models[objectIndex].AnimatedModels[instanceIndex]);
                    break;
                case GuideObjectType.Shape:
                    // GetShapeByName logs an error and returns null for an unknown name, in which
                    // case this line throws NullReferenceException.
                    GetShapeByName(guidesObject.Name).ShapeInstances[instanceIndex].SetLinkedShape(
                        GetShapeByName(guidesObject.Name), guidesObject.AsShape);
                    _shapeDictionary.Add(guidesObject.AsShape,
                        GetShapeByName(guidesObject.Name).ShapeInstances[instanceIndex]);
                    break;
                case GuideObjectType.MediaItem:
                    Media[objectIndex].Instances[instanceIndex].SetLinkedMedia(guidesObject.AsMedia);
                    _mediaDictionary.Add(guidesObject.AsMedia,
                        Media[objectIndex].Instances[instanceIndex]);
                    break;
                case GuideObjectType.PointCloud:
                    // The scan does not stop at a match, so if several records share the Id, the
                    // last one's index is used.
                    int foundIndex = -1;
                    foreach (var pc in _pointClouds)
                    {
                        if (pc.Id == guidesObject.AsPointCloud.Id)
                        {
                            foundIndex = _pointClouds.IndexOf(pc);
                        }
                    }

                    // An unknown Id only logs an error. The object stays unpaired, so later
                    // dictionary lookups for it throw.
                    if (foundIndex == -1)
                    {
                        Debug.LogErrorFormat("No point cloud with Id {0} was found in the guide data.",
                            guidesObject.AsPointCloud.Id);
                        break;
                    }

                    _pointClouds[foundIndex].PairWithObject(guidesObject.AsPointCloud);
                    _pointCloudDictionary.Add(guidesObject.AsPointCloud,
                        _pointClouds[foundIndex]);
                    break;
            }
        }

        public void PairWithData(GuideAssemblyNode node)
        {
            // The node's record is found through its parent assembly, which must already be
            // paired, otherwise this first lookup throws.
            _assemblyDictionary[node.ParentAssembly].GetNodeData(node).SetLinkedNode(node);
            _nodesDictionary.Add(node, _assemblyDictionary[node.ParentAssembly].GetNodeData(node));
        }

        public void PairWithData(ToolActivator tool, int instanceIndex)
        {
            // The tool record is chosen by the activator's Type name. GetToolDataFromType appends
            // an empty record when none exists yet.
            GetToolDataFromType(tool.Type).Instances[instanceIndex].SetActivator(tool);
            _toolDictionary.Add(tool, GetToolDataFromType(tool.Type).Instances[instanceIndex]);
        }

        #endregion


        #region Create new data functions

        public PointCloud CreateNewPointCloudData(PointCloudObject pco)
        {
            PointCloud pointCloud = new PointCloud(pco.Id, pco.Name, pco.ReadOneLineInEveryX);
            // Unlike the other CreateNew* methods, this appends straight to the top-level
            // _pointClouds list. Call PointCloudAlreadyLoaded first to avoid two records sharing
            // an Id.
            _pointClouds.Add(pointCloud);
            _pointCloudDictionary.Add(pco, pointCloud);
            return pointCloud;
        }

        public Component CreateNewComponentData(GuidesComponent component, int modelsIndex)
        {
            // The model at modelsIndex creates and stores the record itself. This method only adds
            // the object lookup and the reverse model lookup, so GetSprite and GetName can reach
            // the model later.
            var newData = Models[modelsIndex].CreateNewComponentData(component);
            _componentDictionary.Add(component, newData);
            _modelFromComponent.Add(newData, Models[modelsIndex]);
            return newData;
        }

        public Assembly CreateNewAssemblyData(GuideAssembly assembly, int modelsIndex)
        {
            var newData = Models[modelsIndex].CreateNewAssemblyData(assembly);
            _assemblyDictionary.Add(assembly, newData);
            _modelFromAssembly.Add(newData, Models[modelsIndex]);
            return newData;
        }

        public AssemblyNode CreateNewAssemblyNodeData(GuideAssemblyNode assemblyNode)
        {
            // Both node and group creation go through the parent assembly's record, so the
            // assembly must be paired or created before its nodes and groups.
            var newData = _assemblyDictionary[assemblyNode.ParentAssembly].CreateNewNodeData(assemblyNode);
            _nodesDictionary.Add(assemblyNode, newData);
            return newData;
        }

        public NodeGroup CreateNewGroupData(AssemblyNodeGroup group)
        {
            var newData = _assemblyDictionary[group.ParentAssembly].CreateNewGroupData(group);
            _groupsDictionary.Add(group, newData);
            return newData;
        }

        public AnimatedModelData CreateNewAnimatedModelData(AnimatedModel model, int modelsIndex)
        {
            // No reverse model lookup is added for animated models. Their model is reached through
            // the record's ModelData, as in GetSprite and RemoveFromData.
            var newData = Models[modelsIndex].CreateNewAnimatedModelData(model, Models[modelsIndex]);
            _animatedModelDictionary.Add(model, newData);
            return newData;
        }

        public ShapeInstance CreateNewShapeData(GuideShape shapeObject, global::Tallafen.Guides.Shape shapeType)
        {
            // Shapes are grouped by type name. If a Shape record with shapeType.Name exists, it
            // gets a new instance; otherwise a new Shape is appended first. Example: the first
            // shape of a type creates the record and its instance, while a second shape of that
            // type only adds a second instance to it.
            if (ShapeExistsInData(shapeType.Name, out GuideData.Data.Shape shapeData))
            {
                var instanceData = shapeData.CreateNewShapeInstance(shapeObject);
                _shapeDictionary.Add(shapeObject, instanceData);
                return instanceData;
            }

            _shapes.Add(new GuideData.Data.Shape(
                shapeType.Name,
                shapeType.Sprite,
                shapeType.Type));

            shapeData = _shapes[_shapes.Count - 1];

            var newData = shapeData.CreateNewShapeInstance(shapeObject);
            _shapeDictionary.Add(shapeObject, newData);
            return newData;
        }

        public MediaInstance CreateNewMediaData(GuidesMediaItem media, int mediaIndex)
        {
            var newData = Media[mediaIndex].CreateMediaInstance(media);
            _mediaDictionary.Add(media, newData);
            return newData;
        }

        public ToolInstance CreateNewToolData(ToolActivator toolActivator, ActivatorType toolType)
        {
            // The instance is tied to the step StepTracker reports as current at call time.
            // GetActiveState later reports the activator as active only on that step.
            var newData = GetToolDataFromType(toolType).CreateNewToolInstance(toolActivator, _currentStepId);
            _toolDictionary.Add(toolActivator, newData);
            return newData;
        }

        #endregion


        public void RemoveFromData(GuidesObject guidesObject)
        {
            // Each case asks the owning record to drop the data and then removes the object's own
            // dictionary entry. Both steps use the indexer, so removing an object that is not
            // paired throws KeyNotFoundException.
            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.Component:
                    _componentDictionary[guidesObject.AsComponent].Model.RemoveComponentFromData(
                        _componentDictionary[guidesObject.AsComponent]);
                    _componentDictionary.Remove(guidesObject.AsComponent);
                    break;
                case GuideObjectType.Assembly:
                    _modelFromAssembly[_assemblyDictionary[guidesObject.AsAssembly]]
                        .RemoveAssemblyFromData(_assemblyDictionary[guidesObject.AsAssembly]);
                    _assemblyDictionary.Remove(guidesObject.AsAssembly);
                    break;
                case GuideObjectType.AssemblyNode:
                    _nodesDictionary[guidesObject.AsAssemblyNode].ParentAssembly.RemoveNodeData(
                        _nodesDictionary[guidesObject.AsAssemblyNode]);
                    _nodesDictionary.Remove(guidesObject.AsAssemblyNode);
                    break;
                case GuideObjectType.AssemblyNodeGroup:
                    _assemblyDictionary[guidesObject.AsGroup.ParentAssembly]
                        .RemoveGroupData(_groupsDictionary[guidesObject.AsGroup]);
                    _groupsDictionary.Remove(guidesObject.AsGroup);
                    break;
                case GuideObjectType.AnimatedModel:
                    _animatedModelDictionary[guidesObject.AsAnimatedModel].ModelData
                        .RemoveAnimatedModelFromData(_animatedModelDictionary[guidesObject.AsAnimatedModel]);
                    _animatedModelDictionary.Remove(guidesObject.AsAnimatedModel);
                    break;
                case GuideObjectType.Shape:
                    _shapeDictionary[guidesObject.AsShape].ParentShape
                        .RemoveShape(_shapeDictionary[guidesObject.AsShape]);
                    _shapeDictionary.Remove(guidesObject.AsShape);
                    break;
                case GuideObjectType.MediaItem:
                    _mediaDictionary[guidesObject.AsMedia].Media.RemoveMediaInstance(_mediaDictionary[guidesObject.AsMedia]);
                    _mediaDictionary.Remove(guidesObject.AsMedia);
                    break;
                case GuideObjectType.ToolActivator:
                    _toolDictionary[guidesObject.AsToolActivator].Tool
                        .RemoveToolInstance(_toolDictionary[guidesObject.AsToolActivator]);
                    _toolDictionary.Remove(guidesObject.AsToolActivator);
                    break;
                case GuideObjectType.PointCloud:
                    // Point clouds have no owning record, so their record is taken out of the
                    // top-level list itself.
                    _pointClouds.Remove(_pointCloudDictionary[guidesObject.AsPointCloud]);
                    _pointCloudDictionary.Remove(guidesObject.AsPointCloud);
                    break;
            }
        }

        public bool PointCloudAlreadyLoaded(Guid id)
        {
            // Compares against the Ids of paired scene objects, not the records in _pointClouds. A
            // point cloud read from the XML but not yet paired therefore reports false.
            foreach (var point in _pointCloudDictionary)
            {
                if (point.Key.Id == id)
                    return true;
            }

            return false;
        }


        #region Name, Sprite

        public void SetName(GuidesObject guidesObject, string name)
        {
            // Only components, nodes, groups and animated models can be renamed here. Calls for
            // any other type do nothing.
            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.Component:
                    _componentDictionary[guidesObject.AsComponent].SetName(name);
                    break;
                case GuideObjectType.AssemblyNode:
                    _nodesDictionary[guidesObject.AsAssemblyNode].SetName(name);
                    break;
                case GuideObjectType.AssemblyNodeGroup:
                    _groupsDictionary[guidesObject.AsGroup].SetGroupName(name);
                    break;
                case GuideObjectType.AnimatedModel:
                    _animatedModelDictionary[guidesObject.AsAnimatedModel].SetName(name);
                    break;
            }
        }

        public string GetName(GuidesObject guidesObject)
        {
            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.Component:
                    // An empty stored name is filled from the GameObject's name and saved, so the
                    // first call can change the data.
                    if (string.IsNullOrEmpty(_componentDictionary[guidesObject.AsComponent].Name))
                    {
                        SetName(guidesObject, guidesObject.gameObject.name);
                    }

                    return _componentDictionary[guidesObject.AsComponent].Name;
                case GuideObjectType.Assembly:
                    // Assemblies have no name of their own here: they report the name of the model
                    // that owns them.
                    return _modelFromAssembly[_assemblyDictionary[guidesObject.AsAssembly]].Name;
                case GuideObjectType.AssemblyNode:
                    return _nodesDictionary[guidesObject.AsAssemblyNode].Name;
                case GuideObjectType.AssemblyNodeGroup:
                    return _groupsDictionary[guidesObject.AsGroup].GroupName;
                case GuideObjectType.AnimatedModel:
                    return _animatedModelDictionary[guidesObject.AsAnimatedModel].Name;
                case GuideObjectType.MediaItem:
                    return _mediaDictionary[guidesObject.AsMedia].Media.Name;
                default:
                    // Shapes, tool activators and point clouds reach this branch and get an empty
                    // string along with a warning.
                    Debug.LogWarningFormat("GuideDataManager.GetName({0}) No name found for object {0}",
                        guidesObject.name);
                    return string.Empty;
            }
        }

        public Sprite GetSprite(GuidesObject guidesObject)
        {
            // Components and assemblies show their owning model's thumbnail, and animated models
            // go through their own ModelData. Every other type gets null.
            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.Component:
                    return _modelFromComponent[_componentDictionary[guidesObject.AsComponent]].Thumbnail;
                case GuideObjectType.Assembly:
                    return _modelFromAssembly[_assemblyDictionary[guidesObject.AsAssembly]].Thumbnail;
                case GuideObjectType.AnimatedModel:
                    return _animatedModelDictionary[guidesObject.AsAnimatedModel].ModelData.Thumbnail;
                default:
                    return null;
            }
        }

        #endregion

        #region Transform getters/setters

        public Vector3 GetPosition(GuidesObject guidesObject, Guid stepId)
        {
            // Step data is looked up by step id for every type except tool activators. Their
            // record holds a single StepData, so stepId is ignored for them. Assemblies and point
            // clouds fall through to Vector3.zero.
            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.Component:
                    return _componentDictionary[guidesObject.AsComponent].GetStepData(stepId).Position;
                case GuideObjectType.AssemblyNode:
                    return _nodesDictionary[guidesObject.AsAssemblyNode].GetStepData(stepId).Position;
                case GuideObjectType.AssemblyNodeGroup:
                    return _groupsDictionary[guidesObject.AsGroup].GetStepData(stepId).Position;
                case GuideObjectType.AnimatedModel:
                    return _animatedModelDictionary[guidesObject.AsAnimatedModel].GetStepData(stepId).Position;
                case GuideObjectType.Shape:
                    return _shapeDictionary[guidesObject.AsShape].GetStepData(stepId).Position;
                case GuideObjectType.ToolActivator:
                    return _toolDictionary[guidesObject.AsToolActivator].StepData.Position;
                case GuideObjectType.MediaItem:
                    return _mediaDictionary[guidesObject.AsMedia].GetStepData(stepId).Position;
                default:
                    return Vector3.zero;
            }
        }

        public void CopyCurrentPositionToGivenStep(GuidesObject guidesObject, Guid stepID, bool includeVisibility = true)
        {
            // Reads the live world position, Euler angles and active state from ActiveTransform.
            // Media items always save position, rotation, visibility and local scale together,
            // whatever includeVisibility says. Tool activators and point clouds are not written.
            Vector3 position = guidesObject.ActiveTransform.position;
            Vector3 rotation = guidesObject.ActiveTransform.eulerAngles;
            bool isActive = guidesObject.IsCurrentlyActive;
            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.Component:
                    _componentDictionary[guidesObject.AsComponent].GetStepData(stepID).UpdatePosition(position, rotation);
                    if (includeVisibility) _componentDictionary[guidesObject.AsComponent].GetStepData(stepID).UpdateVisibility(isActive);
                    break;
                case GuideObjectType.AssemblyNode:
                    _nodesDictionary[guidesObject.AsAssemblyNode].GetStepData(stepID).UpdatePosition(position, rotation);
                    if (includeVisibility) _nodesDictionary[guidesObject.AsAssemblyNode].GetStepData(stepID).UpdateVisibility(isActive);
                    break;
                case GuideObjectType.AssemblyNodeGroup:
                    _groupsDictionary[guidesObject.AsGroup].GetStepData(stepID).UpdatePosition(position, rotation);
                    if (includeVisibility) _groupsDictionary[guidesObject.AsGroup].GetStepData(stepID).UpdateVisibility(isActive);
                    break;
                case GuideObjectType.AnimatedModel:
                    _animatedModelDictionary[guidesObject.AsAnimatedModel].GetStepData(stepID).UpdatePosition(position, rotation);
                    if (includeVisibility) _animatedModelDictionary[guidesObject.AsAnimatedModel].GetStepData(stepID).UpdateVisibility(isActive);
                    break;
                case GuideObjectType.Shape:
                    _shapeDictionary[guidesObject.AsShape].GetStepData(stepID).UpdatePosition(position, rotation);
                    if (includeVisibility) _shapeDictionary[guidesObject.AsShape].GetStepData(stepID).UpdateVisibility(isActive);
                    break;
                case GuideObjectType.MediaItem:
                    _mediaDictionary[guidesObject.AsMedia].GetStepData(stepID).SaveStepData(position, rotation, isActive, guidesObject.ActiveTransform.localScale);
                    break;
            }
        }

        public Vector3 GetRotation(GuidesObject guidesObject, Guid stepId)
        {
            // Returns stored Euler angles. Media items, assemblies and point clouds fall through
            // to Vector3.zero.
            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.Component:
                    return _componentDictionary[guidesObject.AsComponent].GetStepData(stepId).Rotation;
                case GuideObjectType.AssemblyNode:
                    return _nodesDictionary[guidesObject.AsAssemblyNode].GetStepData(stepId).Rotation;
                case GuideObjectType.AssemblyNodeGroup:
                    return _groupsDictionary[guidesObject.AsGroup].GetStepData(stepId).Rotation;
                case GuideObjectType.AnimatedModel:
                    return _animatedModelDictionary[guidesObject.AsAnimatedModel].GetStepData(stepId).Rotation;
                case GuideObjectType.Shape:
                    return _shapeDictionary[guidesObject.AsShape].GetStepData(stepId).Rotation;
                case GuideObjectType.ToolActivator:
                    return _toolDictionary[guidesObject.AsToolActivator].StepData.Rotation;
                default:
                    return Vector3.zero;
            }
        }

        public Vector3 GetCADPosition(GuidesObject guidesObject)
        {
            // For assembly nodes, the assembled local pose stands in for a CAD pose. All other
            // types give Vector3.zero.
            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.Component:
                    return _componentDictionary[guidesObject.AsComponent].CADPosition;
                case GuideObjectType.AssemblyNode:
                    return _nodesDictionary[guidesObject.AsAssemblyNode].AssembledPosition;
                default:
                    return Vector3.zero;
            }
        }

        public Vector3 GetCADRotation(GuidesObject guidesObject)
        {
            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.Component:
                    return _componentDictionary[guidesObject.AsComponent].CADRotation;
                case GuideObjectType.AssemblyNode:
                    return _nodesDictionary[guidesObject.AsAssemblyNode].AssembledRotation;
                default:
                    return Vector3.zero;
            }
        }

        public void SaveCADPositionValues(GuidesObject guidesObject, Vector3 position, Vector3 eulerAngles)
        {
            // Only components store a CAD pose. Calls for any other type do nothing.
            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.Component:
                    _componentDictionary[guidesObject.AsComponent].SetCADPositionValues(position, eulerAngles);
                    break;
            }
        }

        public bool IsLoadedInCADPosition(GuidesObject guidesObject)
        {
            // A zero CADPosition is the marker for a pose that has not been saved. Any component
            // whose stored CADPosition equals Vector3.zero reports false, and non-components
            // always do.
            return guidesObject.ObjectType == GuideObjectType.Component &&
                   _componentDictionary[guidesObject.AsComponent].CADPosition != Vector3.zero;
        }

        public Vector3 GetScale(GuidesObject guidesObject, Guid stepId)
        {
            // Only shapes and media items store a scale. Other types get Vector3.zero, not
            // Vector3.one.
            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.Shape:
                    return _shapeDictionary[guidesObject.AsShape].GetStepData(stepId).Scale;
                case GuideObjectType.MediaItem:
                    return _mediaDictionary[guidesObject.AsMedia].GetStepData(stepId).Scale;
                default:
                    return Vector3.zero;
            }
        }

        public Vector3 GetAssembledLocalPosition(GuideAssemblyNode node)
        {
            return _nodesDictionary[node].AssembledPosition;
        }

        public Vector3 GetAssembledLocalRotation(GuideAssemblyNode node)
        {
            return _nodesDictionary[node].AssembledRotation;
        }

        #endregion


        #region Visibility

        public bool GetActiveState(GuidesObject guidesObject, Guid stepId)
        {
            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.Component:
                    return _componentDictionary[guidesObject.AsComponent].GetStepData(stepId).IsVisible;
                case GuideObjectType.AssemblyNode:
                    return _nodesDictionary[guidesObject.AsAssemblyNode].GetStepData(stepId).IsVisible;
                case GuideObjectType.AssemblyNodeGroup:
                    return _groupsDictionary[guidesObject.AsGroup].GetStepData(stepId).IsVisible;
                case GuideObjectType.AnimatedModel:
                    return _animatedModelDictionary[guidesObject.AsAnimatedModel].GetStepData(stepId).IsVisible;
                case GuideObjectType.Shape:
                    return _shapeDictionary[guidesObject.AsShape].GetStepData(stepId).IsVisible;
                case GuideObjectType.ToolActivator:
                    // A tool activator is active only on the single step its instance was created
                    // for, and inactive on every other step.
                    return _toolDictionary[guidesObject.AsToolActivator].StepData.StepId == stepId;
                case GuideObjectType.MediaItem:
                    return _mediaDictionary[guidesObject.AsMedia].GetStepData(stepId).IsVisible;
                default:
                    return false;
            }
        }

        public void SetVisibilityStateOnStep(GuidesObject guidesObject, bool isVisible, Guid stepID)
        {
            // Tool activators are not handled, since their active step is fixed when they are
            // created.
            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.Component:
                    _componentDictionary[guidesObject.AsComponent].GetStepData(stepID).SetVisibilityState(isVisible);
                    break;
                case GuideObjectType.AssemblyNode:
                    _nodesDictionary[guidesObject.AsAssemblyNode].GetStepData(stepID).SetVisibilityState(isVisible);
                    break;
                case GuideObjectType.AssemblyNodeGroup:
                    _groupsDictionary[guidesObject.AsGroup].GetStepData(stepID).SetVisibilityState(isVisible);
                    break;
                case GuideObjectType.AnimatedModel:
                    _animatedModelDictionary[guidesObject.AsAnimatedModel].GetStepData(stepID)
                        .SetVisibilityState(isVisible);
                    break;
                case GuideObjectType.Shape:
                    _shapeDictionary[guidesObject.AsShape].GetStepData(stepID).SetVisibilityState(isVisible);
                    break;
                case GuideObjectType.MediaItem:
                    _mediaDictionary[guidesObject.AsMedia].GetStepData(stepID).SetVisibilityState(isVisible);
                    break;
            }
        }

        #endregion

        #region Assembly functions

        public ReadOnlyCollection<AssemblyNode> GetNodes(GuideAssembly assembly)
        {
            // Returns the assembly record's own read-only collection, so later node changes show
            // through it.
            return _assemblyDictionary[assembly].Nodes;
        }

        public ReadOnlyCollection<GuideData.Data.NodeGroup> GetNodeGroups(GuideAssembly assembly)
        {
            return _assemblyDictionary[assembly].NodeGroups;
        }

        public Guid GetFirstActiveStepOfAssemblyNode(GuideAssemblyNode node)
        {
            return _nodesDictionary[node].GetFirstActiveStep();
        }

        public void AddNodeToGroup(GuideAssemblyNode node, AssemblyNodeGroup group)
        {
            // Group membership is stored as node reference strings, not node objects, so the node
            // is identified by its CADNode's NodeRefString.
            _groupsDictionary[group].AddNodeToNodeGroup(node.CADNode.NodeRefString);
        }

        public void RemoveNodeFromGroup(GuideAssemblyNode node, AssemblyNodeGroup group)
        {
            _groupsDictionary[group].RemoveNodeFromGroup(node.CADNode.NodeRefString);
        }

        public void SetAssembledState(GuidesObject obj, Guid stepId, bool isAssembled)
        {
            // A top node is always stored as not assembled, whatever isAssembled says. Marking any
            // other node, or a group, as assembled clears that step's ghosts before setting the
            // flag. Marking it as not assembled leaves the ghosts in place.
            switch (obj.ObjectType)
            {
                case GuideObjectType.AssemblyNode:
                    if (obj.AsAssemblyNode.IsTopNode)
                    {
                        _nodesDictionary[obj.AsAssemblyNode]
                            .GetStepData(stepId).SetAssembledState(false);
                    }
                    else if (isAssembled)
                    {
                        _nodesDictionary[obj.AsAssemblyNode]
                            .GetStepData(stepId).ClearGhosts();
                        _nodesDictionary[obj.AsAssemblyNode]
                            .GetStepData(stepId).SetAssembledState(isAssembled);
                    }
                    else
                    {
                        _nodesDictionary[obj.AsAssemblyNode]
                            .GetStepData(stepId).SetAssembledState(isAssembled);
                    }

                    break;

                case GuideObjectType.AssemblyNodeGroup:
                    if (isAssembled)
                    {
                        _groupsDictionary[obj.AsGroup]
                            .GetStepData(stepId).ClearGhosts();
                        _groupsDictionary[obj.AsGroup]
                            .GetStepData(stepId).SetAssembledState(isAssembled);

                    }
                    else
                    {
                        _groupsDictionary[obj.AsGroup]
                            .GetStepData(stepId).SetAssembledState(isAssembled);

                    }

                    break;
            }
        }

        public bool GetAssembledState(GuidesObject obj, Guid stepId)
        {
            switch (obj.ObjectType)
            {
                case GuideObjectType.AssemblyNode:
                    // Top nodes answer false without any lookup, matching SetAssembledState, which
                    // never stores true for them.
                    if (obj.AsAssemblyNode.IsTopNode)
                    {
                        return false;
                    }

                    return _nodesDictionary[obj.AsAssemblyNode].GetStepData(stepId).IsAssembled;
                case GuideObjectType.AssemblyNodeGroup:
                    return _groupsDictionary[obj.AsGroup].GetStepData(stepId).IsAssembled;
                default:
                    return false;
            }
        }

        public void CopyAssembledStateToFutureSteps(GuidesObject obj, bool isAssembled)
        {
            switch (obj.ObjectType)
            {
                case GuideObjectType.AssemblyNode:
                    // The steps come from StepTracker at call time rather than from a step passed
                    // in, so the result depends on where the tracker currently is.
                    foreach (var step in StepTracker.Instance.FutureSteps)
                    {
                        _nodesDictionary[obj.AsAssemblyNode]
                            .GetStepData(step).SetAssembledState(isAssembled);
                    }

                    break;

                case GuideObjectType.AssemblyNodeGroup:
                    foreach (var step in StepTracker.Instance.FutureSteps)
                    {
                        _groupsDictionary[obj.AsGroup]
                            .GetStepData(step).SetAssembledState(isAssembled);
                    }

                    break;
            }
        }

        public void CopyAssembledStateToPreviousSteps(GuidesObject obj, bool isAssembled)
        {
            switch (obj.ObjectType)
            {
                case GuideObjectType.AssemblyNode:
                    // Uses StepTracker's PreviousSteps list at call time, so which steps change
                    // depends on the tracker's current step.
                    foreach (var step in StepTracker.Instance.PreviousSteps)
                    {
                        _nodesDictionary[obj.AsAssemblyNode]
                            .GetStepData(step).SetAssembledState(isAssembled);
                    }

                    break;

                case GuideObjectType.AssemblyNodeGroup:
                    foreach (var step in StepTracker.Instance.PreviousSteps)
                    {
                        _groupsDictionary[obj.AsGroup]
                            .GetStepData(step).SetAssembledState(isAssembled);
                    }

                    break;
            }
        }

        #endregion


        #region Animation functions

        public void SetHideScenerySettingForAnimations(AnimatedModel animModel, bool hideScenery)
        {
            // Unlike most lookups here, a missing object only logs an error instead of throwing.
            if (_animatedModelDictionary.ContainsKey(animModel))
            {
                _animatedModelDictionary[animModel].SetHideScenerySetting(hideScenery);
            }
            else
            {
                Debug.LogErrorFormat("'{0}' could not be found in the guide data - this shouldn't happen",
                    animModel.Name);
            }
        }

        public bool GetHideScenerySettingForAnimations(AnimatedModel animModel)
        {
            if (_animatedModelDictionary.ContainsKey(animModel))
            {
                return _animatedModelDictionary[animModel].HideScenery;
            }
            else
            {
                Debug.LogErrorFormat("'{0}' could not be found in the guide data - this shouldn't happen",
                    animModel.Name);
                return false;
            }
        }

        #endregion


        #region Ghost functions

        public int GetNumberOfGhosts(GhostParent parent, Guid stepId)
        {
            // Types other than components, nodes and groups have no ghosts and give 0.
            switch (parent.ObjectType)
            {
                case GuideObjectType.Component:
                    return _componentDictionary[parent.AsComponent].GetStepData(stepId).GhostData.Count;
                case GuideObjectType.AssemblyNode:
                    return _nodesDictionary[parent.AsAssemblyNode].GetStepData(stepId).GhostData.Count;
                case GuideObjectType.AssemblyNodeGroup:
                    return _groupsDictionary[parent.AsGroup].GetStepData(stepId).GhostData.Count;
                default:
                    return 0;
            }
        }

        public void SendGhostData(GhostParent parent, GuidesGhost ghost, Guid stepId, int ghostIndex)
        {
            // ghostIndex must be below GetNumberOfGhosts for the same parent and step, otherwise
            // the list indexer throws. Other parent types leave the ghost untouched.
            GhostData data;

            switch (parent.ObjectType)
            {
                case GuideObjectType.Component:
                    data = _componentDictionary[parent.AsComponent].GetStepData(stepId).GhostData[ghostIndex];
                    ghost.ShowFromData(data.Position, data.Rotation, data.IsRequired, data.Type, data.SnapEvent, data.HasLinkedActivator, data.LinkedToolActivatorId);
                    break;
                case GuideObjectType.AssemblyNode:
                    data = _nodesDictionary[parent.AsAssemblyNode].GetStepData(stepId).GhostData[ghostIndex];
                    ghost.ShowFromData(data.Position, data.Rotation, data.IsRequired, data.Type, data.SnapEvent, data.HasLinkedActivator, data.LinkedToolActivatorId);
                    break;
                case GuideObjectType.AssemblyNodeGroup:
                    data = _groupsDictionary[parent.AsGroup].GetStepData(stepId).GhostData[ghostIndex];
                    ghost.ShowFromData(data.Position, data.Rotation, data.IsRequired, data.Type, data.SnapEvent, data.HasLinkedActivator, data.LinkedToolActivatorId);
                    break;
            }
        }

        public void CopyGhostPosition(GhostParent parent)
        {
            // Stores the last ghost's pose as the parent's position on the next step.
            var nextStepId = StepTracker.Instance.NextStepId;
            // The pose is taken from parent.LastGhost, so the parent needs a last ghost. The
            // target step is StepTracker's NextStepId at call time.
            Vector3 position = parent.LastGhost.ActiveTransform.position;
            Vector3 rotation = parent.LastGhost.ActiveTransform.eulerAngles;
            switch (parent.ObjectType)
            {
                case (GuideObjectType.Component):
                    _componentDictionary[parent.AsComponent].GetStepData(nextStepId)
                        .SaveStepData(parent, position, rotation);
                    break;
                case (GuideObjectType.AssemblyNode):
                    _nodesDictionary[parent.AsAssemblyNode].GetStepData(nextStepId)
                        .SaveStepData(parent, position, rotation);
                    break;
                case (GuideObjectType.AssemblyNodeGroup):
                    _groupsDictionary[parent.AsGroup].GetStepData(nextStepId)
                        .SaveStepData(parent, position, rotation);
                    break;
            }
        }

        /// <summary>
        /// Adds a ghost at the parent's current position on the previous step.
        /// </summary>
        public void AddGhostOnPreviousStep(GhostParent parent)
        {
            // Uses the parent's live pose and StepTracker's PreviousStepId. The ghost is always of
            // type Normal, and parent types other than components, nodes and groups add nothing.
            var previousStepId = StepTracker.Instance.PreviousStepId;
            Vector3 position = parent.ActiveTransform.position;
            Vector3 rotation = parent.ActiveTransform.eulerAngles;
            switch (parent.ObjectType)
            {
                case (GuideObjectType.Component):
                    _componentDictionary[parent.AsComponent].GetStepData(previousStepId)
                        .AddGhostData(position, rotation, GhostType.Normal, true);
                    break;
                case (GuideObjectType.AssemblyNode):
                    _nodesDictionary[parent.AsAssemblyNode].GetStepData(previousStepId).AddGhostData(position, rotation, GhostType.Normal, true);
                    break;
                case (GuideObjectType.AssemblyNodeGroup):
                    _groupsDictionary[parent.AsGroup].GetStepData(previousStepId).AddGhostData(position, rotation, GhostType.Normal, true);

                    break;
            }
        }

        #endregion


        #region Media Functions

        public Guid GetMediaId(GuidesMediaItem media)
        {
            return _mediaDictionary[media].Media.Id;
        }

        public bool MediaIsImage(GuidesMediaItem media)
        {
            return _mediaDictionary[media].Media.IsImage;
        }

        public bool MediaIsImage(int mediaIndex)
        {
            return Media[mediaIndex].IsImage;
        }
        public bool MediaIsVideo(GuidesMediaItem media) { return _mediaDictionary[media].Media.IsVideo; }

        public Guid GetMediaId(int mediaIndex)
        {
            return Media[mediaIndex].Id;
        }

        /// <summary>
        /// Returns the same value as GetMediaId(GuidesMediaItem).
        /// </summary>
        public Guid GetMediaIdFromMediaItem(GuidesMediaItem media)
        {
            return _mediaDictionary[media].Media.Id;
        }

        public string GetMediaName(GuidesMediaItem media)
        {
            return _mediaDictionary[media].Media.Name;
        }

        public string GetMediaName(int mediaIndex)
        {
            return Media[mediaIndex].Name;
        }

        public bool MediaExistsOnServer(int mediaIndex)
        {
            // InitialiseMediaImageSprites sets this to false when an image item's file could not
            // be retrieved.
            return Media[mediaIndex].FoundOnServer;
        }

        #endregion

        #region ToolActivator Functions

        public Guid GetToolId(ToolActivator activator)
        {
            return _toolDictionary[activator].Id;
        }

        public ToolActivator GetToolActivatorById(Guid toolActivatorId)
        {
            // A linear scan over the paired activators. On a miss it logs an error and returns
            // null, so callers must check the result.
            foreach (var tool in _toolDictionary)
            {
                if (tool.Key.Id == toolActivatorId)
                    return tool.Key;
            }

            Debug.LogErrorFormat("Tool activator with ID {0} not found in dictionary!", toolActivatorId);
            return null;
        }

        #endregion

        #region Safety Functions

        public bool GetGloveRequiredValue(GuidesObject guidesObject, Guid stepId)
        {
            // The glove setting belongs to the whole object, not to a step: stepId is not used.
            // Types other than components and nodes give false.
            if (guidesObject.ObjectType == GuideObjectType.Component)
            {
                return _componentDictionary[guidesObject.AsComponent].RequiresGlove;
            }

            if (guidesObject.ObjectType == GuideObjectType.AssemblyNode)
            {
                return _nodesDictionary[guidesObject.AsAssemblyNode].RequiresGlove;
            }

            return false;
        }

        public void SetGloveRequiredValue(GuidesObject guidesObject, bool gloveRequired)
        {
            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.Component:
                    _componentDictionary[guidesObject.AsComponent].SetGloveRequired(gloveRequired);
                    break;
                case GuideObjectType.AssemblyNode:
                    _nodesDictionary[guidesObject.AsAssemblyNode].SetGloveRequired(gloveRequired);
                    break;
            }
        }

        #endregion

        #region Shape Functions

        public GuideData.Data.Shape GetShapeByName(string name)
        {
            // Returns the first shape with that exact, case-sensitive name. If none matches, it
            // logs an error and returns null.
            foreach (var shape in Shapes)
            {
                if (shape.Name == name)
                {
                    return shape;
                }
            }

            Debug.LogErrorFormat("Shape '{0}' not found in the data!", name);

            return null;
        }

        public bool ShapeHasLabel(GuideShape shape)
        {
            // Checks for pairing first, so an unpaired shape gives false instead of throwing.
            return _shapeDictionary.ContainsKey(shape) && !string.IsNullOrEmpty(_shapeDictionary[shape].Label);
        }

        public string GetShapeLabel(GuideShape shape)
        {
            return _shapeDictionary[shape].Label;
        }

        public void SetShapeLabel(GuideShape shape, string text)
        {
            _shapeDictionary[shape].SetLabel(text);
        }

        public void SetShapeAnimationType(GuideShape shape, ShapeAnimationType animationType)
        {
            _shapeDictionary[shape].SetShapeAnimationType(animationType);
        }

        public void SetShapeHandType(HandShape handShape, HandType type)
        {
            // HandShape is used directly as a key of the GuideShape dictionary, so the hand shape
            // must have been paired like any other shape.
            _shapeDictionary[handShape].SetHandType(type);
        }


        public ShapeAnimationType GetShapeAnimationType(GuideShape shape)
        {
            return _shapeDictionary[shape].AnimationType;
        }

        public HandType GetShapeHandType(HandShape handShape)
        {
            // The hand type is recovered from the stored animation type by enum name. If
            // AnimationType's name also exists in HandType it is parsed across; otherwise OpenHand
            // is returned.
            if (System.Enum.IsDefined(typeof(HandType), _shapeDictionary[handShape].AnimationType.ToString()))
            {
                return (HandType) System.Enum.Parse(typeof(HandType), _shapeDictionary[handShape].AnimationType.ToString());
            }
            else
            {
                return HandType.OpenHand;
            }
        }

        public Color GetShapeColor(GuideShape shape)
        {
            return _shapeDictionary[shape].Color;
        }

        public void SetShapeColor(GuideShape shape, Color color)
        {
            _shapeDictionary[shape].SetColor(color);
        }

        public int GetShapeBlendState(ArrowShape arrowShape)
        {
            return _shapeDictionary[arrowShape].BlendState;
        }

        public void SetShapeBlendState(ArrowShape arrowShape, int blendState)
        {
            _shapeDictionary[arrowShape].SetBlendState(blendState);
        }
        #endregion
        

        public void SaveAllObjectsOnCurrentStep()
        {
            // Calls each object's SaveData with the current step id. Assemblies and point clouds
            // are not in AllObjects, so they are not saved here.
            foreach (var obj in AllObjects)
            {
                obj.SaveData(_currentStepId);
            }
        }

        public void SaveGuideObjectDataOnStep(GuidesObject guidesObject, Guid stepId,
            Vector3 position, Vector3 eulerAngles)
        {
            // Before saving, each record's name is refreshed from the scene object. Only
            // components, nodes and groups use the position and eulerAngles arguments; the other
            // types save from the object itself. Tool activators write their single StepData and
            // ignore stepId.
            switch (guidesObject.ObjectType)
            {
                case (GuideObjectType.Component):
                    _componentDictionary[guidesObject.AsComponent].SetName(guidesObject.AsComponent.Name);
                    _componentDictionary[guidesObject.AsComponent].GetStepData(stepId).SaveStepData(
                        guidesObject.AsComponent,
                        position,
                        eulerAngles);
                    break;
                case (GuideObjectType.AssemblyNode):
                    _nodesDictionary[guidesObject.AsAssemblyNode].SetName(guidesObject.Name);
                    _nodesDictionary[guidesObject.AsAssemblyNode]
                        .GetStepData(stepId).SaveStepData(guidesObject.AsAssemblyNode, position, eulerAngles);
                    break;
                case (GuideObjectType.AssemblyNodeGroup):
                    _groupsDictionary[guidesObject.AsGroup].SetGroupName(guidesObject.AsGroup.Name);
                    _groupsDictionary[guidesObject.AsGroup]
                        .GetStepData(stepId).SaveStepData(guidesObject.AsGroup, position, eulerAngles);
                    break;
                case (GuideObjectType.AnimatedModel):
                    _animatedModelDictionary[guidesObject.AsAnimatedModel].SetName(guidesObject.Name);
                    _animatedModelDictionary[guidesObject.AsAnimatedModel].GetStepData(stepId)
                        .SaveStepData(guidesObject.AsAnimatedModel);
                    break;
                case (GuideObjectType.Shape):
                    _shapeDictionary[guidesObject.AsShape].GetStepData(stepId)
                        .SaveStepData(guidesObject.AsShape);
                    break;
                case (GuideObjectType.ToolActivator):
                    _toolDictionary[guidesObject.AsToolActivator].StepData
                        .SaveStepData(guidesObject.AsToolActivator);
                    break;
                case (GuideObjectType.MediaItem):
                    _mediaDictionary[guidesObject.AsMedia].GetStepData(stepId)
                        .SaveStepData(guidesObject.AsMedia);
                    break;
            }
        }


        #region Locking Functions

        public bool GetLockValue(GuidesComponent component, Guid stepId)
        {
            // Lock state is stored per step and can only be read for components and shapes; only
            // components can have it set.
            return _componentDictionary[component].GetStepData(stepId).IsLocked;
        }

        public bool GetLockValue(GuideShape shape, Guid stepId)
        {
            return _shapeDictionary[shape].GetStepData(stepId).IsLocked;
        }

        public void SetLockValueOnStep(GuidesComponent component, bool lockValue, Guid stepId)
        {
            _componentDictionary[component].GetStepData(stepId).SetLock(lockValue);
        }

        #endregion

        #region Selection Required Functions

        public void SetSelectionRequired(GuidesObject guidesObject, Guid stepId, bool selectionRequired)
        {
            // Objects that do not implement IGuideSelectable are ignored without any message, as
            // are selectable types other than the three handled below.
            if (guidesObject is IGuideSelectable)
            {
                switch (guidesObject.ObjectType)
                {
                    case GuideObjectType.Component:
                        _componentDictionary[guidesObject.AsComponent].GetStepData(stepId)
                            .SetSelectionRequirement(selectionRequired);
                        break;
                    case GuideObjectType.AssemblyNode:
                        _nodesDictionary[guidesObject.AsAssemblyNode].GetStepData(stepId)
                            .SetSelectionRequirement(selectionRequired);
                        break;
                    case GuideObjectType.AssemblyNodeGroup:
                        _groupsDictionary[guidesObject.AsGroup].GetStepData(stepId)
                            .SetSelectionRequirement(selectionRequired);
                        break;
                }
            }
        }

        public bool GetSelectionRequiredValue(GuidesObject guidesObject, Guid stepId)
        {
            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.Component:
                    return _componentDictionary[guidesObject.AsComponent].GetStepData(stepId)
                        .HasSelectionRequirement;
                case GuideObjectType.AssemblyNode:
                    return _nodesDictionary[guidesObject.AsAssemblyNode].GetStepData(stepId).HasSelectionRequirement;
                case GuideObjectType.AssemblyNodeGroup:
                    return _groupsDictionary[guidesObject.AsGroup].GetStepData(stepId).HasSelectionRequirement;
                default:
                    // Any type other than components, nodes and groups logs a warning and gives
                    // false.
                    Debug.LogWarningFormat(
                        "Guide object type '{0}' not handled in DataManager.GetSelectionRequiredValue",
                        guidesObject.ObjectType.ToString());
                    return false;
            }
        }

        #endregion

        #region Link Automovers Functions

        public void SetLinkAutomoversState(GuideAssemblyNode node, Guid stepId, bool link)
        {
            _nodesDictionary[node].GetStepData(stepId).SetLinkAutomoversState(link);
        }

        public bool GetLinkAutomoversState(GuideAssemblyNode node, Guid stepId)
        {
            return _nodesDictionary[node].GetStepData(stepId).LinkAutomovers;
        }

        #endregion


        #region Label stuff

        public bool LabelShouldBeShowing(GuidesObject guidesObject, Guid stepId)
        {
            // The result is true as soon as any step StepTracker returns for stepId has a
            // selection requirement on this object. An empty list, or a type other than
            // components, nodes and groups, gives false.
            var prevSteps = StepTracker.Instance.GetPreviousStepsInTask(stepId);
            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.Component:
                    foreach (var step in prevSteps)
                    {
                        if(_componentDictionary[guidesObject.AsComponent].GetStepData(step).HasSelectionRequirement) return true;
                    }
                    break;
                case GuideObjectType.AssemblyNode:
                    foreach (var step in prevSteps)
                    {
                        if(_nodesDictionary[guidesObject.AsAssemblyNode].GetStepData(step).HasSelectionRequirement) return true;
                    }
                    break;
                case GuideObjectType.AssemblyNodeGroup:
                    foreach (var step in prevSteps)
                    {
                        if(_groupsDictionary[guidesObject.AsGroup].GetStepData(step).HasSelectionRequirement) return true;
                    }
                    break;
            }

            return false;
        }

        #endregion


        #region Constraints

        public void SaveConstraints(GuidesObject guidesObject)
        {
            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.Component:
                    // The constraints are wrapped in a new Constraints record built from the
                    // object's CompInstance at call time.
                    _componentDictionary[guidesObject.AsComponent].SaveConstraints(
                        new global::Tallafen.Guides.GuideData.Data.Constraints(guidesObject.CompInstance.Constraints));
                    break;
                case GuideObjectType.AssemblyNode:
                    _nodesDictionary[guidesObject.AsAssemblyNode].SaveConstraints(
                        new global::Tallafen.Guides.GuideData.Data.Constraints(
                            guidesObject.CompInstance.Constraints));
                    break;
            }
        }

        public TransformConstraints GetConstraints(GuidesObject guidesObject)
        {
            // Returns null when no constraints were saved, and for every type other than
            // components and nodes.
            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.Component:
                    if (_componentDictionary[guidesObject.AsComponent].Constraints != null)
                    {
                        return _componentDictionary[guidesObject.AsComponent].Constraints.GetConstraints();
                    }

                    break;
                case GuideObjectType.AssemblyNode:
                    if (_nodesDictionary[guidesObject.AsAssemblyNode].Constraints != null)
                    {
                        return _nodesDictionary[guidesObject.AsAssemblyNode].Constraints.GetConstraints();
                    }

                    break;
            }

            return null;
        }

        #endregion

        #region Comment functions

        public void AddComment(global::System.Guid stepId, GuideCommentType type, string text, byte[] picture = null)
        {
            // The comment's id comes from the Comment constructor, and the record is stored only
            // under that id. Author and date are not passed in here.
            var comment = new global::Tallafen.Guides.GuideData.Data.Comment(stepId, type, text, picture);
            _commentDictionary.Add(comment.CommentId, comment);
        }

        public GuideCommentType GetCommentType(global::System.Guid commentId)
        {
            return _commentDictionary[commentId].Type;
        }


        public global::System.Guid GetCommentStepId(global::System.Guid commentId)
        {
            return _commentDictionary[commentId].StepId;
        }

        public string GetCommentAuthor(global::System.Guid commentId)
        {
            return _commentDictionary[commentId].Author;
        }

        public byte[] GetCommentPicture(global::System.Guid commentId)
        {
            return _commentDictionary[commentId].CommentPicture;
        }

        public string GetCommentText(global::System.Guid commentId)
        {
            return _commentDictionary[commentId].CommentText;
        }

        public DateTime GetCommentDate(global::System.Guid commentId)
        {
            return _commentDictionary[commentId].Date;
        }

        public void DeleteComment(global::System.Guid commentId)
        {
            // Deleting an unknown id does nothing, so repeated deletes are harmless.
            if (_commentDictionary.ContainsKey(commentId))
            {
                _commentDictionary.Remove(commentId);
            }
        }

        #endregion

        #region Playback functions

        public bool PlaybackPositionSet(Guid stepId)
        {
            return _playbackDictionary.ContainsKey(stepId);
        }

        public Vector3 GetPlaybackPosition(Guid stepId)
        {
            return _playbackDictionary[stepId].Position;
        }

        public Vector3 GetPlaybackRotation(Guid stepId)
        {
            return _playbackDictionary[stepId].Rotation;
        }

        public void SetPlaybackPosition(Guid stepId, Vector3 position, Vector3 eulerAngles)
        {
            // An existing position is updated in place. Otherwise a new one is appended to the
            // list and registered in the dictionary together, which keeps the count that
            // IsPlaybackAvailable compares.
            if (PlaybackPositionSet(stepId))
            {
                _playbackDictionary[stepId].UpdatePlaybackPosition(position, eulerAngles);
            }
            else
            {
                _playbackPositions.Add(
                    new GuideData.Data.PlaybackPosition(stepId, position, eulerAngles));
                _playbackDictionary.Add(stepId, _playbackPositions[_playbackPositions.Count - 1]);
            }
        }

        #endregion


        #region Utilities

        public Guid StepIdFromStepRef(string stepRef)
        {
            // Expects "taskIndex,stepIndex" with zero-based numbers; for example, "1,2" is the
            // third step of the second task. Non-numeric parts make int.Parse throw
            // FormatException, and a string without a comma throws IndexOutOfRangeException.
            var location = stepRef.Split(',');
            var taskIndex = int.Parse(location[0]);
            var stepIndex = int.Parse(location[1]);

            // Only the step index is range-checked. A step index past the task's last step logs an
            // error and returns Guid.Empty.
            if (stepIndex > _tasks[taskIndex].Steps.Count - 1)
            {
                Debug.LogError("Step index doesn't exist!");
                return Guid.Empty;
            }

            return _tasks[taskIndex].Steps[stepIndex].StepID;
        }

        

        #endregion


        /// <summary>
        /// Remove the "01-" prefix from the node refStrings in the assembly passed in, all without the '-' straight after.<para/>
        /// Older guides stored refStrings in the format "01-E-03-03".
        /// </summary>
        public void FixOutdatedNodeRefs(GuideAssembly assembly)
        {
            // Drops the first two characters of every node's ChildRef; for example, "01-E-03-03"
            // becomes "-E-03-03". Each call strips two more characters, and a ChildRef shorter
            // than two characters makes Substring throw.
            foreach (var assemblyNode in _assemblyDictionary[assembly].Nodes)
            {
                string childRef = assemblyNode.ChildRef.Substring(2);
                assemblyNode.SetNodeRef(childRef);
            }
        }

        #region Initialisation method for loaded guide.  Uses FileCacheManager to retrieve OBJ models in text as embedded data.

        private void InitialiseCADFileLinkages()
        {
            Debug.LogWarning("Initialising CADFile linkages for Models in guide");
            if (Models == null)
            {
                return;
            }

            // Each model's CADFile is looked up in FileCacheManager by model Id. A miss logs an
            // error and leaves that model without a CADFile, and the loop goes on to the next
            // model.
            var fileCacheManager = Managers.Get<FileCacheManager>();
            foreach (Model model in Models)
            {
                // Create/load a CADFile from its Id key
                var CADFile = fileCacheManager.GetModel(model.Id, true);
                if (CADFile != null)
                {
                    model.SetCADFile(CADFile);
                }
                else
                {
                    Debug.LogError("Failed to find CADFile in models listing with Id = " + model.Id);
                }
            }
        }

        #endregion

        #region Initialisation method for loaded guide.  Uses FileCacheManager to retrieve Media items as embedded data.

        public void InitialiseMediaImageSprites()
        {
            Debug.LogWarning("Initialising Image Sprites for Media items in guide");
            foreach (GuideData.Data.Media mediaData in Media)
            {
                // Only image media get a sprite here, and other media are skipped.
                // RequestGuideMedia returns a local file path whose bytes are read and decoded.
                // The 2x2 texture is only a starting size, since LoadImage resizes it to the
                // decoded image. The sprite covers the whole texture with its pivot at the
                // bottom-left corner. Each call builds new textures and sprites.
                if (mediaData.IsImage)
                {
                    if (Managers.Get<FileCacheManager>().RequestGuideMedia(mediaData.Id, mediaData.Name, DateTime.Now) != null)
                    {
                        byte[] FileData = System.IO.File.ReadAllBytes(Managers.Get<FileCacheManager>().RequestGuideMedia(mediaData.Id, mediaData.Name, DateTime.Now));
                        Texture2D tex = new Texture2D(2, 2);
                        tex.LoadImage(FileData);
                        mediaData.ImageSprite = Sprite.Create(tex, new Rect(0.0f, 0.0f, tex.width, tex.height), Vector2.zero);
                    }
                    else
                    {
                        // A missing file only marks the item and logs an error. Loading continues,
                        // and the item keeps whatever ImageSprite it had.
                        mediaData.FoundOnServer = false;
                        Debug.LogError("Failed to find Media with Id = " + mediaData.Id);
                    }
                }
            }
        }

        #endregion



        private GuideData.Data.Tool GetToolDataFromType(ActivatorType activatorType)
        {
            // Tool records are matched by the ActivatorType enum name. When none matches, a record
            // with that name is appended so the second search finds it. Example: the first
            // activator of a given type creates its Tool record here, and later ones reuse it.
            string activatorName = activatorType.ToString();
            foreach (var activator in Tools)
            {
                if (activator.Name == activatorName)
                {
                    return activator;
                }
            }

            _tools.Add(new GuideData.Data.Tool(activatorName));

            foreach (var activator in Tools)
            {
                if (activator.Name == activatorName)
                {
                    return activator;
                }
            }

            return null;
        }

        private bool ShapeExistsInData(string shapeName, out GuideData.Data.Shape existingShape)
        {
            // Same first-match, case-sensitive name test as GetShapeByName, but reports a miss
            // through the return value instead of logging an error.
            foreach (var shape in Shapes)
            {
                if (shape.Name == shapeName)
                {
                    existingShape = shape;
                    return true;
                }
            }

            existingShape = null;
            return false;
        }
    }
}
