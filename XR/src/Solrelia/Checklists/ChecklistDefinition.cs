using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;
using XR.Utility;

namespace Solrelia.Checklists {

	#region Checklist

	/// <summary>
	/// Responsible for definining the details and functionality of a Checklist. Holds a reference to a List of ChecklistSteps, 
	/// and information from its XML definition.
	/// </summary>
	[System.Serializable]
	[XmlRootAttribute("ChecklistTemplate")]
	public class Checklist {

		/// <summary>
		/// Name of the checklist.
		/// </summary>
		[XmlElement]
		public string Name;
		/// <summary>
		/// Short description of what the checklist covers.
		/// </summary>
		[XmlElement]
		public string Summary;
		/// <summary>
		/// Longer description of what the checklist covers.
		/// </summary>
		[XmlElement]
		public string Description;
		/// <summary>
		/// List of steps in the checklist. Step order dictated by List order.
		/// </summary>
		[XmlArray("Steps")]
		[XmlArrayItem("Step")]
		public List<ChecklistStep> Steps;

		/// <summary>
		/// A buffer for the full raw zip data of the Checklist Template experience file.
		/// Used for collab checkouts, uploading to experience library as a template.
		/// Not added to instance so we don't need to upload.
		/// </summary>
		[XmlIgnore]
		public byte[] ZipData;

		// CHECKLIST INSTANCE AND EXPERIENCE INFORMATION (NOT IN XML)

		/// <summary>
		/// Instance XR GUID of the checklist if being run by a host 
		/// </summary>
		[XmlIgnore]
		public Guid CheckedOutInstanceID;
		/// <summary>
		/// Session name which is used as the checklist instance name when a new instance is created from this template
		/// </summary>
		[XmlIgnore]
		public string SessionName;
		/// <summary>
		/// Model GUID to download when instance preparation is requested.
		/// Parsed value of the "ModelId" value in the template XML or instance XML.
		/// </summary>
		[XmlIgnore]
		public Guid ModelId;
		/// <summary>
		/// Position to set the user to upon instance preparation when this checklist is for that particular instance.
		/// Parsed value of the "UserPosition" value in the template XML or instance XML.
		/// </summary>
		[XmlIgnore]
		public string UserPosition;
		/// <summary>
		/// Rotation to set the user to upon instance preparation  when this checklist is for that particular instance.
		/// Parsed value of the "UserRotation" value in the template XML or instance XML.
		/// </summary>
		[XmlIgnore]
		public string UserRotation;
		/// <summary>
		/// Position to set the model to upon instance preparation when this checklist is for that particular instance.
		/// Parsed value of the "ModelPosition" value in the template XML or instance XML.
		/// </summary>
		[XmlIgnore]
		public string ModelPosition;
		/// <summary>
		/// Name of this checklist experience.
		/// Parsed value of the "ExperienceName" value in the template XML or instance XML.
		/// </summary>
		[XmlIgnore]
		public string ExperienceName;
		/// <summary>
		/// Template name to be used if creating a new checklist instance with this template as a base. 
		/// </summary>
		[XmlIgnore]
		public string TemplateName;
		/// <summary>
		/// Initial name when this particular checklist instance was loaded 
		/// </summary>
		[XmlIgnore]
		public string InitialName;

		/// <summary>
		/// Returns true if this checklist has pending modifications compared to the values from XML that weren't reset through Initialise()
		/// </summary>
		public bool GetChecklistModifiedStatus() {
			// Name is the only checklist-level field compared; edits to Summary or Description do
			// not count as modifications. Steps must be non-null here, so a checklist deserialized
			// without a Steps element throws.
			if (Name != InitialName) {
				return true;
			}
			// Returns on the first modified step, so later steps are not evaluated once any
			// difference is found.
			foreach (ChecklistStep eachStep in Steps) {
				if (eachStep.GetStepModifiedStatus()) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Called by host after instance creation to set checklist name to that of instance.
		/// </summary>
		public void Initialise() {
			// Captures the current Name as the baseline, so any rename made before this call is
			// treated as unmodified afterwards.
			InitialName = Name;

			// Every step gets its parent reference and its own baselines here; steps added to the
			// list later must be initialised separately or StepIndex and NotifyEdited-dependent
			// paths will fail on a null Checklist or LinkedParts.
			foreach (ChecklistStep eachStep in Steps) {
				eachStep.Initialise(this);
			}
		}

		/// <summary>
		/// Called after creating a checklist from an XML template when connected to Blackbox. 
		/// Used to prep checklist for send over network when starting Checklist instance session.
		/// </summary>
		/// <param name="templateName">The name of the template being used.</param>
		public void InitialiseAsHost(string templateName) {
			TemplateName = templateName;
			// TemplateName is set before Initialise, but Initialise does not read it, so the order
			// only matters for callers observing TemplateName.
			Initialise();
		}

		/// <summary>
		/// To be called when the player chooses to create an Ad-Hoc (local only) checklist
		/// </summary>
		public void InitialiseAsAdhoc() {
			// These defaults are assigned before InitialiseAsHost, so the ad-hoc values become the
			// baseline and a fresh ad-hoc checklist reports as unmodified.
			Name = "New Ad-Hoc Checklist";
			Summary = "No Checklist Summary";
			Description = "No Checklist Description";
			// Replaces any existing steps with an empty list; Initialise then has nothing to
			// iterate.
			Steps = new List<ChecklistStep>();
			InitialiseAsHost("Ad-Hoc Checklist");
		}

		public void SetName(string newName) {
			// The notification fires only on an actual change, so setting the same value twice
			// raises one event at most.
			if (newName != Name) {
				Name = newName;
				// Name is assigned before the manager is notified, so listeners read the new
				// value.
				ChecklistsManager.Instance.NotifyChecklistNameEdited();
			}
		}

		public void SetSummary(string newSummary) {
			if (newSummary != Summary) {
				Summary = newSummary;
				ChecklistsManager.Instance.NotifyChecklistSummaryEdited();
			}
		}

		public void SetDescription(string newDescription) {
			if (newDescription != Description) {
				Description = newDescription;
				ChecklistsManager.Instance.NotifyChecklistDescriptionEdited();
			}
		}

		/// <summary>
		/// Enumerates this checklist's steps to call LinkComponentInstanceFromIDs() on each ChecklistStep
		/// </summary>
		public void LinkAllStepsComponentInstancesFromIDs() {
			foreach (ChecklistStep eachStep in Steps) {
				eachStep.LinkComponentInstanceFromIDs();
			}
		}


		/// <summary>
		/// Enumerates all linked parts for all steps, and removes any instances that have been unloaded, or were null.
		/// </summary>
		public void RemoveNullLinkedPartsFromAllSteps() {
			foreach (ChecklistStep eachStep in Steps) {
				eachStep.RemoveNullParts();
			}
		}

		/// <summary>
		/// Enumerates all parts for each step in this checklist and flattens into a List of ComponentInstance Ints for serialization
		/// </summary>
		public void SaveAllStepsLinkedPartComponentInstanceIDs() {
			foreach (ChecklistStep eachStep in Steps) {
				eachStep.SaveLinkedPartComponentInstanceIDs();
			}
		}

		public void NotifyComponentInstanceAvailable(int componentInstance) {
			foreach (ChecklistStep eachStep in Steps) {
				eachStep.NotifyComponentInstanceAvailable(componentInstance);
			}
		}
	}

	#endregion

	#region ChecklistStep

	/// <summary>
	/// A Checklist Step that serializes information to be included in a Checklist, and handles what should happen when it is clicked
	/// </summary>
	[System.Serializable]
	public class ChecklistStep {

		/// <summary>
		/// The main step instructions specified in the XML definition for this step.
		/// </summary>
		[XmlElement]
		public string Summary;

		/// <summary>
		/// Not used currently, but can be seen in certain checklist views.
		/// </summary>
		[XmlElement]
		public string Description;

		/// <summary>
		/// The progress status of this checklist step
		/// </summary>
		[XmlElement]
		public StepStatus StepStatus = StepStatus.Undefined;

		/// <summary>
		/// The position to place the pin in if this step has one defined
		/// </summary>
		[XmlElement]
		public string PinPosition;
		/// <summary>
		/// The rotation to place the pin in if this step has one defined
		/// </summary>
		[XmlElement]
		public string PinRotation;
		/// <summary>
		/// Any comment added to this checklist step, shown on hover
		/// </summary>
		[XmlElement]
		public string Comment;
		/// <summary>
		/// Id for any comment added to the session in where this checklist instance is running that can be related to this step and shown 
		/// on hover instead of the text above.
		/// </summary>
		[XmlElement]
		public string AttachedSessionCommentGUID;
		/// <summary>
		/// A list of ComponentInstance IDs that can be highlighted if this step is focused by the user.
		/// </summary>
		[XmlElement]
		public List<int> LinkedPartsComponentInstanceIDs;

		/// <summary>
		/// Status the step was defined as when the checklist instance or template was loaded.
		/// </summary>
		[XmlIgnore]
		public StepStatus InitialStepStatus;
		/// <summary>
		/// The initial pin position, either from instance XML or template XML
		/// </summary>
		[XmlIgnore]
		public string InitialPinPosition;
		/// <summary>
		/// The initial pin rotation, either from instance XML or template XML
		/// </summary>
		[XmlIgnore]
		public string InitialPinRotation;
		/// <summary>
		/// The initial text for the comment, either from instance XML or template XML
		/// </summary>
		[XmlIgnore]
		public string InitialComment;
		/// <summary>
		/// The initial attached session comments, either from instance XML or template XML
		/// </summary>
		[XmlIgnore]
		public string InitialAttachedSessionCommentGUID;

		/// <summary>
		/// Reference to the checklist that owns this step.
		/// </summary>
		[NonSerialized]
		[XmlIgnore]
		public Checklist Checklist;

		[XmlIgnore]
		public List<Tallafen.ProductionLayout.ComponentInstance> LinkedParts;

		[XmlIgnore] List<int> _pendingLinkedPartComponentInstanceIDs = new List<int>();
		[XmlIgnore] string _lateJoinLinkedPartInstanceIDCSVString = string.Empty;

		/// <summary>
		/// Returns -1 when the step is no longer in its checklist's list, and throws if Initialise
		/// has not set Checklist.
		/// </summary>
		public int StepIndex { get { return Checklist.Steps.IndexOf(this); } }

		/// <summary>
		/// Initialises initial values which will be used as references when checking for modifications and 
		/// creates empty list for component instance linking.
		/// </summary>
		/// <param name="parentChecklist">to keep a reference to the checklist that owns this step</param>
		public void Initialise(Checklist parentChecklist) {
			// Baselines are copied from the current field values, so any value set before this
			// call is not reported as a modification.
			this.Checklist = parentChecklist;
			this.InitialStepStatus = StepStatus;
			this.InitialPinPosition = this.PinPosition;
			this.InitialPinRotation = this.PinRotation;
			this.InitialComment = Comment;
			this.InitialAttachedSessionCommentGUID = AttachedSessionCommentGUID;
			// LinkedParts starts empty even when LinkedPartsComponentInstanceIDs came from XML;
			// LinkComponentInstanceFromIDs must run afterwards to rebuild it.
			this.LinkedParts = new List<Tallafen.ProductionLayout.ComponentInstance>();
		}

		public void InitialiseAsAdhoc(Checklist parentChecklist) {
			Summary = "Checklist Step";
			Description = "";
			Initialise(parentChecklist);
		}

		/// <summary>
		/// Returns true if both the pin position and rotation are available - false if one or none of them are there
		/// </summary>
		/// <returns>true if both the pin position and rotation are available</returns>
		public bool HasPinDefinition() {
			// Both strings must be present; a position without a rotation, or the reverse, counts
			// as no pin.
			return (!string.IsNullOrEmpty(PinPosition) && !string.IsNullOrEmpty(PinRotation));
		}

		public void SetStepStatus(StepStatus newStatus) {
			if (StepStatus != newStatus) {
				StepStatus = newStatus;
				NotifyEdited(ChecklistModificationType.StepStatus);
			}
		}

		public void SetSummary(string summaryText) {
			if (summaryText != Summary) {
				Summary = summaryText;
				NotifyEdited(ChecklistModificationType.StepSummary);
			}
		}

		public void SetDescription(string descriptionText) {
			if (descriptionText != Description) {
				Description = descriptionText;
				NotifyEdited(ChecklistModificationType.StepDescription);
			}
		}

		public void SetComment(string commentText) {
			if (commentText != Comment) {
				Comment = commentText;
				NotifyEdited(ChecklistModificationType.StepTextComment);
			}
		}

		public void SetAttachedSessionCommentGUID(string commentGUID) {
			// Unlike the other setters this always raises an edit event, even when the GUID is
			// unchanged.
			AttachedSessionCommentGUID = commentGUID;
			NotifyEdited(ChecklistModificationType.StepLinkedSessionComment);
		}

		/// <summary>
		/// Set the pin position and rotation to the values provided. These are converted to strings for this checklist step, and a
		/// ChecklistModification event is raised for the pin transform modification.
		/// </summary>
		/// <param name="position">position in 3D space to place the pin in the part</param>
		/// <param name="rotation">rotation in 3D space to set the pin to</param>
		public void SetPinTransform(Vector3 position, Vector3 rotation) {
			// PinPosition and PinRotation are always overwritten and the edit always raised, even
			// when the transform is unchanged.
			PinPosition = position.ToFullString();
			PinRotation = rotation.ToFullString();
			NotifyEdited(ChecklistModificationType.StepPinTransform);
		}

		/// <summary>
		/// Takes a string serialized 6DoF transform and sets PinPosition and PinRotation based on its string values.
		/// </summary>
		public void SetPinTransformFromCSVString(string transformCSVString) {
			// Expects at least six comma-separated values: x,y,z of position then x,y,z of
			// rotation. Fewer entries throw IndexOutOfRangeException, and extra entries are
			// ignored.
			string[] transformStrings = transformCSVString.Split(',');
			Vector3 pos = new Vector3(transformStrings[0].ToFloat(), transformStrings[1].ToFloat(), transformStrings[2].ToFloat());
			Vector3 rot = new Vector3(transformStrings[3].ToFloat(), transformStrings[4].ToFloat(), transformStrings[5].ToFloat());
			SetPinTransform(pos, rot);
		}

		/// <summary>
		/// Adds a linked part to this checklist step, ensures the the component instance is highlighted when a user selects this checklist step.
		/// </summary>
		/// <param name="instance">Part to select when user opens a Checklist Step modal</param>
		public void AddLinkedPart(Tallafen.ProductionLayout.ComponentInstance instance) {
			// Duplicates are ignored, so the same part never appears twice and no event is raised
			// for a repeat add.
			if (!LinkedParts.Contains(instance)) {
				LinkedParts.Add(instance);
				// The serialized ID list is rebuilt before the edit is announced, so listeners see
				// IDs that match LinkedParts.
				SaveLinkedPartComponentInstanceIDs();
				NotifyEdited(ChecklistModificationType.StepLinkedPartsChanged);
			}
		}

		/// <summary>
		/// Enumerates this step's list of LinkedParts and removes any ComponentInstances that where null, typically from having been unloaded
		/// after the step has been created.
		/// </summary>
		public void RemoveNullParts() {
			if (LinkedParts != null) {
				// The count is taken before removal so the edit event fires only when at least one
				// null was actually dropped.
				int pendingLinkedPartCount = LinkedParts.Count;
				LinkedParts.RemoveAll(compInstance => compInstance == null);
				// IDs are re-saved even when nothing was removed, which keeps the serialized list
				// in step with LinkedParts.
				SaveLinkedPartComponentInstanceIDs();
				if (LinkedParts.Count != pendingLinkedPartCount) {
					NotifyEdited(ChecklistModificationType.StepLinkedPartsChanged);
				}
			}
		}

		/// <summary>
		/// Removes a linked part to this checklist step, ensures the the component instance is no longer highlighted when a user selects this checklist step.
		/// </summary>
		/// <param name="instance">Part to remove from a list of parts to select when user opens a Checklist Step modal</param>
		public void RemoveLinkedPart(Tallafen.ProductionLayout.ComponentInstance instance) {
			if (LinkedParts.Contains(instance)) {
				// The outline is removed only when the part still has a mesh node; parts without
				// one are just taken out of the list.
				if (instance.MeshNodeVM != null) {
					ActiveOutlineEffects.Remove(instance.MeshNodeVM, false); //avoids an error caused by the modified collection not being in the foreach loop
				}
				LinkedParts.Remove(instance);
				SaveLinkedPartComponentInstanceIDs();
				NotifyEdited(ChecklistModificationType.StepLinkedPartsChanged);
			}
		}

		/// <summary>
		/// Enumerates the list of linked parts and calls RemoveLinkedPart for each instance
		/// </summary>
		public void UnlinkAllParts() {
			if (LinkedParts != null) {
				// Iterates backwards so each removal does not shift the indices of entries still
				// to be visited.
				for (int i = LinkedParts.Count - 1; i >= 0; i--) {
					RemoveLinkedPart(LinkedParts[i]); // Do in reverse since RemoveLinkedPart modifies the list as it goes
				}
			}
		}

		public void SetLinkedPartsByInstanceIDCSVString(string instanceIDCSVString) {
			// Malformed entries are skipped by TryParse, so an empty string or "a,3" links only
			// the parsable IDs.
			string[] instanceIDs = instanceIDCSVString.Split(',');
			// Clearing bypasses RemoveLinkedPart, so no per-part edit event is raised and outlines
			// of the cleared parts are not removed here.
			LinkedParts.Clear();
			_pendingLinkedPartComponentInstanceIDs.Clear();
			foreach (string eachString in instanceIDs) {
				if (int.TryParse(eachString, out int componentInstanceID)) {
					AddLinkedPartByInstanceID(componentInstanceID);
				}
			}
			// Each successful add raises its own event; this covers the case where nothing was
			// added, so the clear itself is still announced.
			if (LinkedParts.Count == 0) {
				NotifyEdited(ChecklistModificationType.StepLinkedPartsChanged);
			}
		}

		public void AddLinkedPartByInstanceID(int instanceID) {
			// When the component is not loaded yet, the ID is remembered and linked later by
			// NotifyComponentInstanceAvailable.
			Tallafen.ProductionLayout.ComponentInstance component = Tallafen.ProductionLayout.BaseComponentManager.Instance.GetComponentForInstance(instanceID);
			if (component != null) {
				AddLinkedPart(component);
			}
			else if (!_pendingLinkedPartComponentInstanceIDs.Contains(instanceID)) {
				_pendingLinkedPartComponentInstanceIDs.Add(instanceID);
			}
		}

		/// <summary>
		/// Enumerates List of LinkedParts and stores their instance IDs in LinkedPartsComponentInstanceIDs so that
		/// this checklist step can serialize them to XML.
		/// </summary>
		public void SaveLinkedPartComponentInstanceIDs() {
			if (LinkedParts != null) {
				// A new list is assigned rather than cleared, so any list previously handed out
				// keeps its old contents.
				LinkedPartsComponentInstanceIDs = new List<int>();
				foreach (Tallafen.ProductionLayout.ComponentInstance eachInstance in LinkedParts) {
					LinkedPartsComponentInstanceIDs.Add(eachInstance.InstanceId);
				}
			}
		}

		public void NotifyEdited(ChecklistModificationType modificationType) {
			ChecklistsManager.Instance.NotifyStepEdited(this, modificationType);
		}

		// RETURNING VALUES

		/// <summary>
		/// Returns the modified state of this step by comparing its initial values to the current values
		/// </summary>
		/// <returns>true if this step has values that differ from the initially loaded values</returns>
		public bool GetStepModifiedStatus() {
			// Summary, Description and linked parts are not compared, so changing only those does
			// not count as a modification.
			return StepStatus != InitialStepStatus
				   || PinPosition != InitialPinPosition
				   || PinRotation != InitialPinRotation
				   || Comment != InitialComment
				   || AttachedSessionCommentGUID != InitialAttachedSessionCommentGUID;
		}

		/// <summary>
		/// Returns a string in the format "Step X / Y" where X is this step's position in the checklist and Y is the total number
		/// of steps in the checklist. If the step isn't in the checklist it returns "Step ? / Y" where Y is the number of steps.
		/// </summary>
		public string GetStepNumberText() {
			// Example: the third of five steps gives "Step 3 / 5".
			if (Checklist.Steps.Contains(this)) {
				int index = Checklist.Steps.IndexOf(this);
				return string.Format("Step {0} / {1}", index + 1, Checklist.Steps.Count);
			}
			return string.Format("Step ? / {0}", Checklist.Steps.Count);
		}

		/// <summary>
		/// Returns a csv string in the form position.x(float),position.y(float),position.z(float),rotation.x(float),rotation.y(float),rotation.z(float)
		/// </summary>
		/// <returns>If successful returns a string in the format x1,y1,z1,x2,y2,z2</returns>
		public string GetPinTransformCSVString() {
			// Concatenates the two stored strings with one comma; the result has six values only
			// if each stored string holds three comma-separated numbers.
			return string.Format("{0},{1}", PinPosition, PinRotation);
		}

		/// <summary>
		/// Flattens this step's LinkedParts into a string CSV list of their InstanceIDs
		/// </summary>
		/// <returns>cs-delimited string</returns>
		public string GetHighlightedPartsInstanceIDCSVString() {
			// An empty or null list gives an empty string, not null. Example: instance IDs 4, 9
			// and 12 give "4,9,12".
			if (LinkedParts != null && LinkedParts.Count > 0) {
				System.Text.StringBuilder builder = new System.Text.StringBuilder();
				for (int i = 0; i < LinkedParts.Count; i++) {
					builder.Append(LinkedParts[i].InstanceId.ToString());
					if (i < (LinkedParts.Count - 1)) {
						builder.Append(",");
					}
				}
				return builder.ToString();
			}
			return string.Empty;
		}

		// Checklist instance loading helpers

		/// <summary>
		/// Enumerates this step's ComponentInstanceIDs and finds the actual ComponentInstance in the scene to call AddLinkedPart() 
		/// that will add it to the LinkedParts list. Will only work if all the ComponentInstances have been instantiated first.
		/// </summary>
		public void LinkComponentInstanceFromIDs() {
			// IDs for components not yet instantiated are queued as pending rather than dropped.
			foreach (int instanceId in LinkedPartsComponentInstanceIDs) {
				AddLinkedPartByInstanceID(instanceId);
			}
			if (!string.IsNullOrEmpty(_lateJoinLinkedPartInstanceIDCSVString)) {
				// The late-join string is applied after the XML IDs and replaces them, since
				// SetLinkedPartsByInstanceIDCSVString clears LinkedParts first. It is consumed
				// once.
				SetLinkedPartsByInstanceIDCSVString(_lateJoinLinkedPartInstanceIDCSVString);
				_lateJoinLinkedPartInstanceIDCSVString = string.Empty;
			}
		}

		public void NotifyComponentInstanceAvailable(int componentInstance) {
			// Only IDs queued while their component was missing are linked; other announcements
			// are ignored.
			if (_pendingLinkedPartComponentInstanceIDs.Contains(componentInstance)) {
				// The ID is looked up again here; if the component is still missing it is already
				// pending and the Contains check prevents re-adding it, but the Remove that
				// follows then drops it.
				AddLinkedPartByInstanceID(componentInstance);
				_pendingLinkedPartComponentInstanceIDs.Remove(componentInstance);
			}
		}
	}

	#endregion

	#region AvailableChecklists

	/// <summary>
	/// Parses XML for available checklist templates to display for selection in Library. 
	/// </summary>
	[XmlRootAttribute("ArrayOfTemplateFile")]
	public class AvailableChecklists {

		[XmlElement("TemplateFile")]
		public ChecklistIdentifier[] ChecklistIdentifiers;
	}

	/// <summary>
	/// Parses details of an individual available checklist template as listed in "AvailableChecklists.xml"
	/// </summary>
	[System.Serializable]
	public class ChecklistIdentifier {

		[XmlElement]
		public Guid Id;
		[XmlElement]
		public string Name;
		[XmlElement]
		public string Description;
		[XmlElement]
		public int FileSize;
		[XmlElement]
		public string Type;
		[XmlElement]
		public DateTime ModifiedDate;
		[XmlElement]
		public string AuthorName;
		[XmlElement]
		public Guid AuthorUserId;
	}

	#endregion

	/// <summary>
	/// Implementation of IExperienceFileLoader to load a checklist XML file included in an experience zip when the AutomationEntryPoint is called
	/// with a checklist experience file.
	/// </summary>
	public class LoadChecklistFile : XR.External.IExperienceFileLoader {

		public Checklist ChecklistDefinition { get; private set; }
		public bool IsInstanceLoad { get; set; }

		public bool LoadFromZip(string zipFile, out string error) {
			error = string.Empty;
			// Assigned before the try so a failed load leaves no reference to a checklist from an
			// earlier load; the catch then sets it to null.
			ChecklistDefinition = new Checklist();
			try {
				XmlSerializer serializer = new XmlSerializer(typeof(Checklist));
				// Instance zips and template zips carry different entry names, so IsInstanceLoad
				// must be set before calling this.
				string checklistFileName = IsInstanceLoad ? "Checklist.xml" : "ChecklistTemplate.xml";
				using(System.IO.Stream checklistXml = XR.General.ZipUtilities.GetZipFile(zipFile, checklistFileName)) {
					ChecklistDefinition = (Checklist)serializer.Deserialize(checklistXml); 
				}
			}
			catch(Exception e) {
				// Any failure, whether the entry is missing or the XML is invalid, is reported as
				// false with the exception message.
				error = "Failed to process the checklist data:\n" + e.Message;
				ChecklistDefinition = null;
				return false;
			}
			return ChecklistDefinition != null;
		}
		public bool LoadFromZips(List<string> zipFiles, out string error) {
			error = "";
			// Multi-zip loading always reports failure with an empty error.
			return false;
		}
	}

	#region Checklist Instance Selection

	/// <summary>
	/// Container for XML serialized response to an Experience Refresh request containing an array of checklist instances that can 
	/// be selected in the Library
	/// </summary>
	[XmlRootAttribute("ArrayOfTemplateInstance")]
	public class TemplateInstances {

		[XmlElement("TemplateInstance")]
		public ChecklistInstanceIdentifier[] Instances;
	}

	/// <summary>
	/// Holds serialized data about a checklist instance to show on Library page for selection
	/// </summary>
	[System.Serializable]
	public class ChecklistInstanceIdentifier {

		[XmlElement]
		public Guid Id;
		[XmlElement]
		public string Name;
		[XmlElement]
		public string Type;
		[XmlElement]
		public DateTime ModifiedDate;
		[XmlElement]
		public string TemplateName;
		[XmlElement]
		public string TemplateId;

		/// <summary>
		/// Comment is appended to Instance XML after a checkout/instance creation, so the most recent of these is
		/// stored when an experience is refreshed and can be shown to represent the time when a run of the instance was started.
		/// </summary>
		[XmlArray("ArrayOfComments")]
		[XmlArrayItem("Comments")]
		public ChecklistComment[] ChecklistComments;

		/// <summary>
		/// Finds and returns the most recent comment from the ChecklistComments listed in XML
		/// </summary>
		/// <returns>most recent comment from an array of checklist instance comments</returns>
		public ChecklistComment GetMostRecentChecklistComment() {
			// Without comments this returns a new default comment whose CreatedDate is
			// DateTime.MinValue, never null, so callers can read CreatedDate directly.
			if (ChecklistComments != null) {
				ChecklistComment result = null;
				foreach (ChecklistComment eachComment in ChecklistComments) {
					if (result == null) {
						result = eachComment;
					}
					else {
						// Using >= means that among comments with equal dates the last one in the
						// array wins.
						if (eachComment.CreatedDate.CompareTo(result.CreatedDate) >= 0) { // 0 == eachComment is the same
							result = eachComment;
						}
					}
				}
				// An empty array also returns a new default comment, as in the null-array case.
				return result ?? new ChecklistComment();
			}
			else {
				return new ChecklistComment();
			}
		}

	}

	/// <summary>
	/// Checklist Instance XML holds a list of important notes, the time of which can be compared to other
	/// ChecklistComments to determine the most recent.
	/// </summary>
	public class ChecklistComment {

		[XmlAttribute]
		public Guid Id;
		[XmlAttribute]
		public string Name;
		[XmlAttribute]
		public DateTime CreatedDate;
		[XmlAttribute]
		public string Type;
		[XmlAttribute]
		public int Size;
	}

	/// <summary>
	/// UI component to display one row on the experience instance selection screen
	/// </summary>
	public class ChecklistIdentifierRow : MonoBehaviour {

		[SerializeField] TMPro.TextMeshProUGUI _nameText;
		[SerializeField] TMPro.TextMeshProUGUI _descriptionText;

		ChecklistIdentifier _linkedIdentifier;

		/// <summary>
		/// Takes a deserialized ChecklistIdentifier and assigns the relevant values to the Checklist experience selection
		/// Library UI. 
		/// </summary>
		/// <param name="identifier">deserialized ChecklistIdentifier parsed from XML</param>
		public void SetLinkedDefinition(ChecklistIdentifier identifier) {
			_linkedIdentifier = identifier;
			// Names and descriptions arrive HTML-encoded in the listing XML and are decoded for
			// display.
			_nameText.text = System.Net.WebUtility.HtmlDecode(identifier.Name);
			_descriptionText.text = System.Net.WebUtility.HtmlDecode(identifier.Description);
		}

		// INBOUND - called when unity events triggered

		/// <summary>
		/// Called when the row is interacted with 
		/// </summary>
		public void OnRowSelectButtonPressed() {
			ChecklistsManager.Instance.ChecklistIdentifierSelected(_linkedIdentifier);
		}
	}

	/// <summary>
	/// Instantiates a row for each checklist document loaded from the cache after refreshing experiences in this org for viewing/selection
	/// </summary>
	public class ChecklistIdentifierSelectionPanel : MonoBehaviour {

		[SerializeField] Transform _rowParent;
		[SerializeField] ChecklistIdentifierRow _checklistIdentifierRowPrefab;

		[SerializeField] GameObject _createAdhocChecklistButton;
		[SerializeField] TMPro.TextMeshProUGUI _noTemplatesMessageText;

		List<ChecklistIdentifierRow> _instantiatedRows;

		/// <summary>
		/// Instantiates a list of ChecklistIdentifierRow UI components and assigns them the values of a deserialized ChecklistIdentifier
		/// before enabling them so they appear in the Checklist selection Library UI
		/// </summary>
		/// <param name="checklistIdentifiers">experiences of checklist type in this org that are cached when the library is refreshed (if they are all checklists)</param>
		public void DisplayChecklistIdentifiers(List<ChecklistIdentifier> checklistIdentifiers) {
			// The message is hidden first and shown again only when the list is null or empty; in
			// that case existing rows are left as they were.
			_noTemplatesMessageText.gameObject.SetActive(false);
			if (checklistIdentifiers == null || checklistIdentifiers.Count < 1) {
				_noTemplatesMessageText.gameObject.SetActive(true);
				return;
			}
			if (_instantiatedRows == null) {
				_instantiatedRows = new List<ChecklistIdentifierRow>();
			}
			int index = 0;
			foreach (ChecklistIdentifier eachIdentifier in checklistIdentifiers) {
				// Rows are created only when more identifiers arrive than on any earlier call;
				// existing rows are reused.
				if (index >= _instantiatedRows.Count) {
					_instantiatedRows.Add(Instantiate(_checklistIdentifierRowPrefab, _rowParent));
				}
				_instantiatedRows[index].SetLinkedDefinition(eachIdentifier);
				_instantiatedRows[index].gameObject.SetActive(true);
				index++;
			}
			// Rows beyond the current count are hidden rather than destroyed so later calls can
			// reuse them.
			if (index < _instantiatedRows.Count) {
				for (int o = index; o < _instantiatedRows.Count; o++) {
					_instantiatedRows[o].gameObject.SetActive(false);
				}
			}
			// The message and ad-hoc button are moved after all rows so they stay at the end of
			// the list even after new rows are instantiated.
			_noTemplatesMessageText.transform.SetAsLastSibling();
			_createAdhocChecklistButton.transform.SetAsLastSibling();
		}

		void RefreshAvailableChecklists() {
			DisplayChecklistIdentifiers(ChecklistsManager.Instance.GetAvailableChecklistIdentifiers());
		}

		public void OnReturnFromChecklistOverview(bool refreshAvailableChecklists) {
			Debug.Log("Returned to checklist selection from checklist overview");
			if (refreshAvailableChecklists) {
				RefreshAvailableChecklists();
			}
		}

		public void OnAdhocChecklistButtonPressed() {
			Debug.LogWarning("Adhoc Checklist button pressed");
			ChecklistsManager.Instance.AdhocModeSelected();
		}
	}
	#endregion

	#region Instance Experience selection
	/// <summary>
	/// UI component to display one row on the Experience instance selection screen
	/// </summary>
	public class ChecklistInstanceRow : MonoBehaviour {

		[SerializeField] TMPro.TextMeshProUGUI _nameText;
		[SerializeField] TMPro.TextMeshProUGUI _dateInstantiatedText;

		ChecklistInstanceIdentifier _linkedInstanceIdentifier;

		/// <summary>
		/// Takes a deserialized ChecklistInstanceIdentifier and assigns the relevant values to the Checklist experience instance selection
		/// Library UI. 
		/// </summary>
		/// <param name="instanceIdentifier">deserialized ChecklistInstanceIdentifier parsed from XML</param>
		public void SetLinkedDefinition(ChecklistInstanceIdentifier instanceIdentifier) {
			ChecklistComment comment = instanceIdentifier.GetMostRecentChecklistComment();
			_linkedInstanceIdentifier = instanceIdentifier;

			_nameText.text = System.Net.WebUtility.HtmlDecode(instanceIdentifier.Name);
			// Shows local time of the newest comment; with no comments this displays
			// DateTime.MinValue.
			_dateInstantiatedText.text = comment.CreatedDate.ToLocalTime().ToString("dd MMM yyyy HH:mm:ss");
		}

		// INBOUND - called when unity events triggered

		/// <summary>
		/// Called when the row is interacted with 
		/// </summary>
		public void OnRowSelectButtonPressed() {
			ChecklistsManager.Instance.ChecklistInstanceIdentifierSelected(_linkedInstanceIdentifier);
		}
	}

	/// <summary>
	/// Instantiates a row for each checklist instance document loaded from the cache after refreshing experiences in this org for selection
	/// </summary>
	public class ChecklistInstanceSelectionPanel : MonoBehaviour {

		[SerializeField] Transform _rowParent;
		[SerializeField] ChecklistInstanceRow _checklistInstanceRowPrefab;

		List<ChecklistInstanceRow> _instantiatedRows;

		/// <summary>
		/// Instantiates a list of ChecklistInstanceRow UI components and assigns them the values of a deserialized ChecklistInstanceIdentifier
		/// before enabling them so they appear in the Checklist instance selection Library UI
		/// </summary>
		/// <param name="checklistInstances">Instances of checklist experiences runnable in this session when the library is refreshed</param>
		public void DisplayChecklistInstances(List<ChecklistInstanceIdentifier> checklistInstances) {
			if (_instantiatedRows == null) {
				_instantiatedRows = new List<ChecklistInstanceRow>();
			}
			int index = 0;
			// Unlike the template panel, a null list throws here, and an empty list simply hides
			// all rows without showing any message.
			foreach (ChecklistInstanceIdentifier eachIdentifier in checklistInstances) {
				if (index >= _instantiatedRows.Count) {
					_instantiatedRows.Add(Instantiate(_checklistInstanceRowPrefab, _rowParent));
				}
				_instantiatedRows[index].SetLinkedDefinition(eachIdentifier);
				_instantiatedRows[index].gameObject.SetActive(true);
				index++;
			}
			if (index < _instantiatedRows.Count) {
				for (int o = index; o < _instantiatedRows.Count; o++) {
					_instantiatedRows[o].gameObject.SetActive(false);
				}
			}
		}

		public void OnReturnFromChecklistOverview() {
			Debug.Log("Returned to checklist selection from checklist overview");
		}
	}

	#endregion

}
