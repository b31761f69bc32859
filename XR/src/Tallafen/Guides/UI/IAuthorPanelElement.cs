
/*
 * Author panel parts told, normally and late, when a guides object is highlighted.
 */
namespace Tallafen.Guides.UI
{
    public interface IAuthorPanelElement
    {
        void NewObjectHighlighted(GuidesObject guidesObject, CADNode cadNode);

        void LateNewObjectHighlighted(GuidesObject guidesObject, CADNode cadNode);
    }
}
