/*
 * Uses the base progress panel view model unchanged, adding no members.
 */
namespace XR.General
{
    public class ProgressPanelViewModel : BaseProgressPanelViewModel
    {

    }
}
