/*
 * Cached experience file that takes its name, size and id from the stored Experience object.
 */
using System;
using System.Xml.Serialization;
using XR.External;
using CADFile = XR.External.CADFile;
using Experience = XR.External.Experience;

namespace XR.ManageCache
{
	[Serializable]
	[XmlType()]
	public class ExperienceCachedFile : CachedFile
	{
		[XmlElement] public Experience Experience;
		[XmlElement] public CADFile CADFile; //Might be null!
		[XmlElement] public string LinkedLayoutName;

		public ExperienceCachedFile()
		{ }

		public ExperienceCachedFile(long fileSize, string guid, string fileName, DateTime dateCreated, Experience experience, CADFile cadFile, string cacheFilePath, string filePath, string linkedLayoutName = null)
		{
			FileType = CachedFileType.Experience;
			Experience = experience;

			// Experience must be assigned first because FileName reads Experience.Name. With a CAD
			// file, the path is the cache folder, a slash, the CAD id, that name and ".tallafen";
			// otherwise filePath is used as given.
			if (cadFile != null)
			{
				FilePath = cacheFilePath + "/" + cadFile.Id.ToString() + this.FileName + ".tallafen";
			}
			else
			{
				FilePath = filePath;
			}

			DateCreated = dateCreated;
			CADFile = cadFile;
			LinkedLayoutName = linkedLayoutName;
			IsIdentified = true; //Experiences don't keep track of their file names and always know their true name
		}

		public override string FileName { get => Experience.Name; }
		public override long FileSize { get => Experience.FileSize; }
		public override string Guid { get => Experience.Id.ToString(); }
	}
}
