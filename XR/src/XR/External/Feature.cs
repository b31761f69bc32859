/*
 * Plain data holder for an id, name and description, all strings.
 */
namespace XR.External
{
    public class Feature
    {
        public string Id;
        public string Name;
        public string Description;
    }
}
