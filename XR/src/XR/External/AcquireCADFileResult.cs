namespace XR.External
{
    /// <summary>
    /// The outcome of fetching one CAD file: the file, or the error that stopped it.
    /// </summary>
    public class AcquireCADFileResult
    {
        public CADFile CADFile { get; private set; }
        public string Error { get; private set; }

        public AcquireCADFileResult(CADFile cadFile, string error = null)
        {
            CADFile = cadFile;
            Error = error;
        }

        public AcquireCADFileResult(string error)
        {
            Error = error;
        }
    }
}
