using System.Net;

namespace XR.External
{
    /// <summary>
    /// A running or saved multi-user session as the server lists it. Saved sessions carry the model
    /// and experience they were saved with.
    /// </summary>
    public class SessionData
    {
        public string name;
        public string creator;
        public int port;
        public string savedModelId;
        public string savedExperienceName;

        /// <summary>
        /// The server sends the text fields of saved sessions HTML-encoded; this decodes them in
        /// place.
        /// </summary>
        public void DecodeStringContent()
        {
            name = WebUtility.HtmlDecode(name);
            creator = WebUtility.HtmlDecode(creator);
            savedExperienceName = WebUtility.HtmlDecode(savedExperienceName);
        }
    }
}
