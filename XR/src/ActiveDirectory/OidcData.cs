/*
 * Holds the two endpoints read from a provider's OIDC discovery document.
 */
using UnityEngine;

namespace ActiveDirectory
{
    public class OidcData
    {
        public string authorization_endpoint;
        public string end_session_endpoint;
    }
}
