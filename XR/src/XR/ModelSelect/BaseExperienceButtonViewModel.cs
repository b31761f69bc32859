using UnityEngine.EventSystems;
using XR.External;

namespace XR.ModelSelect
{
    /// <summary>
    /// The model button as used for experience listings: entries are set without the library and
    /// guide options, and pointer entry is left to the subclass.
    /// </summary>
    public abstract class BaseExperienceButtonViewModel : BaseModelButtonViewModel, IPointerEnterHandler
    {
        public virtual void SetFile(ModelListingSelectable modelListingSelectable)
        {
            base.SetFile(modelListingSelectable);
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
        }
    }
}
