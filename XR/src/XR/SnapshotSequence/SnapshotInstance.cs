/*
 * Holds one instance entry of a snapshot as read by XmlSerializer, with every field taken from an
 * XML attribute. Translation and Orientation convert the raw strings through ToLHVector3 and
 * MatrixToQuaternion on each read, with no caching.
 */
using System.Xml.Serialization;
using UnityEngine;
using XR.Utility;

namespace XR.SnapshotSequence
{
	public class SnapshotInstance
	{
		[XmlAttribute]
		public string name;

		[XmlAttribute]
		public string material;
		[XmlAttribute]
		public float Ps;
		[XmlAttribute]
		public float d;
		[XmlAttribute]
		public float Ns;
		[XmlAttribute]
		public string Ks;
		[XmlAttribute]
		public string Kd;
		[XmlAttribute]
		public string Ka;
		[XmlAttribute]
		public string translation;
		[XmlAttribute]
		public string orientation;

		public Vector3 Translation {
			get {
				return translation.ToLHVector3();
			}
		}

		public Quaternion Orientation {
			get {
				return orientation.MatrixToQuaternion();
			}
		}
	}
}
