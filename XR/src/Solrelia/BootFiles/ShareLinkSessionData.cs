/*
 * Holds the fields of a .drsession file, read from a Session root element, and turns them into the
 * SessionData record used when a ShareLink session is opened.
 */
using System;
using System.Xml.Serialization;
using UnityEngine;
using XR.External;

namespace Solrelia.BootFiles
{
    [System.Serializable]
    [XmlRoot("Session")]
    public class ShareLinkSessionData
    {
        [XmlElement]
        public string Server;

        [XmlElement]
        public string Name;

        [XmlElement]
        public string SavedModelName;

        [XmlElement]
        public string SavedModelId;

        [XmlElement]
        public string SavedExperienceName;

        [XmlElement]
        public string DownloadModelUrl;

        [XmlElement]
        public string DownloadExperienceUrl;
        
        public void PrintDetails()
        {
            Debug.Log($"Server={Server}, Name={Name}, SavedModelName={SavedModelName}");
        }

        /// <summary>
        /// Copies only the name, model id and experience name, and sets creator to "ShareLink"; the
        /// server, model name and download URLs are left out.
        /// </summary>
        public SessionData GetSavedSessionDataFromShareLink()
        {
            return new SessionData
                   {
                       name = this.Name,
                       creator = "ShareLink",
                       savedModelId = this.SavedModelId,
                       savedExperienceName = this.SavedExperienceName
                   };
        }
    }
}
