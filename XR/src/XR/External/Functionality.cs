/*
 * Plain data holder for a name, description, availability and version, all strings.
 */
namespace XR.External
{
    public class Functionality
    {
        public string Name;
        public string Desc;
        public string Available;
        public string Version;
    }
}
