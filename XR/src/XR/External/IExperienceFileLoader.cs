using System.Collections.Generic;

namespace XR.External
{
    /// <summary>
    /// Loads experience files from zip archives
    /// </summary>
    public interface IExperienceFileLoader
    {
        /// <summary>
        /// Returns false when loading fails and gives the reason through error.
        /// </summary>
        bool LoadFromZip(string zipFile, out string error);
        bool LoadFromZips(List<string> zipFiles, out string error);
    }
}
