/*
 * Describes a cached guide whose attached Guide object, once set, supplies the entry's name, size
 * and listing key in place of the stored base values. Without a guide, each override falls back to
 * the base value.
 */
using System;
using System.Xml.Serialization;

using XR.External;

namespace XR.ManageCache
{
    [Serializable]
    [XmlType]
    public class GuideCachedFile : ExperienceCachedFile
    {
        [XmlElement] public Guide GuideFile;

        //Serialization constructor
        public GuideCachedFile() {}

        /// <summary>
        /// Passes the values to the base with no guide attached, so FileName, FileSize and Guid
        /// keep the stored values until GuideFile is assigned.
        /// </summary>
        public GuideCachedFile(long fileSize, string guid, string fileName, DateTime dateCreated, Experience experience, string cacheFilePath, string filePath, string linkedLayoutName = null) : base(fileSize, guid, fileName, dateCreated, experience, null, cacheFilePath, filePath, linkedLayoutName)
        {
            FileType = CachedFileType.Guide;
        }

        /// <summary>
        /// Builds the entry from a live guide, so name, size and key come from it. A null guide
        /// throws on ProductionLayoutName.
        /// </summary>
        public GuideCachedFile(string filePath, DateTime dateCreated, Guide guide, Experience experience)
        {
            FileType = CachedFileType.Guide;
            GuideFile = guide;
            FilePath = filePath;
            Experience = experience;
            DateCreated = dateCreated;

            LinkedLayoutName = guide.ProductionLayoutName;

            IsIdentified = true;
        }

        public override string FileName => GuideFile != null ? GuideFile.Name : base.FileName;

        public override long FileSize => GuideFile != null ? GuideFile.FileSize : base.FileSize;

        /// <summary>
        /// The listing is keyed by this value, so it is the guide's Id when a guide is set, not a stored guid.
        /// </summary>
        public override string Guid => GuideFile != null ? GuideFile.Id.ToString() : base.Guid;
    }
}
