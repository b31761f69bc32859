using System.Xml.Serialization;
using System;
using Solrelia.PathAnalysis;

namespace XR.ManageCache
{
    /// <summary>
    /// Cache entry for a file that is not tied to a CAD model or experience; only path analysis
    /// videos are recognised by suffix.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute]
    public class MiscellaneousCachedFile : CachedFile
    {
        public enum MiscellaneousType
        {
            PathAnalysisVideo
        }
        /// <summary>
        /// Defaults to the first enum value, so an unrecognised file still reads as
        /// PathAnalysisVideo here.
        /// </summary>
        public MiscellaneousType FileMiscellaneousType = 0;
        public string LinkedLayoutName = null;

        [XmlElement()]
        public string MiscFileName;
        /// <summary>
        /// Stays null unless the name starts with a parseable GUID, so Guid can return null.
        /// </summary>
        private string ID;

        /// <summary>
        /// Constructor for XMLSerializer
        /// </summary>
        public MiscellaneousCachedFile() : base() { }

        /// <summary>
        /// Basic constructor for miscellaneous file
        /// </summary>
        /// <param name="fileSize"></param>
        /// <param name="fileName"></param>
        /// <param name="dateCreated"></param>
        /// <param name="fullFilePath"></param>
        /// <param name="linkedLayoutName"></param>
        public MiscellaneousCachedFile(long fileSize, string fileName, DateTime dateCreated, string fullFilePath, string linkedLayoutName = null) : base()
        {
            FileType = CachedFileType.Miscellaneous;
            FilePath = fullFilePath;
            DateCreated = dateCreated;
            MiscFileName = fileName;
            // Sets IsIdentified and ID from the name; must run after MiscFileName is set for
            // FileName to match.
            GetMiscellaneousFileType(fileName);
            LinkedLayoutName = linkedLayoutName;
        }

        public override string FileName
        {
            get
            {
                return MiscFileName;
            }
        }

        public override long FileSize
        {
            get
            {
                // Always reports zero; the fileSize argument is not stored.
                return 0;
            }
        }

        public override string Guid
        {
            get
            {
                return ID;
            }
        }

        /// <summary>
        /// Determine the miscellaneous file type to display the proper sprite in the cache manager
        /// </summary>
        /// <param name="fileName"></param>
        private void GetMiscellaneousFileType(string fileName)
        {
            IsIdentified = false;

            if(fileName.EndsWith(PathAnalysisManager.PATH_VIDEO_FILE_SUFFIX))
            {
                FileMiscellaneousType = MiscellaneousType.PathAnalysisVideo;

                // Takes the first 36 characters, the length of a hyphenated GUID; a name shorter
                // than 36 characters leaves ID unset.
                if (fileName.Length >= 36 && System.Guid.TryParse(fileName.Substring(0,36), out System.Guid result))
                    ID = result.ToString();

                // Set for any name with the video suffix, even when the GUID prefix did not parse.
                IsIdentified = true;
            }
        }
    }
}
