/*
 * Abstract record of one cached file, serialized as XML; subclasses supply the name, size and id,
 * and the base can delete the file on disk.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace XR.ManageCache
{
	/// <summary>
	/// XmlSerializer needs each subclass listed here so it can write and read them through a
	/// CachedFile reference.
	/// </summary>
	[XmlInclude(typeof(DataCachedFile)), 
	XmlInclude(typeof(MiscellaneousCachedFile)), 
	XmlInclude(typeof(ExperienceCachedFile)), 
	XmlInclude(typeof(ModelCachedFile)),
	XmlInclude(typeof(OutputCachedFile)),
	XmlInclude(typeof(GuideCachedFile)),
	XmlInclude(typeof(PanoramicCachedFile)),
	XmlInclude(typeof(ScanCachedFile))]
	public abstract class CachedFile
	{
		public enum CachedFileType
		{
			Data,
			Miscellaneous,
			Model,
			Experience,
			Output,
			Guide,
			Panoramic,
			Scan
		}

		[XmlElement] public CachedFileType FileType;
		[XmlElement] public string FilePath;
		[XmlElement(DataType="dateTime")] public DateTime DateCreated;
		[XmlElement] public bool IsIdentified;

		public abstract string FileName { get; }
		public abstract long FileSize { get; }
		public abstract string Guid { get; }

		public void DeleteCachedFile()
		{
			// A file that is missing at FilePath is skipped.
			if (File.Exists(FilePath))
			{
				File.Delete(FilePath);
			}
		}
	}
}
