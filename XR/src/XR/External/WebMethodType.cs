/*
 * HTTP methods for web requests: GET, POST, HEAD and PUT.
 */
namespace XR.External
{
    public enum WebMethodType
    {
        Get = 0,
        Post = 1,
        Head = 2,
        Put = 3
    }
}
