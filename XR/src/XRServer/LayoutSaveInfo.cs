using System;

namespace XRServer
{
    /// <summary>
    /// What is known of the open layout's last save: its name, id, time and whether it was saved at
    /// all or only opened.
    /// </summary>
    public class LayoutSaveInfo
    {
        public string ExperienceName;
        public Guid ExperienceID;
        public DateTime LastModificationTime;
        public bool HasBeenSaved;

        public LayoutSaveInfo(string experienceName, Guid experienceID, DateTime lastModificationTime, bool hasBeenSaved)
        {
            ExperienceName = experienceName;
            ExperienceID = experienceID;
            LastModificationTime = lastModificationTime;
            HasBeenSaved = hasBeenSaved;
        }

        public string GetInfoString()
        {
            return String.Format("Name: {0}, Id: {1}, Modified: {2:yyyy-MM-dd HH:mm:ss}, Saved: {3}", ExperienceName, ExperienceID, LastModificationTime, HasBeenSaved);
        }
    }
}
