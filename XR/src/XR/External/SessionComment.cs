using System;

namespace XR.External
{
    /// <summary>
    /// A comment of a session as the server lists it; the download twin of CommentData. Positions
    /// and rotations are kept as strings, as they were uploaded.
    /// </summary>
    public class SessionComment
    {
        public Guid Id;
        public string SessionName;
        public Guid ModelId;
        public string Author;
        public string AuthorEmail;
        public string ComponentInstanceId;
        public string Type;
        public string FileExtension;
        public string Text;
        public string UserPosition;
        public string UserRotation;
        public string ModelPosition;
        public string DisplayOffset;
        public string ExperienceName;
        public string PlacementType;
        public DateTime CreatedDate;
    }
}
