using System.Xml.Serialization;
using XR.External;
using System;

namespace XR.ManageCache
{
    /// <summary>
    /// Cachefile type associated with an output file derived from a base model
    /// </summary>
    [Serializable]
    [XmlTypeAttribute]
    public class OutputCachedFile : CachedFile
    {
        /// <summary>
        /// Name, size and Guid all read through this object.
        /// </summary>
        [XmlElement()]
        public CADFile CADFile;

        [XmlElement()]
        public CADFile BaseModelCADFile;

        /// <summary>
        /// Constructor for XMLSerializer
        /// </summary>
        public OutputCachedFile() : base() { }

        /// <summary>
        /// Basic constructor for output file
        /// </summary>
        /// <param name="fileSize"></param>
        /// <param name="guid"></param>
        /// <param name="fileName"></param>
        /// <param name="dateCreated"></param>
        /// <param name="cadFile"></param>
        /// <param name="cacheFilePath"></param>
        public OutputCachedFile(long fileSize, string guid, string fileName, DateTime dateCreated, CADFile cadFile, string cacheFilePath) : base()
        {
            FileType = CachedFileType.Output;
            CADFile = cadFile;
            // Copies the base model reference at construction; cadFile must not be null.
            BaseModelCADFile = cadFile.BaseModelCADFile;
            FilePath = cacheFilePath;
            DateCreated = dateCreated;
            // Output files are always marked identified.
            IsIdentified = true;
        }

        public override string FileName
        {
            get
            {
                return CADFile.Name;
            }
        }

        public override long FileSize
        {
            get
            {
                return CADFile.FileSize;
            }
        }

        public override string Guid
        {
            get
            {
                return CADFile.Id.ToString();
            }
        }
    }
}
