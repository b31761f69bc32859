using Tallafen.ProductionLayout;

namespace XR.External
{
    public class SaveExperienceManager : BaseSaveExperienceManager
    {
        /// <summary>
        /// For production layouts and guides, the Caldedor component is taken from the third element
        /// of the layout data, so callers must put it at index 2 with that type.
        /// </summary>
        override protected Layout UpdateLayout(object[] updatedLayoutData)
        {
            var updatedLayout = base.UpdateLayout(updatedLayoutData);
            switch (CurrentExperienceType)
            {
                case XRServer.ExperienceType.Layout:
                case XRServer.ExperienceType.FactoryLayout:
                    updatedLayout.CaldedorComponent = (LayoutCaldedorComponent)updatedLayoutData[2];
                    break;
            }

            return updatedLayout;
        }
    }
}
