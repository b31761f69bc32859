using System;

namespace XR.External
{
    /// <summary>
    /// The JSON reply to a media upload: the ids the server gave the uploaded files.
    /// </summary>
    [Serializable]
    public class UploadNonProcMediaResponse
    {
        public UploadedMediaFile[] files;
    }

    [Serializable]
    public class UploadedMediaFile
    {
        public string fileId;
    }
}
