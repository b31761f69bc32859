using System.Collections.Generic;
using System.Xml.Serialization;
using XR.VersionCompatibility;

namespace XR.External
{
    /// <summary>
    /// The server software installed with the web service (e.g. "WebApplication", "XRServer") and
    /// their versions.
    /// </summary>
    public class ServerSoftwareDataList
    {
        public List<ServerSoftwareDataElement> List;
    }

    public class ServerSoftwareDataElement
    {
        public string Name;
        public string Version;

        /// <summary>
        /// Version parsed; see VersionNumberData.Create for what an unparsable one gives.
        /// </summary>
        [XmlIgnore]
        public VersionNumberData VersionNumberData => VersionNumberData.Create(Version);
    }
}
