/*
 * Uses the base message panel view model unchanged, adding no members.
 */
namespace XR.General
{
    public class MessagePanelViewModel : BaseMessagePanelViewModel
    {
    }
}
