using System;
using System.Xml.Serialization;
using XR.External;

namespace XR.ManageCache
{
    /// <summary>
    /// Cachefile type associated with a panoramic experience file
    /// </summary>
    [Serializable]
    [XmlTypeAttribute]
    public class PanoramicCachedFile : ExperienceCachedFile
    {
        /// <summary>
        /// Basic constructor for panoramic file
        /// </summary>
        /// <param name="fileSize"></param>
        /// <param name="guid"></param>
        /// <param name="fileName"></param>
        /// <param name="dateCreated"></param>
        /// <param name="experience"></param>
        /// <param name="cadFile"></param>
        /// <param name="cacheFilePath"></param>
        /// <param name="filePath"></param>
        public PanoramicCachedFile(long fileSize, string guid, string fileName, DateTime dateCreated, Experience experience, CADFile cadFile, string cacheFilePath, string filePath, string linkedLayoutName = null) : base(fileSize, guid, fileName, dateCreated, experience, cadFile, cacheFilePath, filePath, linkedLayoutName)
        {
            // Overrides the type set by the base experience constructor.
            FileType = CachedFileType.Panoramic;
        }

        /// <summary>
        /// Basic constructor for panoramic file
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="dateCreated"></param>
        /// <param name="panoramicExperience"></param>
        /// <param name="experience"></param>
        public PanoramicCachedFile(string filePath, DateTime dateCreated, PanoramicFile panoramicExperience, Experience experience)
        {
            // This constructor calls the parameterless base and sets the panoramic fields itself.
            FileType = CachedFileType.Panoramic;
            PanoramicFile = panoramicExperience;
            FilePath = filePath;
            Experience = experience;
            DateCreated = dateCreated;
            // Entries made this way are always marked identified.
            IsIdentified = true;
        }

        /// <summary>
        /// Constructor for XMLSerializer
        /// </summary>
        public PanoramicCachedFile() : base() { }

        /// <summary>
        /// Name, size and Guid all read through this object when it is set, and otherwise
        /// fall back to the base values.
        /// </summary>
        [XmlElement()]
        public PanoramicFile PanoramicFile;

        public override string FileName
        {
            get
            {
                // Falls back to the base value if PanoramicFile is null, for example when built
                // through the base-argument constructor.
                return PanoramicFile != null ? PanoramicFile.Name : base.FileName;
            }
        }

        public override long FileSize
        {
            get
            {
                return PanoramicFile != null ? PanoramicFile.FileSize : base.FileSize;
            }
        }

        public override string Guid
        {
            get
            {
                return PanoramicFile != null ? PanoramicFile.Id.ToString() : base.Guid;
            }
        }
    }
}
