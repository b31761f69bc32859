using System.Xml.Serialization;
using XR.Annotations;

namespace XR.SnapshotSequence 
{
	/// <summary>
	/// One stage of the sequence, read from XML.
	/// </summary>
	public partial class SnapshotEntry
	{
		[XmlAttribute]
		public string name;

		[XmlAttribute]
		public string description;

		[XmlAttribute]
		public string image;

		[XmlAttribute]
		public string embedded_image;
		public SnapshotCamera camera;

		[XmlArray("display_instances"), XmlArrayItem("instance")] 
		public SnapshotInstance[] instances;

		[XmlArray("transparent_instances"), XmlArrayItem("instance")]
		public SnapshotInstance[] transparentInstances;

		/// Multi-line annotation capability
		[XmlArray("annotations"), XmlArrayItem("annotation")]
		public SnapshotAnnotation[] annotations;
		
		/// Legacy support for single-line annotations
		/// Note that the name of this node must match the node name used in older snapshot 
		/// sequence snapshot.xml files (do not change to "annotations" or "annotation_legacy").
		[XmlElement ("annotation")]
		public SnapshotAnnotation[] annotationsLegacy;

		/// <summary>
		/// The multi-line annotations list takes priority. The legacy single-line elements are used
		/// only when it is absent, and null means the stage has no annotations.
		/// </summary>
		public SnapshotAnnotation[] GetAnnotations() {
			if (annotations != null) {
				return annotations;
			}
			if (annotationsLegacy != null) {
				return annotationsLegacy;
			}
			return null;
		}
	}
}
