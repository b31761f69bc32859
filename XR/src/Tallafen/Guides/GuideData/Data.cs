using System;
using UnityEngine;

namespace Tallafen.Guides.GuideData
{
    /// <summary>
    /// Top level object storing guide XML data
    /// </summary>
    public partial class Data
    {
        #region Version Data Class

        /// <summary>   This is our class to store version data as its being loaded</summary>
        public class GuideVersion
        {
            #region Properties

            /// <summary>
            /// Read-only after construction; the class exposes no setter, so a new save time means
            /// a new GuideVersion.
            /// </summary>
            public DateTime LastSaved
            {
                get { return _lastSaved; }
            }
            private DateTime _lastSaved;

            /// <summary>
            /// Kept as a string, not parsed. StepData compares it with "0" to decide how media
            /// visibility is read.
            /// </summary>
            public string VersionNumber
            {
                get { return _versionNumber; }
            }
            private string _versionNumber;

            #endregion

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="version"></param>
            /// <param name="saveDate"></param>
            public GuideVersion(string version, DateTime saveDate)
            {
                // Both values are stored exactly as given, without validation; a default DateTime
                // or a null version string passes through.
                _lastSaved = saveDate;
                _versionNumber = version;
            }
        }

        #endregion

        /// <summary>
        /// This class stores tasks and their steps, as well as task descriptions
        /// </summary>
        public class Task
        {
            #region Properties

            /// <summary>
            /// Description, Id and Steps can only be changed through the methods below, never
            /// assigned directly.
            /// </summary>
            public string Description
            {
                get { return _description; }
            }
            private string _description;
            public Guid Id
            {
                get { return _id; }
            }
            private Guid _id;

            /// <summary>
            /// Each read wraps the current array in a new read-only view. Callers can't replace
            /// steps through it, but edits to a Step object do show. If the string constructor was
            /// used and GenerateStepArray has not run, _steps is still null, and this throws
            /// ArgumentNullException.
            /// </summary>
            public System.Collections.ObjectModel.ReadOnlyCollection<Step> Steps
            {
                get
                {
                    return new System.Collections.ObjectModel.ReadOnlyCollection<Step>(_steps);
                }
            }
            private Step[] _steps;

            #endregion

            #region Constructors

            /// <summary> Default constructor.</summary>
            public Task(XML.GuideXML.Task dataToRead)
            {
                // A task saved without an ID gets a fresh one on each load. That ID is not written
                // back to dataToRead, so unless it is saved, steps that refer to the task by ID
                // won't match across loads.
                if (dataToRead.TaskID == Guid.Empty)
                {
                    _id = Guid.NewGuid();
                }
                else
                {
                    _id = dataToRead.TaskID;
                }
                _description = dataToRead.Description;

                // Steps keep their order from the file, and that order is the order the guide
                // plays them in.
                var stepArray = new System.Collections.Generic.List<Step>();
                foreach (var step in dataToRead.Steps)
                {
                    stepArray.Add(new Step(step));
                }

                _steps = stepArray.ToArray();
            }

            #endregion

            #region Public Methods

            /// <summary>
            /// Leaves _steps null. Call GenerateStepArray before anything reads Steps.
            /// </summary>
            public Task(string description)
            {
                _description = description;
                _id = Guid.NewGuid();
            }

            /// <summary>
            /// Replaces any existing steps with a single "Step 1". Its StepID is Guid.Empty,
            /// because the (Guid, string) Step constructor sets it that way.
            /// </summary>
            public void GenerateStepArray()
            {
                var step = new Step(_id, "Step 1");
                _steps = new Step[] { step };
            }

            /// <summary>
            /// Changing the ID does not update TaskID on steps already created, so they keep
            /// pointing at the old ID.
            /// </summary>
            public void GenerateGuid()
            {
                _id = Guid.NewGuid();
            }

            public void SetDescription(string text)
            {
                _description = text;
            }

            #endregion

        }

        /// <summary>
        /// The class which holds the step data for a step of the guide
        /// </summary>
        public class Step
        {
            #region Public Properties

            /// <summary>
            /// <para>The description attached to the step.</para>
            /// <para>This is the step's text.</para>
            /// </summary>
            public string Description
            {
                get { return _description; }
            }
            private string _description;

            /// <summary>
            /// Whether or not the step is critical - that is, completion of the current step is necessary for future steps
            /// </summary>
            public bool IsCritical
            {
                get { return _isCritical; }
            }
            private bool _isCritical;

            /// <summary>
            /// The alignment of the step's radial UI: Left, Center, Right or Justified.
            /// </summary>
            public string Alignment
            {
                get { return _alignment; }
            }
            private string _alignment;

            /// <summary>
            /// The step's tether position
            /// </summary>
            public Vector3 TetherPosition
            {
                get { return _tetherPos; }
            }
            private Vector3 _tetherPos;

            #endregion

            #region Constructors

            /// <summary>
            /// Unlike Task, this writes the generated ID back onto the XML object, so any later
            /// code reading the same XML step sees the same ID.
            /// </summary>
            public Step(Tallafen.Guides.XML.GuideXML.Step step)
            {
                if(step.StepID == Guid.Empty)
                {
                    step.StepID = Guid.NewGuid();
                }
                // TaskID is copied from the XML step as-is and is not checked against the owning
                // Task's Id.
                TaskID = step.TaskID;

                StepID = step.StepID;
                _description = step.Description;
                _isCritical = step.IsCritical;

                _alignment = step.Alignment;
                // TetherPosition is parsed from its string form by GuidesHelpers.GetV3.
                _tetherPos = GuidesHelpers.GetV3(step.TetherPosition);
            }

            #endregion

            #region Public Variables

            /// <summary>
            /// The ID of the parent task.
            /// </summary>
            public Guid TaskID;

            /// <summary>
            /// The ID of this step.
            /// </summary>
            public Guid StepID;

            #endregion

            /// <summary>
            /// StepID is left as Guid.Empty. Anything that looks steps up by ID needs a real one
            /// assigned first. Alignment starts null and the tether starts at Vector3.zero.
            /// </summary>
            public Step(Guid taskId, string description)
            {
                _description = description;
                _isCritical = false;
                TaskID = taskId;
                StepID = Guid.Empty;
            }

            #region Public Methods

            /// <summary>
            /// Given an input text string, sets the description of this step to the inputted text
            /// </summary>
            /// <param name="text">The string whose description we want to save data from.</param>
            public void SetDescription(string text)
            {
                _description = text;
            }

            /// <summary>
            /// Sets the tether position of this step
            /// </summary>
            /// <param name="position">The vector3 whose tether position we want to save data from</param>
            public void SetTetherPosition(Vector3 position)
            {
                _tetherPos = position;
            }

            /// <summary>
            /// Sets the value of whether or not the step is critical - that is, whether or not completing the current step is required to continue the guide.
            /// </summary>
            /// <param name="isCritical"></param>
            public void SetAsCritical(bool isCritical)
            {
                _isCritical = isCritical;
            }

            /// <summary>
            /// Sets whether the disc location of the radial UI should be Left, Center, Right, or Justified.
            /// </summary>
            /// <param name="alignment"></param>
            public void SetStepAlignment(string alignment)
            {
                // Only these four exact, case-sensitive strings are accepted. Anything else,
                // including null, logs a warning and leaves the old alignment in place.
                if (alignment != "Left" && alignment != "Center" && alignment != "Right" && alignment != "Justified")
                {
                    Debug.LogWarning("What are you trying to do?");
                    return;
                }
                _alignment = alignment;
            }

            #endregion
        }

        /// <summary> Represents a 3D section of camera data.</summary>
        public class PointCloud
        {
            #region Properties

            /// <summary> A unique identifier. </summary>
            public Guid Id { get; }

            /// <summary> The name. </summary>
            public string Name { get; }

            /// <summary>
            /// Copied straight from the XML. Zero is allowed through here without any check.
            /// </summary>
            public uint ReadOneLineInEvery { get; }

            #endregion

            #region Constructors

            /// <summary> Default constructor. </summary>
            /// <param name="xmlData"> Information describing the xml. </param>
            public PointCloud(Tallafen.Guides.XML.GuideXML.PointCloud xmlData)
            {
                Id = xmlData.Id;
                Name = xmlData.Name;
                ReadOneLineInEvery = xmlData.ReadOneLineInEvery;
            }

            /// <summary> Overloaded constructor. </summary>
            /// <param name="id">                   Information describing the identifier. </param>
            /// <param name="name">                 The name. </param>
            public PointCloud(Guid id, string name, uint readOneLineInEvery)
            {
               // The linked object stays null until PairWithObject is called.
               Id = id;
               Name = name;
               ReadOneLineInEvery = readOneLineInEvery;
            }

            #endregion

            /// <summary> Pair with object. </summary>
            /// <param name="pco"> The pco. </param>
            public void PairWithObject(PointCloudObject pco)
            {
                // Overwrites any earlier pairing, and a null argument is accepted.
                LinkedObject = pco;
            }

            /// <summary> Gets or sets the linked object. </summary>
            /// <value> The linked object. </value>
            public PointCloudObject LinkedObject { get; private set; }
        }
    }
}
