/*
 * Limits visibility to shapes whose shape type matches _shapesVisibleFor by HasFlag;
 * interactability and input forwarding are inherited unchanged.
 */
namespace Tallafen.Guides.UI
{
    public class AuthorPanelShapeSelectable : AuthorPanelSelectable
    {
        public ShapeType _shapesVisibleFor;
        
        protected override void SetVisibilityState(GuidesObject guidesObject, CADNode node)
        {
            _isVisible = guidesObject.IsShape && _shapesVisibleFor.HasFlag(guidesObject.AsShape.Type);

            gameObject.SetActive(_isVisible);
        }

        protected override void Start()
        {
            base.Start();
        }
    }
}
