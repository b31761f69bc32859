/*
 * Builds the ID once from the base machine ID followed by the desktop ID, then returns the cached
 * string on later calls.
 */
namespace XR.General
{
    public static class MachineID
    {
        private static string _id = null;
        public static string GetID()
        {
            if (_id == null)
            {
                _id = BaseMachineID.GetID() + ApplicationManager.Instance.DesktopID;
            }
            return _id;
        }
    }
}
