using System.Xml.Serialization;
using UnityEngine;

namespace XR.SnapshotSequence
{
	/// <summary>
	/// Snapshot entry holding its cameras; the rest of the entry is in SnapshotEntry.cs.
	/// </summary>
	[XmlType(TypeName = "snapshot")]
	public partial class SnapshotEntry
	{
		[XmlArray("cameras"), XmlArrayItem(typeof(SnapshotCamera), ElementName="standard")]
		public SnapshotCamera[] cameras;
	}



	/// <summary>
	/// Root of the snapshots data
	/// </summary>
	[XmlRoot("snapshots")]
	public class SnapshotData
	{
		[XmlAttribute("title")]
		public string title;
		[XmlAttribute("description")]
		public string description;
		[XmlElement("snapshot")]
		public SnapshotEntry[] snapshots;


		#region Transitionary Methods

		/// <summary>
		/// Drops the first eight characters, then ensures a "0:" prefix and ":" suffix: with eight
		/// leading chars then "5", the result is "0:5:". Eight chars or fewer are returned as is.
		/// </summary>
		public static string PrepareNameForInstanceLookup(string unpreparedName)
		{
			if (unpreparedName.Length <= 8)
			{
				Debug.LogWarning("Snapshot name is not valid [" + unpreparedName + "]");
				return unpreparedName;
			}
			string prepared = unpreparedName.Substring(8);
			if (!prepared.StartsWith("0:"))
				prepared = "0:" + prepared;
			if (!prepared.EndsWith(":"))
				prepared = prepared + ":";
			return prepared;
		}
		#endregion
	}
}
