using System.Xml.Serialization;
using XR.External;
using System;

namespace XR.ManageCache
{
    /// <summary>
    /// Cachefile type associated with a 3D model file, created with CAD Importer
    /// </summary>
    [Serializable]
    [XmlTypeAttribute]
    public class ModelCachedFile : CachedFile
    {
        /// <summary>
        /// Name, size and Guid all read through this object, so it must be set before they are
        /// used.
        /// </summary>
        [XmlElement()]
        public CADFile CADFile;

        /// <summary>
        /// Constructor for XMLSerializer
        /// </summary>
        public ModelCachedFile() : base() { }

        /// <summary>
        /// Basic constructor for model file
        /// </summary>
        /// <param name="fileSize"></param>
        /// <param name="guid"></param>
        /// <param name="dateCreated"></param>
        /// <param name="cadFile"></param>
        /// <param name="cacheFilePath"></param>
        public ModelCachedFile(long fileSize, string guid, DateTime dateCreated, CADFile cadFile, string cacheFilePath) : base()
        {
            // The fileSize and guid arguments are not stored; size and id come from cadFile.
            FileType = CachedFileType.Model;
            CADFile = cadFile;
            FilePath = cacheFilePath;
            DateCreated = dateCreated;
        }

        public override string FileName
        {
            get
            {
                // Throws if CADFile is null, which the row view guards for the name and the
                // Guid.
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
