/*
 * Closes the error panel through the base, then also deactivates its parent hierarchy.
 */
using XR.Utility;

namespace XR.General
{
    public class ErrorPanelViewModel : BaseErrorPanelViewModel
    {
        public override void Close()
        {
            base.Close();
            gameObject.DeactivateParentHierarchy();
        }
    }
}
