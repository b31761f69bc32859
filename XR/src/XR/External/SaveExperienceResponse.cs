using System;

namespace XR.External
{
    /// <summary>
    /// The JSON reply to an experience upload: the stored files, or an error. experienceName is
    /// filled in by the client on success.
    /// </summary>
    [Serializable]
    public class SaveExperienceResponse
    {
        public SavedExperienceFile[] files;
        public string error;
        public string experienceName;
    }

    [Serializable]
    public class SavedExperienceFile
    {
        public string id;
    }
}
