namespace XR.External
{
    /// <summary>
    /// The file cache used by the start-up scene. The tutorial content it supports is not part of
    /// this build, so it serves the cache exactly as FileCacheManager does.
    /// </summary>
    public class TutorialSupportedCacheManager : FileCacheManager
    {
        public TutorialSupportedCacheManager(string path) : base(path)
        {
        }
    }
}
