namespace XR.External
{
    public class LibraryComponentCategoryPage
    {
    }
}
