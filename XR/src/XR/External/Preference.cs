namespace XR.External
{
    /// <summary>
    /// A name and value pair; either field may be left null.
    /// </summary>
    public class Preference
    {
        public string Name;
        public string Value;
    }
}
