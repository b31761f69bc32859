using System;
using System.Xml.Serialization;
using XR.External;

namespace XR.ManageCache
{
    /// <summary>
    /// Cachefile type associated with a scan file
    /// </summary>
    [Serializable]
    [XmlTypeAttribute]
    public class ScanCachedFile : CachedFile
    {
        /// <summary>
        /// Name, size and Guid all read through this object.
        /// </summary>
        [XmlElement()]
        public CADFile ScanFile;

        /// <summary>
        /// Constructor for XMLSerializer
        /// </summary>
        public ScanCachedFile() : base() { }

        /// <summary>
        /// Basic constructor for scan file
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="dateCreated"></param>
        /// <param name="scanFile"></param>
        public ScanCachedFile(string filePath, DateTime dateCreated, CADFile scanFile)
        {
            FileType = CachedFileType.Scan;
            ScanFile = scanFile;
            FilePath = filePath;
            DateCreated = dateCreated;
            // Scan entries are always marked identified.
            IsIdentified = true;
        }

        public override string FileName
        {
            get
            {
                return ScanFile.Name;
            }
        }

        public override long FileSize
        {
            get
            {
                return ScanFile.FileSize;
            }
        }

        public override string Guid
        {
            get
            {
                return ScanFile.Id.ToString();
            }
        }
    }
}
