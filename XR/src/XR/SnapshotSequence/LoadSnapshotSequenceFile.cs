/*
 * Reads snapshots.xml out of a zip package and deserialises it into SnapshotData, which is then
 * exposed through Snapshots. LoadFromZip returns true only when Snapshots was produced. On
 * failure, error holds a user-facing message and Snapshots is null. LoadFromZips loads nothing and
 * always returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;
using XR.General;
using XR.External;

namespace XR.SnapshotSequence
{
	internal class LoadSnapshotSequenceFile : IExperienceFileLoader
	{
		public SnapshotData Snapshots { get; private set; }

		public bool LoadFromZip(string zipFile, out string error)
		{
			error = string.Empty;
			// Clears any earlier result, so a failed call never leaves old data behind.
			Snapshots = null;

			try
			{
				if (!File.Exists(zipFile))
				{
					error = "The experience package file could not be found!";
					Debug.LogWarning("Failed to find package file " + zipFile);
					return false;
				}

				XmlSerializer serialiser = new XmlSerializer(typeof(SnapshotData));

				using (var stream = ZipUtilities.GetZipFile(zipFile, "snapshots.xml"))
					if (stream != null)
					{
						// DTDs are ignored and no resolver is set, so the reader fetches no
						// external entities.
						using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
							Snapshots = (SnapshotData)serialiser.Deserialize(reader);
					}
					else
					{
						error = "The experience definition data could not be found!";
						Debug.LogWarning("Failed to find snapshots.xml in " + zipFile);
						return false;
					}
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				error = "Failed to process the Snapshots data:\n" + e.Message;
				Snapshots = null;
			}

			// An exception leaves Snapshots null, so the method returns false. A deserialiser that
			// returns null also gives false, but with an empty error.
			return Snapshots != null;
		}

		public bool LoadFromZips(List<string> zipFiles, out string error)
		{

			error = "";
			return false;
		}
	}
}
