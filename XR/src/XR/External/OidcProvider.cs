using System;

namespace XR.External
{
    /// <summary>
    /// A directory sign-in provider offered by the server. authorization and endSession are filled
    /// in from the provider's discovery document.
    /// </summary>
    public class OidcProvider
    {
        public string Name;
        public string ClientId;
        public string DiscoveryEndpoint;
        public string Scope;

        [System.Xml.Serialization.XmlIgnore] public string authorization;
        [System.Xml.Serialization.XmlIgnore] public string endSession;

        /// <summary>
        /// The space-separated scopes of Scope.
        /// </summary>
        public string[] GetScopes()
        {
            return string.IsNullOrEmpty(Scope) ? new string[0] : Scope.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
