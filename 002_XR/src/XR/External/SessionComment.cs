namespace XR.External
{
    public class SessionComment
    {
    }
}
