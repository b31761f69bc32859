namespace XR.External
{
    /// <summary>
    /// Base of every entry a listing can show: project folders, CAD files, guides, panoramas,
    /// experiences and outputs. SelectableType tells the listing which one it is.
    /// </summary>
    public abstract class ModelListingSelectable
    {
        public virtual EModelListingSelectableType SelectableType => EModelListingSelectableType.None;
    }
}
