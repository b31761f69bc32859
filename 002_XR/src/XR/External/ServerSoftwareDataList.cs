using System.Collections.Generic;
using System.Xml.Serialization;
using XR.VersionCompatibility;

namespace XR.External
{
    public class ServerSoftwareDataList
    {
        public List<ServerSoftwareDataElement> List;
    }

    public class ServerSoftwareDataElement
    {
        public string Name;
        public string Version;
    }
}
