/*
 * XML-mapped camera entry whose attributes stay raw strings. Target, eye and up vector are exposed
 * through properties, while origin and field_of_view are only fields.
 */
using System.Xml.Serialization;

namespace XR.SnapshotSequence
{
	public class SnapshotCamera : ISnapshotCamera
	{
		[XmlAttribute]
		public string target;

		[XmlAttribute]
		public string eye;

		[XmlAttribute]
		public string up_vector;

		[XmlAttribute]
		public string origin;

		[XmlAttribute]
		public string field_of_view;


		public string Target
		{
			get { return target; }
		}

		public string Eye
		{
			get { return eye; }
		}

		public string UpVector
		{
			get { return up_vector; }
		}
	}
}
