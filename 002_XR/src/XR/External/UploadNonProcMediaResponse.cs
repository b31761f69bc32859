namespace XR.External
{
    public class UploadNonProcMediaResponse
    {
    }
}
