/*
 * Cached listing or data file whose stored name is replaced by a readable label when the raw file
 * name is one of a fixed set; whether a match was found is recorded in IsIdentified.
 */
using System;
using System.Xml.Serialization;

namespace XR.ManageCache
{
	[Serializable]
	[XmlType()]
	public class DataCachedFile : CachedFile
	{
		[XmlElement] public  string DataFileName;

		private string ID;

		/// <summary>
		/// XmlSerializer needs this parameterless constructor to rebuild instances.
		/// </summary>
		public DataCachedFile()
		{ }

		public DataCachedFile(long fileSize, string fileName, DateTime dateCreated, string fullFilePath)
		{
			DateCreated = dateCreated;
			FilePath = fullFilePath;
			DataFileName = GetUserFriendlyFileName(fileName);
			FileType = CachedFileType.Data;
		}

		private string GetUserFriendlyFileName(string fileName)
		{
			string friendlyName = fileName;
			switch(fileName)
			{
				case "models.dat":
					friendlyName = "Models Listing File";
					break;

				case "guides.dat":
					friendlyName = "Guides Listing File";
					break;

				case "PanoramicPackages.dat":
					friendlyName = "Panoramas Listing File";
					break;

				case "mediaFiles.dat":
					friendlyName = "Media Listing File";
					break;

				case "sceneColours.dat":
					friendlyName = "Scene Colours Listing File";
					break;

				case "customMaterials.dat":
					friendlyName = "Custom Materials Listing File";
					break;

				case "ptsFiles.dat":
					friendlyName = "Scans Listing File";
					break;

				case "projects.dat":
					friendlyName = "Projects Listing File";
					break;

				case "cachedUnderstanding.dat":
					friendlyName = "Cached Listing File";
					break;
			}

			// True only when a case above matched, e.g. "models.dat" gives true, while any other
			// name keeps itself and gives false. Rows use this value to mark listing files.
			IsIdentified = friendlyName != fileName;

			return friendlyName;
		}

		public override string FileName { get => DataFileName; }
		public override long FileSize { get => 0; }
		public override string Guid { get => ID; }
	}
}
