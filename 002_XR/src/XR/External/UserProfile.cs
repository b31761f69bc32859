namespace XR.External
{
    public class UserProfile
    {
    }
}
