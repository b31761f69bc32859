namespace XR.External
{
    public class OidcProvider
    {
    }
}
