using System;
using System.Collections.Generic;
using Tallafen.Guides.XML;
using UnityEngine;

namespace Tallafen.Guides.GuideData
{
    public partial class Data
    {
        /// <summary>
        /// Holds one object's state for one step. It is keyed by StepId in StepDataCollection, so
        /// StepId must not change once the item is in a collection.
        /// </summary>
        public class StepData
        {

            /// <summary> Backwards compatibility string.</summary>
            public string StepRef;
            /// <summary> End position string value.</summary>
            public string EndPos;
            /// <summary> End rotation string value.</summary>
            public string EndRot;
            /// <summary>A unique identifier.</summary>
            private Guid _stepId;
            /// <summary>
            /// StepId has no setter, which keeps the collection key stable.
            /// </summary>
            public Guid StepId { get { return _stepId; } }

            /// <summary>Holds the position of the step data.</summary>
            private Vector3 _position;
            /// <summary>Holds the rotation of the step data.</summary>
            private Vector3 _rotation;
            /// <summary> The scale of the step data. </summary>
            private Vector3 _scale;
            /// <summary> True if the object it's attached to is assembled during the step.</summary>
            private bool _isAssembled;
            /// <summary> True if visible. </summary>
            private bool _isVisible;
            /// <summary> True if is locked - is just at the start position.</summary>
            private bool _isLocked;
            /// <summary> True if has a selection requirement.</summary>
            private bool _hasSelectionRequirement;

            /// <summary> True to hide scenery as part of this step data. It relates to Animated Models.</summary>
            private bool _hideScenery;

            /// <summary> Holds all the ghost data attached to this step.</summary>
            private List<GhostData> _ghostData = new List<GhostData>();

            /// <summary> True to link automovers. </summary>
            private bool _linkAutomovers;

            #region Public Variables
            /// <summary>Gets the position stored with this object.</summary>
            public UnityEngine.Vector3 Position
            {
                get { return _position; }
            }
            /// <summary>Gets the rotation stored with this object.</summary>
            public UnityEngine.Vector3 Rotation
            {
                get { return _rotation; }
            }
            /// <summary> Gets the scale. </summary>
            /// <value> The scale. </value>
            public UnityEngine.Vector3 Scale
            {
                get { return _scale; }
            }
            /// <summary>Returns a bool on whether the object is visible during the step represented.</summary>
            public bool IsVisible
            {
                get { return _isVisible; }
            }
            /// <summary> Returns a bool on whether the object is assembled or disassembled during this step.</summary>
            public bool IsAssembled
            {
                get { return _isAssembled; }
            }
            /// <summary> Returns a bool on whether the object is locked at its current position/rotation this step.</summary>
            public bool IsLocked
            {
                get { return _isLocked; }
            }
            /// <summary> Returns a bool on whether the object has a selection requirement on this step.</summary>
            public bool HasSelectionRequirement
            {
                get { return _hasSelectionRequirement; }
            }
            /// <summary> Returns a bool on whether the object is linked to automovers.</summary>
            public bool LinkAutomovers
            {
                get { return _linkAutomovers; }
            }
            /// <summary> Returns a bool on whether the scenery should be hidden - relates to Animated Models.</summary>
            public bool HideScenery
            {
                get { return _hideScenery; }
            }

            /// <summary>Gets ghost data stored with this object, associated with this step.</summary>
            public System.Collections.ObjectModel.ReadOnlyCollection<Data.GhostData> GhostData
            {
                get { return _ghostData.AsReadOnly(); }
            }
            #endregion

            #region Constructors

            /// <summary>  
            /// 
            /// This constructor loads data from a GuideXML position on a component.
            /// The data is loaded into a Data.StepData strurecture.
            /// 
            /// </summary>
            /// <param name="stepData"></param>
            public StepData(XML.GuideXML.Position stepData)
            {
                _stepId = stepData.StepId;
                // Component positions keep their scale and lock state, but never set the assembled
                // or automover flags.
                _position = GuidesHelpers.GetV3(stepData.StartPos);
                _rotation = GuidesHelpers.GetV3(stepData.StartRot);
                _scale = GuidesHelpers.GetV3(stepData.Scale);
                _isVisible = GuidesHelpers.GetBool(stepData.Visible);
                _isLocked = GuidesHelpers.GetBool(stepData.IsLocked);
                _hasSelectionRequirement = GuidesHelpers.GetBool(stepData.SelectionRequirement);
                foreach (var ghost in stepData.GhostPositions)
                {
                    _ghostData.Add(new GhostData(ghost));
                }
            }
            /// <summary>  
            /// 
            /// This constructor loads data from a GuideXML position on an assembly node or group.
            /// The data is loaded into a Data.StepData strurecture.
            /// 
            /// </summary>
            /// <param name="stepData"></param>
            public StepData(XML.GuideXML.NodePosition stepData)
            {
                // For backwards compatibility...
                if (stepData.StepId == Guid.Empty)
                {
                    // Old files use StepRef. It is resolved through GuidesManager, so steps have
                    // to be loaded first. If neither an ID nor a ref is present, the ID stays
                    // empty.
                    if (stepData.StepRef != null)
                    {
                        stepData.StepId = GuidesManager.Instance.DataManager.StepIdFromStepRef(stepData.StepRef);
                    }
                    else Debug.LogError("Empty Guid found in guide - ignoring.");
                }
                _stepId = stepData.StepId;
                _position = GuidesHelpers.GetV3(stepData.Position);
                _rotation = GuidesHelpers.GetV3(stepData.Rotation);
                // Node positions don't store scale, so it is always (1, 1, 1).
                _scale = new Vector3(1f, 1f, 1f);
                // The file stores a hidden flag, so it is inverted here: IsHidden "true" becomes
                // not visible.
                _isVisible = !GuidesHelpers.GetBool(stepData.IsHidden);
                _isLocked = false;
                _hasSelectionRequirement = GuidesHelpers.GetBool(stepData.SelectionRequirement);
                _isAssembled = stepData.IsAssembled;
                _linkAutomovers = stepData.LinkAutomovers;

                foreach (var ghost in stepData.GhostPositions)
                {
                    _ghostData.Add(new GhostData(ghost));
                }
            }

            /// <summary>  
            /// 
            /// This constructor loads data from a GuideXML position on an animated model.
            /// The data is loaded into a Data.StepData strurecture.
            /// 
            /// </summary>
            /// <param name="stepData"></param>
            public StepData(XML.GuideXML.AnimatedModel.AMPosition stepData)
            {
                _stepId = stepData.StepId;
                _position = GuidesHelpers.GetV3(stepData.Pos);
                _rotation = GuidesHelpers.GetV3(stepData.Rot);
                _scale = Vector3.one;
                // For animated models, the IsActive attribute is what sets visibility.
                _isVisible = GuidesHelpers.GetBool(stepData.IsActive);
                _isLocked = false;
                _hasSelectionRequirement = false;
                _hideScenery = GuidesHelpers.GetBool(stepData.HideScenery);
            }

            public StepData(XML.GuideXML.ToolPosition toolPosition)
            {
                _stepId = toolPosition.StepId;
                _position = GuidesHelpers.GetV3(toolPosition.Position);
                _rotation = GuidesHelpers.GetV3(toolPosition.Rotation);
                _scale = Vector3.one;
                // Tool positions are always visible on load and have no ghosts.
                _isVisible = true;
                _isLocked = false;
                _hasSelectionRequirement = false;
                _hideScenery = false;
            }

            /// <summary>  
            /// 
            /// This constructor loads data from a GuideXML position on a media instance.
            /// The data is loaded into a Data.StepData strurecture.
            /// 
            /// </summary>
            /// <param name="stepData"></param>
            /// <param name="version"></param>
            public StepData(XML.GuideXML.MediaPosition stepData, GuideVersion version)
            {
                _stepId = stepData.StepId;
                // Media positions have no rotation, so _rotation stays zero.
                _position = GuidesHelpers.GetV3(stepData.Position);
                _scale = GuidesHelpers.GetV3(stepData.Scale);
                // Files at version "0" always load media as visible and ignore the stored flag.
                _isVisible = version.VersionNumber != "0" ? GuidesHelpers.GetBool(stepData.Visible) : true;
            }
            /// <summary> New Step constructor. </summary>
            /// <param name="stepId"> The step unique Identifier.</param>
            /// <param name="isVisible">True to make the new Step visible.</param>
            public StepData(Guid stepId, bool isVisible = false)
            {
                // By default new entries are hidden, at the origin, with a zero scale, because
                // _scale is never set. Callers that display this object need to save a real scale
                // first.
                _stepId = stepId;
                _position = Vector3.zero;
                _rotation = Vector3.zero;
                _isLocked = false;
                _ghostData = new List<GhostData>();
                _hasSelectionRequirement = false;
                _isVisible = isVisible;
            }
            #endregion

            #region Setter Methods

            /// <summary> Updates the position and rotation of the Step.</summary>
            public void UpdatePosition(Vector3 position, Vector3 rotation)
            {
                _position = position;
                _rotation = rotation;
            }

            /// <summary>
            /// This does the same thing as SetVisibilityState.
            /// </summary>
            public void UpdateVisibility(bool isVisible)
            {
                _isVisible = isVisible;
            }


            /// <summary> Saves a step, given all the required information explicitly.</summary>
            /// <param name="startPos">The position that this object should be in at the step. At first, world position for all objects.</param>
            /// <param name="startRot">The rotation that this object should be in at the step. At first, world position for all objects.</param>
            /// <param name="isVisible">Whether the object is visible on this step.</param>
            /// <param name="localScale">The local scale of the object</param>
            /// <param name="isLocked">Whether the object is locked at its current position.</param>
            /// <param name="ghosts">A list of ghost data; eg. required items or optional items at this step to go here.</param>
            /// <param name="hideScenery">Whether to hide the rest of the scene at this step. Only used by animated models.</param>
            public void SaveStepData(Vector3 startPos, Vector3 startRot, bool isVisible, Vector3 localScale = default, bool isLocked = false, System.Collections.ObjectModel.ReadOnlyCollection<GuidesGhost> ghosts = null, bool hideScenery = false)
            {
                _position = startPos;
                _rotation = startRot;
                _isVisible = isVisible;
                // Leaving out localScale stores (0, 0, 0), not (1, 1, 1), which collapses the
                // object.
                _scale = localScale;
                _isLocked = isLocked;
                _hideScenery = hideScenery;

                // Ghosts are replaced, not merged, and passing null clears them all.
                _ghostData.Clear();
                if (ghosts != null)
                {
                    for (var i = 0; i < ghosts.Count; i++)
                    {
                        _ghostData.Add(new GhostData(ghosts[i]));
                    }
                }
            }
            /// <summary> Saves a step given a guidesobject (any object), position, and euler angles.</summary>
            /// <param name="guidesObject"> The guidesobject.</param>
            /// <param name="position">Position of the guidesobject transform.</param>
            /// <param name="eulerAngles">Rotation of the guidesobject transform.</param>
            public void SaveStepData(GuidesObject guidesObject, Vector3 position, Vector3 eulerAngles)
            {
                // Only components, nodes and node groups are allowed. Any other type logs an error
                // and leaves everything unchanged.
                switch (guidesObject.ObjectType)
                {
                    case GuideObjectType.Component:
                    case GuideObjectType.AssemblyNode:
                    case GuideObjectType.AssemblyNodeGroup:
                        break;
                    default:
                        Debug.LogErrorFormat("Failed. Are you using the right overload?");
                        return;
                }
                _position = position;
                _rotation = eulerAngles;
                _isVisible = guidesObject.IsCurrentlyActive;
                switch (guidesObject.ObjectType)
                {
                    case GuideObjectType.AssemblyNode:
                        _isAssembled = guidesObject.AsAssemblyNode.IsAssembled;
                        break;
                    case GuideObjectType.AssemblyNodeGroup:
                        _isAssembled = guidesObject.AsGroup.IsAssembled;
                        break;
                    default:
                        break;
                }
                // These casts expect every allowed type to implement IGuideSelectable and to be a
                // GhostParent. If one doesn't, an InvalidCastException is thrown after the
                // position has already been written.
                _hasSelectionRequirement = ((IGuideSelectable)guidesObject).SelectionRequired;

                var asGhostParent = (GhostParent)guidesObject;

                // This save also replaces the ghost list with the ghosts in the scene this step.
                _ghostData.Clear();
                for (var i = 0; i < asGhostParent.GhostsThisStep.Count; i++)
                {
                    _ghostData.Add(new GhostData(asGhostParent.GhostsThisStep[i]));
                }
            }

            /// <summary>
            /// Saves a step using an animated model.
            /// </summary>
            /// <param name="animModel">An animated model in the scene.</param>
            public void SaveStepData(AnimatedModel animModel)
            {
                // Saves world position and rotation. Scale and ghosts are left unchanged.
                _position = animModel.ActiveTransform.position;
                _rotation = animModel.ActiveTransform.eulerAngles;
                _isVisible = animModel.IsCurrentlyActive;
            }

            /// <summary>
            /// Saves a step by taking an appropriate position, rotation, and scale from a GuideShape
            /// </summary>
            /// <param name="shape">The shape data to take information from.</param>
            public void SaveStepData(GuideShape shape)
            {
                _position = shape.ActiveTransform.position;
                _rotation = shape.ActiveTransform.eulerAngles;
                _scale = shape.ActiveTransform.localScale;
                _isVisible = shape.IsCurrentlyActive;
            }

            /// <summary> Saves the position, scale, and visibility state of a GuidesMediaItem in the scene into the given step.</summary>
            /// <param name="media">The media to get information from</param>
            public void SaveStepData(GuidesMediaItem media)
            {
                // Media saves position and scale, never rotation.
                _position = media.ActiveTransform.position;
                _scale = media.ActiveTransform.localScale;
                _isVisible = media.IsCurrentlyActive;
            }

            /// <summary> Saves the position, rotation, and visibility state of a ToolActivator in the scene into the given step.</summary>
            /// <param name="tool">A tool activator to get the information from.</param>
            public void SaveStepData(ToolActivator tool)
            {
                _position = tool.ActiveTransform.position;
                _rotation = tool.ActiveTransform.eulerAngles;
                _isVisible = tool.IsCurrentlyActive;

            }
            #endregion

            #region Setter/Modifier methods

            /// <summary> Sets the visibility state of the StepData; can be used to override the extracted value from SaveStepData(...).</summary>
            /// <param name="isVisible">Bool; whether the step data should be visibile.</param>
            public void SetVisibilityState(bool isVisible)
            {
                _isVisible = isVisible;
            }

            /// <summary> Adds ghost data to the item being worked on.</summary>
            /// <param name="position">The world position of the ghost.</param>
            /// <param name="rotation">The world rotation of the ghost.</param>
            /// <param name="type">The type of the ghost.</param>
            /// <param name="isRequired">If the ghost is required, you can check off a checkbox to ensure this is marked as required and not optional.</param>
            /// <param name="activatorId">The GUID of an activator, when the snap event or confirmation method is to grab/pickup an activator (like a tool.)</param>
            /// <param name="snapComment">The comment to display when this would be grabbed, or the message popup to display when this would be snapped to. Only works when snapping isn't the default, and for required ghosts.</param>
            public void AddGhostData(Vector3 position, Vector3 rotation, GhostType type, bool isRequired, Guid activatorId = default(Guid), string snapComment = "")
            {
                // The activator defaults to Guid.Empty, which means no linked activator.
                _ghostData.Add(new GhostData(position, rotation, type, isRequired, activatorId, snapComment));
            }
            /// <summary> Sets the lock state to the stepData.</summary>
            /// <param name="locked">Bool; whether or not to lock the object to its current position.</param>
            public void SetLock(bool locked)
            {
                _isLocked = locked;
            }

            public void SetSelectionRequirement(bool required)
            {
                _hasSelectionRequirement = required;
            }

            /// <summary>Sets whether or not automovers are linked.</summary>
            /// <param name="link">The bool state of whether or not automovers are linked to this step.</param>
            public void SetLinkAutomoversState(bool link)
            {
                _linkAutomovers = link;
            }

            /// <summary>
            /// Sets the assembly state of a step manually. Useful for anything other than a GuidesAssemblyNode.
            /// </summary>
            /// <param name="assembled">The assembled or disassembled state.</param>
            public void SetAssembledState(bool assembled)
            {
                _isAssembled = assembled;
            }

            /// <summary>Clear ghost data from the step, typically not called as datasaving also clears ghost data.</summary>
            public void ClearGhosts()
            {
                _ghostData.Clear();
            }

            #endregion

        }
    }
}
