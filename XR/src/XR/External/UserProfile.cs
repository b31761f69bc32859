using System;

namespace XR.External
{
    /// <summary>
    /// A user of the server who can be invited to a session.
    /// </summary>
    public class UserProfile
    {
        public Guid Id;
        public string Email;
    }
}
