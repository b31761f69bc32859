namespace XR.External
{
    public class LibraryComponentCategory
    {
    }
}
