using System;
using System.Collections.Generic;
using XR.External;
using UnityEngine;

namespace XR.VersionCompatibility
{
    /// <summary>
    /// Singleton holding the server's software list and building version mismatch warnings.
    /// </summary>
    public class SoftwareVersionManager
    {
        public enum SoftwareType
        {
            TVP = 0,
            XRServer = 1
        };
        //singleton instance of software manager
        public static readonly SoftwareVersionManager Instance = new SoftwareVersionManager();

        //the string obtained from the unity application version
        //This relies on the most recently edited version of the app, which is where the unity version gets modified on build
        private string _applicationVersionString;

        //when processing, the association flow should wait until processing is complete
        //it will check again before an association session is joined, to ensure that there is sufficient data to check version
        public bool IsProcessing { get; private set; }
        //could be an eception, could be an http response error, could be a lack of data (none means null)
        public string Error { get; private set; }
        private System.Action RefreshCompleteCallback = null;

        //if a warning from the TVP version has been shown since associating. This should reset on disassociation
        public bool HasShownTVPMessage;
        //if a warning from the XR server version has been shown since associating. This should reset on disassociation
        public bool HasShownXRServerMessage;

        private List<ServerSoftwareDataElement> _serverSoftwareDataElements = new List<ServerSoftwareDataElement>();

        /// <summary>
        /// Parsed again on every access and can be null if the version string does not parse.
        /// </summary>
        public VersionNumberData ThisAppVersionNumber => VersionNumberData.Create(_applicationVersionString);
        public ServerSoftwareDataElement TVPData => GetSoftwareDataByType(SoftwareType.TVP);
        public ServerSoftwareDataElement XRServerData => GetSoftwareDataByType(SoftwareType.XRServer);
        /// <summary>
        /// Constructor for singleton
        /// </summary>
        private SoftwareVersionManager()
        {
            // Read once at construction, so ThisAppVersionNumber always reflects the built app
            // version.
            _applicationVersionString = Application.version;
        }

        public void BeginRefresh(Action refreshCompleteCallback)
        {
            // While a refresh is running, further calls are ignored and their callbacks are never
            // invoked.
            if (IsProcessing == false)
            {
                RefreshCompleteCallback = refreshCompleteCallback;
                // Warnings may be shown again after each refresh.
                HasShownTVPMessage = false;
                HasShownXRServerMessage = false;
                IsProcessing = true;
                RequestServerSoftwareAsync();
            }
            else
            {
                //already refreshing, no callback needed
            }
        }

        /// <summary>
        /// async void: the try/catch here is the only error handling, since callers cannot await
        /// it.
        /// </summary>
        private async void RequestServerSoftwareAsync()
        {
            try
            {
                // Cleared up front, so lookups made while waiting find no data.
                _serverSoftwareDataElements.Clear();
                (ServerSoftwareDataList softwareData, string error) = await WebClientManager.Instance.GetServerSoftwareDataListAsync();
                //data and error should not contain non null values simultaneously. Either we have the data, there is no data yet to find,
                //or there was an error
                if (softwareData != null && softwareData.List != null)
                {
                    // The list is replaced rather than copied, and a null list keeps the empty
                    // one.
                    _serverSoftwareDataElements = softwareData.List;
                }

                Error = error;
            }
            catch (Exception ex)
            {
                _serverSoftwareDataElements.Clear();
                Error = ex.Message;
                Debug.LogWarning("Failed to obtain Server Software listing from current TVP");
            }
            finally
            {
                // Cleared before the callback runs, so the callback can start a new refresh.
                IsProcessing = false;
                if(string.IsNullOrEmpty(Error) == false)
                {
                    Debug.LogError("RequestServerSoftware Error = " + Error);
                }
            }
            //raise the event
            RefreshCompleteCallback?.Invoke();

        }

        //expand this if we have more than two software types in the ServerSoftwareData, this method is just currently used since
        //we have makeshift constants above in the enum, but the contents in the XML data can not be changes
        public string GetSoftwareXMLNameFromSoftwareType(SoftwareType type)
        {
            switch (type)
            {
                case SoftwareType.TVP:
                    // These names must match the names in the server's software data; a type
                    // without a name returns null and matches nothing.
                    return "WebApplication";
                case SoftwareType.XRServer:
                    return "XRServer";
                default:
                    return null;
            }
        }
        /// <summary>
        /// Returns some specific software data based upon the software type parameter
        /// </summary>
        public ServerSoftwareDataElement GetSoftwareDataByType(SoftwareType type)
        {
            return GetSoftwareDataByName(GetSoftwareXMLNameFromSoftwareType(type));
        }

        public ServerSoftwareDataElement GetSoftwareDataByName(string name)
        {
            if (_serverSoftwareDataElements == null)
            {
                return null;
            }
            foreach (var data in _serverSoftwareDataElements)
            {
                // The first element with a matching name is returned.
                if(data.Name == name)
                {
                    return data;
                }
            }
            return null;
        }

        //We alert the user about a version discrepancy but try to join anyways instead of making all problems blocking.
        public string GetCompatibilityWarningText(SoftwareType software, VersionNumberData.DetailLevel detailLevel, VersionNumberData thisApp, VersionNumberData comparisonSoftware)
        {
            string witchSoftware = "the software";
            string softwareName = "Software";
            // A missing server version shows as "Unknown", but thisApp must not be null.
            string comparisonVersionString = comparisonSoftware == null ? "Unknown" :comparisonSoftware.GetDisplayString(detailLevel);
            switch (software)
            {
                case SoftwareType.TVP:
                    witchSoftware = "the connected TVP";
                    softwareName = "TVP";
                    break;
                case SoftwareType.XRServer:
                    witchSoftware = "the Collaboration Software";
                    softwareName = "Collaboration Software";
                    break;
            }
            return "This app and " + witchSoftware + " are of different version numbers.\n"+
                "This may result in compatibility problems." + "\n"+
                "App version: " + thisApp.GetDisplayString(detailLevel) + "\n"+
                softwareName + " version: " + comparisonVersionString;


        }
    }
}
