namespace XR.External
{
    public class SessionData
    {
        public string name;
        public string creator;
        public string savedModelId;
        public string savedExperienceName;
    }
}
