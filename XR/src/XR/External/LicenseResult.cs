/*
 * Licence lookup result: raw licence bytes, error and unregistered flags, and a message.
 */
namespace XR.External
{
    public struct LicenseResult
    {
        public byte[] license;
        public bool isLicenseError;
        public bool isUnregistered;
        public string error;
    }
}
